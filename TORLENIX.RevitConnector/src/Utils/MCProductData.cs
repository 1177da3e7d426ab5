using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Utils.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils
{
    /// <summary>
    /// The product data block a curve type or a family carries in extensible storage: string values
    /// keyed by the number of their ProductDataField.
    /// </summary>
    public class MCProductData : ElementSettings
    {
        private static readonly Guid SchemaId = new("576debb2-3664-51f1-adb4-98bb7ef55437");
        private const string SchemaName = "BelviLix_TORLENIX_ProductData";

        public MCProductData(MEPCurveType curveType) : base(curveType, GetSchema())
        {
        }

        public MCProductData(Family family) : base(family, GetSchema())
        {
        }

        public string GetValueString(ProductDataField field) => GetValue(((int)field).ToString());

        private static Schema GetSchema()
        {
            var schema = Schema.Lookup(SchemaId);
            if (schema == null)
            {
                var schemaBuilder = new SchemaBuilder(SchemaId);
                schemaBuilder.SetSchemaName(SchemaName);
                schemaBuilder.SetVendorId("MAGI");
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.AddMapField("values", typeof(string), typeof(string));
                schema = schemaBuilder.Finish();
            }

            return schema;
        }
    }
}
