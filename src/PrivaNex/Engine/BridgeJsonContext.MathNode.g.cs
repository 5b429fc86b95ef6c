#nullable enable annotations

#pragma warning disable CS0162 // unreachable code
#pragma warning disable CS0219 // variable assigned but never used
#pragma warning disable CS8602 // dereference of a possibly null reference
#pragma warning disable CS8604 // possible null reference argument for parameter

namespace PrivaNex.Engine
{
    internal sealed partial class BridgeJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.MathNodeDto> Create_MathNodeDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PrivaNex.Engine.MathNodeDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.MathNodeDto> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PrivaNex.Engine.MathNodeDto> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PrivaNex.Engine.MathNodeDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::PrivaNex.Engine.MathNodeDto(
                        (string)args[0],
                        (string)args[1],
                        (string)args[2],
                        (string)args[3],
                        (global::PrivaNex.Engine.SourceSpanDto)args[4],
                        (global::System.Collections.Generic.IReadOnlyList<global::PrivaNex.Engine.MathNodeDto>)args[5],
                        (string?)args[6]),
                    PropertyMetadataInitializer = _ => MathNodeDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = MathNodeDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.MathNodeDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::PrivaNex.Engine.SourceSpanDto), typeof(global::System.Collections.Generic.IReadOnlyList<global::PrivaNex.Engine.MathNodeDto>), typeof(string) }, null),
                    SerializeHandler = MathNodeDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PrivaNex.Engine.MathNodeDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MathNodeDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> propInfo1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.MathNodeDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.MathNodeDto)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.MathNodeDto).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo1);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> propInfo2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.MathNodeDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.MathNodeDto)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.MathNodeDto).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo2);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> propInfo3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.MathNodeDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.MathNodeDto)obj).Display,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Display",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.MathNodeDto).GetProperty("Display", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo3);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> propInfo4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.MathNodeDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.MathNodeDto)obj).TypeName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TypeName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.MathNodeDto).GetProperty("TypeName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo4);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::PrivaNex.Engine.SourceSpanDto> propInfo5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::PrivaNex.Engine.SourceSpanDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.MathNodeDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.MathNodeDto)obj).Span,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Span",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.MathNodeDto).GetProperty("Span", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::PrivaNex.Engine.SourceSpanDto), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::PrivaNex.Engine.SourceSpanDto>(options, propInfo5);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::PrivaNex.Engine.MathNodeDto>> propInfo6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::PrivaNex.Engine.MathNodeDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.MathNodeDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.MathNodeDto)obj).Children,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Children",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.MathNodeDto).GetProperty("Children", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::PrivaNex.Engine.MathNodeDto>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::PrivaNex.Engine.MathNodeDto>>(options, propInfo6);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> propInfo7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.MathNodeDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.MathNodeDto)obj).Symbol,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Symbol",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.MathNodeDto).GetProperty("Symbol", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, propInfo7);
            return properties;
        }

        private void MathNodeDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PrivaNex.Engine.MathNodeDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_kind, value.Kind);
            writer.WriteString(PropName_display, value.Display);
            writer.WriteString(PropName_typeName, value.TypeName);
            writer.WritePropertyName(PropName_span);
            SourceSpanDtoSerializeHandler(writer, value.Span);
            writer.WritePropertyName(PropName_children);
            IReadOnlyListMathNodeDtoSerializeHandler(writer, value.Children);
            string? __value_Symbol = value.Symbol;
            if (__value_Symbol != null)
            {
                writer.WriteString(PropName_symbol, __value_Symbol);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MathNodeDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Display",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "TypeName",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Span",
                ParameterType = typeof(global::PrivaNex.Engine.SourceSpanDto),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Children",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::PrivaNex.Engine.MathNodeDto>),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Symbol",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.ResourceBudgetDto> ResourceBudgetDto
        {
            get => _ResourceBudgetDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.ResourceBudgetDto>)Options.GetTypeInfo(typeof(global::PrivaNex.Engine.ResourceBudgetDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.ResourceBudgetDto> Create_ResourceBudgetDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PrivaNex.Engine.ResourceBudgetDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.ResourceBudgetDto> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PrivaNex.Engine.ResourceBudgetDto> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PrivaNex.Engine.ResourceBudgetDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::PrivaNex.Engine.ResourceBudgetDto((int)args[0], (long)args[1], (int)args[2]),
                    PropertyMetadataInitializer = _ => ResourceBudgetDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = ResourceBudgetDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.ResourceBudgetDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(int), typeof(long), typeof(int) }, null),
                    SerializeHandler = ResourceBudgetDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PrivaNex.Engine.ResourceBudgetDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ResourceBudgetDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> propInfo1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.ResourceBudgetDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.ResourceBudgetDto)obj).WallTimeMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WallTimeMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.ResourceBudgetDto).GetProperty("WallTimeMs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long> propInfo2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.ResourceBudgetDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.ResourceBudgetDto)obj).MemoryBytes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MemoryBytes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.ResourceBudgetDto).GetProperty("MemoryBytes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, propInfo2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> propInfo3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PrivaNex.Engine.ResourceBudgetDto),
                Converter = null,
                Getter = static obj => ((global::PrivaNex.Engine.ResourceBudgetDto)obj).MaxOutputBytes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxOutputBytes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.ResourceBudgetDto).GetProperty("MaxOutputBytes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo3);
            return properties;
        }

        private void ResourceBudgetDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PrivaNex.Engine.ResourceBudgetDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_wallTimeMs, value.WallTimeMs);
            writer.WriteNumber(PropName_memoryBytes, value.MemoryBytes);
            writer.WriteNumber(PropName_maxOutputBytes, value.MaxOutputBytes);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ResourceBudgetDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "WallTimeMs",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MemoryBytes",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MaxOutputBytes",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.SourcePointDto> SourcePointDto
        {
            get => _SourcePointDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.SourcePointDto>)Options.GetTypeInfo(typeof(global::PrivaNex.Engine.SourcePointDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.SourcePointDto> Create_SourcePointDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PrivaNex.Engine.SourcePointDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PrivaNex.Engine.SourcePointDto> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PrivaNex.Engine.SourcePointDto> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PrivaNex.Engine.SourcePointDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::PrivaNex.Engine.SourcePointDto((int)args[0], (int)args[1], (int)args[2]),
                    PropertyMetadataInitializer = _ => SourcePointDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = SourcePointDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PrivaNex.Engine.SourcePointDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(int), typeof(int), typeof(int) }, null),
                    SerializeHandler = SourcePointDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PrivaNex.Engine.SourcePointDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8602
#pragma warning restore CS8604
