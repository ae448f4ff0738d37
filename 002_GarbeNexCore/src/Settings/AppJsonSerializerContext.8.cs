using System.Collections.Generic;
using System.Text.Json.Serialization;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Settings;

/// <summary>
/// System.Text.Json のシリアライズ・デシリアライズ用ソースジェネレーター。
/// AppSettings などの model クラスをルートタイプとして登録することで、
/// IsDynamicCodeSupported == false の環境（AOT/Trimming）でもリフレクションフォールバックなしに動作する。
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Models.Settings.MediaReplaceSettings))]
[JsonSerializable(typeof(Models.Settings.MediaFormatSettings))]
[JsonSerializable(typeof(Models.Settings.SyntaxHighlightSettings))]
[JsonSerializable(typeof(Dictionary<string, bool>))]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, string>>))]
public partial class AppJsonSerializerContext : JsonSerializerContext;
