/*
 * Holds export settings in memory as a key-to-object map, so one setter stores any value and typed
 * getters read it back. Each getter returns null when the key is missing or the stored value has
 * another runtime type; for example an int 5 stored under a key reads back as null from
 * GetLongSetting, because a boxed int is not a long.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Export;

namespace TORLENIX.RevitConnector.Services.Export;

public class SettingsService : ISettingsService
{
    private readonly Dictionary<ExportSetting, object> _settings = new();
    
    public void SetSetting(ExportSetting key, object value)
    {
        // Overwrites any earlier value for the same key instead of throwing.
        _settings[key] = value;
    }
    
    public double? GetDoubleSetting(ExportSetting key)
    {
        if (_settings.TryGetValue(key, out var value) && value is double doubleValue)
        {
            return doubleValue;
        }
        return null;
    }

    public bool? GetBooleanSetting(ExportSetting key)
    {
        if (_settings.TryGetValue(key, out var value) && value is bool boolValue)
        {
            return boolValue;
        }
        return null;
    }
    
    public long? GetLongSetting(ExportSetting key)
    {
        if (_settings.TryGetValue(key, out var value) && value is long longValue)
        {
            return longValue;
        }
        return null;
    }
    
    public List<ElementId>? GetElementIdListSetting(ExportSetting key)
    {
        if (_settings.TryGetValue(key, out var value) && value is List<ElementId> elementIdList)
        {
            return elementIdList;
        }
        return null;
    }
}
