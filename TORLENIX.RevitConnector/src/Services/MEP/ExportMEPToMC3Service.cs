/*
 * Uploads the MEP elements gathered for one discipline, ventilation or piping, to the MC3 service,
 * then writes the product data the service returns back onto the Revit families. ExportToTORLENIX
 * flattens that discipline's element lists into one entity list and calls the upload. Only when
 * the response carries updated product data does it run UpdateProductData inside a single Revit
 * transaction, followed by AddSummaryToReport. User-facing outcomes go through the shared report
 * service: info messages for empty exports and element counts, and an error plus the service's own
 * messages when the upload fails.
 */
using System.Collections.Generic;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Services.MEP;

/// <summary>
/// Implementation of IExportMEPToMC3Service
/// </summary>
public class ExportMEPToMC3Service : IExportMEPToMC3Service
{
    /// <summary>
    /// Performs the upload of the flattened entity list; its boolean result decides between the
    /// failure path and the product data write-back.
    /// </summary>
    private readonly IMC3ApiService _MC3Service;
    /// <summary>
    /// Collects the info and error messages this class produces; ExportToTORLENIX,
    /// AddSummaryToReport and the upload failure path all write to it.
    /// </summary>
    private readonly IReportService _reportService;

    /// <summary>
    /// Constructor
    /// </summary>
    public ExportMEPToMC3Service(IMC3ApiService MC3Service, IReportService reportService)
    {
        _MC3Service = MC3Service;
        _reportService = reportService;
    }

