/*
 * Keeps the project link and its type and system mappings on a document element through extensible
 * storage, with one text value per setting. Each property reads or writes its value under a fixed
 * key with the base class's GetValue and SetValue. Numbers and booleans are kept as text and
 * parsed on read, falling back to 0 or false. The constructor first gets the schema from
 * GetSchema, which registers it when it is not yet present.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Utils.ExtensibleStorage;
using System;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class RevitProjectInfoStorage : ElementSettings
    {
        /// <summary>
        /// These strings are the keys passed to GetValue and SetValue, so renaming one stops its
        /// property from reading values already stored under the old key.
        /// </summary>
        private readonly string ApplicationIdField = "ApplicationId";
        private readonly string ProjectIdField = "ProjectId";
        private readonly string ProjectNameField = "ProjectName";
        private readonly string VentDesignModelIdField = "VentDesignModelId";
        private readonly string PipeDesignModelIdField = "PipeDesignModelId";
        private readonly string ElectricalDesignModelIdField = "ElectricalDesignModelId";
        private readonly string EnergyDesignModelIdField = "EnergyDesignModelId";

        private readonly string ProjectCoordinateSystemField = "ProjectCoordinateSystem";
        private readonly string UseTrueNorthField = "UseTrueNorth";
        private readonly string DuctSystemsField = "DuctSystems";
        private readonly string CircDuctTypesField = "CircDuctTypes";
        private readonly string RectDuctTypesField = "RectDuctTypes";
        private readonly string DuctInsulationTypesField = "DuctInsulationTypes";
        private readonly string PipeSystemsField = "PipeSystems";
        private readonly string PipeTypesField = "PipeTypes";
        private readonly string PipeInsulationTypesField = "PipeInsulationTypes";
        private readonly string CableTrayTypesField = "CableTrayTypes";

        static string SchemaName = "BelviLix_TORLENIX_Project_Data";
        /// <summary>
        /// Schema.Lookup finds the schema by this GUID alone, so a different GUID would define a
        /// separate schema, and data written under this one would no longer be read.
        /// </summary>
        static System.Guid SchemaId = System.Guid.Parse("a80ee35d-58cc-43cc-bc33-8d4c82734754");

        public static string ProjectDataStorageName = "MC3ProjectData";

        /// <summary>
        /// GetSchema runs before the base constructor, so creating an instance can register the
        /// schema or throw InvalidOperationException.
        /// </summary>
        public RevitProjectInfoStorage(Element element) : base(element, GetSchema()) { }

        /// <summary>
        /// Only a null ProjectId makes this false; an empty string still counts as valid.
        /// </summary>
        public bool IsValid => ProjectId != null;

        public string ProjectId { get => GetValue(ProjectIdField); set => SetValue(ProjectIdField, value); }
        public string ProjectName { get => GetValue(ProjectNameField); set => SetValue(ProjectNameField, value); }
        public string VentDesignModelId { get => GetValue(VentDesignModelIdField); set => SetValue(VentDesignModelIdField, value); }
        public string PipeDesignModelId { get => GetValue(PipeDesignModelIdField); set => SetValue(PipeDesignModelIdField, value); }
        public string ElectricalDesignModelId { get => GetValue(ElectricalDesignModelIdField); set => SetValue(ElectricalDesignModelIdField, value); }
        public string EnergyDesignModelId { get => GetValue(EnergyDesignModelIdField); set => SetValue(EnergyDesignModelIdField, value); }
        public string DuctSystems { get => GetValue(DuctSystemsField); set => SetValue(DuctSystemsField, value); }
        public string CircDuctTypes { get => GetValue(CircDuctTypesField); set => SetValue(CircDuctTypesField, value); }
        public string RectDuctTypes { get => GetValue(RectDuctTypesField); set => SetValue(RectDuctTypesField, value); } 
        public string DuctInsulationTypes { get => GetValue(DuctInsulationTypesField); set => SetValue(DuctInsulationTypesField, value); }
        public string PipeSystems { get => GetValue(PipeSystemsField); set => SetValue(PipeSystemsField, value); }
        public string PipeTypes { get => GetValue(PipeTypesField); set => SetValue(PipeTypesField, value); }
        public string PipeInsulationTypes { get => GetValue(PipeInsulationTypesField); set => SetValue(PipeInsulationTypesField, value); }
        public string CableTrayTypes { get => GetValue(CableTrayTypesField); set => SetValue(CableTrayTypesField, value); }

        /// <summary>
        /// Missing or non-numeric text reads as 0, so a stored 0 and an absent value look the same;
        /// writing stores the number as text, for example 42 becomes "42".
        /// </summary>
        public int ApplicationId
        {
            get
            {
                var valueString = GetValue(ApplicationIdField);
                int value = 0;
                if (int.TryParse(valueString, out value))
                    return value;
                return 0;
            }
            set
            {
                var valueString = Convert.ToString(value);
                SetValue(ApplicationIdField, valueString);
            }
        }
        /// <summary>
        /// Parsed like ApplicationId, with 0 for missing or unreadable text.
        /// </summary>
        public int ProjectCoordinateSystem
        {
            get
            {
                var valueString = GetValue(ProjectCoordinateSystemField);
                int value = 0;
                if (int.TryParse(valueString, out value))
                    return value;
                return 0;
            }
            set
            {
                var valueString = Convert.ToString(value);
                SetValue(ProjectCoordinateSystemField, valueString);
            }
        }

        /// <summary>
        /// Written as "True" or "False" by Convert.ToString; bool.TryParse accepts either in any
        /// letter case, and any other text reads as false.
        /// </summary>
        public bool UseTrueNorth
        {
            get
            {
                var valueString = GetValue(UseTrueNorthField);
                bool value = false;
                if (bool.TryParse(valueString, out value))
                    return value;
                return false;
            }
            set
            {
                var valueString = Convert.ToString(value);
                SetValue(UseTrueNorthField, valueString);
            }
        }

        /// <summary>
        /// Looks the schema up by GUID and builds it only when it is absent, with public read and
        /// write access and a single string-to-string map field named values.
        /// </summary>
        static Schema GetSchema()
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder(SchemaId);
                string vendorId = "VENDORID";
                string documentation = SchemaName;

                builder.SetSchemaName(SchemaName);
                builder.SetVendorId(vendorId);
                builder.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
                builder.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);

                builder.SetDocumentation(documentation);
                FieldBuilder fieldBuilder = builder.AddMapField("values", typeof(string), typeof(string));
                fieldBuilder.SetDocumentation("Data values");
                
                // Any exception from Finish becomes a null schema and then an
                // InvalidOperationException, so callers only ever see that exception type.
                try
                {
                    schema = builder.Finish();
                }
                catch (Exception)
                {
                    schema = null;
                }

                if (schema == null)
                    throw new InvalidOperationException("Schema could not be created.");
            }
            return schema;
        }
    }
}
