using System.Text.Json;
using System.Text.Json.Serialization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Settings;

/// <summary>Source-generated STJ context — eliminates runtime reflection and JIT warmup.</summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(MediaReplaceSettings))]
[JsonSerializable(typeof(MediaFormatSettings))]
[JsonSerializable(typeof(SyntaxHighlightSettings))]
[JsonSerializable(typeof(Dictionary<string, bool>))]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, string>>))]
public partial class AppJsonSerializerContext : JsonSerializerContext { }
