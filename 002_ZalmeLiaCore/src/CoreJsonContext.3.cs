/*
 * Supplies System.Text.Json metadata for DtcCode, HealthCheckDisplayField, InstalledApplication
 * and J2534Device as part of the CoreJsonContext partial class, so these immutable string-only
 * records can be read and written without runtime reflection over their members. For each type, a
 * lazy public property caches the JsonTypeInfo obtained through Options.GetTypeInfo, and a Create_
 * method builds it. That info ties together a property initializer that lists getters in
 * declaration order, a constructor-parameter table whose positions index the argument array passed
 * to the constructor creator, and a handler that writes the object directly. Deserialization
 * always goes through the constructor, because every property setter here throws.
 */
#pragma warning disable CA1502, CA1506, IL2026, IL3050

namespace ZalmeLia.Core {
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    #pragma warning disable CS0618 // Suppress warnings about obsolete items.
    internal sealed partial class CoreJsonContext : JsonSerializerContext, IJsonTypeInfoResolver {
        /// <summary>
        /// Builds four property descriptors for DtcCode in the fixed order Code, Module,
        /// Description, Status. The order matches the serialize handler and the constructor
        /// positions. Each getter casts the boxed object to DtcCode and reads one string. The
        /// values use string? while CreatePropertyInfo is closed over string; the only difference
        /// is the nullable annotation, which is carried separately by IsGetNullable and
        /// IsSetNullable.
        /// </summary>
        private static JsonPropertyInfo[] DtcCodePropInit(JsonSerializerOptions options) {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            // The setter throws if it is ever invoked. Writing the property after construction is
            // impossible, so Code can only be populated through the constructor parameter at
            // Position 0.
            JsonPropertyInfoValues<string?> info0 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcCode),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcCode)obj).Code,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcCode).GetProperty("Code", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // The attribute provider lambda above runs reflection only when a caller asks for
            // attributes, so building this descriptor costs no reflection lookup.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Only Code is marked non-nullable for get and set, matching IsNullable = false on its
            // constructor parameter. When the options respect nullable annotations, a null Code is
            // rejected on write and on read, while Module, Description and Status keep the default
            // and accept null.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<string?> info1 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcCode),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcCode)obj).Module,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Module",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcCode).GetProperty("Module", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // No nullability flags are set here, so Module may be null in both directions.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            JsonPropertyInfoValues<string?> info2 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcCode),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcCode)obj).Description,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcCode).GetProperty("Description", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // Description also keeps the default nullability, so a null Description is written as
            // a JSON null rather than being refused.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            JsonPropertyInfoValues<string?> info3 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcCode),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcCode)obj).Status,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcCode).GetProperty("Status", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // Status is the last slot. It also stays nullable, in line with Position 3 of the
            // constructor table being IsNullable = true.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            return properties;
        }
        /// <summary>
        /// Writes a DtcCode straight to the writer when the serializer chooses the fast path over
        /// per-property metadata. A null instance becomes a bare JSON null, and no object is
        /// opened.
        /// </summary>
        private void DtcCodeSerializeHandler(Utf8JsonWriter writer, global::ZalmeLia.Core.DtcCode?value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }
            // All four members are written every time and in this order, with no ignore conditions
            // applied. A DtcCode with Code "A1" and the other three null produces
            // {"Code":"A1","Module":null,"Description":null,"Status":null}, because WriteString
            // emits a JSON null for a null string value.
            writer.WriteStartObject();
            // The PropName_ fields supply the property names. Renaming a property on the record
            // without updating the matching field changes the JSON this path writes but not the
            // names used by the metadata path.
            writer.WriteString(PropName_Code, value.Code);
            writer.WriteString(PropName_Module, value.Module);
            writer.WriteString(PropName_Description, value.Description);
            writer.WriteString(PropName_Status, value.Status);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the four constructor parameters of DtcCode. Position is the index into the
        /// argument array the constructor creator casts to string. Reading
        /// {"Module":"M","Code":"A1"} fills args[0] with "A1" and args[1] with "M" regardless of
        /// key order. Absent parameters have no declared default, so they are left at the string
        /// default, null, unless the options demand every constructor parameter.
        /// </summary>
        private static JsonParameterInfoValues[] DtcCodeCtorParamInit() => new JsonParameterInfoValues[] {
            new() {
                // Parameter names must match the property names Code, Module, Description and
                // Status for JSON keys to bind to constructor arguments, since setters are
                // unavailable.
                Name = "Code",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new() {
                Name = "Module",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new() {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new() {
                Name = "Status",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Caches the HealthCheckDisplayField metadata in _HealthCheckDisplayField on first access.
        /// Options.GetTypeInfo resolves back into this context, which is how
        /// Create_HealthCheckDisplayField ends up being called. The null-forgiving cast assumes the
        /// options always resolve this type.
        /// </summary>
        public JsonTypeInfo<global::ZalmeLia.Core.HealthCheckDisplayField> HealthCheckDisplayField => _HealthCheckDisplayField ??= (JsonTypeInfo<global::ZalmeLia.Core.HealthCheckDisplayField>)Options.GetTypeInfo(typeof(global::ZalmeLia.Core.HealthCheckDisplayField))!;

        /// <summary>
        /// A converter registered for HealthCheckDisplayField on the options takes precedence. Only
        /// when none exists is object metadata assembled from the initializers below.
        /// </summary>
        private JsonTypeInfo<global::ZalmeLia.Core.HealthCheckDisplayField> Create_HealthCheckDisplayField(JsonSerializerOptions options) {
            // When TryGetTypeInfoForRuntimeCustomConverter succeeds, jsonTypeInfo is already the
            // converter-backed info and the whole block is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalmeLia.Core.HealthCheckDisplayField>(options, out JsonTypeInfo<global::ZalmeLia.Core.HealthCheckDisplayField> jsonTypeInfo)) {
                // ObjectCreator is null because the type is built only through its three-string
                // constructor. Its argument order Group, Label, Value must stay in step with the
                // positions in HealthCheckDisplayFieldCtorParamInit and the types given to
                // GetConstructor.
                JsonObjectInfoValues<global::ZalmeLia.Core.HealthCheckDisplayField> objectInfo = new() {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalmeLia.Core.HealthCheckDisplayField((string)args[0], (string)args[1], (string)args[2]),
                    PropertyMetadataInitializer = _ => HealthCheckDisplayFieldPropInit(options),
                    ConstructorParameterMetadataInitializer = HealthCheckDisplayFieldCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.HealthCheckDisplayField).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[]{typeof(string), typeof(string), typeof(string)}, null),
                    SerializeHandler = HealthCheckDisplayFieldSerializeHandler
                };

                // CreateObjectInfo receives the initializers as delegates, so the property and
                // parameter arrays are produced when the metadata is first needed, not here.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZalmeLia.Core.HealthCheckDisplayField>(options, objectInfo);
                // A null NumberHandling means the type adds no override and the options' number
                // handling applies. Since every member is a string, it has no effect on these
                // values.
                jsonTypeInfo.NumberHandling = null;
            }

            // OriginatingResolver is set on both paths, including the custom-converter one, so the
            // info records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds three descriptors in the order Group, Label, Value. Unlike DtcCode and
        /// InstalledApplication, every member here is declared non-nullable.
        /// </summary>
        private static JsonPropertyInfo[] HealthCheckDisplayFieldPropInit(JsonSerializerOptions options) {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            // As with the other records, the setter throws, so Group reaches the object only as
            // constructor argument 0.
            JsonPropertyInfoValues<string?> info0 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.HealthCheckDisplayField),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.HealthCheckDisplayField)obj).Group,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Group",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.HealthCheckDisplayField).GetProperty("Group", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // Group is non-nullable both for reading from the object and for being set from JSON,
            // in line with its constructor parameter being IsNullable = false.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<string?> info1 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.HealthCheckDisplayField),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.HealthCheckDisplayField)obj).Label,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.HealthCheckDisplayField).GetProperty("Label", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // Label gets the same non-nullable flags, so under annotation-respecting options a
            // JSON null for Label fails instead of reaching the constructor.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            JsonPropertyInfoValues<string?> info2 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.HealthCheckDisplayField),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.HealthCheckDisplayField)obj).Value,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.HealthCheckDisplayField).GetProperty("Value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // Value is the third non-nullable member. All three flags here correspond to
            // IsNullable = false in the constructor table.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }
        /// <summary>
        /// Fast-path writer for HealthCheckDisplayField. It emits Group, Label and Value in
        /// declaration order, or a lone JSON null for a null instance.
        /// </summary>
        private void HealthCheckDisplayFieldSerializeHandler(Utf8JsonWriter writer, global::ZalmeLia.Core.HealthCheckDisplayField?value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }
            // The handler performs no nullability check of its own. A null member that slipped
            // into the object would still be written as a JSON null here even though the metadata
            // marks it non-nullable.
            writer.WriteStartObject();
            writer.WriteString(PropName_Group, value.Group);
            writer.WriteString(PropName_Label, value.Label);
            writer.WriteString(PropName_Value, value.Value);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 to 2 map to args[0] to args[2] in the constructor creator. All three
        /// parameters are non-nullable and have no default value.
        /// </summary>
        private static JsonParameterInfoValues[] HealthCheckDisplayFieldCtorParamInit() => new JsonParameterInfoValues[] {
            new() {
                Name = "Group",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new() {
                Name = "Label",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new() {
                Name = "Value",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Lazily resolves and caches InstalledApplication metadata through the options, in the
        /// same way as HealthCheckDisplayField.
        /// </summary>
        public JsonTypeInfo<global::ZalmeLia.Core.InstalledApplication> InstalledApplication => _InstalledApplication ??= (JsonTypeInfo<global::ZalmeLia.Core.InstalledApplication>)Options.GetTypeInfo(typeof(global::ZalmeLia.Core.InstalledApplication))!;

        /// <summary>
        /// Produces InstalledApplication metadata, deferring to any custom converter the options
        /// register for the type.
        /// </summary>
        private JsonTypeInfo<global::ZalmeLia.Core.InstalledApplication> Create_InstalledApplication(JsonSerializerOptions options) {
            // Skipped entirely when a custom converter supplies the info; only OriginatingResolver
            // is then set.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalmeLia.Core.InstalledApplication>(options, out JsonTypeInfo<global::ZalmeLia.Core.InstalledApplication> jsonTypeInfo)) {
                // No parameterless creator exists. The four-string constructor receives
                // DisplayName, DisplayVersion, Publisher and InstallLocation as args[0] to
                // args[3], which must agree with InstalledApplicationCtorParamInit and with the
                // Type array given to GetConstructor.
                JsonObjectInfoValues<global::ZalmeLia.Core.InstalledApplication> objectInfo = new() {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalmeLia.Core.InstalledApplication((string)args[0], (string)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => InstalledApplicationPropInit(options),
                    ConstructorParameterMetadataInitializer = InstalledApplicationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.InstalledApplication).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[]{typeof(string), typeof(string), typeof(string), typeof(string)}, null),
                    SerializeHandler = InstalledApplicationSerializeHandler
                };

                // Creates the info with lazy initializers, so InstalledApplicationPropInit and
                // InstalledApplicationCtorParamInit run only when the metadata is first used.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZalmeLia.Core.InstalledApplication>(options, objectInfo);
                // Leaves number handling to the options, since this type declares no override.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the source of the info on both the converter path and the
            // object-metadata path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Four descriptors in the order DisplayName, DisplayVersion, Publisher, InstallLocation.
        /// Only DisplayName is non-nullable, mirroring DtcCode where only the first member is.
        /// </summary>
        private static JsonPropertyInfo[] InstalledApplicationPropInit(JsonSerializerOptions options) {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            // The throwing setter means DisplayName can be set only through constructor position
            // 0.
            JsonPropertyInfoValues<string?> info0 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.InstalledApplication),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.InstalledApplication)obj).DisplayName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.InstalledApplication).GetProperty("DisplayName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // DisplayName is the sole member flagged non-nullable, so under annotation-respecting
            // options it must be present as a non-null string.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<string?> info1 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.InstalledApplication),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.InstalledApplication)obj).DisplayVersion,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.InstalledApplication).GetProperty("DisplayVersion", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // DisplayVersion keeps default nullability and may be null in either direction.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            JsonPropertyInfoValues<string?> info2 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.InstalledApplication),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.InstalledApplication)obj).Publisher,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Publisher",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.InstalledApplication).GetProperty("Publisher", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // Publisher also stays nullable, matching IsNullable = true at Position 2.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            JsonPropertyInfoValues<string?> info3 = new() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.InstalledApplication),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.InstalledApplication)obj).InstallLocation,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstallLocation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.InstalledApplication).GetProperty("InstallLocation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // InstallLocation stays nullable as well, so an entry without a location round-trips
            // as a JSON null.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            return properties;
        }
        /// <summary>
        /// Writes InstalledApplication objects directly, or a bare null for a null instance.
        /// </summary>
        private void InstalledApplicationSerializeHandler(Utf8JsonWriter writer, global::ZalmeLia.Core.InstalledApplication?value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }
            // Member order is fixed. An entry named "App" with no other data serializes as
            // {"DisplayName":"App","DisplayVersion":null,"Publisher":null,"InstallLocation":null}.
            writer.WriteStartObject();
            writer.WriteString(PropName_DisplayName, value.DisplayName);
            writer.WriteString(PropName_DisplayVersion, value.DisplayVersion);
            writer.WriteString(PropName_Publisher, value.Publisher);
            writer.WriteString(PropName_InstallLocation, value.InstallLocation);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor parameter table for InstalledApplication. Only DisplayName is non-nullable,
        /// and none of the four has a default value.
        /// </summary>
        private static JsonParameterInfoValues[] InstalledApplicationCtorParamInit() => new JsonParameterInfoValues[] {
            new() {
                // DisplayName at Position 0 binds to args[0]. The remaining three are nullable and
                // default to null when absent from the JSON.
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new() {
                Name = "DisplayVersion",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new() {
                Name = "Publisher",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new() {
                Name = "InstallLocation",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// Lazily resolves J2534Device metadata through the options and caches it in _J2534Device,
        /// so repeated access skips the lookup.
        /// </summary>
        public JsonTypeInfo<global::ZalmeLia.Core.J2534Device> J2534Device => _J2534Device ??= (JsonTypeInfo<global::ZalmeLia.Core.J2534Device>)Options.GetTypeInfo(typeof(global::ZalmeLia.Core.J2534Device))!;

        /// <summary>
        /// Builds J2534Device metadata unless a custom converter registered on the options supplies
        /// it.
        /// </summary>
        private JsonTypeInfo<global::ZalmeLia.Core.J2534Device> Create_J2534Device(JsonSerializerOptions options) {
            // When no converter is found, the device is treated as an immutable object built only
            // through its four-string constructor.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalmeLia.Core.J2534Device>(options, out JsonTypeInfo<global::ZalmeLia.Core.J2534Device> jsonTypeInfo)) {
                // ObjectCreator is null, so deserialization always calls the constructor with
                // args[0] to args[3] cast to string. J2534DeviceCtorParamInit must keep that
                // positional order and J2534DevicePropInit the matching property order.
                JsonObjectInfoValues<global::ZalmeLia.Core.J2534Device> objectInfo = new() {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalmeLia.Core.J2534Device((string)args[0], (string)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => J2534DevicePropInit(options),
                    ConstructorParameterMetadataInitializer = J2534DeviceCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.J2534Device).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[]{typeof(string), typeof(string), typeof(string), typeof(string)}, null),
                    SerializeHandler = J2534DeviceSerializeHandler
                };

                // The property initializer is a lambda that captures options, so
                // J2534DevicePropInit builds the descriptors against the same options instance
                // this info belongs to.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ZalmeLia.Core.J2534Device>(options, objectInfo);
                // No type-level number handling override is applied; the options' setting is used.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the originating resolver whichever path produced the info,
            // matching the other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
