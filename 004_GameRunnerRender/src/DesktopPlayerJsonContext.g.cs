namespace GameRunner.Render
{
    internal partial class DesktopPlayerJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameRunner.Render.TextTalker> TextTalker
        {
            get => _TextTalker ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameRunner.Render.TextTalker>)Options.GetTypeInfo(typeof(global::GameRunner.Render.TextTalker));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameRunner.Render.TextTalker> Create_TextTalker(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GameRunner.Render.TextTalker>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameRunner.Render.TextTalker> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GameRunner.Render.TextTalker> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GameRunner.Render.TextTalker((string)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => TextTalkerPropInit(options),
                    ConstructorParameterMetadataInitializer = TextTalkerCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GameRunner.Render.TextTalker).GetConstructor(
                        bindingAttr: global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic,
                        binder: null,
                        new global::System.Type[] { typeof(string), typeof(string) },
                        modifiers: null),
                    SerializeHandler = TextTalkerSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TextTalkerPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties =
            [
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(
                    options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::GameRunner.Render.TextTalker),
                        Converter = null,
                        Getter = static obj => ((global::GameRunner.Render.TextTalker)obj).Id,
                        Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Id",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::GameRunner.Render.TextTalker).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    }),

                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(
                    options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::GameRunner.Render.TextTalker),
                        Converter = null,
                        Getter = static obj => ((global::GameRunner.Render.TextTalker)obj).Name,
                        Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Name",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::GameRunner.Render.TextTalker).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    }),
            ];

            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TextStatusActorPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties =
            [
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(
                    options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::GameRunner.Render.TextStatusActor),
                        Converter = null,
                        Getter = static obj => ((global::GameRunner.Render.TextStatusActor)obj).Id,
                        Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Id",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::GameRunner.Render.TextStatusActor).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    }),

                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(
                    options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::GameRunner.Render.TextStatusActor),
                        Converter = null,
                        Getter = static obj => ((global::GameRunner.Render.TextStatusActor)obj).Name,
                        Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Name",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::GameRunner.Render.TextStatusActor).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    }),

                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(
                    options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::GameRunner.Render.TextStatusActor),
                        Converter = null,
                        Getter = static obj => ((global::GameRunner.Render.TextStatusActor)obj).Mood,
                        Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Mood",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::GameRunner.Render.TextStatusActor).GetProperty("Mood", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    }),

                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(
                    options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::GameRunner.Render.TextStatusActor),
                        Converter = null,
                        Getter = static obj => ((global::GameRunner.Render.TextStatusActor)obj).Meter,
                        Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Meter",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::GameRunner.Render.TextStatusActor).GetProperty("Meter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    }),

                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(
                    options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::GameRunner.Render.TextStatusActor),
                        Converter = null,
                        Getter = static obj => ((global::GameRunner.Render.TextStatusActor)obj).Player,
                        Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Player",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::GameRunner.Render.TextStatusActor).GetProperty("Player", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    }),
            ];

            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        private void TextTalkerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GameRunner.Render.TextTalker? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteEndObject();
        }

        private void TextStatusActorSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GameRunner.Render.TextStatusActor? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_mood, value.Mood);
            writer.WritePropertyName(PropName_meter);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Meter, NullableDouble);
            writer.WriteBoolean(PropName_player, value.Player);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TextTalkerCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },

            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TextStatusActorCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },

            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },

            new()
            {
                Name = "Mood",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },

            new()
            {
                Name = "Meter",
                ParameterType = typeof(double?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },

            new()
            {
                Name = "Player",
                ParameterType = typeof(bool),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>> IReadOnlyListPlayerCharacter
        {
            get => _IReadOnlyListPlayerCharacter ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>> Create_IReadOnlyListPlayerCharacter(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListPlayerCharacterSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>, global::GameRunner.Render.PlayerCharacter>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListPlayerCharacterSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerCharacter>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (global::GameRunner.Render.PlayerCharacter element in value)
            {
                PlayerCharacterSerializeHandler(writer, element);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>> IReadOnlyListPlayerControl
        {
            get => _IReadOnlyListPlayerControl ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>> Create_IReadOnlyListPlayerControl(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListPlayerControlSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>, global::GameRunner.Render.PlayerControl>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListPlayerControlSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerControl>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (global::GameRunner.Render.PlayerControl element in value)
            {
                PlayerControlSerializeHandler(writer, element);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>> IReadOnlyListPlayerSpeech
        {
            get => _IReadOnlyListPlayerSpeech ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>> Create_IReadOnlyListPlayerSpeech(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListPlayerSpeechSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>, global::GameRunner.Render.PlayerSpeech>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListPlayerSpeechSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.PlayerSpeech>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (global::GameRunner.Render.PlayerSpeech element in value)
            {
                PlayerSpeechSerializeHandler(writer, element);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>> IReadOnlyListTextAction
        {
            get => _IReadOnlyListTextAction ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>> Create_IReadOnlyListTextAction(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListTextActionSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>, global::GameRunner.Render.TextAction>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListTextActionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextAction>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (global::GameRunner.Render.TextAction element in value)
            {
                TextActionSerializeHandler(writer, element);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>> IReadOnlyListTextBeat
        {
            get => _IReadOnlyListTextBeat ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>> Create_IReadOnlyListTextBeat(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListTextBeatSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>, global::GameRunner.Render.TextBeat>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListTextBeatSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextBeat>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (global::GameRunner.Render.TextBeat element in value)
            {
                TextBeatSerializeHandler(writer, element);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextPercept>> IReadOnlyListTextPercept
        {
            get => _IReadOnlyListTextPercept ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextPercept>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::GameRunner.Render.TextPercept>));
        }
    }
}
