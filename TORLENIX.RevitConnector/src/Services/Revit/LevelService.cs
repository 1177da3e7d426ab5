/*
 * Turns the document's Revit levels into building-storey records and resolves which storey an
 * element belongs to, by level id, level parameters or elevation. ExtractBuildingStories builds
 * the records from levels sorted by elevation. GetBuildingStories caches those records per
 * document path without a transform, while GetTransformedBuildingStories applies the active
 * project transform on every call. ValidateDesignModelStories matches design-model storeys to
 * levels by elevation and stores the level-id map that GetDesignModelStoreyOfElement and
 * GetDesignModelStoreyById read later; without it, GetDesignModelStoreyMap maps the document's own
 * storeys. CreateAndUpdateLevelsAndPlanViews and SetLevelNames change levels, names and stored
 * GUIDs, which Revit only allows inside an open transaction.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using System.Diagnostics.CodeAnalysis;

namespace TORLENIX.RevitConnector.Services.Revit;

public class LevelService : ILevelService
{
    private readonly IReportService _reportService;
    /// <summary>
    /// Untransformed storeys per Document.PathName, added by GetBuildingStories on the first
    /// request for that path. Nothing in this class removes entries, so they last as long as the
    /// service.
    /// </summary>
    private readonly Dictionary<string, List<BuildingStoreyData>> _cachedLevels = new();
    /// <summary>
    /// Per document path, maps a building-model level id to the design-model storey assigned to it.
    /// ValidateDesignModelStories overwrites the entry; GetDesignModelStoreyMap fills it only when
    /// it is missing.
    /// </summary>
    private readonly Dictionary<string, Dictionary<ElementId, BuildingStoreyData>> _cachedDesignModelStoreyMap = new();
    /// <summary>
    /// Chosen floor plan view id per level. A null value records that the level has no floor plan,
    /// so the view search is not repeated.
    /// </summary>
    private readonly Dictionary<ElementId, ElementId?> _cachedPlanViewsForLevels = new();

    public LevelService(IReportService reportService)
    {
        _reportService = reportService;
    }

    /// <summary>
    /// Levels are sorted ascending by Elevation, so index + 1 is the next level up. RoomHeightM is
    /// that gap in metres, rounded to 3 decimals; the top level gets 3. For example, levels at
    /// internal elevations 0 and 10 feet give 3.048 m and StoreyHeight_mm 3048. Position.Z comes
    /// from ProjectElevation, not from the Elevation difference.
    /// </summary>
    public List<BuildingStoreyData> ExtractBuildingStories(Document document, Transform? transform)
    {
        List<Level> orderedLevels = new FilteredElementCollector(document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(level => level.Elevation)
            .ToList();

        List<BuildingStoreyData> buildingStories = orderedLevels.Select((level, index) =>
        {
            string storeyElementExportId = RevitUtils.GetElementExportId(level);
            // Only the height is carried, as a point on the z axis, so the transform can shift and
            // rotate it. The transformed X and Y are dropped, because Position keeps X and Y at 0.
            XYZ levelElevation = new(0, 0, level.ProjectElevation);

            if (transform != null)
                levelElevation = transform.OfPoint(levelElevation);

            // EntityId and IfcGuid both hold the level's export id, which GetStoreyByIdOrPosition
            // and GetDesignModelStoreyById later match on. Z is in millimetres, rounded to 3
            // decimals.
            var buildingStorey = new McBuildingStorey
            {
                EntityId = storeyElementExportId,
                EntityName = level.Name,
                IfcGuid = storeyElementExportId,
                RoomHeightM =
                    index < orderedLevels.Count - 1
                    ? Math.Round(RevitUnitUtils.ConvertFromInternalUnits(orderedLevels[index + 1].Elevation - level.Elevation, UnitTypeId.Meters), 3)
                    : 3,
                Position = new()
                {
                    X = 0,
                    Y = 0,
                    Z = RevitUnitUtils.ConvertFromInternalUnitsLengthMm(levelElevation.Z, 3)
                }
            };

            return new BuildingStoreyData(
                buildingStorey,
                level,
                isBuildingStorey: RevitParameterUtils.GetBooleanParameter(level, BuiltInParameter.LEVEL_IS_BUILDING_STORY, true),
                isStructural: RevitParameterUtils.GetBooleanParameter(level, BuiltInParameter.LEVEL_IS_STRUCTURAL, false),
                storeyHeight_mm: buildingStorey.RoomHeightM * 1000
            );
        }).ToList();

        return buildingStories;
    }

    // This is the equivalent of CadLevel2Storey
    public List<BuildingStoreyData> GetBuildingStories(Document document)
    {
        string documentPath = document.PathName;

        // The key is only the path, so two documents with the same PathName share one cached list.
        if (_cachedLevels.ContainsKey(documentPath))
        {
            return _cachedLevels[documentPath];
        }

        var result = ExtractBuildingStories(document, transform: null);

        // Later calls return this same list instance, so changes made to its entries are seen by
        // every caller.
        _cachedLevels.Add(documentPath, result);

        return result;
    }

    // This is the equivalent of CadLevel2StoreyMapped
    public List<BuildingStoreyData> GetTransformedBuildingStories(Document document)
    {
        // ActiveProjectTransform can't be cached here because the current project can change
        Transform? transform = RevitConnector.Instance.ActiveProjectTransform;

        // The transform is read fresh on every call, so the result always follows the currently
        // active project.
        return ExtractBuildingStories(document, transform);
    }

    
    /// <summary>
    /// Tries the element's own LevelId, then each parameter in the given order, then the elevation.
    /// levelZ is compared with untransformed Position.Z values, so it must be in millimetres in the
    /// same frame.
    /// </summary>
    public BuildingStoreyQueryResult? GetBuildingStoryByElementParametersOrPosition(
            Element element,
            List<BuiltInParameter> levelIdParameters,
            double? levelZ
           )
    {
        if (element.LevelId != ElementId.InvalidElementId)
        {
            // A valid LevelId returns its lookup result directly, even when that result is null;
            // the parameters and position are then never tried.
            return GetBuildingStoryByLevelId(element.Document, element.LevelId);
        }

        foreach (var builtInParameter in levelIdParameters)
        {
            ElementId? id = element.GetElementIdParameter(builtInParameter);
            if (id == null)
            {
                continue;
            }
            // A parameter whose id matches no cached storey does not stop the search; the next
            // parameter is tried.
            var result = GetBuildingStoryByLevelId(element.Document, id);
            if (result != null)
            {
                return result;
            }
        }

        // As a last resore, get the closest story computing the relative elevation of the element with respect to the closest story
        if (levelZ == null)
        {
            return null;
        }

        // The position search runs on the cached, untransformed storeys, not on the transformed
        // ones.
        var stories = GetBuildingStories(element.Document);
        return GetBuildingStoryByPosition(stories, levelZ.Value);
    }


    /// <summary>
    /// Returns false without touching the cache when any design storey is unmatched, so a map
    /// stored earlier stays in use. On success, the matched design storeys are changed in place to
    /// carry the building model's Level, flags and height.
    /// </summary>
    public bool ValidateDesignModelStories(Document document, List<BuildingStoreyData> designModelStoreys)
    {
        // Mappin is created in the building model coordinates
        List<BuildingStoreyData> buildingModelStoreys = GetTransformedBuildingStories(document);

        // Map the design model storey elevations with building model storey elevations
        List<string> unmatchedStoreys = new();
        Dictionary<ElementId, BuildingStoreyData> designModelStoreyMap = new();
        foreach (BuildingStoreyData designModelStorey in designModelStoreys)
        {
            // findFloorLevels
            BuildingStoreyData? foundStorey = buildingModelStoreys
                .Where(storey => storey.IsBuildingStory
                    && Math.Abs(storey.BuildingStorey.Position.Z - designModelStorey.BuildingStorey.Position.Z) < 0.001
                )
                .FirstOrDefault();
                
            if (foundStorey == null || foundStorey?.Level == null)
            {
                unmatchedStoreys.Add(designModelStorey.BuildingStorey.EntityName);
                continue;
            }

            designModelStorey.IsBuildingStory = foundStorey.IsBuildingStory;
            designModelStorey.IsStructural = foundStorey.IsStructural;
            designModelStorey.Level = foundStorey.Level;
            designModelStorey.StoreyHeight_mm = foundStorey.StoreyHeight_mm;

            // Each level may be claimed by at most one design storey. Two design storeys resolving
            // to the same level make Add throw ArgumentException.
            designModelStoreyMap.Add(foundStorey.Level.Id, designModelStorey);
        }

        if (unmatchedStoreys.Count > 0)
        {
            foreach (var storey in unmatchedStoreys)
            {
                // Every unmatched storey gets its own fatal message before the method returns
                // false.
                _reportService.AddMessage(ResultType.FatalError, $"{Localizations.Error_NoMatchingLevel}: {storey}");
            }
            return false;
        }

        // Complete the storeys that didnt match with a design model storey
        foreach (var buildingModelStorey in buildingModelStoreys)
        {
            if (buildingModelStorey.Level != null
                && !designModelStoreyMap.ContainsKey(buildingModelStorey.Level.Id))
            {
                // A level left unclaimed is assigned the design storey found by elevation. For
                // example, design storeys at 0 and 3000 mm and an extra level at 1500 mm give the
                // 0 mm storey. A level below every design storey gets no entry.
                BuildingStoreyQueryResult? userInputStorey = GetBuildingStoryByPosition(designModelStoreys, buildingModelStorey.BuildingStorey.Position.Z);
                if (userInputStorey != null)
                {
                    designModelStoreyMap.Add(buildingModelStorey.Level.Id, userInputStorey.StoreyData);
                }
            }
        }

        // The indexer replaces any earlier map for this path, so running validation again takes
        // effect.
        _cachedDesignModelStoreyMap[document.PathName] = designModelStoreyMap;

        return true;
    }

    /**
     * This is the CompareDesignModelStoreyAlt
     */
    public BuildingStoreyData? GetDesignModelStoreyOfElement(Element element)
    {
        // Mechanical equipment reads only SCHEDULE_LEVEL_PARAM. Other categories try
        // RBS_START_LEVEL_PARAM, then FAMILY_LEVEL_PARAM.
        List<BuiltInParameter> levelIdParameters = element.Category.Id.Value == (int)BuiltInCategory.OST_MechanicalEquipment
            ? [BuiltInParameter.SCHEDULE_LEVEL_PARAM]
            : [BuiltInParameter.RBS_START_LEVEL_PARAM, BuiltInParameter.FAMILY_LEVEL_PARAM];

        // Only family instances placed by a point get a millimetre Z. For any other element, z
        // stays null and the position fallback is skipped.
        var z = (element is FamilyInstance fi && fi.Location is LocationPoint lp) ? RevitUnitUtils.ConvertFromInternalUnits(lp.Point.Z, UnitTypeId.Millimeters) : null as double?;

        BuildingStoreyQueryResult? buildingStoreyQueryResult = GetBuildingStoryByElementParametersOrPosition(element, levelIdParameters, z);
        if (buildingStoreyQueryResult == null)
        {
            return null;
        }

        Dictionary<ElementId, BuildingStoreyData> designModelStoreyMap = GetDesignModelStoreyMap(element.Document);

        // The indexer expects the resolved level to have an entry in the map. A level without one,
        // such as a level that validation left unassigned, throws KeyNotFoundException.
        return designModelStoreyMap[buildingStoreyQueryResult.StoreyData.Level!.Id];
    }

    public BuildingStoreyData? GetDesignModelStoreyById(Document document, string storeyId)
    {
        Dictionary<ElementId, BuildingStoreyData> designModelStoreyMap = GetDesignModelStoreyMap(document);

        // Search is linear over the mapped storeys and returns the first whose EntityId matches
        // the id.
        return designModelStoreyMap.Values.FirstOrDefault(x => x.BuildingStorey.EntityId == storeyId);
    }

    public BuildingStoreyData? GetStoreyByIdOrPosition(Document document, string storeyId, double? levelZ_mm = null)
    {
        // GetBuildingModelStories()
        List<BuildingStoreyData> buildingStories = GetBuildingStories(document);

        // findStoreyById(model, ifcGuid)
        var result = buildingStories
            .Where(x => x.BuildingStorey.EntityId == storeyId)
            .FirstOrDefault();

        // A match by id is accepted only when it carries a Level.
        if (result?.Level != null)
        {
            return result;
        }

        if (levelZ_mm.HasValue)
        {
            // findStoreyByIndexList()
            var levelResult = GetBuildingStoryByPosition(buildingStories, levelZ_mm.Value);
            if (levelResult != null)
            {
                return levelResult.StoreyData;
            }
        }

        return null;
    }

    public Level? GetLevelByStoreyIdOrPosition(Document document, string storeyId, double? levelZ_mm = null)
    {
        var storeyData = GetStoreyByIdOrPosition(document, storeyId, levelZ_mm);
        if (storeyData != null)
        {
            return storeyData.Level;
        }

        return null;
    }

    /**
     * This function identifies the closest floor plan view to the given level and
     * that view is usable to contain model elements
     */
    public ViewPlan? GetFloorPlanViewForLevel(Level level)
    {
        if (_cachedPlanViewsForLevels.TryGetValue(level.Id, out ElementId? cachedViewId))
        {
            // A cached null means "no floor plan". A view id that no longer resolves to a ViewPlan
            // also gives null.
            return cachedViewId == null ? null : level.Document.GetElement(cachedViewId) as ViewPlan;
        }

        ViewPlan? selectedView = null;

        // Only floor plans generated from this level are kept. Sorting on SketchPlane == null puts
        // views that have a sketch plane first, since false sorts before true.
        List<ViewPlan> planViews = new FilteredElementCollector(level.Document)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .Where(x => x.GenLevel?.Id == level.Id && x.ViewType == ViewType.FloorPlan)
            .OrderBy(x => x.SketchPlane == null)
            .ToList();

        // The loop does not stop at a match, so the last view in the list whose sketch plane suits
        // model elements is chosen.
        foreach (ViewPlan viewPlan in planViews)
        {
            if (viewPlan.SketchPlane != null && viewPlan.SketchPlane.IsSuitableForModelElements)
            {
                selectedView = viewPlan;
            }
        }

        if (selectedView == null)
        {
            // With no suitable view, the first floor plan is taken, which may have an unsuitable
            // sketch plane or none at all.
            selectedView = planViews.FirstOrDefault();
        }

        // Reached only after a cache miss, so Add never meets an existing key.
        _cachedPlanViewsForLevels.Add(level.Id, selectedView?.Id);

        return selectedView;
    }

    /// <summary>
    /// Each design storey is matched to a level by stored GUID, then by elevation. An unmatched
    /// storey gets a new level with a floor plan and its GUID stored; a matched level that differs
    /// is updated. Failures are reported and skipped, so the remaining storeys still run.
    /// </summary>
    public bool CreateAndUpdateLevelsAndPlanViews(Document document, List<McBuildingStorey> designModelStoreys)
    {
        bool success = true;

        List<BuildingStoreyData> projectStories = GetTransformedBuildingStories(document);
        List<string> createdLevels = new();
        int createdCount = 0, updatedCount = 0;

        // Precompute map for fast lookup: MC3Guid -> level + BuildingStoreyData
        var projectStoryMap = new Dictionary<string, BuildingStoreyData>();

        // When two levels store the same GUID, the first in elevation order stays in the map.
        foreach (var storeyData in projectStories)
        {
            // Levels without level data are plan view placeholders
            if (storeyData.Level == null) continue;

            var storage = new MC3DataStorage(storeyData.Level);

            if (storage.IsEmpty || string.IsNullOrEmpty(storage.MC3Guid)) continue;

            if (!projectStoryMap.ContainsKey(storage.MC3Guid))
                projectStoryMap.Add(storage.MC3Guid, storeyData);
        }


        foreach (var designStorey in designModelStoreys)
        {
            bool isLevelMatched = true;

            // Try to match by GUID first
            BuildingStoreyData? matchedStoreyData = null;
            XYZ storeyPosition = MC3GeometryUtils.CreateTransformedXYZ(designStorey.Position, UnitTypeId.Millimeters);

            // A design storey's EntityId is looked up as a stored GUID. The elevation match
            // compares ProjectElevation with the Z from CreateTransformedXYZ, within 0.001.
            if (!projectStoryMap.TryGetValue(designStorey.EntityId, out matchedStoreyData))
            {
                // And if not then by elevation, precission can be ignored at 0.001
                matchedStoreyData = projectStories
                    .Where(x => x.IsBuildingStory
                                && Math.Abs(x.Level!.ProjectElevation - storeyPosition.Z) < 0.001
                    )
                    .FirstOrDefault();
            }

            if (matchedStoreyData == null || matchedStoreyData?.Level == null)
            {
                isLevelMatched = false;

                Level level = Level.Create(document, storeyPosition.Z);
                if (level == null)
                {
                    _reportService.AddMessage(ResultType.FatalError, $"{Localizations.Error_LevelCreationFailed}: {designStorey.EntityName}");
                    success = false;
                    continue;
                }

                // Keep level in db as newly created levels arent applied the configured template
                level.SetIntegerParameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY, 1);
                level.Maximize3DExtents();

                try
                {
                    level.Name = designStorey.EntityName;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // If the design name is rejected, for example because another level already
                    // has it, a random GUID becomes the name. SetLevelNames can rename the level
                    // later.
                    level.Name = Guid.NewGuid().ToString();
                }

                try
                {
                    // The first FloorPlan view family type is used. Without one, the level is
                    // created with no plan view.
                    ViewFamilyType? planViewType = new FilteredElementCollector(document)
                        .OfClass(typeof(ViewFamilyType))
                        .OfType<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);

                    if (planViewType != null)
                    {
                        _ = ViewPlan.Create(document, planViewType.Id, level.Id);
                    }
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // A failed view only produces a warning; the new level stays and still counts
                    // as created.
                    _reportService.AddMessage(ResultType.CloseWarning, $"{Localizations.Error_ViewCreationFailed}: {designStorey.EntityName}");
                }

                // Storing the design EntityId lets the next run match this level by GUID rather
                // than by elevation.
                MC3DataStorage data = new MC3DataStorage(level)
                {
                    MC3Guid = designStorey.EntityId
                };
                data.SaveSettings();

                createdCount++;
                continue;
            }

            // Update existing level if needed
            if (matchedStoreyData?.Level != null)
            {
                var storage = new MC3DataStorage(matchedStoreyData.Level);

                // A level is updated when its elevation is off by more than 0.001, its name
                // differs, or it has no stored GUID. Only Elevation and the GUID are written here;
                // the name is left to SetLevelNames.
                if (Math.Abs(matchedStoreyData.Level.ProjectElevation - storeyPosition.Z) > 0.001
                    || !matchedStoreyData.Level.Name.Equals(designStorey.EntityName)
                    || string.IsNullOrEmpty(storage.MC3Guid)
                )
                {
                    // In a workshared model the level may be reserved by another user. The owner
                    // name goes into a fatal message and the storey is skipped.
                    if (!document.PermissionToEditElement(matchedStoreyData.Level.Id, out string worksetOwner))
                    {
                        _reportService.AddMessage(ResultType.FatalError, $"{Localizations.Error_LevelUpdateReserved}: {worksetOwner}", matchedStoreyData.Level);
                        success = false;
                        continue;
                    }

                    matchedStoreyData.Level.Elevation = storeyPosition.Z;
                    matchedStoreyData.Level.Maximize3DExtents();

                    if (string.IsNullOrEmpty(storage.MC3Guid))
                    {
                        storage.MC3Guid = designStorey.EntityId;
                        storage.SaveSettings();
                    }

                    updatedCount++;
                }
            }
        }

        if (success)
        {
            // The counts are reported only when no storey failed.
            if (createdCount > 0)
            {
                _reportService.AddMessage(ResultType.Info, $"{Localizations.Message_LevelsCreated}: {createdCount}");
            }
            if (updatedCount > 0)
            {
                _reportService.AddMessage(ResultType.Info, $"{Localizations.Message_LevelsUpdated}: {updatedCount}");
            }
        }

        return success;
    }

    /**
     * This is the equivalent of UpdateStoresyNames
     */
    public void SetLevelNames(Document document, List<McBuildingStorey> designModelStoreys)
    {
        List<Level> levels = new FilteredElementCollector(document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .ToList();

        // Levels are processed in GUID order. The default string ordering places levels with a
        // null GUID first.
        var levelsOrderedByMc3Guid = levels
            .Select(level =>
            {
                var storage = new MC3DataStorage(level);
                return (storage.MC3Guid, level);
            })
            .OrderBy(x => x.MC3Guid);

        foreach (var levelItem in levelsOrderedByMc3Guid)
        {
            var levelName = levelItem.level.Name;

            if (string.IsNullOrEmpty(levelItem.MC3Guid))
            {
                // The Contains check adds the "no matching storey" suffix only once, however often
                // this runs.
                if (!levelName.Contains(Localizations.Error_NoMatchingStorey))
                {
                    levelItem.level.Name = levelName + " (" + Localizations.Error_NoMatchingStorey + ")";
                }
                continue;
            }

            // A level whose GUID matches no design storey, or whose storey has an empty name,
            // keeps its name.
            var matchedStorey = designModelStoreys.FirstOrDefault(x => x.EntityId == levelItem.MC3Guid);
            string? matchedName = matchedStorey?.EntityName;

            if (!string.IsNullOrEmpty(matchedName) && !levelName.Equals(matchedName))
            {
                try
                {
                    // Try to rename the level if valid
                    levelItem.level.Name = matchedName;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // Failed to rename the level, probably because its confilcting with another one
                    _reportService.AddMessage(ResultType.CloseWarning, $"{Localizations.Error_LevelName}: {matchedName}", levelItem.level);

                    try
                    {
                        // Try to set the level name with a flag of an error acting as a reminder
                        if (levelName.Contains(Localizations.Error_CouldNotRenameLevel))
                        {
                            // This continue moves to the next level, so the "could not rename"
                            // marker is added only once.
                            continue;
                        }
                        // If even the marked name is rejected, the inner catch swallows the error
                        // and the old name stays.
                        levelItem.level.Name = levelName + $" ({Localizations.Error_CouldNotRenameLevel} ({matchedName}))";
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                    }
                }
            }
        }
    }

    private Dictionary<ElementId, BuildingStoreyData> GetDesignModelStoreyMap(Document document)
    {
        // Without a validated map, each of the document's own storeys maps to itself by level id.
        // Level is set on every storey that ExtractBuildingStories builds.
        if (!_cachedDesignModelStoreyMap.ContainsKey(document.PathName))
        {
            List<BuildingStoreyData> designModelStoreys = GetBuildingStories(document);

            var result = new Dictionary<ElementId, BuildingStoreyData>();

            foreach (var storey in designModelStoreys)
            {
                result.Add(storey.Level.Id, storey);
            }

            _cachedDesignModelStoreyMap.Add(document.PathName, result);
        }

        return _cachedDesignModelStoreyMap[document.PathName];
    }

    /// <summary>
    /// Picks the highest storey at or below levelZ, the one with the smallest non-negative
    /// difference; ties go to the earlier entry. A levelZ below every storey gives null. The index
    /// walks assume the list is sorted by elevation.
    /// </summary>
    private BuildingStoreyQueryResult? GetBuildingStoryByPosition(List<BuildingStoreyData> stories, double levelZ)
    {
        var list = stories.Select((s, i) => new { Storey = s, Index = i, ElementRelativeLevel = levelZ - s.BuildingStorey.Position.Z }).ToList();

        var storyRelativeToStoryOfElement = list
            .Where(s => s.ElementRelativeLevel >= 0)  // closest storey
            .OrderBy(s => s.ElementRelativeLevel)
            .FirstOrDefault();

        if (storyRelativeToStoryOfElement == null)
        {
            return null;
        }
        else
        {
            // Use the closest storey if it is a building storey
            if (storyRelativeToStoryOfElement?.Storey != null && storyRelativeToStoryOfElement.Storey.IsBuildingStory)
            {
                return new BuildingStoreyQueryResult() { StoreyData = storyRelativeToStoryOfElement.Storey };
            }

            // Find a reference building storey below if possible
            var storyRelativeToStoryBelow = list
                .Take(storyRelativeToStoryOfElement.Index)
                .Reverse()
                .FirstOrDefault(x => x.Storey.IsBuildingStory);
            if (storyRelativeToStoryBelow == null)
            {// last resort to find a building storey above
                storyRelativeToStoryBelow = list
                    .Skip(storyRelativeToStoryOfElement.Index + 1)
                    .FirstOrDefault(x => x.Storey.IsBuildingStory);
            }
            // With no building storey anywhere in the list, no result is returned, even though a
            // nearest storey exists.
            if (storyRelativeToStoryBelow == null)
            {
                return null;
            }

            var result = new BuildingStoreyQueryResult()
            {
                StoreyData = storyRelativeToStoryOfElement.Storey,
                ReferenceBuildingStorey = new ReferenceBuildingStorey()
                {
                    BuildingStorey = storyRelativeToStoryBelow.Storey,
                    RelativeStoreyElevationMm = storyRelativeToStoryBelow.Storey.BuildingStorey.Position.Z - storyRelativeToStoryOfElement.Storey.BuildingStorey.Position.Z,
                    RelativeStoreyIndex = storyRelativeToStoryBelow.Index - storyRelativeToStoryOfElement.Index
                }
            };

            return result;
        }
    }

    private BuildingStoreyQueryResult? GetBuildingStoryByLevelId(Document document, ElementId? levelId)
    {
        if (levelId == null || levelId == ElementId.InvalidElementId)
        {
            return null;
        }

        // The lookup uses the cached storeys, so a level added after the first call for this
        // document path is not found.
        List<BuildingStoreyData> stories = GetBuildingStories(document);

        var list = stories.Select((s, i) => new { Storey = s, Index = i }).ToList();

        // A levelId missing from the cached stories gives no result. Non-building levels take the
        // nearest lower building storey by index, else the nearest higher one.
        var storyBelongingToElement = list.FirstOrDefault(x => x.Storey.Level?.Id == levelId);
        if (storyBelongingToElement == null)
        {
            return null;
        }

        if (storyBelongingToElement != null && storyBelongingToElement.Storey.IsBuildingStory)
        {
            return new BuildingStoreyQueryResult() { StoreyData = storyBelongingToElement.Storey };
        }

        // If storey is not a building storey use the closest building storey in the list
        var storyAbove = list
            .Take(storyBelongingToElement.Index)
            .Reverse()
            .FirstOrDefault(x => x.Storey.IsBuildingStory);
        if (storyAbove == null)
        {
            storyAbove = list
                .Skip(storyBelongingToElement.Index + 1)
                .FirstOrDefault(x => x.Storey.IsBuildingStory);
        }
        if (storyAbove == null)
        {
            return null;
        }

        // For example, a non-building level at index 2 whose nearest lower building storey is at
        // index 1 gives RelativeStoreyIndex -1. RelativeStoreyElevationMm is the building storey's
        // Z minus this level's Z.
        var result = new BuildingStoreyQueryResult()
        {
            StoreyData = storyBelongingToElement.Storey,
            ReferenceBuildingStorey = new ReferenceBuildingStorey()
            {
                BuildingStorey = storyAbove.Storey,
                RelativeStoreyElevationMm = storyAbove.Storey.BuildingStorey.Position.Z - storyBelongingToElement.Storey.BuildingStorey.Position.Z,
                RelativeStoreyIndex = storyAbove.Index - storyBelongingToElement.Index
            }
        };

        return result;
    }
}
