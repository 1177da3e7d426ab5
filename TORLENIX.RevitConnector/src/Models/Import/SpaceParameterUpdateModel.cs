/*
 * Compares the Revit spaces in a document with a list of imported SpaceRoomInformation records. It
 * builds one ModelSpaceMapping row for each matched pair, each model-only space and each
 * import-only record. Fill is the entry point: it loads the document's spaces, stores the
 * property-group flags and records which given space ids carry a guid from GetMC3Guid. It then
 * runs AnalyzeSpaces, which pairs each space with an import by guid, or by level, point and area,
 * and fills in the change flags and error text. Afterwards callers read AllSpaces, combine the row
 * flags with GetChangedColumns, and pair rows by hand with FindMathcingRoom and MapRoomToSpace,
 * which edit AllSpaces in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using TORLENIX.RevitConnector.DataManagers;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.ProfileSchema;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Models.Import;

/// <summary>
/// Keeps state between Fill and later queries: the include flags chosen in Fill decide which
/// property groups GetChanges compares, and allSpaces is rebuilt by each Fill and then edited by
/// MapRoomToSpace.
/// </summary>
public class SpaceParameterUpdateModel
{
    private readonly IRevitSpaceService _spaceService;
    /// <summary>
    /// FindSpaces reloads the spaces returned by the space service here, and AnalyzeSpaces walks
    /// them in order, so the first rows of allSpaces follow this order.
    /// </summary>
    private readonly List<Space> modelSpaces;
    /// <summary>
    /// Spaces passed to Fill, keyed by guid; a space counts as new when its guid (or, in
    /// MapRoomToSpace, the imported record's guid) is a key here.
    /// </summary>
    private Dictionary<string, Space> createdSpaces;
    private List<SpaceRoomInformation> importedSpaces;
    /// <summary>
    /// Collects every model space that AnalyzeSpaces could not pair with an imported record.
    /// </summary>
    private readonly List<Space> spacesOnlyInModel;
    /// <summary>
    /// Rebuilt by AnalyzeSpaces with the imported records no model space matched.
    /// </summary>
    private List<SpaceRoomInformation> spacesOnlyInTORLENIX;
    private List<ModelSpaceMapping> allSpaces;
    private Document document;
    private bool includeVentilationProperties;
    private bool includePipingProperties;
    private bool includeElectricalProperties;
    private bool includeEnergyProperties;

    /// <summary>
    /// One comparison row. Space is null for a record found only in the import, and Sri is null for
    /// a space found only in the model. Sc holds the per-column change flags and is never null in
    /// rows built here.
    /// </summary>
    public class ModelSpaceMapping
    {
        public ModelSpaceMapping(Space s, SpaceRoomInformation ri, SpaceChangeColumns changes, string error, string note = "", bool newSpace = false)
        {
            Space = s;
            Sri = ri;
            Sc = changes;
            Error = error;
            Note = note;
            NewSpace = newSpace;
        }

        public Space Space { get; set; }
        public SpaceRoomInformation Sri { get; set; }
        public SpaceChangeColumns Sc { get; set; }
        public string Error { get; set; }
        public string Note { get; set; }

        public bool NewSpace { get; set; }
    }

    /// <param name="spaceService">Required Revit space service (dependency injected).</param>
    public SpaceParameterUpdateModel(Document doc, IRevitSpaceService spaceService)
    {
        _spaceService = spaceService;
        modelSpaces = new List<Space>();
        createdSpaces = new Dictionary<string, Space>();
        spacesOnlyInModel = new List<Space>();
        allSpaces = new List<ModelSpaceMapping>();
        document = doc;

        // Starts true; AnalyzeSpaces sets it to false on every Fill.
        IsGUIDControlled = true;
    }

    public SpaceChangeColumns ChangeColumns { get; set; }
    public List<ModelSpaceMapping> AllSpaces { get { return allSpaces; } }
    public bool IsGUIDControlled { get; set; }

    /// <summary>
    /// Returns a sanitized version of the full room name by removing number from the end of the name if it is found.
    /// </summary>
    public static string SanitizeName(string nameIn, string numberIn)
    {
        // An empty number leaves the name as it is. Example: "Office 101" with "101" gives pos 7,
        // and Substring(0, 6) is "Office"; the pos - 1 drops the one character just before the
        // number.
        if (numberIn.Length < 1)
        {
            return nameIn;
        }
        // Use -1 if not found, so that situations where the room name
        // matches the number will not cause an error.
        int pos = nameIn.LastIndexOf(numberIn);
        // A pos of 0, where the only occurrence starts the name, returns the name unchanged, just
        // as -1 does.
        if (pos > 0)
        {
            return nameIn.Substring(0, pos - 1).TrimEnd();
        }
        return nameIn;
    }

    /// <summary>
    /// Looks for the first row whose imported record has a spaceIdForMapping equal to the UniqueId
    /// of the given row's space, and returns that row's index. Returns -1 when the given row has no
    /// space or no row matches; the search includes the given row itself.
    /// </summary>
    public int FindMathcingRoom(int spaceIndex)
    {
        ModelSpaceMapping mapping = allSpaces[spaceIndex];
        if (mapping?.Space == null)
        {
            return -1;
        }
        Space space = mapping.Space;
        for (int roomIndex = 0; roomIndex < allSpaces.Count; roomIndex++)
        {
            SpaceRoomInformation ri = allSpaces[roomIndex].Sri;
            if (ri != null && !string.IsNullOrEmpty(ri.spaceIdForMapping)
                && space.UniqueId == ri.spaceIdForMapping)
            {
                return roomIndex;
            }
        }
        return -1;
    }

    /// <summary>
    /// Merges the space of one row with the imported record of another into a single row at
    /// spaceIndex, then deletes the row at roomIndex. If either half is missing, nothing changes.
    /// </summary>
    public void MapRoomToSpace(int spaceIndex, int roomIndex)
    {
        Space s = allSpaces[spaceIndex].Space;
        SpaceRoomInformation r = allSpaces[roomIndex].Sri;
        if (s == null || r == null)
        {
            return;
        }

        // Here newness is looked up by the imported record's guid, whereas AnalyzeSpaces uses the
        // guid read from the space.
        bool newSpace = createdSpaces.ContainsKey(r.guid);
        string error = CheckForRoomError(s, r, newSpace);
        // The text from CheckForRoomError goes into the Note argument while Error is set empty,
        // the same way AnalyzeSpaces builds matched rows.
        allSpaces[spaceIndex] = new ModelSpaceMapping(s, r, GetChanges(s,r), string.Empty, error, newSpace);
        // Removal comes after the replacement so that spaceIndex still points at the intended row.
        // Afterwards every row above roomIndex shifts down one, so when roomIndex < spaceIndex the
        // merged row ends up at spaceIndex - 1.
        allSpaces.RemoveAt(roomIndex);
    }

    /// <summary>
    /// ORs each change flag across all rows, so a column is marked when at least one row differs
    /// there; with no rows every flag keeps its default.
    /// </summary>
    public SpaceChangeColumns GetChangedColumns()
    {
        SpaceChangeColumns changes = new SpaceChangeColumns();
        foreach (ModelSpaceMapping mapping in allSpaces)
        {
            changes.ChangedName = changes.ChangedName || (mapping.Sc.ChangedName);
            changes.ChangedLocationOrArea = changes.ChangedLocationOrArea || (mapping.Sc.ChangedLocationOrArea);
            changes.ChangedComments = changes.ChangedComments || (mapping.Sc.ChangedComments);
            changes.ChangedSupplyFlow = changes.ChangedSupplyFlow || (mapping.Sc.ChangedSupplyFlow);
            changes.ChangedReturnFlow = changes.ChangedReturnFlow || (mapping.Sc.ChangedReturnFlow);
            changes.ChangedHeatingPower = changes.ChangedHeatingPower || (mapping.Sc.ChangedHeatingPower);
            changes.ChangedCoolingPower = changes.ChangedCoolingPower || (mapping.Sc.ChangedCoolingPower);
            changes.ChangedSupplyServiceArea = changes.ChangedSupplyServiceArea || (mapping.Sc.ChangedSupplyServiceArea);
            changes.ChangedReturnServiceArea = changes.ChangedReturnServiceArea || (mapping.Sc.ChangedReturnServiceArea);
            changes.ChangedHeatingServiceArea = changes.ChangedHeatingServiceArea || (mapping.Sc.ChangedHeatingServiceArea);
            changes.ChangedCoolingServiceArea = changes.ChangedCoolingServiceArea || (mapping.Sc.ChangedCoolingServiceArea);
            changes.ChangedEstimatedLoad = changes.ChangedEstimatedLoad || (mapping.Sc.ChangedEstimatedLoad);
            changes.ChangedEstimatedLoadStandby = changes.ChangedEstimatedLoadStandby || (mapping.Sc.ChangedEstimatedLoadStandby);
            changes.ChangedEstimatedLoadUps = changes.ChangedEstimatedLoadUps || (mapping.Sc.ChangedEstimatedLoadUps);
            changes.ChangedMainServiceArea = changes.ChangedMainServiceArea || (mapping.Sc.ChangedMainServiceArea);
            changes.ChangedStandbyServiceArea = changes.ChangedStandbyServiceArea || (mapping.Sc.ChangedStandbyServiceArea);
            changes.ChangedUpsServiceArea = changes.ChangedUpsServiceArea || (mapping.Sc.ChangedUpsServiceArea);
            changes.ChangedNumberOfPeople = changes.ChangedNumberOfPeople || (mapping.Sc.ChangedNumberOfPeople);
            changes.ChangedSpaceType = changes.ChangedSpaceType || (mapping.Sc.ChangedSpaceType);
            changes.ChangedHeatingTemperature = changes.ChangedHeatingTemperature || (mapping.Sc.ChangedHeatingTemperature);
            changes.ChangedCoolingTemperature = changes.ChangedCoolingTemperature || (mapping.Sc.ChangedCoolingTemperature);
            // Once IsFull reports true the loop ends; ORing more rows can never clear a flag that
            // is already set.
            if (changes.IsFull)
            {
                break;
            }
        }
        return changes;
    }

    /// <summary>
    /// Must run before the other queries, because it loads the spaces, stores the flags GetChanges
    /// reads and rebuilds allSpaces. It always returns true.
    /// </summary>
    public bool Fill(List<SpaceRoomInformation> mc3SpaceInfo, List<ElementId> spaceIds, bool includeVentilationProperties,
                     bool includePipingProperties, bool includeElectricalProperties, bool includeEnergyProperties)
    {
        FindSpaces();
        this.includeVentilationProperties = includeVentilationProperties;
        this.includePipingProperties = includePipingProperties;
        this.includeElectricalProperties = includeElectricalProperties;
        this.includeEnergyProperties = includeEnergyProperties;
        importedSpaces = mc3SpaceInfo;

        var newSpaces = new Dictionary<string, Space>();
        foreach (ElementId id in spaceIds)
        {
            if (document.GetElement(id) is not Space space || !space.IsValidObject)
            {
                continue;
            }

            // Only ids that resolve to a valid Space with a guid are kept; when two spaces share a
            // guid, the first one in spaceIds wins.
            if (_spaceService.GetMC3Guid(space, out var guid) && !newSpaces.ContainsKey(guid))
            {
                newSpaces.Add(guid, space);
            }
        }

        // Set before AnalyzeSpaces, which reads createdSpaces to mark new spaces.
        createdSpaces = newSpaces;
        AnalyzeSpaces();
        return true;
    }

    /// <summary>
    /// Treats values within 0.0001 as equal, so 12.00005 and 12.0 match while 12.0002 and 12.0
    /// differ. Callers convert units first, so the tolerance is in liters per second, watts or
    /// degrees Celsius.
    /// </summary>
    private static bool DoublesDifferent(double a, double b)
    {
        return Math.Abs(a - b) > 0.0001;
    }

    /// <summary>
    /// Returns true when modelSpaces holds at least one space after reloading it.
    /// </summary>
    private bool FindSpaces()
    {
        List<Space> spaces = _spaceService.GetRevitSpaces(document);
        modelSpaces.Clear();
        modelSpaces.AddRange(spaces);
        return modelSpaces.Any();
    }

    /// <summary>
    /// Returns the first imported record with the given guid; returns false with ri null when
    /// nothing is imported or no guid matches.
    /// </summary>
    private bool FindImportedSpace(string guid, out SpaceRoomInformation ri)
    {
        if (importedSpaces == null)
        {
            ri = null;
            return false;
        }
        ri = importedSpaces.Find(x => x.guid == guid);
        return ri != null;
    }

    /// <summary>
    /// Builds the change flags for one pair. Name, geometry, space type and comments are always
    /// compared; the other groups depend on the include flags set in Fill. A null space or record
    /// yields all-default flags.
    /// </summary>
    private SpaceChangeColumns GetChanges(Space s, SpaceRoomInformation sri)
    {
        SpaceChangeColumns differences = new SpaceChangeColumns();
        if (s == null || sri == null)
        {
            return differences;
        }

        (string number, string name) = _spaceService.GetNumberAndName(s);
        // Number and name are compared exactly, with case and whitespace counted.
        if (number != sri.number || name != sri.name)
        {
            differences.ChangedName = true;
        }

        if (_spaceService.HasSpaceGeometryChanged(s, sri))
        {
            differences.ChangedLocationOrArea = true;
        }

        // SpaceType
        string spaceType = RevitParameterUtils.GetStringParameter(s, ParameterId.SpaceType);
        // String parameters are compared ignoring case, so "Office" and "OFFICE" count as equal;
        // an imported null value counts as a change.
        if (!spaceType.Equals(sri.spaceType, StringComparison.OrdinalIgnoreCase))
        {
            differences.ChangedSpaceType = true;
        }

        // Comments
        string comments = RevitParameterUtils.GetStringParameter(s, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        if (!comments.Equals(sri.comments, StringComparison.OrdinalIgnoreCase))
        {
            differences.ChangedComments = true;
        }

        // Vent
        if (includeVentilationProperties)
        {
            if (DoublesDifferent(s.NumberofPeople, sri.numberOfPeople))
            {
                differences.ChangedNumberOfPeople = true;
            }
            // Airflow is converted from Revit's internal units to liters per second before
            // comparing, so imported airflow is read as L/s.
            if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignSupplyAirflow, UnitTypeId.LitersPerSecond), sri.supplyAirflow))
            {
                differences.ChangedSupplyFlow = true;
            }
            if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignReturnAirflow, UnitTypeId.LitersPerSecond), sri.returnAirflow))
            {
                differences.ChangedReturnFlow = true;
            }

            string supplyServiceArea = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaSupplyAir);
            if (!supplyServiceArea.Equals(sri.supplyServiceArea, StringComparison.OrdinalIgnoreCase))
            {
                differences.ChangedSupplyServiceArea = true;
            }
            string returnServiceArea = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaReturnAir);
            if (!returnServiceArea.Equals(sri.returnServiceArea, StringComparison.OrdinalIgnoreCase))
            {
                differences.ChangedReturnServiceArea = true;
            }
        }

        // Piping
        if (includePipingProperties)
        {
            // Heating and cooling power are compared here only when energy properties are off;
            // with energy on, the same check runs in the energy block, so each is checked once.
            if (!includeEnergyProperties)
            {
                if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignHeatingLoad, UnitTypeId.Watts), sri.heatingPower))
                {
                    differences.ChangedHeatingPower = true;
                }
                if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignCoolingLoad, UnitTypeId.Watts), sri.coolingPower))
                {
                    differences.ChangedCoolingPower = true;
                }
            }

            string heat = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaHeating);
            if (!heat.Equals(sri.heatingServiceArea, StringComparison.OrdinalIgnoreCase))
            {
                differences.ChangedHeatingServiceArea = true;
            }
            string cool = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaCooling);
            if (!cool.Equals(sri.coolingServiceArea, StringComparison.OrdinalIgnoreCase))
            {
                differences.ChangedCoolingServiceArea = true;
            }
        }

        // Electrical
        if (includeElectricalProperties)
        {
            // Estimated loads are read in watts and compared with the imported main, standby and
            // UPS loads.
            if (DoublesDifferent(RevitParameterUtils.GetDoubleParameter(s, ParameterId.EstimatedLoad, UnitTypeId.Watts), sri.elecLoadMain))
            {
                differences.ChangedEstimatedLoad = true;
            }
            if (DoublesDifferent(RevitParameterUtils.GetDoubleParameter(s, ParameterId.EstimatedLoadStandby, UnitTypeId.Watts), sri.elecLoadStandby))
            {
                differences.ChangedEstimatedLoadStandby = true;
            }
            if (DoublesDifferent(RevitParameterUtils.GetDoubleParameter(s, ParameterId.EstimatedLoadUps, UnitTypeId.Watts), sri.elecLoadUps))
            {
                differences.ChangedEstimatedLoadUps = true;
            }

            string eMain = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaElecMain);
            if (!eMain.Equals(sri.mainServiceArea, StringComparison.OrdinalIgnoreCase))
            {
                differences.ChangedMainServiceArea = true;
            }
            string eSb = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaElecStandby);
            if (!eSb.Equals(sri.standbyServiceArea, StringComparison.OrdinalIgnoreCase))
            {
                differences.ChangedStandbyServiceArea = true;
            }
            string eUps = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaElecUps);
            if (!eUps.Equals(sri.upsServiceArea, StringComparison.OrdinalIgnoreCase))
            {
                differences.ChangedUpsServiceArea = true;
            }
        }

        // Energy
        if (includeEnergyProperties)
        {
            if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignHeatingLoad, UnitTypeId.Watts), sri.heatingPower))
            {
                differences.ChangedHeatingPower = true;
            }
            if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignCoolingLoad, UnitTypeId.Watts), sri.coolingPower))
            {
                differences.ChangedCoolingPower = true;
            }
            // Design temperatures are read in degrees Celsius.
            if (DoublesDifferent(RevitParameterUtils.GetDoubleParameter(s, ParameterId.DesignTemperatureHeating, UnitTypeId.Celsius), sri.heatingTemperature))
            {
                differences.ChangedHeatingTemperature = true;
            }
            if (DoublesDifferent(RevitParameterUtils.GetDoubleParameter(s, ParameterId.DesignTemperatureCooling, UnitTypeId.Celsius), sri.coolingTemperature))
            {
                differences.ChangedCoolingTemperature = true;
            }
        }
        return differences;
    }

    /// <summary>
    /// Builds a comma-separated list of localized problems for one pair, or an empty string when
    /// none apply. Example: an existing space that cannot be edited and has zero area gives the
    /// reserved message with its reason, then the invalid-boundary message.
    /// </summary>
    private string CheckForRoomError(Space s, SpaceRoomInformation r, bool isNewSpace)
    {
        if (s == null || r == null)
        {
            return string.Empty;
        }

        List<string> errors = new List<string>();
        // A new space gets only the new-space note; the edit permission and name checks are
        // skipped for it.
        if (isNewSpace)
        {
            errors.Add(Localizations.NewSpace);
        }
        else
        {
            // When edit permission is denied, the reason returned in denialReason is appended to the
            // reserved message.
            if (!s.Document.PermissionToEditElement(s.Id, out var denialReason))
            {
                errors.Add(Localizations.Error_SpaceReserved + ": " + denialReason);
            }
            (string number, string name) = _spaceService.GetNumberAndName(s);
            if (number != r.number || name != r.name)
            {
                errors.Add(Localizations.Error_SpaceNameOrNumber);
            }
        }

        // Zero area means no valid boundary, so the geometry check is skipped; these two errors
        // never appear together.
        if (s.Area == 0)
        {
            errors.Add(Localizations.Error_SpaceBoundaryInvalid);
        }
        else if (_spaceService.HasSpaceGeometryChanged(s, r))
        {
            errors.Add(Localizations.Error_SpaceLocation);
        }
        // The comments mismatch arrives already flagged on the imported record.
        if (r.errorCommentsMismatch) {
            errors.Add(Localizations.Error_SpaceCommentsMismatch);
        }

        return errors.Count > 0 ? string.Join(", ", errors) : string.Empty;
    }

    /// <summary>
    /// True only when exactly one model space has this number and name; zero or several give false.
    /// </summary>
    private bool UniqueSpace(string number, string name)
    {
        List<Space> matches = modelSpaces.FindAll(s => s.Number == number && s.Name == name);
        return matches.Count == 1;
    }

    /// <summary>
    /// Finds the single imported record for a space. A record matches when its guid equals the
    /// space's guid, or else when its geometry is on the space's level, its point falls inside the
    /// space and its area is within 1%. A second match makes the result false, so ambiguous spaces
    /// stay unmatched.
    /// </summary>
    private bool FindImportedSpace(Space space, out SpaceRoomInformation ri)
    {
        (string number, string name) = _spaceService.GetNumberAndName(space);
        _spaceService.GetMC3Guid(space, out string guid);
        ri = null;
        bool found = false;
        foreach (SpaceRoomInformation sri in importedSpaces)
        {
            bool match = false;
            // A space without a guid never matches by guid, and records whose guid differs still
            // get the geometric test.
            if (!string.IsNullOrEmpty(guid))
            {
                match = guid.Equals(sri.guid);
            }
            if (!match)
            {
                // Geometric match
                Tuple<UV, Polygon, Level> geometry = _spaceService.GetSpaceGeometry(document, sri);
                // Records whose geometry cannot be built are skipped.
                if (geometry == null)
                    continue;
                if (geometry.Item3.Id != space.LevelId)
                    continue;
                // Raises the test point 0.01 internal units above the level elevation so that it
                // lies just above the level plane.
                XYZ p = new(geometry.Item1.U, geometry.Item1.V, geometry.Item3.ProjectElevation + 0.01);
                if (space.IsPointInSpace(p))
                {
                    // Worked example: with an imported area of 100 and a space area of 101 the
                    // ratio is 0.01, which is not above 0.01, so they match; 102 gives 0.02 and
                    // fails. A zero space area never matches, while a zero imported area skips the
                    // ratio and matches.
                    double areaRevit = RevitUnitUtils.ConvertToInternalUnits(sri.area_m2, UnitTypeId.SquareMeters);
                    // First check if compared areas are not null
                    if (space.Area == 0 || ((space.Area != 0) && (areaRevit != 0) && (Math.Abs(space.Area - areaRevit) / areaRevit > 0.01)))
                    {
                        match = false;
                    }
                    else
                    {
                        match = true;
                    }
                }
            }

            if (match && found)
            {
                // ri still holds the first match, but the false result tells the caller to ignore
                // it.
                return false; // Non-Unique Space in TORLENIX
            }
            else if (match)
            {
                found = true;
                ri = sri;
            }
        }

        return found;
    }

    /// <summary>
    /// Rebuilds allSpaces: first one row per model space in modelSpaces order, then one row per
    /// imported record that no space matched.
    /// </summary>
    private void AnalyzeSpaces()
    {
        IsGUIDControlled = false;
        HashSet<SpaceRoomInformation> matchingRooms = new();
        allSpaces = new List<ModelSpaceMapping>();
        foreach (Space space in modelSpaces)
        {
            // Check if space is created by TORLENIX
            bool newSpace = false;
            _spaceService.GetMC3Guid(space, out string guid);
            if (!string.IsNullOrEmpty(guid))
            {
                newSpace = createdSpaces.ContainsKey(guid);
            }

            if (!FindImportedSpace(space, out SpaceRoomInformation ri))
            {
                spacesOnlyInModel.Add(space);
                // Unmatched model spaces get Error set to "error" and, when they were created, the
                // new-space note.
                allSpaces.Add(new ModelSpaceMapping(space, null, new SpaceChangeColumns(), "error", newSpace ? Localizations.NewSpace : string.Empty, newSpace));
                continue;
            }
            matchingRooms.Add(ri);

            SpaceChangeColumns changes = GetChanges(space, ri);
            // Matched rows carry the text from CheckForRoomError in Note, with Error left empty.
            allSpaces.Add(new ModelSpaceMapping(space, ri, changes, string.Empty, CheckForRoomError(space, ri, newSpace), newSpace));
        }


        // Duplicates in importedSpaces, as judged by the record's own equality, collapse into one
        // entry here.
        HashSet<SpaceRoomInformation> diffList = new HashSet<SpaceRoomInformation>(importedSpaces);
        diffList.ExceptWith(matchingRooms);
        spacesOnlyInTORLENIX = new List<SpaceRoomInformation>(diffList);
        foreach (SpaceRoomInformation ri in spacesOnlyInTORLENIX)
        {
            // Import-only rows have no space, default flags and empty error and note.
            allSpaces.Add(new ModelSpaceMapping(null, ri, new SpaceChangeColumns(), string.Empty, ""));
        }
    }
}
