using System.Text.Json;
using System.Text.Json.Serialization;
using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Settings;

/// <summary>
/// .NET 10 으로 전환하면서 System.Text.Json.JsonSerializer 사용에
/// JsonSerializerIsReflectionDisabled 를 공지. 실제 JSON 직렬화 코드 이용자는
/// source generation 오버로드 (참조 없음+JsonSerializerContext 기반) 을 사용해야한다.
/// https://learn.microsoft.com/en-us/dotnet/core/compatibility/serialization/10.0/jsonserializer-reflection-disabled#reference-links
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(MediaReplaceSettings))]
[JsonSerializable(typeof(MediaFormatSettings))]
[JsonSerializable(typeof(SyntaxHighlightSettings))]
// detection.json 직렬화용
[JsonSerializable(typeof(Dictionary<string, bool>))]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, string>>))]
public partial class AppJsonSerializerContext : JsonSerializerContext
{
}