    /// <summary>
    /// Export selected elements (with it's BelviLix data, which may be edited by user) to BelviLix Home
    /// </summary>
    /// <param name="document">Revit document</param>
    /// <param name="exportParameters">Selected elements and parameters to upload</param>
    public EntityUploadInformation ExportToTORLENIX(Document document, ExportToMC3Parameters exportParameters)
    {
        var stories = exportParameters.Stories
            .Where(x => x.IsBuildingStory)
            .Select(x => x.BuildingStorey);
        // Holds the entities of exactly one discipline; the discipline id picks which collection
        // result is flattened, and the other result is not added.
        var entities = new List<IMC3Entity>();

        // Create IEnumerable of entities to export
        if (exportParameters.DisciplineId == DisciplineId.Ventilation && exportParameters.VentElements != null)
        {
            // AddRange throws on a null argument, so every list in VentElements must exist here,
            // even if empty; networks are added first, then segments, fittings and equipment.
            entities.AddRange(exportParameters.VentElements.VentNetworks);
            entities.AddRange(exportParameters.VentElements.Ducts);
            entities.AddRange(exportParameters.VentElements.DuctFittings);
            entities.AddRange(exportParameters.VentElements.DuctComponents);
            entities.AddRange(exportParameters.VentElements.DuctTerminals);
            entities.AddRange(exportParameters.VentElements.Ahus);
            entities.AddRange(exportParameters.VentElements.ClimateBeams);
            entities.AddRange(exportParameters.VentElements.FanCoils);

            // The check is on the combined list, so the message appears only when all eight vent
            // collections are empty.
            if (entities.Count == 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Message_NoVentElementsToExport);
            }
        }
        else if (exportParameters.DisciplineId == DisciplineId.Piping && exportParameters.PipeElements != null)
        {
            // Drainage networks and their parts go into the same upload as the piping ones; each
            // of these thirteen lists must be non-null for AddRange.
            entities.AddRange(exportParameters.PipeElements.PipeNetworks);
            entities.AddRange(exportParameters.PipeElements.Pipes);
            entities.AddRange(exportParameters.PipeElements.PipeFittings);
            entities.AddRange(exportParameters.PipeElements.PipeComponents);
            entities.AddRange(exportParameters.PipeElements.PipeTerminals);
            entities.AddRange(exportParameters.PipeElements.PipeHeatingUnits);
            entities.AddRange(exportParameters.PipeElements.PipeManifolds);
            entities.AddRange(exportParameters.PipeElements.PipeShunts);
            entities.AddRange(exportParameters.PipeElements.DrainageNetworks);
            entities.AddRange(exportParameters.PipeElements.DrainagePipes);
            entities.AddRange(exportParameters.PipeElements.DrainageFittings);
            entities.AddRange(exportParameters.PipeElements.DrainageComponents);
            entities.AddRange(exportParameters.PipeElements.DrainageTerminals);

            // Shown only when all thirteen piping and drainage collections are empty.
            if (entities.Count == 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Message_NoPipeElementsToExport);
            }
        }

        // Return empty upload information if no elements are created to export as it is not an error
        if (entities.Count == 0)
        {
            // An empty result, not null, marks the case where there was nothing to send; null is
            // returned only for a failed upload below.
            return new EntityUploadInformation();
        }

        // Receives the service's own messages; they reach the report only when the upload fails.
        var messages = new OperationResult();

        // Sends all entities in one call together with the design model id, the revision
        // description and the email of the current connector user; entityUploadInformation is read
        // only after a true return.
        if (!_MC3Service.UploadMEPElements(
            exportParameters.DesignModelId,
            exportParameters.RevisionDescription,
            true, // Always export all elements
            entities,
            RevitConnector.Instance.UserInformation.Email,
            out var entityUploadInformation,
            messages))
        {
            // On failure the generic error comes first and the detailed service messages are
            // appended after it; returning null also skips the product data write-back and the
            // summary.
            _reportService.AddMessage(ResultType.Error, Localizations.Error_MEPExportFailed);
            _reportService.Append(messages);
            return null;
        }

        // Update ProductData (FamilyCode and Permalink) to exported elements
        if (entityUploadInformation.UpdatedProductData != null)
        {
            // Both collection results are passed because each response entry's entity type decides
            // which list it is looked up in.
            UpdateProductData(document, entityUploadInformation.UpdatedProductData, exportParameters.VentElements, exportParameters.PipeElements);
            // The count summary is written only when the service returned product data, so a
            // successful upload with a null UpdatedProductData reports no counts.
            AddSummaryToReport(exportParameters.DisciplineId, exportParameters.VentElements, exportParameters.PipeElements);
        }

        return entityUploadInformation;
    }

    /// <summary>
    /// Add summary of exported elements to the report
    /// </summary>
    private void AddSummaryToReport(DisciplineId disciplineId, VentCollectionResult ventResult, PipeCollectionResult pipeResult)
    {
        // Reached only after a successful non-empty export, so the result object for the chosen
        // discipline is non-null here: a null VentElements or PipeElements would have left the
        // entity list empty and returned early.
        if (disciplineId == DisciplineId.Ventilation)
        {
            // The null-conditional Count makes a missing list compare as null, which is not
            // greater than zero, so only non-empty lists produce a line. For example, 12 ducts
            // yield the duct count label, a colon, a space and 12.
            if (ventResult.VentNetworks?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Vent_SystemCount + ": " + ventResult.VentNetworks.Count);
            }
            if (ventResult.Ducts?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Vent_DuctCount + ": " + ventResult.Ducts.Count);
            }
            if (ventResult.DuctFittings?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Vent_FittingCount + ": " + ventResult.DuctFittings.Count);
            }
            if (ventResult.DuctComponents?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Vent_CompCount + ": " + ventResult.DuctComponents.Count);
            }
            if (ventResult.DuctTerminals?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Vent_TerminalCount + ": " + ventResult.DuctTerminals.Count);
            }
            if (ventResult.Ahus?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Vent_AhuCount + ": " + ventResult.Ahus.Count);
            }
            if (ventResult.ClimateBeams?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Vent_BeamCount + ": " + ventResult.ClimateBeams.Count);
            }
            if (ventResult.FanCoils?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Vent_FancoilCount + ": " + ventResult.FanCoils.Count);
            }
        }
        else if (disciplineId == DisciplineId.Piping)
        {
            // The piping summary reports manifolds and shunts before heating units, an order that
            // differs from the upload list; the drainage lines follow the piping ones.
            if (pipeResult.PipeNetworks?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Pipe_SystemCount + ": " + pipeResult.PipeNetworks.Count);
            }
            if (pipeResult.Pipes?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Pipe_PipeCount + ": " + pipeResult.Pipes.Count);
            }
            if (pipeResult.PipeFittings?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Pipe_FittingCount + ": " + pipeResult.PipeFittings.Count);
            }
            if (pipeResult.PipeComponents?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Pipe_CompCount + ": " + pipeResult.PipeComponents.Count);
            }
            if (pipeResult.PipeTerminals?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Pipe_TerminalCount + ": " + pipeResult.PipeTerminals.Count);
            }
            if (pipeResult.PipeManifolds?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Pipe_ManifoldCount + ": " + pipeResult.PipeManifolds.Count);
            }
            if (pipeResult.PipeShunts?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Pipe_ShuntCount + ": " + pipeResult.PipeShunts.Count);
            }
            if (pipeResult.PipeHeatingUnits?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Pipe_CHUCount + ": " + pipeResult.PipeHeatingUnits.Count);
            }
            if (pipeResult.DrainageNetworks?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Drainage_SystemCount + ": " + pipeResult.DrainageNetworks.Count);
            }
            if (pipeResult.DrainagePipes?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Drainage_PipeCount + ": " + pipeResult.DrainagePipes.Count);
            }
            if (pipeResult.DrainageFittings?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Drainage_FittingCount + ": " + pipeResult.DrainageFittings.Count);
            }
            if (pipeResult.DrainageComponents?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Drainage_CompCount + ": " + pipeResult.DrainageComponents.Count);
            }
            if (pipeResult.DrainageTerminals?.Count > 0)
            {
                _reportService.AddMessage(ResultType.Info, Localizations.Drainage_TerminalCount + ": " + pipeResult.DrainageTerminals.Count);
            }
        }
    }

    /// <summary>
    /// Update ProductData values to Revit elements. Data is used when elements are imported back to Revit
    /// </summary>
    private void UpdateProductData(Document document, List<ProductDataResponse> productData, VentCollectionResult ventElements, PipeCollectionResult pipeElements)
    {
        // One transaction wraps every family update, so the whole write-back becomes a single
        // change in the Revit document.
        using (var transaction = new Transaction(document, "Export to BelviLix Early"))
        {
            // Set once any family is written; it decides between committing and letting the using
            // block dispose the started transaction uncommitted, which Revit rolls back.
            var documentChanged = false;
            transaction.Start();

            // Each response entry carries an entity type string and an entity id; together they
            // locate the exported element the entry belongs to.
            foreach (var updatedData in productData)
            {
                MEPEntity element = null;
                // Only the type strings listed here are matched; any other value, including one
                // for a network, leaves element null so the entry is skipped. If ids repeat within
                // a list, the first element with an equal EntityId wins.
                switch (updatedData.EntityType)
                {
                    case "mcVentSeg":
                        element = ventElements.Ducts.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                    .FirstOrDefault();
                        break;
                    case "mcVentFit":
                        element = ventElements.DuctFittings.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcVentCom":
                        element = ventElements.DuctComponents.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcVentTrm":
                        element = ventElements.DuctTerminals.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcAHU":
                        element = ventElements.Ahus.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcClimateBeam":
                        element = ventElements.ClimateBeams.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcFCU":
                        element = ventElements.FanCoils.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    // From here on the cases read from pipeElements, while the cases above read
                    // from ventElements.
                    case "mcPipeSeg":
                        element = pipeElements.Pipes.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                    .FirstOrDefault();
                        break;
                    case "mcPipeFit":
                        element = pipeElements.PipeFittings.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                    .FirstOrDefault();
                        break;
                    case "mcPipeCom":
                        element = pipeElements.PipeComponents.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcPipeTrm":
                        element = pipeElements.PipeTerminals.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcPipeMfd":
                        element = pipeElements.PipeManifolds.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcPipeShunt":
                        element = pipeElements.PipeShunts.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcHCU":
                        element = pipeElements.PipeHeatingUnits.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcDrgeSeg":
                        element = pipeElements.DrainagePipes.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcDrgeFit":
                        element = pipeElements.DrainageFittings.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcDrgeCom":
                        element = pipeElements.DrainageComponents.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                    case "mcDrgeTrm":
                        element = pipeElements.DrainageTerminals.Where(x => x.EntityId.Equals(updatedData.EntityId))
                                                            .FirstOrDefault();
                        break;
                }

                // An update is needed when either the stored family code or the stored permalink
                // is empty or differs from the returned value, and the element must carry a family
                // unique id to find its family. Example: stored code A and permalink P against
                // returned A and P is skipped; stored code A with an empty permalink writes both
                // values. The ?? false keeps a null Equals result from counting as a difference, a
                // case the IsNullOrEmpty checks already cover.
                if (element != null
                    // Check that TORLENIX data has not changed
                    && ((string.IsNullOrEmpty(element.ProductData?.FamilyCode)
                        || (!element.ProductData?.FamilyCode?.Equals(updatedData.FamilyCode) ?? false))
                    || (string.IsNullOrEmpty(element.ProductData?.PermaLink)
                        || (!element.ProductData?.PermaLink?.Equals(updatedData.Permalink) ?? false)))
                    && (!string.IsNullOrEmpty(element.FamilyUniqueId)))
                {
                    // Update FamilyCode and Permalink
                    var familyElement = document.GetElement(element.FamilyUniqueId);

                    // The lookup by unique id can return null, and in a workshared model
                    // PermissionToEditElement can refuse the family; either case skips the entry
                    // without setting documentChanged.
                    if (familyElement != null && document.PermissionToEditElement(familyElement.Id))
                    {
                        // Both values are written together, and SaveSettings stores them on the
                        // family element; any other exported element with the same FamilyUniqueId
                        // resolves to this same family. The comparison above reads the element's
                        // in-memory ProductData, so a later entry for the same family is written
                        // again.
                        var MC3Data = new MC3DataStorage(familyElement);
                        MC3Data.FamilyCode = updatedData.FamilyCode;
                        MC3Data.Permalink = updatedData.Permalink;
                        MC3Data.SaveSettings();

                        documentChanged = true;
                    }
                }
            }

            // With nothing written the transaction stays uncommitted, so an export that changes no
            // family leaves no change in the document.
            if (documentChanged)
            {
                transaction.Commit();
            }
        }
    }
}
