#pragma warning disable CS1591
#pragma warning disable IDE0049
#pragma warning disable IDE0051
#pragma warning disable IDE0058
#pragma warning disable IDE0059
#pragma warning disable IDE0060
#nullable enable

namespace GarbeNex.Core.Settings
{
    public partial class AppJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// The same options instance goes into every CreatePropertyInfo call. Its naming policy,
        /// converters, ignore rules and number handling therefore apply to all seventeen properties
        /// alike, because each record below leaves those slots null. The method keeps no state and
        /// builds a fresh array on each call. Any caching happens wherever the result is stored.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AppSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of info blocks below, which fill indexes 0 through
            // 16. If AppSettings gains a section, both the length and a new block must change
            // together. A slot that is never filled stays null, and writing past index 16 throws
            // IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[17];

            // The generic argument must match the declared type of AppSettings.Header. The Getter
            // returns it, the Setter accepts it, and the AttributeProviderFactory looks the
            // property up by this exact type. If the type differs, the delegates stop compiling or
            // the lookup returns null.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.AppSettingsHeader>
            {
                // IsProperty, IsPublic and IsVirtual describe a public, non-virtual instance
                // property. Converter, IgnoreCondition and NumberHandling are null, so all three
                // fall back to the options. The casts in Getter and Setter expect an AppSettings
                // instance and throw InvalidCastException for any other object. PropertyName
                // "Header" with a null JsonPropertyName means the JSON key comes from the options'
                // naming policy. With no policy the key is "Header"; with camelCase it is
                // "header".
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Header,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Header = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Header",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Header", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.AppSettingsHeader), global::System.Array.Empty<global::System.Type>(), null),
            };

            // CreatePropertyInfo joins the record with the options to produce the live
            // JsonPropertyInfo. Index 0 puts Header first whenever an AppSettings object is
            // written out.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // IsGetNullable false records that the value read from Header is not annotated
            // nullable. Under options that respect nullable annotations, writing an AppSettings
            // whose Header is null is rejected instead of emitting a JSON null.
            properties[0].IsGetNullable = false;
            // IsSetNullable false is the read-side counterpart. Under options that respect
            // nullable annotations, a JSON null for this key is rejected rather than stored into
            // Header.
            properties[0].IsSetNullable = false;

            // General section, typed GeneralSettings. The block has the same shape as Header's,
            // with only the type, the delegates and the name string changed.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.GeneralSettings>
            {
                // The delegates and the reflection lookup all name the property "General".
                // Renaming the CLR property means changing it in the Getter, the Setter,
                // PropertyName and the GetProperty string together. If the GetProperty string is
                // missed, the attribute lookup silently returns null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).General,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).General = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "General",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("General", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.GeneralSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 1 puts General directly after Header in written output. Reading matches keys by
            // name, so input order does not matter.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // General is treated as non-nullable on get, the same rule applied to every section
            // here.
            properties[1].IsGetNullable = false;
            // General is treated as non-nullable on set, so under annotation-respecting options a
            // JSON null for it is refused.
            properties[1].IsSetNullable = false;

            // Advanced section, typed AdvancedSettings, stored at index 2.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.AdvancedSettings>
            {
                // Leaving Converter null means the options resolve AdvancedSettings' own contract
                // or a registered converter for that type. This is how nested sections are
                // serialized recursively.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Advanced,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Advanced = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Advanced",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Advanced", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.AdvancedSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 2 places Advanced third in written output.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Advanced is marked non-nullable on get.
            properties[2].IsGetNullable = false;
            // Advanced is marked non-nullable on set.
            properties[2].IsSetNullable = false;

            // Logging section, typed LoggingSettings, stored at index 3.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.LoggingSettings>
            {
                // The reflection flags include NonPublic as well as Public. The exact return type
                // and the empty index list pick the single non-indexer property named "Logging".
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Logging,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Logging = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Logging",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Logging", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.LoggingSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 3 places Logging fourth in written output.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Logging is marked non-nullable on get.
            properties[3].IsGetNullable = false;
            // Logging is marked non-nullable on set.
            properties[3].IsSetNullable = false;

            // Encoding section, typed EncodingSettings. The name refers to the AppSettings member,
            // not to System.Text.Encoding.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.EncodingSettings>
            {
                // The AttributeProviderFactory runs only when something asks for the property's
                // custom attributes. The reflection cost is paid on demand, not while this array
                // is built.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Encoding,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Encoding = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Encoding",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Encoding", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.EncodingSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 4 places Encoding fifth in written output.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // Encoding is marked non-nullable on get.
            properties[4].IsGetNullable = false;
            // Encoding is marked non-nullable on set.
            properties[4].IsSetNullable = false;

            // ExternalApps section, typed ExternalAppsSettings, stored at index 5.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.ExternalAppsSettings>
            {
                // With a camelCase naming policy, the key derived from PropertyName "ExternalApps"
                // becomes "externalApps". Without a policy it stays "ExternalApps".
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).ExternalApps,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).ExternalApps = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExternalApps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("ExternalApps", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.ExternalAppsSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 5 places ExternalApps sixth in written output.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // ExternalApps is marked non-nullable on get.
            properties[5].IsGetNullable = false;
            // ExternalApps is marked non-nullable on set.
            properties[5].IsSetNullable = false;

            // Files section, typed FilesSettings, stored at index 6.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.FilesSettings>
            {
                // IsExtensionData is false here, as in every block, so no property of AppSettings
                // collects unknown JSON keys. Unmatched keys follow the options' handling of
                // unmapped members.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Files,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Files = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Files",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Files", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.FilesSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 6 places Files seventh in written output.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            // Files is marked non-nullable on get.
            properties[6].IsGetNullable = false;
            // Files is marked non-nullable on set.
            properties[6].IsSetNullable = false;

            // Fonts section, typed FontsSettings, stored at index 7.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.FontsSettings>
            {
                // HasJsonInclude is false, and IsPublic is true with a public getter and setter,
                // so the property is included by default. The Setter assigns directly, replacing
                // the whole FontsSettings object on read rather than populating the existing one.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Fonts,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Fonts = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Fonts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Fonts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.FontsSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 7 places Fonts eighth in written output.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            // Fonts is marked non-nullable on get.
            properties[7].IsGetNullable = false;
            // Fonts is marked non-nullable on set.
            properties[7].IsSetNullable = false;

            // Appearance section, typed AppearanceSettings, stored at index 8.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.AppearanceSettings>
            {
                // The flags match the other sections. The name "Appearance" appears four times in
                // this block and must stay identical across the Getter, the Setter, PropertyName
                // and the GetProperty call.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Appearance,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Appearance = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Appearance",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Appearance", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.AppearanceSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 8 places Appearance ninth in written output.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            // Appearance is marked non-nullable on get.
            properties[8].IsGetNullable = false;
            // Appearance is marked non-nullable on set.
            properties[8].IsSetNullable = false;

            // Exclusion section, typed ExclusionSettings, stored at index 9.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.ExclusionSettings>
            {
                // A null IgnoreCondition lets the options' default ignore condition decide whether
                // this value is skipped when writing. Since the value is marked non-nullable, a
                // null value is not expected to reach that check.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Exclusion,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Exclusion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Exclusion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Exclusion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.ExclusionSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 9 places Exclusion tenth in written output.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            // Exclusion is marked non-nullable on get.
            properties[9].IsGetNullable = false;
            // Exclusion is marked non-nullable on set.
            properties[9].IsSetNullable = false;

            // SpecialOperation section, typed SpecialOperationSettings, stored at index 10.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.SpecialOperationSettings>
            {
                // NumberHandling is null, so any numeric members inside SpecialOperationSettings
                // are read and written under the options' number handling unless their own
                // contract overrides it.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).SpecialOperation,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).SpecialOperation = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SpecialOperation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("SpecialOperation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.SpecialOperationSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 10 places SpecialOperation eleventh in written output.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            // SpecialOperation is marked non-nullable on get.
            properties[10].IsGetNullable = false;
            // SpecialOperation is marked non-nullable on set.
            properties[10].IsSetNullable = false;

            // Text section, typed TextSettings, stored at index 11.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.TextSettings>
            {
                // "Text" is the property name on AppSettings and is unrelated to the System.Text
                // namespace used in the metadata types. GetProperty resolves it against
                // AppSettings only.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Text,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Text = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.TextSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 11 places Text twelfth in written output.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            // Text is marked non-nullable on get.
            properties[11].IsGetNullable = false;
            // Text is marked non-nullable on set.
            properties[11].IsSetNullable = false;

            // The property is MainWindow, but its type is WindowSettings. The type argument
            // follows the property's type, while PropertyName and the delegates follow its name.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.WindowSettings>
            {
                // The JSON key derives from "MainWindow", not from the type name. With camelCase
                // it is "mainWindow", and the lookup uses WindowSettings as the expected return
                // type.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).MainWindow,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).MainWindow = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MainWindow",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("MainWindow", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.WindowSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 12 holds MainWindow, placing it thirteenth in written output.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);
            // MainWindow is marked non-nullable on get.
            properties[12].IsGetNullable = false;
            // MainWindow is marked non-nullable on set.
            properties[12].IsSetNullable = false;

            // The property is Splitters, plural, but its type is SplitterSettings, singular. Both
            // spellings must stay as they are for the delegates and the reflection lookup to
            // match.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.SplitterSettings>
            {
                // The key derives from "Splitters". JSON holding "Splitter" would not bind here
                // unless the options map it some other way.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Splitters,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Splitters = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Splitters",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Splitters", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.SplitterSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 13 places Splitters fourteenth in written output.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
            // Splitters is marked non-nullable on get.
            properties[13].IsGetNullable = false;
            // Splitters is marked non-nullable on set.
            properties[13].IsSetNullable = false;

            // The property is DocxXlsx, but its type is DocxXlsxReplaceSettings. As with
            // MainWindow, the key follows the property name, not the type.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.DocxXlsxReplaceSettings>
            {
                // With camelCase the key becomes "docxXlsx", since only the first character is
                // lowered.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).DocxXlsx,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).DocxXlsx = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DocxXlsx",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("DocxXlsx", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.DocxXlsxReplaceSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 14 places DocxXlsx fifteenth in written output.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
            // DocxXlsx is marked non-nullable on get.
            properties[14].IsGetNullable = false;
            // DocxXlsx is marked non-nullable on set.
            properties[14].IsSetNullable = false;

            // The property is Media, but its type is MediaReplaceSettings. It is stored at index
            // 15.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.MediaReplaceSettings>
            {
                // The getter and setter are static lambdas that capture nothing. One delegate
                // instance serves every AppSettings object.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).Media,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).Media = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Media",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("Media", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.MediaReplaceSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 15 places Media sixteenth in written output.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);
            // Media is marked non-nullable on get.
            properties[15].IsGetNullable = false;
            // Media is marked non-nullable on set.
            properties[15].IsSetNullable = false;

            // SyntaxHighlight section, typed SyntaxHighlightSettings. It fills the last slot,
            // index 16, which is the array's final element.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GarbeNex.Core.Models.Settings.SyntaxHighlightSettings>
            {
                // The property has the same shape as the others. Any section added after this one
                // needs index 17 and a larger array above.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarbeNex.Core.Models.AppSettings),
                Converter = null,
                Getter = static (obj) => ((global::GarbeNex.Core.Models.AppSettings)obj).SyntaxHighlight,
                Setter = static (obj, value) => ((global::GarbeNex.Core.Models.AppSettings)obj).SyntaxHighlight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SyntaxHighlight",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GarbeNex.Core.Models.AppSettings).GetProperty("SyntaxHighlight", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GarbeNex.Core.Models.Settings.SyntaxHighlightSettings), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 16 places SyntaxHighlight last in written output.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info16);
            // SyntaxHighlight is marked non-nullable on get.
            properties[16].IsGetNullable = false;
            // SyntaxHighlight is marked non-nullable on set. This completes all seventeen entries.
            properties[16].IsSetNullable = false;

            // By this point every slot from 0 to 16 holds a configured JsonPropertyInfo. The
            // caller receives the array in declaration order, Header first and SyntaxHighlight
            // last, which fixes the section order of any written AppSettings.
            return properties;
        }
    }
}
