/*
 * Reads and writes service objects as JSON, with special handling for the unitProps key. Reading
 * loads the token into a JObject and takes out unitProps. The serializer then populates the
 * remaining members, and unitProps goes to UnitProperties when it is an object or to UnitProps
 * when it is an array. Writing walks the public properties by reflection, skips both unit members,
 * and appends unitProps only from a non-empty UnitProps list.
 */
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TORLENIX.QuariLia.ApiClient.Serialization
{
    public class McServiceObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches McServiceObject and every type derived from it.
            return typeof(McServiceObject).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var jObject = JObject.Load(reader);
            // An instance already supplied by the serializer is filled in place; otherwise
            // objectType needs a parameterless constructor.
            var serviceObject = existingValue as McServiceObject ?? Activator.CreateInstance(objectType) as McServiceObject;

            if (serviceObject == null)
            {
                throw new JsonSerializationException("Unable to create instance of " + objectType.FullName + ".");
            }

            PopulateServiceObject(serializer, jObject, serviceObject);

            return serviceObject;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var serviceObject = (McServiceObject)value;
            var jObject = new JObject();

            foreach (PropertyInfo prop in value.GetType().GetProperties())
            {
                // Both unit members are skipped here, and UnitProperties is never written, so an
                // object-shaped unitProps that was read in is not written back.
                if (prop.Name == "UnitProps" || prop.Name == "UnitProperties")
                {
                    continue; // explicit handling below
                }

                var propVal = prop.GetValue(value);
                if (propVal != null || serializer.NullValueHandling == NullValueHandling.Include)
                {
                    var jsonProperty = prop.GetCustomAttributes(typeof(JsonPropertyAttribute), true).FirstOrDefault() as JsonPropertyAttribute;
                    // The JsonProperty name wins; without one, the CLR name is used unchanged and
                    // the contract resolver is not consulted.
                    var propName = jsonProperty?.PropertyName ?? prop.Name;

                    jObject.Add(propName, propVal == null ? JValue.CreateNull() : JToken.FromObject(propVal, serializer));
                }
            }

            if (serviceObject.UnitProps != null && serviceObject.UnitProps.Count > 0)
            {
                jObject.Add("unitProps", JToken.FromObject(serviceObject.UnitProps, serializer));
            }

            jObject.WriteTo(writer);
        }

        internal static void PopulateServiceObject(JsonSerializer serializer, JObject jObject, McServiceObject serviceObject)
        {
            var unitPropsToken = jObject["unitProps"];
            // Removed before Populate so the serializer never binds its varying shape; this also
            // alters the caller's JObject.
            jObject.Remove("unitProps");

            serializer.Populate(jObject.CreateReader(), serviceObject);

            // A unitProps token of any other type, such as null or a string, leaves both unit
            // members untouched.
            if (unitPropsToken != null)
            {
                if (unitPropsToken.Type == JTokenType.Object)
                {
                    serviceObject.UnitProperties = unitPropsToken.ToObject<UnitProperties>(serializer);
                }
                else if (unitPropsToken.Type == JTokenType.Array)
                {
                    serviceObject.UnitProps = unitPropsToken.ToObject<List<McProperty>>(serializer) ?? new List<McProperty>();
                }
            }
        }
    }
}
