using Autodesk.Revit.DB;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Resources;
using System.IO;

namespace TORLENIX.RevitConnector.Utils
{
    /// <summary>
    /// Utility class for handling Revit element parameters.
    /// </summary>
    public static class RevitParameterUtils
    {
        /// <summary>
        /// Checks if a parameter exists in the element's parameter list.
        /// </summary>
        /// <param name="element">Revit element</param>
        /// <param name="parameterName">Parameter name</param>
        /// <returns>True if parameter exists, false otherwise</returns>
        public static bool ParameterExists(Element element, string parameterName)
        {
            // LookupParameter matches by name only and returns the first match, so a shared and a
            // project parameter with the same name both count here.
            return element.LookupParameter(parameterName) != null;
        }


        /// <summary>
        /// Checks if a parameter exists in the element's parameter list.
        /// Handles both project parameters and shared parameters with GUID.
        /// </summary>
        /// <param name="element">Revit element</param>
        /// <param name="parameter">Shared Parameter</param>
        /// <returns>True if parameter exists, false otherwise</returns>
        public static bool ParameterExists(Element element, Guid parameter)
        {
            // This first lookup by GUID is a quick early exit; the loop below still requires the
            // match to be a shared parameter.
            var elementParameter = element.get_Parameter(parameter);
            if (elementParameter == null) return false;

            // Get all element parameters
            var parameterList = element.Parameters;

            // Check if the parameter is a shared parameter and matches the provided GUID
            foreach (Parameter param in parameterList)
            {

                // The IsShared test comes before GUID, because GUID is only read on shared
                // parameters and throws on any other.
                if (param != null && param.IsShared && param.GUID == parameter)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>parameter value</returns>
        public static bool GetBooleanParameter(Element element, BuiltInParameter parameter, bool defaultValue)
        {
            // A missing parameter, an empty value or a non-integer storage type all give
            // defaultValue, never an exception.
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Integer)
            {
                // Any integer other than 1 reads as false, including values such as 2 or -1.
                return elementParameter.AsInteger() == 1;
            }
            return defaultValue;
        }


        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>parameter value</returns>
        public static int GetIntegerParameter(Element element, BuiltInParameter parameter, int defaultValue)
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Integer)
            {
                return elementParameter.AsInteger();
            }
            return defaultValue;

        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>parameter value</returns>
        public static int GetIntegerParameter(Element element, string parameter, int defaultValue = 0)
        {
            var elementParameter = element.LookupParameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Integer)
            {
                return elementParameter.AsInteger();
            }

