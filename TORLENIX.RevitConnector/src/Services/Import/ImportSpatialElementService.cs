/*
 * Imports the spaces of chosen design model revisions into a Revit document as rooms or as MEP
 * spaces. Both imports read the project info, ask for revisions, check that the design model
 * storeys match the document levels and fetch the spaces, then work inside one transaction that is
 * committed only when every step succeeded. Rooms are matched, created, moved and deleted
 * directly. Spaces missing from the model are created first; SpaceParameterUpdateModel then pairs
 * model spaces with the imported records, the user reviews the pairs and picks the columns to
 * write in ImportSpacesWindow, and only the accepted values are written.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using BrivoLin.Views.Utils;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Import;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.UI.Views;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Import;

public class ImportSpatialElementService : IImportSpatialElementService
{
    private static string vmId = Guid.NewGuid().ToString();

    /// <summary>
    /// The shared parameters of the space columns; they are bound to MEP spaces before the first
    /// write.
    /// </summary>
    private static readonly Guid[] SpaceParameters =
    [
        ParameterId.SpaceType, ParameterId.ServiceAreaSupplyAir, ParameterId.ServiceAreaReturnAir, ParameterId.ServiceAreaHeating,
        ParameterId.ServiceAreaCooling, ParameterId.ServiceAreaElecMain, ParameterId.ServiceAreaElecStandby, ParameterId.ServiceAreaElecUps,
        ParameterId.DesignTemperatureHeating, ParameterId.DesignTemperatureCooling, ParameterId.EstimatedLoad,
        ParameterId.EstimatedLoadStandby, ParameterId.EstimatedLoadUps
    ];

    private readonly IRevitProject _revitProject;
    private readonly IMC3ApiService _MC3Service;
    private readonly ILevelService _levelService;
    private readonly IDesignModelOptionService _designModelOptionService;
    private readonly IReportService _reportService;
    private readonly IRevitSpaceService _revitSpaceService;

    public ImportSpatialElementService(IRevitProject revitProject, IMC3ApiService MC3Service, ILevelService levelService,
        IDesignModelOptionService designModelOptionService, IReportService reportService, IRevitSpaceService revitSpaceService)
    {
        _revitProject = revitProject;
        _MC3Service = MC3Service;
        _levelService = levelService;
        _designModelOptionService = designModelOptionService;
        _reportService = reportService;
        _revitSpaceService = revitSpaceService;
    }

    /// <summary>
    /// Imports the spaces of the ventilation design model as rooms.
    /// </summary>
    public bool ImportRooms(Document document)
    {
        var revitProjectInfo = _revitProject.GetProjectInfo(document);
        if (revitProjectInfo == null)
        {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_MissingProjectInfo);
            return false;
        }

        var designModelId = revitProjectInfo.VentDesignModelId;
        int? revisionNumber = _designModelOptionService.ShowRevisionSelection(designModelId, true);
        if (revisionNumber == null)
        {
            return false;
        }

        if (!GetDesignModelSpaces(document, designModelId, revisionNumber, out var spaces))
        {
            return false;
        }

        using Transaction transaction = new(document, Localizations.Transaction_ImportRooms);
        transaction.Start();
        if (!CreateAndUpdateRooms(document, spaces.Select(x => new SpaceRoomInformation(x)).ToList()))
        {
            return false;
        }
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Imports spaces with the values of the ventilation, piping, electrical and energy design models, each
    /// of which may be left out. The first chosen model gives a space its outline and the others
    /// add their property sets to the same record.
    /// </summary>
    public bool ImportSpaces(Document document)
    {
        var revitProjectInfo = _revitProject.GetProjectInfo(document);
        if (revitProjectInfo == null)
        {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_MissingProjectInfo);
            return false;
        }

        var (ventRevision, pipeRevision, electricalRevision, energyRevision) = _designModelOptionService.ShowOptionalRevisionSelection(
            revitProjectInfo.VentDesignModelId, revitProjectInfo.PipeDesignModelId, revitProjectInfo.ElectricalDesignModelId, revitProjectInfo.EnergyDesignModelId, true);
        if (ventRevision == null && pipeRevision == null && electricalRevision == null && energyRevision == null)
        {
            return false;
        }

        if (!_revitSpaceService.ValidateSpatialElementLinks(document, SpatialElementType.Space))
        {
            return false;
        }

        var sris = new List<SpaceRoomInformation>();
        var srisByGuid = new Dictionary<string, SpaceRoomInformation>();
        var revisions = new[] { (revitProjectInfo.VentDesignModelId, ventRevision), (revitProjectInfo.PipeDesignModelId, pipeRevision),
            (revitProjectInfo.ElectricalDesignModelId, electricalRevision), (revitProjectInfo.EnergyDesignModelId, energyRevision) };
        foreach (var (designModelId, revisionNumber) in revisions.Where(x => x.Item2 != null))
        {
            if (!GetDesignModelSpaces(document, designModelId, revisionNumber, out var spaces))
            {
                return false;
            }

            foreach (var mcSpace in spaces)
            {
                if (srisByGuid.TryGetValue(mcSpace.EntityId, out var sri))
                {
                    sri.ReadProperties(mcSpace);
                    continue;
                }
                sri = new SpaceRoomInformation(mcSpace);
                srisByGuid.Add(sri.guid, sri);
                sris.Add(sri);
            }
        }

        using Transaction transaction = new(document, Localizations.Transaction_ImportSpaces);
        transaction.Start();
        // New spaces are made before the review, which shows them as new; a cancel rolls them back.
        if (!CreateSpaces(document, sris, out var createdIds))
        {
            return false;
        }

        var model = new SpaceParameterUpdateModel(document, _revitSpaceService);
        model.Fill(sris, createdIds, ventRevision != null, pipeRevision != null, electricalRevision != null, energyRevision != null);

        var columns = ShowImportSpacesWindow(model);
        if (columns == null || !UpdateSpaces(document, model, columns))
        {
            return false;
        }
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Shows the review of the pairs; null when the user cancels, otherwise the column types the
    /// user left checked in the list of changes.
    /// </summary>
    protected virtual List<SpaceColumnType>? ShowImportSpacesWindow(SpaceParameterUpdateModel model)
    {
        var viewModel = new ImportSpacesWindowVM(model);
        var configuration = WindowConfiguration.Create(viewModel, vmId, WindowConfigurationFLags.OnlyDirectChildWindowsAreSaved);
        if (!WindowManager.Instance.ShowWindow(new ImportSpacesWindow(), configuration))
        {
            return null;
        }

        return viewModel.ChangedColumnDefinitions.Where(x => x.IsChecked).Select(x => x.ColType).ToList();
    }

    /// <summary>
    /// Validates the design model storeys against the document levels and fetches its spaces;
    /// an empty list fails like a failed fetch.
    /// </summary>
    private bool GetDesignModelSpaces(Document document, string designModelId, int? revisionNumber, out List<McSpace> spaces)
    {
        spaces = null;
        var result = new OperationResult();

        if (!_MC3Service.GetStoreysFromDesignModel(designModelId, out var storeys, revisionNumber, result) || storeys?.Count == 0)
        {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoStoreys);
            _reportService.Append(result);
            return false;
        }

        if (!_levelService.ValidateDesignModelStories(document, storeys.Select(x => new BuildingStoreyData(x)).ToList()))
        {
            return false;
        }

        if (!_MC3Service.GetSpaces(designModelId, revisionNumber, out spaces, result) || spaces?.Count == 0)
        {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoSpaces);
            _reportService.Append(result);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Updates the room linked to each record, or the unlinked one with its number and name,
    /// creates the missing ones and deletes linked rooms that no record has any more. A room
    /// reserved by another user is skipped with a message.
    /// </summary>
    private bool CreateAndUpdateRooms(Document document, List<SpaceRoomInformation> sris)
    {
        var rooms = _revitSpaceService.GetRevitSpatialElements(document, SpatialElementType.Room);
        var numbersAndNames = _revitSpaceService.GetNumbersAndNames(document, SpatialElementType.Room);
        // Rooms already paired are taken out, so one room is never paired twice.
        var unpairedRooms = rooms.ToList();
        int created = 0, updated = 0, deleted = 0;
        bool success = true;

        foreach (var sri in sris)
        {
            string roomInfo = $" ({sri.number} {sri.name})";
            if (_revitSpaceService.SpatialElementExists(document, SpatialElementType.Room, unpairedRooms, numbersAndNames, sri, out var room))
            {
                unpairedRooms.Remove(room);
                if (!document.PermissionToEditElement(room.Id, out var editorUser))
                {
                    _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_RoomUpdateReserved}: {editorUser}", room);
                    continue;
                }

                room.Number = sri.number;
                room.Name = sri.name;
                if (!_revitSpaceService.LinkToMC3Room(room, sri.guid) || !_revitSpaceService.UpdateSpatialElementGeometry(room, sri))
                {
                    _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_RoomImportFailed}{roomInfo}", room);
                    success = false;
                    continue;
                }
                updated++;
                continue;
            }

            // The room is placed first so that its separation lines can carry its id.
            room = _revitSpaceService.CreateSpatialElement(document, SpatialElementType.Room, sri);
            if (room == null || !_revitSpaceService.LinkToMC3Room(room, sri.guid) || !_revitSpaceService.CreateRoomBoundary(document, room.Id, sri))
            {
                success = false;
                continue;
            }
            created++;
        }

        foreach (var room in unpairedRooms.Where(x => _revitSpaceService.GetMC3Guid(x, out _)))
        {
            if (!document.PermissionToEditElement(room.Id, out var editorUser))
            {
                _reportService.AddMessage(ResultType.MC3Warning, $"{Localizations.Error_ElementDeleteReserved}: {editorUser}", room);
                continue;
            }
            _revitSpaceService.DeleteRoomBoundaries(document, room.Id.ToString());
            document.Delete(room.Id);
            deleted++;
        }

        _reportService.AddMessage(ResultType.Info, $"{Localizations.Message_RoomsCreated}: {created}");
        _reportService.AddMessage(ResultType.Info, $"{Localizations.Message_RoomsUpdated}: {updated}");
        _reportService.AddMessage(ResultType.Info, $"{Localizations.Message_RoomsDeleted}: {deleted}");
        return success;
    }

    /// <summary>
    /// Creates and links a space for each record that has none. A record whose space exists only
    /// by number and name is not linked here: the space is offered for mapping in the review.
    /// </summary>
    private bool CreateSpaces(Document document, List<SpaceRoomInformation> sris, out List<ElementId> createdIds)
    {
        var spaces = _revitSpaceService.GetRevitSpatialElements(document, SpatialElementType.Space);
        var numbersAndNames = _revitSpaceService.GetNumbersAndNames(document, SpatialElementType.Space);
        createdIds = new List<ElementId>();
        bool success = true;

        foreach (var sri in sris)
        {
            if (_revitSpaceService.SpatialElementExists(document, SpatialElementType.Space, spaces, numbersAndNames, sri, out var mappableSpace))
            {
                if (!_revitSpaceService.GetMC3Guid(mappableSpace, out _))
                {
                    sri.spaceIdForMapping = mappableSpace.UniqueId;
                }
                spaces.Remove(mappableSpace);
                continue;
            }

            var space = _revitSpaceService.CreateSpatialElement(document, SpatialElementType.Space, sri);
            if (space == null || !_revitSpaceService.LinkToMC3Room(space, sri.guid))
            {
                success = false;
                continue;
            }
            createdIds.Add(space.Id);
        }

        document.Regenerate();
        return success;
    }

    /// <summary>
    /// Writes the reviewed pairs: every paired space is linked to its record and gets its number,
    /// name and position when they changed, then the values of the accepted columns. A linked
    /// space without a record is deleted.
    /// </summary>
    private bool UpdateSpaces(Document document, SpaceParameterUpdateModel model, List<SpaceColumnType> columns)
    {
        bool success = true;
        var firstSpace = model.AllSpaces.FirstOrDefault(x => x.Space != null)?.Space;
        if (firstSpace != null && !AddSpaceParameters(document, firstSpace))
        {
            return false;
        }

        foreach (var mapping in model.AllSpaces.Where(x => x.Space != null))
        {
            var space = mapping.Space;
            var sri = mapping.Sri;
            if (sri == null)
            {
                success &= !_revitSpaceService.GetMC3Guid(space, out _) || DeleteSpace(document, space);
                continue;
            }

            if (!document.PermissionToEditElement(space.Id, out var editorUser))
            {
                _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_SpaceUpdateReserved}: {editorUser}", space);
                continue;
            }

            if (!_revitSpaceService.LinkToMC3Room(space, sri.guid))
            {
                success = false;
                continue;
            }

            if (mapping.Sc.ChangedName)
            {
                space.Number = sri.number;
                space.Name = sri.name;
            }

            if (mapping.Sc.ChangedLocationOrArea && !mapping.NewSpace && !_revitSpaceService.UpdateSpatialElementGeometry(space, sri))
            {
                _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_SpaceImportFailed} ({sri.number} {sri.name})", space);
                success = false;
                continue;
            }

            SetSpaceProperties(space, sri, columns);
        }

        return success;
    }

    private bool DeleteSpace(Document document, Space space)
    {
        if (!document.PermissionToEditElement(space.Id, out var editorUser))
        {
            _reportService.AddMessage(ResultType.MC3Warning, $"{Localizations.Error_SpaceDeleteReserved}: {editorUser}", space);
            return true;
        }

        try
        {
            document.Delete(space.Id);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_SpaceDeleteFailed, space);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Binds the space parameters that the spaces do not have yet.
    /// </summary>
    private bool AddSpaceParameters(Document document, Space space)
    {
        foreach (var parameter in SpaceParameters.Where(x => space.get_Parameter(x) == null))
        {
            if (!RevitParameterUtils.AddSharedProjectParameter(document, parameter, GroupTypeId.Data, false, BuiltInCategory.OST_MEPSpaces, out var result))
            {
                _reportService.Append(result);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Imported values are in litres per second, watts and degrees Celsius, as the review compares
    /// them.
    /// </summary>
    private static void SetSpaceProperties(Space space, SpaceRoomInformation sri, List<SpaceColumnType> columns)
    {
        foreach (var column in columns)
        {
            switch (column)
            {
                case SpaceColumnType.eColSpaceType: RevitParameterUtils.SetStringParameter(space, ParameterId.SpaceType, sri.spaceType); break;
                case SpaceColumnType.eColPeople: space.NumberofPeople = sri.numberOfPeople; break;
                case SpaceColumnType.eColComments: RevitParameterUtils.SetStringParameter(space, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, sri.comments); break;
                case SpaceColumnType.eColSupplyServiceArea: RevitParameterUtils.SetStringParameter(space, ParameterId.ServiceAreaSupplyAir, sri.supplyServiceArea); break;
                case SpaceColumnType.eColReturnServiceArea: RevitParameterUtils.SetStringParameter(space, ParameterId.ServiceAreaReturnAir, sri.returnServiceArea); break;
                case SpaceColumnType.eColHeatingServiceArea: RevitParameterUtils.SetStringParameter(space, ParameterId.ServiceAreaHeating, sri.heatingServiceArea); break;
                case SpaceColumnType.eColCoolingServiceArea: RevitParameterUtils.SetStringParameter(space, ParameterId.ServiceAreaCooling, sri.coolingServiceArea); break;
                case SpaceColumnType.eColMainServiceArea: RevitParameterUtils.SetStringParameter(space, ParameterId.ServiceAreaElecMain, sri.mainServiceArea); break;
                case SpaceColumnType.eColStandbyServiceArea: RevitParameterUtils.SetStringParameter(space, ParameterId.ServiceAreaElecStandby, sri.standbyServiceArea); break;
                case SpaceColumnType.eColUpsServiceArea: RevitParameterUtils.SetStringParameter(space, ParameterId.ServiceAreaElecUps, sri.upsServiceArea); break;
                case SpaceColumnType.eColSupplyFlow: space.DesignSupplyAirflow = UnitUtils.ConvertToInternalUnits(sri.supplyAirflow, UnitTypeId.LitersPerSecond); break;
                case SpaceColumnType.eColReturnFlow: space.DesignReturnAirflow = UnitUtils.ConvertToInternalUnits(sri.returnAirflow, UnitTypeId.LitersPerSecond); break;
                case SpaceColumnType.eColHeatingPower: space.DesignHeatingLoad = UnitUtils.ConvertToInternalUnits(sri.heatingPower, UnitTypeId.Watts); break;
                case SpaceColumnType.eColCoolingPower: space.DesignCoolingLoad = UnitUtils.ConvertToInternalUnits(sri.coolingPower, UnitTypeId.Watts); break;
                case SpaceColumnType.eColHeatingTemperature: RevitParameterUtils.SetDoubleParameter(space, ParameterId.DesignTemperatureHeating, sri.heatingTemperature, UnitTypeId.Celsius); break;
                case SpaceColumnType.eColCoolingTemperature: RevitParameterUtils.SetDoubleParameter(space, ParameterId.DesignTemperatureCooling, sri.coolingTemperature, UnitTypeId.Celsius); break;
                case SpaceColumnType.eColEstimatedLoad: RevitParameterUtils.SetDoubleParameter(space, ParameterId.EstimatedLoad, sri.elecLoadMain, UnitTypeId.Watts); break;
                case SpaceColumnType.eColEstimatedLoadStandby: RevitParameterUtils.SetDoubleParameter(space, ParameterId.EstimatedLoadStandby, sri.elecLoadStandby, UnitTypeId.Watts); break;
                case SpaceColumnType.eColEstimatedLoadUps: RevitParameterUtils.SetDoubleParameter(space, ParameterId.EstimatedLoadUps, sri.elecLoadUps, UnitTypeId.Watts); break;
            }
        }
    }
}
