/*
 * Stores per-document connector settings in a named DataStorage element and reads them back.
 * SetProjectInfo writes the settings inside a transaction and creates the storage if needed. When
 * the storage cannot be edited, it keeps the settings in a static cache keyed by document path
 * instead. GetProjectInfo reads the storage only when that path has no cache entry; otherwise it
 * returns the cached object. Dictionary settings are flattened to "key,value;key,value" strings
 * for storage and parsed back on read. RemoveProjectInfo drops both the cache entry and the
 * storage element.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Utils.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.Revit
{
    public class RevitProject : IRevitProject
    {
        /// <summary>
        /// Static, so entries outlive service instances and are shared by all of them; the key is
        /// the document's PathName.
        /// </summary>
        private static readonly Dictionary<string, RevitProjectInfo> ProjectInfoCache = new Dictionary<string, RevitProjectInfo>();
        public RevitProjectInfo GetProjectInfo(Document document)
        {
            var storage = document.DataStorageByName(RevitProjectInfoStorage.ProjectDataStorageName);
            // A cache entry takes precedence over the storage element, which is read only when
            // nothing is cached for this path. Each read from storage builds a new object and does
            // not add it to the cache.
            if (storage is not null && !ProjectInfoCache.ContainsKey(document.PathName))
            {
                var projectInfoStorage = new RevitProjectInfoStorage(storage);
                return new RevitProjectInfo()
                {
                    ApplicationId = projectInfoStorage.ApplicationId,
                    ProjectId = projectInfoStorage.ProjectId,
                    ProjectName = projectInfoStorage.ProjectName,
                    VentDesignModelId = projectInfoStorage.VentDesignModelId,
                    PipeDesignModelId = projectInfoStorage.PipeDesignModelId,
                    ElectricalDesignModelId = projectInfoStorage.ElectricalDesignModelId,
                    EnergyDesignModelId = projectInfoStorage.EnergyDesignModelId,
                    ProjectCoordinateSystem = projectInfoStorage.ProjectCoordinateSystem,
                    UseTrueNorth = projectInfoStorage.UseTrueNorth,
                    DuctSystems = StringToDictionary(projectInfoStorage.DuctSystems),
                    CircDuctTypes = StringToDictionary(projectInfoStorage.CircDuctTypes),
                    RectDuctTypes = StringToDictionary(projectInfoStorage.RectDuctTypes),
                    DuctInsulationTypes = StringToDictionary(projectInfoStorage.DuctInsulationTypes),
                    PipeSystems = StringToDictionary(projectInfoStorage.PipeSystems),
                    PipeTypes = StringToDictionary(projectInfoStorage.PipeTypes),
                    PipeInsulationTypes = StringToDictionary(projectInfoStorage.PipeInsulationTypes),
                    CableTrayTypes = StringToDictionary(projectInfoStorage.CableTrayTypes)
                };
            }
            else
            {
                // The cache is consulted when no storage element exists or when it holds settings
                // that could not be written to the storage element.
                if (ProjectInfoCache.TryGetValue(document.PathName, out var cachedInfo))
                    return cachedInfo;
                // Null means neither the storage nor the cache holds settings for this document.
                return null;
            }
        }

        public void SetProjectInfo(RevitProjectInfo revitProjectInfo, Document document)
        {
            // A transaction is required because creating or writing the storage element modifies
            // the document.
            using (var t = new Transaction(document, "Set TORLENIX project info"))
            {
                t.Start();
                var storage = document.DataStorageByName(RevitProjectInfoStorage.ProjectDataStorageName);
                if(storage is null)
                    storage = document.Create(RevitProjectInfoStorage.ProjectDataStorageName);

                if (storage is not null)
                {
                    // Without edit permission the settings go only to the cache, and the method
                    // returns before Commit, leaving the transaction uncommitted.
                    if(!document.PermissionToEditElement(storage.Id))
                    {
                        ProjectInfoCache[document.PathName] = revitProjectInfo;
                        return;
                    }
                    // Null strings are replaced with empty strings before storing, and
                    // dictionaries are flattened with DictionaryToString.
                    var projectInfoStorage = new RevitProjectInfoStorage(storage)
                    {
                        ApplicationId = revitProjectInfo.ApplicationId,
                        ProjectId = revitProjectInfo.ProjectId ?? string.Empty,
                        ProjectName = revitProjectInfo.ProjectName ?? string.Empty,
                        VentDesignModelId = revitProjectInfo.VentDesignModelId ?? string.Empty,
                        PipeDesignModelId = revitProjectInfo.PipeDesignModelId ?? string.Empty,
                        ElectricalDesignModelId = revitProjectInfo.ElectricalDesignModelId ?? string.Empty,
                        EnergyDesignModelId = revitProjectInfo.EnergyDesignModelId ?? string.Empty,
                        ProjectCoordinateSystem = revitProjectInfo.ProjectCoordinateSystem,
                        UseTrueNorth = revitProjectInfo.UseTrueNorth,
                        DuctSystems = DictionaryToString(revitProjectInfo.DuctSystems),
                        CircDuctTypes = DictionaryToString(revitProjectInfo.CircDuctTypes),
                        RectDuctTypes = DictionaryToString(revitProjectInfo.RectDuctTypes),
                        DuctInsulationTypes = DictionaryToString(revitProjectInfo.DuctInsulationTypes),
                        PipeSystems = DictionaryToString(revitProjectInfo.PipeSystems),
                        PipeTypes = DictionaryToString(revitProjectInfo.PipeTypes),
                        PipeInsulationTypes = DictionaryToString(revitProjectInfo.PipeInsulationTypes),
                        CableTrayTypes = DictionaryToString(revitProjectInfo.CableTrayTypes)
                    };
                    projectInfoStorage.SaveSettings();
                    // Dropping any cached fallback once the storage holds the settings makes
                    // GetProjectInfo read the stored values again.
                    ProjectInfoCache.Remove(document.PathName);
                    t.Commit();
                }
            }
        }

        public void RemoveProjectInfo(Document document)
        {
            // The cache entry is cleared first, even when the storage is missing or cannot be
            // edited.
            ProjectInfoCache.Remove(document.PathName);
            using (var trans = new Transaction(document, "Remove TORLENIX project info"))
            {
                var storage = document.DataStorageByName(RevitProjectInfoStorage.ProjectDataStorageName);
                if(storage is not null)
                {
                    // Returning before Start means no transaction is opened when the element
                    // cannot be edited.
                    if (!document.PermissionToEditElement(storage.Id))
                        return;
                    trans.Start();
                    storage.Document.Delete(storage.Id);
                    trans.Commit();
                }
            }
        }

        private Dictionary<string, string> StringToDictionary(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    // Example: "A,1;B,2" gives {A:1, B:2}. A segment without a comma, or a
                    // repeated key, throws, and the catch then returns an empty dictionary,
                    // dropping every pair.
                    return str.Split(';').Select(s => s.Split(',')).ToDictionary(x => x[0], x => x[1]);
                }
                catch { }
            }
            return new Dictionary<string, string>();
        }

        private string DictionaryToString(Dictionary<string, string> dict)
        {
            if (dict == null)
                return string.Empty;
            // A null dictionary gives an empty string, and null values are written as empty, e.g.
            // {A:null} gives "A,", which reads back as A with an empty value.
            return string.Join(";", dict.Select(x => $"{x.Key ?? string.Empty},{x.Value ?? string.Empty}"));
        }
    }
}
