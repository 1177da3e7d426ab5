/*
 * Reads an IMC3Entity from JSON as the concrete class its entityType names; an mcServiceUnit is
 * chosen by its fncId, and a component with ELEC_* services is an electrical component. Service
 * objects are then read by McServiceObjectConverter (registered beside this one). Writing is left
 * to the serializer, which writes the runtime type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORLENIX.QuariLia.ApiClient.Enums.Common;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.ApiClient.Model.Structures;

namespace TORLENIX.QuariLia.ApiClient.Client
{
    /// <summary>
    /// Json.NET uses this converter only for members declared as IMC3Entity: it picks a concrete
    /// class from the buffered JSON and hands the same JSON back to the serializer as that class.
    /// Because CanConvert matches IMC3Entity exactly, the inner call for the concrete class does
    /// not come back here, so the read does not recurse.
    /// </summary>
    public class McEntityConverter : JsonConverter
    {
        /// <summary>
        /// Maps the entityType text to the class to build, and the lookup is case-sensitive, so
        /// 'mcwall' is unknown. mcServiceUnit has no entry; GetEntityClass resolves it through
        /// ServiceUnitTypes before this table is consulted.
        /// </summary>
        public static readonly Dictionary<string, Type> EntityTypes = new Dictionary<string, Type>
        {
            ["mcBuildingStorey"] = typeof(McBuildingStorey),
            ["mcSpace"] = typeof(McSpace),
            ["mcSpaceDef"] = typeof(McSpaceDefinition),
            ["mcModelHdr"] = typeof(McModelHdr),
            ["mcSrvRoute"] = typeof(McServiceRoute),
            ["mcCableTraySeries"] = typeof(McCableTraySeries),
            ["mcCableTraySeg"] = typeof(McCableTraySegment),
            ["mcVentNetwork"] = typeof(McVentNetwork),
            ["mcVentSeg"] = typeof(McVentSegment),
            ["mcVentFit"] = typeof(McVentFitting),
            ["mcVentCom"] = typeof(McVentComponent),
            ["mcVentTrm"] = typeof(McVentTerminal),
            ["mcAHU"] = typeof(McAhu),
            ["mcClimateBeam"] = typeof(McClimateBeam),
            ["mcFCU"] = typeof(McFanCoilUnit),
            ["mcPipeNetwork"] = typeof(McPipeNetwork),
            ["mcPipeSeg"] = typeof(McPipeSegment),
            ["mcPipeFit"] = typeof(McPipeFitting),
            ["mcPipeMfd"] = typeof(McPipeManifold),
            ["mcPipeCom"] = typeof(McPipeComponent),
            ["mcPipeTrm"] = typeof(McPipeTerminal),
            ["mcPipeShunt"] = typeof(McPipeShunt),
            ["mcHCU"] = typeof(McPipeHCU),
            ["mcDrgeNetwork"] = typeof(McDrainageNetwork),
            ["mcDrgeSeg"] = typeof(McDrainageSegment),
            ["mcDrgeFit"] = typeof(McDrainageFitting),
            ["mcDrgeCom"] = typeof(McDrainageComponent),
            ["mcDrgeTrm"] = typeof(McDrainageTerminal),
            ["mcWall"] = typeof(McWall),
            ["mcBeam"] = typeof(McBeam),
            ["mcColumn"] = typeof(McColumn),
            ["mcCurtainWall"] = typeof(McCurtainWall),
            ["mcRoof"] = typeof(McRoof),
            ["mcSlab"] = typeof(McSlab),
            ["mcStair"] = typeof(McStair),
            ["mcWindow"] = typeof(McUnconnectedWindow),
            ["mcDoor"] = typeof(McUnconnectedDoor),
        };

        /// <summary>
        /// The keys are the enum member names produced by nameof, so fncId must spell the member
        /// exactly, such as SU_AHU. RT_ROOT and BS_ROOT both give McRiser.
        /// </summary>
        public static readonly Dictionary<string, Type> ServiceUnitTypes = new Dictionary<string, Type>
        {
            [nameof(ServiceFunctionId.SU_AHU)] = typeof(McServiceAhu),
            [nameof(ServiceFunctionId.SU_HUNIT)] = typeof(McServiceHeatingUnit),
            [nameof(ServiceFunctionId.SU_CUNIT)] = typeof(McServiceCoolingUnit),
            [nameof(ServiceFunctionId.SU_COM)] = typeof(McServiceComponent),
            [nameof(ServiceFunctionId.SU_SWB)] = typeof(McServiceSwitchboard),
            [nameof(ServiceFunctionId.SP_ZONE)] = typeof(McServiceArea),
            [nameof(ServiceFunctionId.RT_ROOT)] = typeof(McRiser),
            [nameof(ServiceFunctionId.BS_ROOT)] = typeof(McRiser),
        };

        /// <summary>
        /// Returning false keeps the serializer from ever calling WriteJson, so the throw below is
        /// not reached through it.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IMC3Entity);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // Buffers the whole object so entityType can be read wherever it sits among the
            // properties, and CreateReader then replays it from the start. A token that is not an
            // object, such as an array, makes Load throw.
            var jObject = JObject.Load(reader);
            // A missing or null entityType property gives null here, which GetEntityClass turns
            // into a JsonSerializationException.
            var entityType = (string)jObject["entityType"];
            return serializer.Deserialize(jObject.CreateReader(), GetEntityClass(entityType, jObject));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private static Type GetEntityClass(string entityType, JObject jObject)
        {
            if (entityType == "mcServiceUnit")
            {
                // A missing fncId becomes the empty string, which matches no key. So it, like any
                // unlisted fncId, falls back to McServiceObject instead of failing.
                var functionId = (string)jObject["fncId"] ?? string.Empty;
                if (!ServiceUnitTypes.TryGetValue(functionId, out var unitType))
                {
                    return typeof(McServiceObject);
                }
                // Example: fncId SU_COM with services [{"serviceId":"ELEC_A"}] gives
                // McServiceElecComponent. The result stays McServiceComponent when services is
                // missing, is not an array, or has no serviceId starting with the case-sensitive
                // ELEC_ prefix. An entry without serviceId counts as no match.
                if (unitType == typeof(McServiceComponent)
                    && jObject["services"] is JArray services
                    && services.Any(s => ((string)s["serviceId"])?.StartsWith("ELEC_", StringComparison.Ordinal) == true))
                {
                    return typeof(McServiceElecComponent);
                }
                return unitType;
            }

            // The null test comes first because TryGetValue throws on a null key. Unlike an
            // unlisted fncId, an unknown entityType has no fallback and stops the whole read.
            if (entityType == null || !EntityTypes.TryGetValue(entityType, out var type))
            {
                throw new JsonSerializationException("Unknown entityType '" + entityType + "'.");
            }
            return type;
        }
    }
}
