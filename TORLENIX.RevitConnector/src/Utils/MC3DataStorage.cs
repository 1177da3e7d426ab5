/*
 * Ties one Revit element to named string values kept in Revit extensible storage. Each property
 * passes its field-name constant as the key to the inherited GetValue or SetValue. The constructor
 * gets the schema from GetSchema before the base class sees the element. That schema is looked up
 * by a fixed id and built only when it is not yet registered.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using TORLENIX.RevitConnector.Utils.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils
{
    public class MC3DataStorage : ElementSettings
    {

        public static string ProjectDataStorageName = "MC3Data";

        /// <summary>
        /// Lookup and SchemaBuilder both use this id, so a changed id would not find a schema
        /// registered under the old one and would build a new one.
        /// </summary>
        private static Guid SchemaId = Guid.Parse("a90ce25d-53cc-a3cc-bcc3-8d4c84538282");
        private static string SchemaName = "BelviLix_TORLENIX_Data";


        /// <summary>
        /// These names are keys, not schema fields: the schema built below declares only the single
        /// "values" string-to-string map.
        /// </summary>
        public static readonly string MC3GuidField = "MC3Guid";
        public static readonly string LinkedElementIdField = "LinkedElementId";
        public static readonly string PermalinkField = "Permalink";
        public static readonly string FamilyCodeField = "FamilyCode";

        public static readonly string DesignModelIdField = "DesignModelId";

        /// <summary>
        /// GetSchema runs first, so a schema that cannot be built throws InvalidOperationException
        /// here before any value is read.
        /// </summary>
        public MC3DataStorage(Element element) : base(element, GetSchema())
        {
        }

        public string MC3Guid
        {
            get => GetValue(MC3GuidField);
            set => SetValue(MC3GuidField, value);
        }

        public string LinkedElementId
        {
            get => GetValue(LinkedElementIdField);
            set => SetValue(LinkedElementIdField, value);
        }

        public string Permalink
        {
            get => GetValue(PermalinkField);
            set => SetValue(PermalinkField, value);
        }

        public string FamilyCode
        {
            get => GetValue(FamilyCodeField);
            set => SetValue(FamilyCodeField, value);
        }


        public string DesignModelId
        {
            get => GetValue(DesignModelIdField);
            set => SetValue(DesignModelIdField, value);
        }



        private static Schema GetSchema()
        {

            // A registered schema is reused, so the builder runs only when no schema with this id
            // is registered yet.
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
            if (schema == null)
            {
                var schemaBuilder = new SchemaBuilder(SchemaId);
                const string vendor = "MAGI";
                string documentation = SchemaName;
                schemaBuilder.SetSchemaName(SchemaName);
                schemaBuilder.SetVendorId(vendor);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetDocumentation(documentation);

                var fieldValuesBuilder = schemaBuilder.AddMapField("values", typeof(string), typeof(string));
                fieldValuesBuilder.SetDocumentation("Data values");

                // Any failure in Finish is turned into null, so the single
                // InvalidOperationException below reports it and the original exception is
                // dropped.
                try
                {
                    schema = schemaBuilder.Finish();
                }
                catch (Exception)
                {
                    schema = null;
                }

                if (schema == null)
                {
                    throw new InvalidOperationException("Schema could not be created.");
                }
            }

            return schema;
        }


    }
}
