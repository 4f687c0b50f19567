/*
 * Supplies System.Text.Json contract metadata for ThemeSettings and string, and registers
 * ThemeSettings with Confio as a settings section named "Theme". A lookup through Options reaches
 * the IJsonTypeInfoResolver.GetTypeInfo method, which sends each supported type to its Create_
 * method. Each Create_ method first asks TryGetTypeInfoForRuntimeCustomConverter whether a
 * converter in the options claims the type. If none does, it builds object or value metadata
 * itself. Serializing a ThemeSettings can go through ThemeSettingsSerializeHandler, which writes
 * the single Variant property directly. The typed ThemeSettings and String properties cache their
 * metadata per context instance.
 */
#pragma warning disable CS0162 // unreachable code

namespace Ixvidor.Avalonia.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Text.Encodings.Web;
    using Confio;

    [System.Text.Json.Serialization.JsonSerializable(typeof(global::Ixvidor.Avalonia.ThemeSettings))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    internal class ThemeSettingsContext : JsonSerializerContext, ISettingsContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// These flags let the reflection lookups in the attribute provider factories find the
        /// constructor and the Variant property whether they are public or not.
        /// </summary>
        private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Builds a new array on each call with one declaration. The factory lambda creates a
        /// ThemeSettings only when asked for exactly that type and returns null for any other type,
        /// and no members are listed as protected.
        /// </summary>
        IReadOnlyList<global::Confio.SettingsDeclaration> Confio.ISettingsContext.GetSettingsDeclarations() =>
            new global::Confio.SettingsDeclaration[]
            {
                global::Confio.SettingsDeclaration.Create<global::Ixvidor.Avalonia.ThemeSettings>(this, "Theme", static type => type == typeof(global::Ixvidor.Avalonia.ThemeSettings) ? new global::Ixvidor.Avalonia.ThemeSettings() : null, Array.Empty<global::Confio.ProtectedMember>())
            };

        /// <summary>
        /// GeneratedSerializerOptions and Default both start from this instance. Default wraps a
        /// copy, so changes made through Default's options do not reach this shared instance.
        /// </summary>
        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions();

        public static ThemeSettingsContext Default { get; } = new ThemeSettingsContext(new JsonSerializerOptions(s_defaultOptions));

        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        public ThemeSettingsContext() : base(null)
        {
        }

        public ThemeSettingsContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Stays null until the ThemeSettings property is first read. After that, later reads
        /// return the same metadata object for this context.
        /// </summary>
        private JsonTypeInfo<global::Ixvidor.Avalonia.ThemeSettings>? _ThemeSettings;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Ixvidor.Avalonia.ThemeSettings> ThemeSettings => _ThemeSettings ??= (JsonTypeInfo<global::Ixvidor.Avalonia.ThemeSettings>)Options.GetTypeInfo(typeof(global::Ixvidor.Avalonia.ThemeSettings));

        /// <summary>
        /// Creates metadata using the registered naming policy and strongly-typed member accessors by source gen.
        /// This is initialized when no run-time reflection strategy is used and used to support both contract initialization and composition with default metadata defined by the user.
        /// </summary>
        private JsonTypeInfo<global::Ixvidor.Avalonia.ThemeSettings> Create_ThemeSettings(JsonSerializerOptions options)
        {
            // A converter registered in the options takes precedence. In that case ThemeSettings
            // is handled as an opaque value, and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixvidor.Avalonia.ThemeSettings>(options, out JsonTypeInfo<global::Ixvidor.Avalonia.ThemeSettings> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Ixvidor.Avalonia.ThemeSettings> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Ixvidor.Avalonia.ThemeSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ThemeSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Ixvidor.Avalonia.ThemeSettings).GetConstructor(InstanceMemberBindingFlags, binder: null, Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = ThemeSettingsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                // With Disallow, a JSON object that holds any property other than Variant makes
                // deserialization fail instead of skipping the extra property.
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }

            // Marks this context as the source of the metadata, whether it came from a custom
            // converter or from the object description above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ThemeSettingsPropInit(JsonSerializerOptions options)
        {
            // ThemeSettings exposes one serializable member, so the array has exactly one slot.
            var properties = new JsonPropertyInfo[1];

            var info13 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixvidor.Avalonia.ThemeSettings),
                Converter = null,
                Getter = static obj => ((global::Ixvidor.Avalonia.ThemeSettings)obj).Variant,
                Setter = static (obj, value) => ((global::Ixvidor.Avalonia.ThemeSettings)obj).Variant = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Variant",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixvidor.Avalonia.ThemeSettings).GetProperty("Variant", InstanceMemberBindingFlags, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
            };
            // Binds the string-typed Variant accessors to the options, so the string converter
            // resolved from those options reads and writes the value.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info13);

            return properties;
        }
        /// <summary>
        /// Writes the object without going through per-property metadata. Example: Variant "Dark"
        /// yields {"Variant":"Dark"}, and a null ThemeSettings yields the literal null.
        /// </summary>
        private void ThemeSettingsSerializeHandler(Utf8JsonWriter writer, global::Ixvidor.Avalonia.ThemeSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Uses the pre-encoded name, so the property name is not escaped again on every write.
            // A null Variant is written as a JSON null value.
            writer.WriteString(PropName_Variant, value.Variant);
            writer.WriteEndObject();
        }

        private JsonTypeInfo<string>? _String;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        /// <summary>
        /// Creates metadata using the registered naming policy and strongly-typed member accessors by source gen.
        /// This is initialized when no run-time reflection strategy is used and used to support both contract initialization and composition with default metadata defined by the user.
        /// </summary>
        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            // Without a custom converter, strings use the library's built-in string converter as a
            // plain value type.
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            // Returns true with value metadata that wraps the converter, or false with a null out
            // value. Callers must test the result before using jsonTypeInfo.
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null!;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            // Scans the converters in registration order, and the first one whose CanConvert
            // accepts the type wins. Null entries fail the test and are skipped.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert was just checked, so the check is turned off to avoid calling it
                    // a second time.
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

            // A factory is asked for the concrete converter for this type. If it returns null or
            // another factory, an exception is thrown instead of returning something that cannot
            // be used.
            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>
        /// Gets the JsonTypeInfo for a given type.
        /// </summary>
        /// <param name="type">The type to retrieve metadata for.</param>
        /// <returns>The JsonTypeInfo for the given type, or null if the type isn't supported by this context instance.</returns>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            // Goes through the options so their caching and resolver chain apply. Unsupported
            // types come back as null instead of throwing.
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            // Matches exact types only, so a type derived from ThemeSettings falls through and
            // gets null.
            if (type == typeof(global::Ixvidor.Avalonia.ThemeSettings))
            {
                return Create_ThemeSettings(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }

        /// <summary>
        /// A null encoder selects the default JavaScriptEncoder. The name is encoded once and
        /// reused for every serialization.
        /// </summary>
        private static readonly JsonEncodedText PropName_Variant = JsonEncodedText.Encode("Variant", (JavaScriptEncoder?)null);
    }
}
