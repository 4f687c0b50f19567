#pragma warning disable CS0162, CS0219, CS1591, CS3016, CS8597, CS8600, CS8601, CS8602, CS8603, CS8604, CS8625
namespace Ixvidor.Avalonia.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Schema;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [JsonSerializable(typeof(global::Ixvidor.Avalonia.Internal.LocalizationSettings))]
    internal class LocalizationSettingsContext : JsonSerializerContext, global::Confio.ISettingsContext, IJsonTypeInfoResolver
    {
        global::System.Collections.Generic.IReadOnlyList<global::Confio.SettingsDeclaration> global::Confio.ISettingsContext.GetSettingsDeclarations() =>
            new global::Confio.SettingsDeclaration[]
            {
                global::Confio.SettingsDeclaration.Create<global::Ixvidor.Avalonia.Internal.LocalizationSettings>(this, "Localization", CreateDefaultSettings, Array.Empty<global::Confio.ProtectedMember>())
            };

        internal static object CreateDefaultSettings(Type type)
        {
            if (type == typeof(global::Ixvidor.Avalonia.Internal.LocalizationSettings))
            {
                return new global::Ixvidor.Avalonia.Internal.LocalizationSettings();
            }
            return null;
        }

        private JsonTypeInfo<global::Ixvidor.Avalonia.Internal.LocalizationSettings> _LocalizationSettings;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Ixvidor.Avalonia.Internal.LocalizationSettings> LocalizationSettings
        {
            get => _LocalizationSettings ??=
                    (JsonTypeInfo<global::Ixvidor.Avalonia.Internal.LocalizationSettings>)Options.GetTypeInfo(typeof(global::Ixvidor.Avalonia.Internal.LocalizationSettings));
        }

        private JsonTypeInfo<global::Ixvidor.Avalonia.Internal.LocalizationSettings> Create_LocalizationSettings(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixvidor.Avalonia.Internal.LocalizationSettings>(options, out JsonTypeInfo<global::Ixvidor.Avalonia.Internal.LocalizationSettings> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Ixvidor.Avalonia.Internal.LocalizationSettings>
                {
                    ObjectCreator = static () => new global::Ixvidor.Avalonia.Internal.LocalizationSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LocalizationSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Ixvidor.Avalonia.Internal.LocalizationSettings).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                    SerializeHandler = LocalizationSettingsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Ixvidor.Avalonia.Internal.LocalizationSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] LocalizationSettingsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixvidor.Avalonia.Internal.LocalizationSettings),
                Converter = null,
                Getter = static obj => ((global::Ixvidor.Avalonia.Internal.LocalizationSettings)obj).Culture,
                Setter = static (obj, value) => ((global::Ixvidor.Avalonia.Internal.LocalizationSettings)obj).Culture = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Culture",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixvidor.Avalonia.Internal.LocalizationSettings).GetProperty("Culture", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            return properties;
        }

        private static readonly JsonEncodedText PropName_Culture = JsonEncodedText.Encode("Culture");

        private void LocalizationSettingsSerializeHandler(Utf8JsonWriter writer, global::Ixvidor.Avalonia.Internal.LocalizationSettings? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Culture, value.Culture);
            writer.WriteEndObject();
        }

        private JsonTypeInfo<string> _String;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<string> String
        {
            get => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;
        private static readonly JsonSerializerOptions s_defaultOptions = new();

        /// <summary>
        /// The default associated <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/> instance.
        /// </summary>
        public static global::Ixvidor.Avalonia.Internal.LocalizationSettingsContext Default { get; } = new LocalizationSettingsContext(new JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// Creates a new instance of <see cref="global::Ixvidor.Avalonia.Internal.LocalizationSettingsContext"/> without any options.
        /// </summary>
        public LocalizationSettingsContext() : base(null)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="global::Ixvidor.Avalonia.Internal.LocalizationSettingsContext"/> using the settings provided by the <paramref name="options"/> instance.
        /// </summary>
        public LocalizationSettingsContext(JsonSerializerOptions? options) : base(options)
        {
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null or JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
        /// <summary>
        /// Gets the source-generated JSON serialization metadata for a given type, if available.
        /// </summary>
        /// <param name="type">The type to retrieve metadata for.</param>
        /// <returns>The source-generated metadata for <paramref name="type"/>, or <c>null</c> if no metadata is available.</returns>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(global::Ixvidor.Avalonia.Internal.LocalizationSettings))
            {
                return Create_LocalizationSettings(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }
            return null;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, CS3016, CS8597, CS8600, CS8601, CS8602, CS8603, CS8604, CS8625