            return defaultValue;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>parameter value</returns>
        public static string GetStringParameter(Element element, BuiltInParameter parameter, string defaultValue = "")
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.String)
            {
                // AsString can still return null or an empty string here, even though HasValue is
                // true; defaultValue is used only when the parameter is missing or not a string.
                return elementParameter.AsString();
            }
            return defaultValue;
        }

        /// <summary>
        /// Get value from shared parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>parameter value</returns>
        public static string GetStringParameter(Element element, Guid parameter, string defaultValue = "")
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.String)
            {
                return elementParameter.AsString();
            }
            return defaultValue;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>parameter value</returns>
        public static string GetStringParameter(Element element, string parameter, string defaultValue = "")
        {
            // A name lookup hits the first parameter with this name, so a duplicate name can
            // return a different parameter than the GUID overload would.
            var elementParameter = element.LookupParameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.String)
            {
                return elementParameter.AsString();
            }

            return defaultValue;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>parameter value</returns>
        public static double GetDoubleParameter(Element element, BuiltInParameter parameter, double defaultValue)
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Double)
            {
                // The value stays in internal units (feet for lengths); use an overload that takes
                // a unit when a display unit is needed.
                return elementParameter.AsDouble();
            }
            return defaultValue;
        }

        /// <summary>
        /// Get value from shared parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>parameter value</returns>
        public static double GetDoubleParameter(Element element, Guid parameter, double defaultValue)
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Double)
            {
                return elementParameter.AsDouble();
            }

            return defaultValue;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="unitTypeId"></param>
        /// <param name="defaultValue"></param>
        /// <returns>converted value</returns>
        public static double GetDoubleParameter(Element element, string parameter, ForgeTypeId unitTypeId, double defaultValue)
        {
            var elementParameter = element.LookupParameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Double)
            {
                // The value is converted from internal units into unitTypeId. The unit must suit
                // the parameter's spec, for example square metres for an area.
                return RevitUnitUtils.ConvertFromInternalUnits(elementParameter.AsDouble(), unitTypeId);
            }
            return defaultValue;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="unitTypeId"></param>
        /// <param name="defaultValue"></param>
        /// <returns>converted value</returns>
        public static double GetDoubleParameter(Element element, BuiltInParameter parameter, ForgeTypeId unitTypeId, double defaultValue)
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Double)
            {
                return RevitUnitUtils.ConvertFromInternalUnits(elementParameter.AsDouble(), unitTypeId);
            }
            return defaultValue;
        }

        /// <summary>
        /// Get value from shared parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="unitTypeId"></param>
        /// <param name="defaultValue"></param>
        /// <returns>converted value</returns>
        public static double GetDoubleParameter(Element element, Guid parameter, ForgeTypeId unitTypeId, double defaultValue = 0)
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Double)
            {
                return RevitUnitUtils.ConvertFromInternalUnits(elementParameter.AsDouble(), unitTypeId);
            }

            return defaultValue;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>converted value</returns>
        public static double GetDoubleLengthParameterMm(Element element, BuiltInParameter parameter, double defaultValue = 0)
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Double)
            {
                // Returns millimetres. For example, an internal 1.0 ft becomes 304.8.
                return RevitUnitUtils.ConvertFromInternalUnitsLengthMm(elementParameter.AsDouble());
            }

            return defaultValue;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="defaultValue"></param>
        /// <returns>converted value</returns>
        public static double GetDoubleAreaParameterM2(Element element, BuiltInParameter parameter, double defaultValue)
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.Double)
            {
                // Despite its name, this converts to square metres, so it only suits area
                // parameters. For example, 10.7639 sq ft becomes about 1.0 m².
                return RevitUnitUtils.ConvertFromInternalUnitsVolumeM2(elementParameter.AsDouble());
            }

            return defaultValue;
        }

        /// <summary>
        /// Get value from parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <returns>parameter value</returns>
        public static ElementId GetElementIdParameter(Element element, BuiltInParameter parameter)
        {
            var elementParameter = element.get_Parameter(parameter);
            // Check if the parameter exists and has a valid value
            if (elementParameter != null && elementParameter.HasValue && elementParameter.StorageType == StorageType.ElementId)
            {
                return elementParameter.AsElementId();
            }

            // Null means missing, empty or not an ElementId, which is not the same as
            // ElementId.InvalidElementId.
            return null;
        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetElementIdParameter(Element element, BuiltInParameter parameter, ElementId value)
        {
            var elementParameter = element.get_Parameter(parameter);
            // When the parameter is missing, nothing is written and nothing is reported. Set also
            // needs an open transaction on the document.
            elementParameter?.Set(value);
        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetElementIdParameter(Element element, string parameterName, ElementId value)
        {
            Parameter parameter = element.LookupParameter(parameterName);
            // Set returns false on a read-only parameter or a wrong storage type, and that result
            // is discarded here.
            parameter?.Set(value);
        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetStringParameter(Element element, BuiltInParameter parameter, string value)
        {
            var elementParameter = element.get_Parameter(parameter);
            elementParameter?.Set(value);
        }

        /// <summary>
        /// Set value to shared parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetStringParameter(Element element, Guid parameter, string value)
        {
            var elementParameter = element.get_Parameter(parameter);
            elementParameter?.Set(value);
        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetIntegerParameter(Element element, BuiltInParameter parameter, int value)
        {
            var elementParameter = element.get_Parameter(parameter);
            elementParameter?.Set(value);
        }


        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetStringParameter(Element element, string parameterName, string value)
        {
            Parameter parameter = element.LookupParameter(parameterName);
            parameter?.Set(value);

        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetIntegerParameter(Element element, string parameterName, int value)
        {
            Parameter parameter = element.LookupParameter(parameterName);
            parameter?.Set(value);

        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetDoubleParameter(Element element, BuiltInParameter parameter, double value)
        {
            var elementParameter = element.get_Parameter(parameter);
            elementParameter?.Set(value);
        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetDoubleParameter(Element element, Guid parameter, double value)
        {
            var elementParameter = element.get_Parameter(parameter);
            elementParameter?.Set(value);
        }


        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetDoubleParameter(Element element, BuiltInParameter parameter, double value, ForgeTypeId unit)
        {

            var elementParameter = element.get_Parameter(parameter);

            if (unit != null)
            {
                // With a unit, the value is read as being in that unit and converted to internal
                // units. For example, 1000 in millimetres becomes about 3.2808 ft.
                elementParameter?.Set(RevitUnitUtils.ConvertToInternalUnits(value, unit));
            }
            else
            {
                // With a null unit, the value must already be in internal units.
                elementParameter?.Set(value);
            }
        }


        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetDoubleParameter(Element element, Guid parameter, double value, ForgeTypeId unit)
        {

            var elementParameter = element.get_Parameter(parameter);
            if (unit != null)
            {
                elementParameter?.Set(RevitUnitUtils.ConvertToInternalUnits(value, unit));
            }
            else
            {
                elementParameter?.Set(value);
            }
        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetDoubleFamilyParameter(Element element, string parameterName, double value, ForgeTypeId unit)
        {
            Parameter parameter = element.LookupParameter(parameterName);
            if (unit != null)
            {
                // The same rule as above: a null unit means the value is already in internal
                // units.
                parameter?.Set(RevitUnitUtils.ConvertToInternalUnits(value, unit));
            }
            else
            {
                parameter?.Set(value);
            }
        }

        /// <summary>
        /// Set value to parameter
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void SetDoubleFamilyParameter(Element element, string parameterName, double value)
        {
            Parameter parameter = element.LookupParameter(parameterName);
            // There is no conversion, so the value must be in internal units.
            parameter?.Set(value);
        }

        /// <summary>
        /// Adds a shared project parameter and binds it to a category.
        /// </summary>
        /// <param name="document">Revit document</param>
        /// <param name="parameter">The GUID of a shared parameter</param>
        /// <param name="group">The group for a parameter</param>
        /// <param name="isType">True to for type parameter</param>
        /// <param name="builtInCategory">The category to add parameter to</param>
        /// <param name="result">Result object containing result messages</param>
        /// <returns>True if parameter was added successfully.</returns>
        public static bool AddSharedProjectParameter(Document document, Guid parameter, ForgeTypeId group, bool isType, BuiltInCategory builtInCategory, out OperationResult result)
        {
            result = new();
            // The user's shared parameter file path is saved so it can be put back in the finally
            // block, whatever the outcome.
            var tmpPath = document.Application.SharedParametersFilename;
            // The definitions are read from a file in the add-in's data folder, not from whatever
            // file the user has set.
            string parametersFile = Path.Combine(RevitConnector.Instance.DataFolderPath, "TORLENIX_Revit_Connector_Parameters.txt");
            if (!File.Exists(parametersFile))
            {
                result.AddResultMessage(Localizations.Error_SharedParamFileMissing, 0, ResultType.Error);
                return false;
            }

            // OpenSharedParameterFile only reads the file set on the Application, so the path is
            // swapped for the duration of the lookup.
            document.Application.SharedParametersFilename = parametersFile;
            try
            {

                // This can return null when the file cannot be parsed. Dereferencing it then lands
                // in the generic catch as an invalid-file error.
                var definitionFile = document.Application.OpenSharedParameterFile();
                foreach (var defGroup in definitionFile.Groups)
                {
                    foreach (var def in defGroup.Definitions)
                    {
                        if (def is ExternalDefinition extDef)
                        {
                            if (extDef.GUID.Equals(parameter))
                            {
                                // Returning from inside the try still runs the finally block, so
                                // the user's path is restored on success too. On this path, result
                                // gets no message when binding fails.
                                return BindToCategory(document, extDef, group, isType, builtInCategory);
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                result.AddResultMessage(Localizations.Error_SharedParamFailed, 0, ResultType.Error);
                result.AddResultMessage(ex.Message, 0, ResultType.Error);
                return false;
            }
            catch (Exception ex)
            {
                result.AddResultMessage(Localizations.Error_SharedParamFileInvalid, 0, ResultType.Error);
                result.AddResultMessage(ex.Message, 0, ResultType.Error);
                return false;
            }
            finally
            {
                // This restores the user's setting on every path, including early returns and
                // exceptions.
                document.Application.SharedParametersFilename = tmpPath;
            }

            // This is reached only when no definition in the file has the requested GUID.
            result.AddResultMessage(Localizations.Error_SharedParamMissing + " (" + parameter.ToString()+")", 0, ResultType.Error);
            return false;
        }

        /// <summary>
        /// Bind a shared parameter definition to a category in a Revit document.
        /// If the parameter is already bound, it attempts to add the category to the existing binding.
        /// If it is not, it creates a new binding for the specified category.
        /// </summary>
        /// <param name="document">The Revit document in which the parameter is being bound.</param>
        /// <param name="extDef">The external definition of the shared parameter to bind.</param>
        /// <param name="group">The forge type ID of the parameter group to which the parameter belongs.</param>
        /// <param name="isType">Specifies whether the binding is for a type parameter (if true) or an instance parameter (if false).</param>
        /// <param name="builtInCategory">The built-in category to which the parameter will be bound.</param>
        /// <remarks>
        /// If the parameter is already defined in the document, the method retrieves the existing binding
        /// and checks if the specified category is already included. If not, it adds the category and
        /// reinserts the binding. If no existing binding exists, a new binding is created for the specified category
        /// and the parameter group is set based on the provided parameters.
        /// </remarks>
        public static bool BindToCategory(Document document, ExternalDefinition extDef, ForgeTypeId group, bool isType,
            BuiltInCategory builtInCategory)
        {
            // Settings.Categories can return null for a built-in category that is not present in
            // the document.
            var category = document.Settings.Categories[builtInCategory];
            // Some categories cannot take project parameters, and binding to one of them would
            // fail.
            if (category == null || !category.AllowsBoundParameters)
            {
                return false;
            }

            try
            {
                // Contains matches by definition. An existing binding is extended so that the
                // categories it already has are not replaced.
                if (document.ParameterBindings.Contains(extDef))
                {
                    if (!AddToExistingBinding(document, extDef, group, category))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!CreateNewBinding(document, extDef, group, isType, category))
                    {
                        return false;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return false;
            }

            return true;
        }

        private static bool AddToExistingBinding(Document document, ExternalDefinition extDef, ForgeTypeId group,
            Category category)
        {
            bool result = true;
            // Both instance and type bindings derive from ElementBinding, so this rejects only
            // unexpected binding kinds.
            if (document.ParameterBindings[extDef] is not ElementBinding elementBinding)
            {
                return false;
            }

            // When the category is already bound, nothing is changed and the result stays true.
            if (!elementBinding.Categories.Contains(category))
            {
                bool varyParam = false;
                InternalDefinition internalDefinition = null;
                SharedParameterElement paramType = SharedParameterElement.Lookup(document, extDef.GUID);
                if (paramType != null)
                {
                    internalDefinition = paramType.GetDefinition();
                    if (internalDefinition != null)
                    {
                        // The vary-between-groups flag is switched off for the ReInsert and set
                        // back afterwards. The order matters: it is cleared before the insert and
                        // restored after.
                        varyParam = internalDefinition.VariesAcrossGroups;
                        if (varyParam)
                        {
                            internalDefinition.SetAllowVaryBetweenGroups(document, false);
                        }
                    }
                }

                elementBinding.Categories.Insert(category);
                // ReInsert keeps the existing instance or type kind, so the isType argument does
                // not apply on this path.
                result = document.ParameterBindings.ReInsert(extDef, elementBinding, group);
                if (internalDefinition != null)
                {
                    if (varyParam)
                    {
                        // The flag is restored even when ReInsert returned false. It is not
                        // restored, though, if ReInsert throws.
                        internalDefinition.SetAllowVaryBetweenGroups(document, true);
                    }
                }
            }

            return result;
        }

        private static bool CreateNewBinding(Document document, ExternalDefinition extDef, ForgeTypeId group,
            bool isType, Category category)
        {
            // A new set holds only this category; other categories are added later through the
            // existing-binding path.
            CategorySet categoryset = document.Application.Create.NewCategorySet();
            categoryset.Insert(category);
            BindingMap bindingMap = document.ParameterBindings;
            if (isType)
            {
                var typeBinding = document.Application.Create.NewTypeBinding(categoryset);
                // Insert returns false when the definition is already bound. The caller checked
                // Contains beforehand, so this mainly signals an API failure.
                if (!bindingMap.Insert(extDef, typeBinding, group))
                {
                    return false;
                }

            }
            else
            {
                var instanceBinding = document.Application.Create.NewInstanceBinding(categoryset);
                if (!bindingMap.Insert(extDef, instanceBinding, group))
                {
                    return false;
                }
            }

            return true;

        }

    }
}
