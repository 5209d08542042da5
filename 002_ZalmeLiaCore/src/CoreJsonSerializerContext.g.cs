using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ZalmeLia.Core
{
    internal sealed partial class CoreJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DtcClearAuditPolicyCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RequireExplicitWorkflowScope",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RequireReviewedPromptAcceptance",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RequireOperatorConfirmation",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RequireOperatorIdentity",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RequireRepairOrder",
                ParameterType = typeof(bool),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RequireBeforeScan",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RequireAfterScan",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcClearComparisonEvidence> DtcClearComparisonEvidence => _DtcClearComparisonEvidence ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcClearComparisonEvidence>)Options.GetTypeInfo(typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcClearComparisonEvidence> Create_DtcClearComparisonEvidence(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalmeLia.Core.DtcClearComparisonEvidence>(options, out JsonTypeInfo<global::ZalmeLia.Core.DtcClearComparisonEvidence> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalmeLia.Core.DtcClearComparisonEvidence>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalmeLia.Core.DtcClearComparisonEvidence((global::System.Guid)args[0], (global::System.DateTimeOffset)args[1], (global::ZalmeLia.Core.DtcClearComparisonOutcome)args[2], (global::System.Int32)args[3], (global::System.Int32)args[4], (global::System.Int32)args[5], (global::System.Int32)args[6], (global::System.Int32)args[7], (global::ZalmeLia.Core.ScanComparison)args[8], (global::System.Collections.Generic.IReadOnlyList<string>)args[9]),
                    PropertyMetadataInitializer = _ => DtcClearComparisonEvidencePropInit(options),
                    ConstructorParameterMetadataInitializer = static () => DtcClearComparisonEvidenceCtorParamInit(),
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::System.Guid), typeof(global::System.DateTimeOffset), typeof(global::ZalmeLia.Core.DtcClearComparisonOutcome), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::ZalmeLia.Core.ScanComparison), typeof(global::System.Collections.Generic.IReadOnlyList<string>)}, null),
                    SerializeHandler = DtcClearComparisonEvidenceSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalmeLia.Core.DtcClearComparisonEvidence>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DtcClearComparisonEvidencePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).EvidenceId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "EvidenceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("EvidenceId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).ComparedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ComparedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("ComparedAt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalmeLia.Core.DtcClearComparisonOutcome>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).Outcome,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Outcome",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("Outcome", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(global::ZalmeLia.Core.DtcClearComparisonOutcome), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).BeforeDtcCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "BeforeDtcCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("BeforeDtcCount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).AfterDtcCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AfterDtcCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("AfterDtcCount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).ClearedDtcCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ClearedDtcCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("ClearedDtcCount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).RemainingDtcCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "RemainingDtcCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("RemainingDtcCount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).NewDtcCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "NewDtcCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("NewDtcCount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ZalmeLia.Core.ScanComparison>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).Comparison,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Comparison",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("Comparison", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(global::ZalmeLia.Core.ScanComparison), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence),
                Converter = null,
                Getter = static obj => ((global::ZalmeLia.Core.DtcClearComparisonEvidence)obj).Notes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Notes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcClearComparisonEvidence).GetProperty("Notes", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            return properties;
        }

        private void DtcClearComparisonEvidenceSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalmeLia.Core.DtcClearComparisonEvidence? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_EvidenceId, value.EvidenceId);
            writer.WriteString(PropName_ComparedAt, value.ComparedAt);
            writer.WritePropertyName(PropName_Outcome);
            JsonSerializer.Serialize(writer, value.Outcome, this.DtcClearComparisonOutcome);
            writer.WriteNumber(PropName_BeforeDtcCount, value.BeforeDtcCount);
            writer.WriteNumber(PropName_AfterDtcCount, value.AfterDtcCount);
            writer.WriteNumber(PropName_ClearedDtcCount, value.ClearedDtcCount);
            writer.WriteNumber(PropName_RemainingDtcCount, value.RemainingDtcCount);
            writer.WriteNumber(PropName_NewDtcCount, value.NewDtcCount);
            writer.WritePropertyName(PropName_Comparison);
            this.ScanComparisonSerializeHandler(writer, value.Comparison);
            writer.WritePropertyName(PropName_Notes);
            this.IReadOnlyListStringSerializeHandler(writer, value.Notes);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DtcClearComparisonEvidenceCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "EvidenceId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ComparedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Outcome",
                ParameterType = typeof(global::ZalmeLia.Core.DtcClearComparisonOutcome),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "BeforeDtcCount",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "AfterDtcCount",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ClearedDtcCount",
                ParameterType = typeof(int),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RemainingDtcCount",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "NewDtcCount",
                ParameterType = typeof(int),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Comparison",
                ParameterType = typeof(global::ZalmeLia.Core.ScanComparison),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Notes",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcClearComparisonOutcome> DtcClearComparisonOutcome => _DtcClearComparisonOutcome ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcClearComparisonOutcome>)Options.GetTypeInfo(typeof(global::ZalmeLia.Core.DtcClearComparisonOutcome));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcClearComparisonOutcome> Create_DtcClearComparisonOutcome(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalmeLia.Core.DtcClearComparisonOutcome>(options, out JsonTypeInfo<global::ZalmeLia.Core.DtcClearComparisonOutcome> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::ZalmeLia.Core.DtcClearComparisonOutcome>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::ZalmeLia.Core.DtcClearComparisonOutcome>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcCode> DtcCode => _DtcCode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcCode>)Options.GetTypeInfo(typeof(global::ZalmeLia.Core.DtcCode));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalmeLia.Core.DtcCode> Create_DtcCode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalmeLia.Core.DtcCode>(options, out JsonTypeInfo<global::ZalmeLia.Core.DtcCode> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalmeLia.Core.DtcCode>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalmeLia.Core.DtcCode((global::System.String)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.String)args[3]),
                    PropertyMetadataInitializer = _ => DtcCodePropInit(options),
                    ConstructorParameterMetadataInitializer = static () => DtcCodeCtorParamInit(),
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalmeLia.Core.DtcCode).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String)}, null),
                    SerializeHandler = DtcCodeSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalmeLia.Core.DtcCode>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
