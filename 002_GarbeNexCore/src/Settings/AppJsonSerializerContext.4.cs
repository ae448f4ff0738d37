using System.Text.Json.Serialization;

namespace GarbeNex.Core.Settings
{
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(GarbeNex.Core.Models.AppSettings))]
    [JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, string>))]
    [JsonSerializable(typeof(GarbeNex.Core.Models.Settings.MediaReplaceSettings))]
    [JsonSerializable(typeof(GarbeNex.Core.Models.Settings.MediaFormatSettings))]
    [JsonSerializable(typeof(GarbeNex.Core.Models.Settings.SyntaxHighlightSettings))]
    [JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, bool>))]
    [JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>))]
    public partial class AppJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
