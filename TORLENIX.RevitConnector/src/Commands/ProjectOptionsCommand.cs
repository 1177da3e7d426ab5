/*
 * Lets the user link the active Revit document to a project from the Cloud or Early project
 * source, choose design models and coordinate options, or unlink the document. ExecuteCommand
 * loads the project list from each source the configuration allows. It then opens the options
 * window and hands it callbacks that switch the service's project source and list or create design
 * models per discipline. The services fetched at the start are kept in fields because those
 * callbacks run while the window is open. On confirm, the choices are written to the document and
 * to the connector instance; on cancel, the previously active application id is restored.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.UI.Views;
using BrivoLin.ViewModels;
using BrivoLin.Views.Utils;
using BrivoLin.Views.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TORLENIX.RevitConnector.Commands;

[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
[Journaling(JournalingMode.UsingCommandData)]
public class ProjectOptionsCommand: BaseCommand
{

    #region private fields

    private IMC3ApiService MC3Service;

    private IRevitProject revitProjectService;

    private IReportService reportService;

    private ProjectOptionsWindowVM mainVM;

    /// <summary>
    /// Static, so one id is generated per load of the type and every run of the command passes that
    /// same id to the window configuration.
    /// </summary>
    private static string vmId = Guid.NewGuid().ToString();

    #endregion

    #region public methods

    public override Result ExecuteCommand()
    {
        try
        {
            MC3Service = GetService<IMC3ApiService>();
            revitProjectService = GetService<IRevitProject>();
            reportService = GetService<IReportService>();
            // Reporting starts before GetProjects so that its error messages are collected for the
            // report shown when no project is found.
            reportService.StartReporting();

            if(!GetProjects(out var projectVMs))
            {
                reportService.ShowReport(ActiveDocument);
                return Result.Failed;
            }
            
            // Saved because the window's UpdateApplicationInfo callback can switch the active
            // application while the window is open; a cancel restores this id.
            var originalApplicationId = RevitConnector.Instance.CurrentApplicationId;
            // Set before the window opens so that dialog content whose DataContext is a
            // CreateDesignModelWindowVM gets its view from SelectModalDialogContent.
            ModalWindow.ContentSelectorFunc = SelectModalDialogContent;

            var window = new ProjectOptionsWindow();
            var (originItems, useTrueNorth) = GetCoordinateOptions();
            // The callbacks passed here use the service fields set above, so those fields must be
            // assigned before the window is shown.
            mainVM = new ProjectOptionsWindowVM(UpdateApplicationInfo, originItems, useTrueNorth, projectVMs, GetDesignModels, CreateDesignModel);

            var confirmed = WindowManager.Instance.ShowWindow(window, WindowConfiguration.Create(mainVM, vmId, WindowConfigurationFLags.ShowMaximized));
            if (!confirmed)
            {
                if (RevitConnector.Instance.CurrentApplicationId != originalApplicationId)
                    RevitConnector.Instance.InitApplicationInfo(originalApplicationId, out _);
                
                // The catch below turns this into Result.Cancelled.
                throw new OperationCanceledException();
            }
                
            // A confirmed window that was interrupted with interrupt id 1 unlinks the document;
            // any other confirmation saves the selection.
            if (mainVM.Interrupted && mainVM.InterruptId == 1)
                DisconnectMC3Project();
            else
                ConnectToMC3Project();
            
            return Result.Succeeded;
        }
        catch (OperationCanceledException)
        {
            return Result.Cancelled;
        }
    }

    #endregion

    #region private methods
    
    /// <summary>
    /// Callback for the window: Cloud projects use the Cloud source and Early projects use the
    /// Early source, matching how GetProjects tags them.
    /// </summary>
    private bool UpdateApplicationInfo(MCApplicationId applicationId)
    {
        MC3Service.SetProjectSource(applicationId == MCApplicationId.BelviLixCloud ? ProjectSourceId.Cloud : ProjectSourceId.Early);
        return RevitConnector.Instance.InitApplicationInfo(applicationId, out _);
    }

    private bool GetProjects(out List<SimpleItemVM> projectVMs)
    {
        // Starts empty so the out value is a list even when both sources are disabled or fail.
        projectVMs = [];
        
        // One result gathers failures from both sources; it is added to the report only when no
        // project at all was loaded.
        var result = new OperationResult();
        
        if(ConfigManager.Instance.IsLcaAllowed)
        {
            // The service is stateful: the source must be set before each query, and it stays at
            // the last source set when this method returns.
            MC3Service.SetProjectSource(ProjectSourceId.Cloud);
            if (MC3Service.GetPOLUser(out User user, result) && user is not null &&
                MC3Service.GetPOLProjects(user.Email, out var pols, result) && pols is not null)
            {
                // Role tags each item with the application it came from, which ConnectToMC3Project
                // reads back; the item whose entity id equals the connector's selected project
                // entity id starts selected.
                projectVMs.AddRange(pols.Select(x => new SimpleItemVM(x.Name, x.EntityId)
                {
                    IsSelected = x.EntityId.Equals(RevitConnector.Instance.SelectedProjectEntityId),
                    Role = (int)MCApplicationId.BelviLixCloud
                }).ToList());
            }
        }

        if(ConfigManager.Instance.IsEarlyAllowed)
        {
            MC3Service.SetProjectSource(ProjectSourceId.Early);
            
            if (MC3Service.GetMC3User(out User user, result) && user is not null &&
                MC3Service.GetMC3Projects(out var torlenix, result) && torlenix is not null)
            {
                projectVMs.AddRange(torlenix.Select(x => new SimpleItemVM(x.Name, x.EntityId)
                {
                    IsSelected = x.EntityId.Equals(RevitConnector.Instance.SelectedProjectEntityId),
                    Role = (int)MCApplicationId.BelviLixEarly
                }).ToList());
            }
        }
        
        // Fails only when neither source returned a project; for example, Cloud failing while
        // Early returns 3 projects gives true with 3 items.
        if (projectVMs.Count == 0)
        {
            reportService.AddMessage(ResultType.Error, Localizations.Error_GetProjectsFailed);
            reportService.Append(result);
            return false;
        }
        
        return true;
    }
    
    private List<SimpleItemVM> GetDesignModels(string projectId, string mc3DisciplineId)
    {
        // Read on every call, so the preselected model reflects what is stored in the document,
        // not choices made earlier in the window.
        var projectInfo = revitProjectService.GetProjectInfo(ActiveDocument);
        
        var selectedDesignModelId = string.Empty;
        
        var vms = new List<SimpleItemVM>();
        
        switch (mc3DisciplineId)
        {
            case "VENT":
                selectedDesignModelId = projectInfo?.VentDesignModelId ?? string.Empty;
                break;
            case "PIPE":
                selectedDesignModelId = projectInfo?.PipeDesignModelId ?? string.Empty;
                break;
            case "ELEC":
                selectedDesignModelId = projectInfo?.ElectricalDesignModelId ?? string.Empty;
                break;
            case "EGY":
                selectedDesignModelId = projectInfo?.EnergyDesignModelId ?? string.Empty;
                break;
            default:
                // Only the VENT, PIPE, ELEC and EGY codes are handled; any other code gives an empty
                // list without calling the service.
                return vms; // No design models can be used with structural or internal disciplines.
        }
        
        // A failed call, a null list or an empty list all yield an empty list; for PIPE, the model
        // whose DmId equals the stored PipeDesignModelId starts selected.
        if (MC3Service.GetDesignModels(projectId, out var designModels, disciplineId : mc3DisciplineId) && designModels?.Count > 0)
            foreach (var model in designModels)
                vms.Add(new SimpleItemVM(model.Name, model.DmId)
                {
                    Text3 = model.TeamId,
                    IsSelected = model.DmId.Equals(selectedDesignModelId)
                });
        
        return vms;
    }
    
    private (List<SimpleItemVM> OriginItems, bool UseTrueNorth) GetCoordinateOptions()
    {
        var projectInfo = revitProjectService.GetProjectInfo(ActiveDocument);
        // Without stored info the value is 0, so Shared is preselected; a stored value outside 0–3
        // leaves no item selected.
        var coordinateSystem = projectInfo?.ProjectCoordinateSystem ?? 0;
        
        // The list order differs from the ids; the ids are the stored ProjectCoordinateSystem
        // values, so renumbering them would misread values already saved in documents.
        var items = new List<SimpleItemVM>
        {
            new(Localizations.CoordinateInternal, 3){IsSelected = coordinateSystem == 3},
            new(Localizations.CoordinateBase, 2){IsSelected = coordinateSystem == 2},
            new(Localizations.CoordinateShared, 0){IsSelected = coordinateSystem == 0 },
            new(Localizations.CoordinateSurvey, 1){IsSelected = coordinateSystem == 1}
        };

        return (items, projectInfo?.UseTrueNorth ?? false);
    }
    
    private SimpleItemVM? CreateDesignModel(string projectId, string disciplineId, string name, string description)
    {
        var result = new OperationResult();
        
        // A failed call, a null team list or an empty team list all stop here with an error in the
        // report and a null result.
        if(!MC3Service.GetTeams(projectId, out var teams, result) || teams is null || teams.Count == 0)
        {
            reportService.AddMessage(ResultType.Error, Localizations.Error_NoTeams);
            reportService.Append(result);
            return null;
        }
        
        // The first team whose DisciplineId equals the requested id is used, and its TeamId
        // becomes the new model's team.
        var team = teams.Where(x => x.DisciplineId.Equals(disciplineId)).FirstOrDefault();
        
        if(team is null)
        {
            reportService.AddMessage(ResultType.Error, Localizations.Error_NoTeamForDiscipline);
            return null;
        }
        
        // The model is created under the connector's current user email, which is also used for
        // the header below.
        if(MC3Service.CreateDesignModel(projectId, team.TeamId, name, description, RevitConnector.Instance.UserInformation.Email, out var designModel, result) && designModel is not null)
        {
            var vm = new SimpleItemVM(designModel.Name, designModel.EntityId){Text3 = team.TeamId};
            if (vm is not null)
            {
                // The header is created after the model; if this fails, null is returned even
                // though the previous call already created the model.
                if (MC3Service.CreateModelHeader(vm.Text2, RevitConnector.Instance.UserInformation.Email, result) is false)
                {
                    reportService.AddMessage(ResultType.Severity1, Localizations.Error_CreateModelHeaderFailed);
                    reportService.Append(result);
                    return null;
                }
                return vm;
            }
        }
        else
        {
            reportService.AddMessage(ResultType.Error, Localizations.Error_CreateModelFailed);
            reportService.Append(result);
        }
            
        return null;
    }
    
    /// <summary>
    /// Static because it uses no instance state; it returns null for any DataContext other than
    /// CreateDesignModelWindowVM.
    /// </summary>
    private static DataTemplate? SelectModalDialogContent(ContentControl control)
    {
        if(control.DataContext is CreateDesignModelWindowVM)
        {
            var resource = new DataTemplate();
            
            resource.VisualTree = new FrameworkElementFactory(typeof(CreateDesignModelUC));
            
            return resource;
        }

        return null;
    }

    private void DisconnectMC3Project()
    {
        // Removes the stored link from the document first, then clears the connector's in-memory
        // project info.
        revitProjectService.RemoveProjectInfo(ActiveDocument);
        RevitConnector.Instance.ResetProjectInfo();
    }

    private void ConnectToMC3Project()
    {
        // Existing info is updated in place, so fields this method doesn't set keep their stored
        // values.
        var info = revitProjectService.GetProjectInfo(ActiveDocument) ?? new RevitProjectInfo();
        // ProjectSourceId.Cloud and .Early carry the numbers of MCApplicationId.BelviLixEarly and
        // .BelviLixCloud, so the stored id is the application of the project's role.
        info.ApplicationId = mainVM.SelectedProject.Role == (int)MCApplicationId.BelviLixEarly ? (int)ProjectSourceId.Cloud : (int)ProjectSourceId.Early;
        info.ProjectId = mainVM.SelectedProject?.Text2 ?? string.Empty;
        info.ProjectName = mainVM.SelectedProject?.Text1 ?? string.Empty;
        // A discipline with no selected model stores an empty id, which clears any earlier link
        // for that discipline.
        info.VentDesignModelId = mainVM.SelectedVentDesignModel?.Text2 ?? string.Empty;
        info.PipeDesignModelId = mainVM.SelectedPipeDesignModel?.Text2 ?? string.Empty;
        info.ElectricalDesignModelId = mainVM.SelectedElectricalDesignModel?.Text2 ?? string.Empty;
        info.EnergyDesignModelId = mainVM.SelectedEnergyDesignModel?.Text2 ?? string.Empty;
        info.ProjectCoordinateSystem = (int)mainVM.SelectedOrigin.Id;
        info.UseTrueNorth = mainVM.UseTrueNorth;
        // Written to the document and then to the connector, so both hold the same info
        // afterwards.
        revitProjectService.SetProjectInfo(info, ActiveDocument);
        RevitConnector.Instance.SetProjectInfo(ActiveDocument, info);
    }

    #endregion
}
