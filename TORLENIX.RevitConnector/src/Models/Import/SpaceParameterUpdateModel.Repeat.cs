/*
 * Compares the Revit spaces in a document with imported space records and builds one row per
 * space, recording its partner, which values differ and any warnings. Fill is the entry point: it
 * loads the model spaces through the space service, stores which property groups to compare, and
 * keys the given newly created spaces by their stored guid. It then calls AnalyzeSpaces, which
 * pairs each model space with one imported record, first by guid and otherwise by level, position
 * and area. Records left unmatched on either side become rows with a null partner. After Fill,
 * callers read AllSpaces, merge the change flags with GetChangedColumns, and pair rows by hand
 * with FindMathcingRoom and MapRoomToSpace, which rewrite allSpaces in place.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TORLENIX.RevitConnector.Models.Import
{
    public class SpaceParameterUpdateModel
    {
        /// <summary>
        /// One row of the comparison; AnalyzeSpaces passes null for Space or Sri when that side has
        /// no partner, even though the parameter types are not nullable.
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

            // Revit Space
            public Space Space { get; set; }

            // Data from McSpace
            public SpaceRoomInformation Sri { get; set; }

            // Changed information
            public SpaceChangeColumns Sc { get; set; }

            /// <summary>
            /// Error string when import failed
            /// </summary>
            public string Error { get; set; } = string.Empty;

            /// <summary>
            /// Note string when import failed
            /// </summary>
            public string Note { get; set; }

            /// <summary>
            /// Is space created by this service
            /// </summary>
            public bool NewSpace { get; set; }
        }

        /// <summary>
        /// Supplies the Revit spaces, each space's stored guid, its number and name, imported
        /// geometry, and the geometry-change test that everything below relies on.
        /// </summary>
        private readonly IRevitSpaceService _spaceService;
        // Revit spaces
        private List<Space> modelSpaces;

        // Cached spaces from revit, TORLENIX guid is key, space is value
        private Dictionary<string, Space> createdSpaces;
        // Spaces found from the TORLENIX to import
        private List<SpaceRoomInformation> importedSpaces;

        // Model spaces not found in the import
        private List<Space> spacesOnlyInModel;
        // Imported spaces not found in the model
        private List<SpaceRoomInformation> spacesOnlyInTORLENIX;

        /// <summary>
        /// Model spaces come first in modelSpaces order, followed by imported-only rows;
        /// MapRoomToSpace removes rows, so any index a caller holds past the removed row shifts
        /// down by one.
        /// </summary>
        private List<ModelSpaceMapping> allSpaces;

        private Document document;

        /// <summary>
        /// Set by Fill before AnalyzeSpaces runs, because GetChanges reads these flags to choose
        /// which groups of values to compare.
        /// </summary>
        private bool includeVentilationProperties;
        private bool includePipingProperties;
        private bool includeEnergyProperties;

        public SpaceChangeColumns ChangeColumns { get; set; }

        public List<ModelSpaceMapping> AllSpaces { get { return allSpaces; } }

        /// <summary>
        /// Set to true here and back to false by AnalyzeSpaces; no other code shown here sets it.
        /// </summary>
        public bool IsGUIDControlled { get; set; }

        /// <summary>
        /// importedSpaces and spacesOnlyInTORLENIX stay null until Fill runs.
        /// </summary>
        public SpaceParameterUpdateModel(Document doc, IRevitSpaceService spaceService)
        {
            _spaceService = spaceService;
            this.modelSpaces = [];
            this.createdSpaces = [];
            this.spacesOnlyInModel = [];
            this.allSpaces = [];
            this.document = doc;
            this.IsGUIDControlled = true;
        }

        /// <summary>
        /// Drops the last occurrence of the number, the one character before it, and everything
        /// after it, then trims trailing spaces. For example, "Office 101" with "101" gives c = 7,
        /// so nameIn[..6] is "Office". The name is returned unchanged when the number is empty,
        /// absent, or at index 0.
        /// </summary>
        public static string SanitizeName(string nameIn, string numberIn)
        {
            if (numberIn.Length < 1) return nameIn;
            int c = nameIn.LastIndexOf(numberIn);
            if (c > 0)
            {
                return nameIn[..(c - 1)].TrimEnd();
            }
            else
            {
                return nameIn;
            }
        }

        /// <summary>
        /// Returns the index of the first row whose imported spaceIdForMapping equals the UniqueId
        /// of the Revit space in the given row, or -1 when that row has no space or nothing
        /// matches; this can be spaceIndex itself. An index out of range throws.
        /// </summary>
        public int FindMathcingRoom(int spaceIndex)
        {
            ModelSpaceMapping? model = allSpaces[spaceIndex];
            if (model?.Space == null) return -1;
            Space modelSpace = model.Space;
            for (int i = 0; i < allSpaces.Count; i++)
            {
                SpaceRoomInformation? sri = allSpaces[i].Sri;
                if (sri == null) continue;
                if (string.IsNullOrEmpty(sri.spaceIdForMapping)) continue;
                if (modelSpace.UniqueId == sri.spaceIdForMapping)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Moves the imported record from roomIndex into the row at spaceIndex, recomputes its
        /// change flags and warnings against that space, and then deletes the row at roomIndex.
        /// </summary>
        public void MapRoomToSpace(int spaceIndex, int roomIndex)
        {
            Space? modelSpace = allSpaces[spaceIndex].Space;
            SpaceRoomInformation? sri = allSpaces[roomIndex].Sri;
            if (modelSpace == null || sri == null) return;

            // The pair counts as new when a created space was registered under the imported
            // record's guid.
            bool isNew = createdSpaces.ContainsKey(sri.guid);
            string es = CheckForRoomError(modelSpace, sri, isNew);
            // Error is cleared and the warning text from CheckForRoomError is kept as the Note.
            allSpaces[spaceIndex] = new ModelSpaceMapping(modelSpace, sri, GetChanges(modelSpace, sri), string.Empty, es, isNew);
            allSpaces.RemoveAt(roomIndex);
        }

        /// <summary>
        /// ORs every flag across all rows, so a column counts as changed if any row changed it;
        /// with no rows all flags stay at their defaults. The loop stops early once IsFull reports
        /// every column is set.
        /// </summary>
        public SpaceChangeColumns GetChangedColumns()
        {
            SpaceChangeColumns columns = new();
            foreach (ModelSpaceMapping ms in allSpaces)
            {
                columns.ChangedName |= ms.Sc.ChangedName;
                columns.ChangedLocationOrArea |= ms.Sc.ChangedLocationOrArea;
                columns.ChangedSupplyFlow |= ms.Sc.ChangedSupplyFlow;
                columns.ChangedReturnFlow |= ms.Sc.ChangedReturnFlow;
                columns.ChangedHeatingPower |= ms.Sc.ChangedHeatingPower;
                columns.ChangedCoolingPower |= ms.Sc.ChangedCoolingPower;
                columns.ChangedSupplyServiceArea |= ms.Sc.ChangedSupplyServiceArea;
                columns.ChangedReturnServiceArea |= ms.Sc.ChangedReturnServiceArea;
                columns.ChangedHeatingServiceArea |= ms.Sc.ChangedHeatingServiceArea;
                columns.ChangedCoolingServiceArea |= ms.Sc.ChangedCoolingServiceArea;
                columns.ChangedNumberOfPeople |= ms.Sc.ChangedNumberOfPeople;
                columns.ChangedSpaceType |= ms.Sc.ChangedSpaceType;
                columns.ChangedHeatingTemperature |= ms.Sc.ChangedHeatingTemperature;
                columns.ChangedCoolingTemperature |= ms.Sc.ChangedCoolingTemperature;
                // if we have changes in all columns we can exit
                if (columns.IsFull) break;
            }
            return columns;
        }

        /// <summary>
        /// Order matters: the model spaces and comparison flags must be in place before
        /// AnalyzeSpaces builds the rows. Ids that are not valid spaces or have no stored guid are
        /// skipped, and for a repeated guid the first space wins. The result is always true.
        /// </summary>
        public bool Fill(List<SpaceRoomInformation> mc3SpaceInfo, List<ElementId> spaceIds, bool includeVentilationProperties, bool includePipingProperties, bool includeEnergyProperties)
        {
            FindSpaces();
            this.includeVentilationProperties = includeVentilationProperties;
            this.includePipingProperties = includePipingProperties;
            this.includeEnergyProperties = includeEnergyProperties;

            importedSpaces = mc3SpaceInfo;

            // This local hides the field until the finished dictionary is assigned below.
            Dictionary<string, Space> createdSpaces = [];

            foreach (ElementId id in spaceIds)
            {
                Space? space = document.GetElement(id) as Space;
                if (space != null && space.IsValidObject)
                {
                    if (_spaceService.GetMC3Guid(space, out string guid))
                    {
                        if (!createdSpaces.ContainsKey(guid))
                        {
                            createdSpaces.Add(guid, space);
                        }
                    }
                }
            }

            this.createdSpaces = createdSpaces;
            AnalyzeSpaces();
            return true;
        }

        /// <summary>
        /// Uses an absolute tolerance of 1e-4 in the units already converted by the caller, so
        /// 25.00005 against 25.0 counts as equal and 25.0002 against 25.0 counts as different.
        /// </summary>
        private static bool DoublesDifferent(double a, double b)
        {
            return Math.Abs(a - b) > 1e-4;
        }

        /// <summary>
        /// Replaces the cached model spaces with a fresh list from the service; Fill ignores the
        /// return value.
        /// </summary>
        private bool FindSpaces()
        {
            var spaces = _spaceService.GetRevitSpaces(document);
            this.modelSpaces.Clear();
            this.modelSpaces.AddRange(spaces);
            return modelSpaces.Any();
        }

        /// <summary>
        /// Linear search for the first imported record with this guid; returns false before Fill
        /// has set importedSpaces.
        /// </summary>
        private bool FindImportedSpace(string guid, out SpaceRoomInformation? ri)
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
        /// Returns all-false flags when either side is null. Number/name, geometry and space type
        /// are always compared; the other values are compared by group, converting Revit internal
        /// units to L/s, W or °C before the tolerance test.
        /// </summary>
        private SpaceChangeColumns GetChanges(Space s, SpaceRoomInformation sri)
        {
            SpaceChangeColumns columns = new();
            if (s == null || sri == null) return columns;

            var (number, name) = _spaceService.GetNumberAndName(s);

            if (number != sri.number || name != sri.name)
            {
                columns.ChangedName = true;
            }

            if (_spaceService.HasSpaceGeometryChanged(s, sri))
            {
                columns.ChangedLocationOrArea = true;
            }

            string spaceType = RevitParameterUtils.GetStringParameter(s, Enums.ParameterId.SpaceType);
            // Space type is compared ignoring case.
            if (!spaceType.Equals(sri.specifiedSpaceType, StringComparison.OrdinalIgnoreCase))
            {
                columns.ChangedSpaceType = true;
            }

            if (includeVentilationProperties)
            {
                if (DoublesDifferent(s.NumberofPeople, sri.specifiedNumberOfPeople))
                {
                    columns.ChangedNumberOfPeople = true;
                }

                if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignSupplyAirflow, UnitTypeId.LitersPerSecond), sri.specifiedSupplyAirflowTORLENIX))
                {
                    columns.ChangedSupplyFlow = true;
                }

                if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignReturnAirflow, UnitTypeId.LitersPerSecond), sri.specifiedReturnAirflowTORLENIX))
                {
                    columns.ChangedReturnFlow = true;
                }

                string supplyServiceArea = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaSupplyAir);
                if (!supplyServiceArea.Equals(sri.specifiedSupplyServiceArea, StringComparison.OrdinalIgnoreCase))
                {
                    columns.ChangedSupplyServiceArea = true;
                }

                string exhaustServiceArea = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaReturnAir);
                if (!exhaustServiceArea.Equals(sri.specifiedReturnServiceArea, StringComparison.OrdinalIgnoreCase))
                {
                    columns.ChangedReturnServiceArea = true;
                }
            }

            if (includePipingProperties)
            {
                // Heating and cooling loads are compared here only when the energy group is off,
                // because the energy block compares them itself; so the loads are checked when
                // either group is enabled.
                if (!includeEnergyProperties)
                {
                    if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignHeatingLoad, UnitTypeId.Watts), sri.specifiedHeatingPower))
                    {
                        columns.ChangedHeatingPower = true;
                    }
                    if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignCoolingLoad, UnitTypeId.Watts), sri.specifiedCoolingPower))
                    {
                        columns.ChangedCoolingPower = true;
                    }
                }

                string heatingServiceArea = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaHeating);
                if (!heatingServiceArea.Equals(sri.specifiedHeatingServiceArea, StringComparison.OrdinalIgnoreCase))
                {
                    columns.ChangedHeatingServiceArea = true;
                }

                string coolingServiceArea = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaCooling);
                if (!coolingServiceArea.Equals(sri.specifiedCoolingServiceArea, StringComparison.OrdinalIgnoreCase))
                {
                    columns.ChangedCoolingServiceArea = true;
                }
            }

            if (includeEnergyProperties)
            {
                if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignHeatingLoad, UnitTypeId.Watts), sri.specifiedHeatingPower))
                {
                    columns.ChangedHeatingPower = true;
                }
                if (DoublesDifferent(UnitUtils.ConvertFromInternalUnits(s.DesignCoolingLoad, UnitTypeId.Watts), sri.specifiedCoolingPower))
                {
                    columns.ChangedCoolingPower = true;
                }

                // Read in Celsius so they line up with the imported temperature values.
                var heatingTemp = RevitParameterUtils.GetDoubleParameter(s, ParameterId.DesignTemperatureHeating, UnitTypeId.Celsius);
                if (DoublesDifferent(heatingTemp, sri.specifiedHeatingTemperature))
                {
                    columns.ChangedHeatingTemperature = true;
                }

                var coolingTemp = RevitParameterUtils.GetDoubleParameter(s, ParameterId.DesignTemperatureCooling, UnitTypeId.Celsius);
                if (DoublesDifferent(coolingTemp, sri.specifiedCoolingTemperature))
                {
                    columns.ChangedCoolingTemperature = true;
                }
            }

            return columns;
        }

        /// <summary>
        /// Builds a comma-separated warning list. New spaces get only the new-space label plus area
        /// and geometry checks, while existing spaces are also checked for edit permission and name
        /// or number mismatch. A zero area reports an invalid boundary instead of running the
        /// geometry comparison. For example, an existing space that cannot be edited and has a
        /// different name yields "reserved label: holder, name label". Returns empty when nothing
        /// applies.
        /// </summary>
        private string CheckForRoomError(Space s, SpaceRoomInformation r, bool isNewSpace)
        {
            if (s == null || r == null) return string.Empty;

            List<string> errors = [];

            if (isNewSpace)
            {
                errors.Add(Localizations.NewSpace);
            }
            else
            {
                if (!s.Document.PermissionToEditElement(s.Id, out string reservedBy))
                {
                    // When edit permission is refused, the out value is appended after the
                    // reserved label.
                    errors.Add(Localizations.Error_SpaceReserved + ": " + reservedBy);
                }

                var (number, name) = _spaceService.GetNumberAndName(s);
                if (number != r.number || name != r.name)
                {
                    errors.Add(Localizations.Error_SpaceNameOrNumber);
                }
            }

            if (s.Area == 0)
            {
                errors.Add(Localizations.Error_SpaceBoundaryInvalid);
            }
            else
            {
                if (_spaceService.HasSpaceGeometryChanged(s, r))
                {
                    errors.Add(Localizations.Error_SpaceLocation);
                }
            }

            if (errors.Count > 0)
            {
                return string.Join(", ", errors);
            }
            return string.Empty;
        }

        /// <summary>
        /// True only when exactly one model space has both this number and this name.
        /// </summary>
        private bool UniqueSpace(string number, string name)
        {
            List<Space> ss = modelSpaces.FindAll(s => s.Number == number && s.Name == name);
            return ss.Count == 1;
        }

        /// <summary>
        /// Tests every imported record. A record matches on guid when the space has one; otherwise
        /// it must pass a geometric test: same level, the record's location point inside the space,
        /// and an area within 1%. If a second record matches, the method returns false, treating
        /// the result as ambiguous even though ri already holds the first match.
        /// </summary>
        private bool FindImportedSpace(Space space, out SpaceRoomInformation? ri)
        {
            var (number, name) = _spaceService.GetNumberAndName(space);

            _ = _spaceService.GetMC3Guid(space, out string guid);

            ri = null;
            bool found = false;
            foreach (SpaceRoomInformation ria in importedSpaces)
            {
                bool isGuidMatch = false;
                if (!string.IsNullOrEmpty(guid))
                {
                    isGuidMatch = guid.Equals(ria.guid);
                }

                // The geometric test also runs for records whose guid differs, so a space that has
                // a guid can still match another record by position.
                if (!isGuidMatch)
                {
                    // Calculate the match from 2d space.
                    var mcSpaceInfo = _spaceService.GetSpaceGeometry(document, ria);
                    if (mcSpaceInfo != null)
                    {
                        if (mcSpaceInfo.Item3.Id == space.LevelId)
                        {
                            // The record's U and V become X and Y, lifted 0.01 internal units
                            // above the level elevation so the point falls inside the space
                            // volume.
                            XYZ showPoint = new(mcSpaceInfo.Item1.U, mcSpaceInfo.Item1.V, mcSpaceInfo.Item3.ProjectElevation + 0.01);
                            if (space.IsPointInSpace(showPoint))
                            {
                                // Match floor area.
                                double importSpaceArea = RevitUnitUtils.ConvertToInternalUnits(ria.area_m2, UnitTypeId.SquareMeters);
                                if (space.Area == 0 ||
                                    (space.Area != 0 && importSpaceArea != 0 && Math.Abs(space.Area - importSpaceArea) / importSpaceArea > 0.01))
                                {
                                    isGuidMatch = false;
                                }
                                else
                                {
                                    isGuidMatch = true;
                                }
                            }
                        }
                    }
                }

                // A second match makes the result ambiguous, so the space is treated as unmatched.
                if (isGuidMatch && found) // found double match should not happen
                {
                    return false;
                }
                else if (isGuidMatch)
                {
                    found = true;
                    ri = ria;
                }
            }
            return found;
        }

        /// <summary>
        /// Rebuilds allSpaces from scratch; spacesOnlyInModel is not cleared here, so it keeps
        /// entries from earlier Fill calls. Matched records are not removed from the search, so one
        /// imported record can pair with several model spaces.
        /// </summary>
        private void AnalyzeSpaces()
        {
            IsGUIDControlled = false;
            HashSet<SpaceRoomInformation> foundRooms = [];
            allSpaces = [];
            foreach (Space space in modelSpaces)
            {
                // Check if this space has a GUID that exists in createdSpaces
                bool isNewSpace = false;
                _ = _spaceService.GetMC3Guid(space, out string spaceGuid);
                // A space counts as new when its stored guid was registered from the ids passed to
                // Fill.
                if (!string.IsNullOrEmpty(spaceGuid) && createdSpaces.ContainsKey(spaceGuid))
                {
                    isNewSpace = true;
                }

                if (!FindImportedSpace(space, out SpaceRoomInformation? sri))
                {
                    spacesOnlyInModel.Add(space);
                    // Model-only rows carry the literal error "error" and get the new-space note
                    // when it applies.
                    allSpaces.Add(new ModelSpaceMapping(space, null, new SpaceChangeColumns(), "error", isNewSpace ? Localizations.NewSpace : string.Empty, isNewSpace));
                    continue;
                }

                foundRooms.Add(sri);
                allSpaces.Add(new ModelSpaceMapping(space, sri, GetChanges(space, sri), string.Empty, CheckForRoomError(space, sri, isNewSpace), isNewSpace));
            }

            // The set uses reference equality, since SpaceRoomInformation does not override
            // Equals, so only the same record instances are removed.
            var foundSpaces = new HashSet<SpaceRoomInformation>(importedSpaces);
            foundSpaces.ExceptWith(foundRooms);
            this.spacesOnlyInTORLENIX = [.. foundSpaces];
            foreach (SpaceRoomInformation unmatched in spacesOnlyInTORLENIX)
            {
                // Imported-only rows have no Space, no error and an empty note.
                allSpaces.Add(new ModelSpaceMapping(null, unmatched, new SpaceChangeColumns(), string.Empty));
            }
        }
    }
}
