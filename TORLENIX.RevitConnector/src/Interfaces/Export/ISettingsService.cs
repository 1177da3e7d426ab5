/*
 * Stores export settings by ExportSetting key; the typed getters return nullable values, and the
 * element id getter returns a list.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Enums;

namespace TORLENIX.RevitConnector.Interfaces.Export;

public interface ISettingsService
{
    void SetSetting(ExportSetting key, object value);

    double? GetDoubleSetting(ExportSetting key);
    
    bool? GetBooleanSetting(ExportSetting key);
    
    long? GetLongSetting(ExportSetting key);
    
    List<ElementId> GetElementIdListSetting(ExportSetting key);
}
