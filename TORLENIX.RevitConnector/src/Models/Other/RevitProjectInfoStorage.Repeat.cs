/*
 * Exposes project settings stored on a Revit element through extensible storage, one property per
 * setting, each read and written through the inherited GetValue and SetValue with a string key.
 * Every value is kept as a string. The integer and boolean properties convert on write and parse
 * on read, falling back to 0 or false when the stored text does not parse. GetSchema runs before
 * the base constructor and supplies a schema with a single string-to-string map field, reusing an
 * already registered schema with the same id when there is one.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using TORLENIX.RevitConnector.Utils.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Models.Other
{
    /// <summary>
    /// Model for accessing and currying information about projects in Revit
    /// </summary>
    public class RevitProjectInfoStorage : ElementSettings
    {
        #region Private Fields

        /// <summary>
        /// Each key ties a property to its stored entry, and a property's getter and setter must
        /// use the same key for a written value to read back.
        /// </summary>
        private readonly string ApplicationIdField = "ApplicationId";
        private readonly string ProjectIdField = "ProjectId";
        private readonly string ProjectNameField = "ProjectName";

        private readonly string VentDesignModelIdField = "VentDesignModelId";
        private readonly string PipeDesignModelIdField = "PipeDesignModelId";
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

        public static string ProjectDataStorageName = "MC3ProjectData";

        /// <summary>
        /// Schema.Lookup finds the schema by this id, so the id must stay fixed for data saved
        /// under it to be found again.
        /// </summary>
        private static Guid SchemaId = Guid.Parse("a80ee35d-58cc-43cc-bc33-8d4c82734754");
        private static string SchemaName = "BelviLix_TORLENIX_Project_Data";

        #endregion
        #region Constructors

        /// <summary>
        /// Parameterized constructor to access settings for an element, if present
        /// </summary>
        /// <param name="element"></param>
        public RevitProjectInfoStorage(Element element)
            : base(element, GetSchema())
        {
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Is True if ProjectId has been set
        /// </summary>
        public bool IsValid { get { return ProjectId != null; } }

        /// <summary>
        /// ID for the Project
        /// </summary>
        public string ProjectId
        {
            get
            {
                return GetValue(ProjectIdField);
            }
            set
            {
                SetValue(ProjectIdField, value);
            }
        }

        /// <summary>
        /// Name of the Project
        /// </summary>
        public string ProjectName
        {
            get
            {
                return GetValue(ProjectNameField);
            }
            set
            {
                SetValue(ProjectNameField, value);
            }
        }

        public string VentDesignModelId
        {
            get
            {
                return GetValue(VentDesignModelIdField);
            }
            set
            {
                SetValue(VentDesignModelIdField, value);
            }
        }

        public string PipeDesignModelId
        {
            get
            {
                return GetValue(PipeDesignModelIdField);
            }
            set
            {
                SetValue(PipeDesignModelIdField, value);
            }
        }

        public string EnergyDesignModelId
        {
            get
            {
                return GetValue(EnergyDesignModelIdField);
            }
            set
            {
                SetValue(EnergyDesignModelIdField, value);
            }
        }

        /// <summary>
        /// The type and system lists are held as single strings here, while RevitProjectInfo keeps
        /// them as dictionaries; no conversion between the two is done in this class.
        /// </summary>
        public string DuctSystems
        {
            get
            {
                return GetValue(DuctSystemsField);
            }
            set
            {
                SetValue(DuctSystemsField, value);
            }
        }

        public string CircDuctTypes
        {
            get
            {
                return GetValue(CircDuctTypesField);
            }
            set
            {
                SetValue(CircDuctTypesField, value);
            }
        }


        public string RectDuctTypes
        {
            get
            {
                return GetValue(RectDuctTypesField);
            }
            set
            {
                SetValue(RectDuctTypesField, value);
            }
        }

        public string DuctInsulationTypes
        {
            get
            {
                return GetValue(DuctInsulationTypesField);
            }
            set
            {
                SetValue(DuctInsulationTypesField, value);
            }
        }

        public string PipeSystems
        {
            get
            {
                return GetValue(PipeSystemsField);
            }
            set
            {
                SetValue(PipeSystemsField, value);
            }
        }
        public string PipeTypes
        {
            get
            {
                return GetValue(PipeTypesField);
            }
            set
            {
                SetValue(PipeTypesField, value);
            }
        }

        public string PipeInsulationTypes
        {
            get
            {
                return GetValue(PipeInsulationTypesField);
            }
            set
            {
                SetValue(PipeInsulationTypesField, value);
            }
        }

        public int ApplicationId
        {
            get
            {
                // int.TryParse turns a missing or non-numeric entry into 0, so "42" reads as 42
                // and "abc" reads as 0, and a stored 0 looks the same to callers as no value.
                var value = GetValue(ApplicationIdField);
                int parsedValue = 0;
                if (int.TryParse(value, out parsedValue))
                    return parsedValue;

                return 0;
            }
            set
            {
                // The integer is saved as its text form, which the getter parses back.
                string stringValue = Convert.ToString(value);
                SetValue(ApplicationIdField, stringValue);
            }
        }

        public int ProjectCoordinateSystem
        {
            get
            {
                var value = GetValue(ProjectCoordinateSystemField);
                int parsedValue = 0;
                if (int.TryParse(value, out parsedValue))
                    return parsedValue;

                return 0;
            }
            set
            {
                string stringValue = Convert.ToString(value);
                SetValue(ProjectCoordinateSystemField, stringValue);
            }
        }

        public bool UseTrueNorth
        {
            get
            {
                var value = GetValue(UseTrueNorthField);
                // bool.TryParse accepts "True" or "False" in any letter case, which covers what
                // Convert.ToString writes for a bool; any other text reads as false.
                bool parsedValue = false;
                if (bool.TryParse(value, out parsedValue))
                    return parsedValue;

                return false;
            }
            set
            {
                string stringValue = Convert.ToString(value);
                SetValue(UseTrueNorthField, stringValue);
            }
        }

        #endregion
        #region

        /// <summary>
        /// Called from the constructor initializer, so it runs before the base class receives the
        /// element. Schema.Lookup returns a schema already registered in the session under
        /// SchemaId, and a new one is built only when none exists.
        /// </summary>
        private static Schema GetSchema()
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder(SchemaId);
                var vendorId = "MAGI";
                var documentation = SchemaName;

                builder.SetSchemaName(SchemaName);
                builder.SetVendorId(vendorId);
                // Public read and write access lets code from any vendor read and change this
                // data.
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetDocumentation(documentation);

                // One map field named "values" holds every setting as a string key mapped to a
                // string value, so adding a setting needs only a new key, not a schema change.
                var fieldBuilder = builder.AddMapField("values", typeof(string), typeof(string));
                fieldBuilder.SetDocumentation("Data values");

                // A failed Finish ends in the InvalidOperationException below, so constructing
                // this class throws instead of continuing without a schema.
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

        #endregion
    }
}
