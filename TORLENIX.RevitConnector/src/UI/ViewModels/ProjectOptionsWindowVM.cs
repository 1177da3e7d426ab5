/*
 * Backs a project options dialog: the caller hands in origin choices, a true-north flag, a project
 * list and callbacks, and the view model turns them into sorted, preselected lists. Choosing a
 * project reports an application id through one callback and reloads the vent, pipe, electrical
 * and energy model lists through another. A create command opens a nested dialog view model,
 * refuses a name already in the chosen list, creates the model through a third callback, then adds
 * and selects it. The callbacks must be assigned before InitProjects runs, since selecting the
 * first project already calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using TORLENIX.QuariLia.Common.Enums;
using BrivoLin.Utils;
using BrivoLin.ViewModels;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
  internal class ProjectOptionsWindowVM : WindowVM
  {
    #region Fields

    /// <summary>
    /// Last dialog view model opened by the create command; its Name and Description are read once
    /// it returns OK.
    /// </summary>
    private CreateDesignModelWindowVM createDesignModelVM;
    /// <summary>
    /// Called with Vent or Pipe each time a project is selected.
    /// </summary>
    private Func<MCApplicationId, bool> setApplicationInfoAction;
    /// <summary>
    /// Takes the project's Text2 and a discipline code ("VENT", "PIPE", "ELEC" or "EGY") and
    /// returns that discipline's models; a null or empty result gives an empty list view.
    /// </summary>
    private Func<string, string, List<SimpleItemVM>> getDesignModelsFunc;
    /// <summary>
    /// Takes the project's Text2, the discipline code, the new name and the description, and
    /// returns the created item, or null when creation failed.
    /// </summary>
    private Func<string, string, string, string, SimpleItemVM> createDesignModelFunc;

    #endregion

    #region Constructor           

    public ProjectOptionsWindowVM(Func<MCApplicationId, bool> setApplicationInfoAction
      , List<SimpleItemVM> originOptions, bool useTrueNorth, List<SimpleItemVM> projects
      , Func<string, string, List<SimpleItemVM>> getDesignModelsFunc
      , Func<string, string, string, string, SimpleItemVM> createDesignModelFunc)
    {
      // Set before InitProjects, because selecting the first project runs InitDesignModels, which
      // reads this flag.
      IsStructuralDiscipline = false;

      this.setApplicationInfoAction = setApplicationInfoAction;

      // originOptions must hold at least one item: First() throws on an empty list, and a null
      // list throws before that.
      OriginOptions = new ListCollectionView(originOptions);
      SelectedOrigin = originOptions.FirstOrDefault(x => x.IsSelected) ?? originOptions.First();

      UseTrueNorth = useTrueNorth;      

      this.getDesignModelsFunc = getDesignModelsFunc;
      this.createDesignModelFunc = createDesignModelFunc;

      OkCommand = new RelayCommand(OkCmdExecute, CanOkCmdExecute);
      CreateDesignModelCommand = new RelayCommand(CreateDesignModelCmdExecute, CanCreateDesignModelCmdExecute);

      // Runs last because it sets SelectedProject, whose setter calls setApplicationInfoAction and
      // getDesignModelsFunc assigned above.
      InitProjects(projects);
    }

    #endregion

    #region Properties and Commands

    public CreateDesignModelWindowVM CreateDesignModelVM
    {
      get => PropertyValue(() => CreateDesignModelVM);
      set => SetPropertyValue(() => CreateDesignModelVM, value);
    }

    public string Subscription
    {
      get => PropertyValue(() => Subscription);
      set => SetPropertyValue(() => Subscription, value);
    }

    /// <summary>
    /// When true, InitDesignModels disables and empties all four design model lists whatever
    /// project is selected.
    /// </summary>
    public bool IsStructuralDiscipline
    {
      get => PropertyValue(() => IsStructuralDiscipline);
      private set => SetPropertyValue(() => IsStructuralDiscipline, value);
    }

    /// <summary>
    /// True only after InitDesignModels found a selected project and a non-structural discipline;
    /// it also gates the create command.
    /// </summary>
    public bool IsDesignModelEnabled
    {
      get => PropertyValue(() => IsDesignModelEnabled);
      private set => SetPropertyValue(() => IsDesignModelEnabled, value);
    }

    public SimpleItemVM SelectedProject
    {
      get => PropertyValue(() => SelectedProject);
      // Every non-null assignment reports Vent for a project whose Role is 2 and Pipe for any other
      // role; every assignment then rebuilds all four design model lists.
      set
      {
        SetPropertyValue(() => SelectedProject, value);
        if (SelectedProject != null)
          this.setApplicationInfoAction(SelectedProject.Role == 2 ? MCApplicationId.Vent : MCApplicationId.Pipe);
        InitDesignModels();
      }
    }

    public SimpleItemVM SelectedVentDesignModel
    {
      get => PropertyValue(() => SelectedVentDesignModel);
      set => SetPropertyValue(() => SelectedVentDesignModel, value);
    }

    public SimpleItemVM SelectedPipeDesignModel
    {
      get => PropertyValue(() => SelectedPipeDesignModel);
      set => SetPropertyValue(() => SelectedPipeDesignModel, value);
    }

    public SimpleItemVM SelectedElectricalDesignModel
    {
      get => PropertyValue(() => SelectedElectricalDesignModel);
      set => SetPropertyValue(() => SelectedElectricalDesignModel, value);
    }

    public SimpleItemVM SelectedEnergyDesignModel
    {
      get => PropertyValue(() => SelectedEnergyDesignModel);
      set => SetPropertyValue(() => SelectedEnergyDesignModel, value);
    }

    public ListCollectionView Projects
    {
      get => PropertyValue(() => Projects);
      private set => SetPropertyValue(() => Projects, value);
    }

    public ListCollectionView VentDesignModels
    {
      get => PropertyValue(() => VentDesignModels);
      private set => SetPropertyValue(() => VentDesignModels, value);
    }
    public ListCollectionView PipeDesignModels
    {
      get => PropertyValue(() => PipeDesignModels);
      private set => SetPropertyValue(() => PipeDesignModels, value);
    }
    public ListCollectionView ElectricalDesignModels
    {
      get => PropertyValue(() => ElectricalDesignModels);
      private set => SetPropertyValue(() => ElectricalDesignModels, value);
    }
    public ListCollectionView EnergyDesignModels
    {
      get => PropertyValue(() => EnergyDesignModels);
      private set => SetPropertyValue(() => EnergyDesignModels, value);
    }

    public ListCollectionView OriginOptions
    {
      get => PropertyValue(() => OriginOptions);
      private set => SetPropertyValue(() => OriginOptions, value);
    }
    public SimpleItemVM SelectedOrigin
    {
      get => PropertyValue(() => SelectedOrigin);
      set => SetPropertyValue(() => SelectedOrigin, value);
    }

    public bool UseTrueNorth
    {
      get => PropertyValue(() => UseTrueNorth);
      set => SetPropertyValue(() => UseTrueNorth, value);
    }

    public RelayCommand OkCommand { get; private set; }

    public RelayCommand CreateDesignModelCommand { get; private set; }

    #endregion

    #region Private methods

    /// <summary>
    /// Shows the projects sorted by Text1 but preselects from the unsorted input: for [B, A] with
    /// neither flagged, B is selected although A is listed first. With no projects, SelectedProject
    /// is never set here, so the design model lists are not built either.
    /// </summary>
    private void InitProjects(List<SimpleItemVM> projects)
    {
      if (projects != null && projects.Count > 0)
      {
        Projects = new ListCollectionView(projects);
        Projects.SortDescriptions.Add(new System.ComponentModel.SortDescription("Text1", System.ComponentModel.ListSortDirection.Ascending));
        SelectedProject = projects.FirstOrDefault(x => x.IsSelected) ?? projects.First();
      }
      else
      {
        Projects = null;
      }
    }


    /// <summary>
    /// Queries each discipline with the selected project's Text2; each list is sorted by Text1 and
    /// preselects its flagged item or else the first item of the returned list. A null or empty
    /// result gives an empty view rather than null, so bindings and the name check in
    /// CreateDesignModelCmdExecute still get a collection.
    /// </summary>
    private void InitDesignModels()
    {
      if (SelectedProject != null && !IsStructuralDiscipline)
      {
        IsDesignModelEnabled = true;

        List<SimpleItemVM> ventModels = this.getDesignModelsFunc(SelectedProject.Text2, "VENT");
        if (ventModels != null && ventModels.Count > 0)
        {
          VentDesignModels = new ListCollectionView(ventModels);
          VentDesignModels.SortDescriptions.Add(new System.ComponentModel.SortDescription("Text1", System.ComponentModel.ListSortDirection.Ascending));
          SelectedVentDesignModel = ventModels.FirstOrDefault(x => x.IsSelected) ?? ventModels.First();
        }
        else
        {
          VentDesignModels = new ListCollectionView(new List<SimpleItemVM>());
        }

        List<SimpleItemVM> pipeModels = this.getDesignModelsFunc(SelectedProject.Text2, "PIPE");
        if (pipeModels != null && pipeModels.Count > 0)
        {
          PipeDesignModels = new ListCollectionView(pipeModels);
          PipeDesignModels.SortDescriptions.Add(new System.ComponentModel.SortDescription("Text1", System.ComponentModel.ListSortDirection.Ascending));
          SelectedPipeDesignModel = pipeModels.FirstOrDefault(x => x.IsSelected) ?? pipeModels.First();
        }
        else
        {
          PipeDesignModels = new ListCollectionView(new List<SimpleItemVM>());
        }

        List<SimpleItemVM> elecModels = this.getDesignModelsFunc(SelectedProject.Text2, "ELEC");
        if (elecModels != null && elecModels.Count > 0)
        {
          ElectricalDesignModels = new ListCollectionView(elecModels);
          ElectricalDesignModels.SortDescriptions.Add(new System.ComponentModel.SortDescription("Text1", System.ComponentModel.ListSortDirection.Ascending));
          SelectedElectricalDesignModel = elecModels.FirstOrDefault(x => x.IsSelected) ?? elecModels.First();
        }
        else
        {
          ElectricalDesignModels = new ListCollectionView(new List<SimpleItemVM>());
        }

        List<SimpleItemVM> egyModels = this.getDesignModelsFunc(SelectedProject.Text2, "EGY");
        if (egyModels != null && egyModels.Count > 0)
        {
          EnergyDesignModels = new ListCollectionView(egyModels);
          EnergyDesignModels.SortDescriptions.Add(new System.ComponentModel.SortDescription("Text1", System.ComponentModel.ListSortDirection.Ascending));
          SelectedEnergyDesignModel = egyModels.FirstOrDefault(x => x.IsSelected) ?? egyModels.First();
        }
        else
        {
          EnergyDesignModels = new ListCollectionView(new List<SimpleItemVM>());
        }
      }
      else
      {
        // No project, or a structural discipline: model selection is disabled and every list is
        // replaced with an empty one.
        IsDesignModelEnabled = false;
        VentDesignModels = new ListCollectionView(new List<SimpleItemVM>());
        PipeDesignModels = new ListCollectionView(new List<SimpleItemVM>());
        ElectricalDesignModels = new ListCollectionView(new List<SimpleItemVM>());
        EnergyDesignModels = new ListCollectionView(new List<SimpleItemVM>());
      }
    }

    #endregion

    #region Commands

    private void OkCmdExecute(object param)
    {
    }

    private bool CanOkCmdExecute(object param)
    {
      // InUse comes from the base class; while it is false neither command can run.
      if (!InUse)
        return false;

      return SelectedProject != null;
    }

    private void CreateDesignModelCmdExecute(object param)
    {
      // The command parameter is the discipline code passed from the view; anything that is not a
      // string does nothing.
      string discipline = param as string;
      if (discipline == null)
        return;

      // A fresh dialog view model each time, so no earlier name or description carries over.
      this.createDesignModelVM = new CreateDesignModelWindowVM();
      SetPropertyValue(() => CreateDesignModelVM, this.createDesignModelVM);
      CreateDesignModelVM.IsOpen = true;

      // DialogResult is read straight after IsOpen is set; any result other than OK leaves the
      // lists untouched.
      if (CreateDesignModelVM.DialogResult == System.Windows.Forms.DialogResult.OK)
      {
        ListCollectionView collView;

        switch (discipline)
        {
          case "VENT":
            collView = VentDesignModels;
            break;

          case "PIPE":
            collView = PipeDesignModels;
            break;

          case "ELEC":
            collView = ElectricalDesignModels;
            break;

          // Any other code, "EGY" included, ends here and creates nothing.
          default:
            return;
        }

        // Names come from the view's source list, not its sorted view; Contains is an exact,
        // case-sensitive match, so with "Supply" present a new "Supply" is refused but "supply"
        // passes.
        List<string> modelNames = new List<string>(collView.SourceCollection.AsQueryable().Cast<SimpleItemVM>().Select(x => x.Text1));

        // The clash check comes first so that a name already in use never reaches
        // createDesignModelFunc.
        if (modelNames.Contains(this.createDesignModelVM.Name))
        {
          MessageBox.Show(TORLENIX.RevitConnector.Resources.Localizations.Error_NameInUse, TORLENIX.RevitConnector.Resources.Localizations.AppName);
          return;
        }


        SimpleItemVM item = this.createDesignModelFunc(SelectedProject.Text2, discipline, this.createDesignModelVM.Name, this.createDesignModelVM.Description);

        if (item == null)
        {
          MessageBox.Show(TORLENIX.RevitConnector.Resources.Localizations.Error_CreateModelFailed, TORLENIX.RevitConnector.Resources.Localizations.AppName);
          return;
        }

        if (discipline.Equals("VENT"))
        {
          // AddNewItem followed by CommitNew adds the item to the source list and places it by the
          // Text1 sort; it is then selected.
          VentDesignModels.AddNewItem(item);
          VentDesignModels.CommitNew();
          SelectedVentDesignModel = item;
        }
        else if (discipline.Equals("PIPE"))
        {
          PipeDesignModels.AddNewItem(item);
          PipeDesignModels.CommitNew();
          SelectedPipeDesignModel = item;
        }
        else if (discipline.Equals("ELEC"))
        {
          ElectricalDesignModels.AddNewItem(item);
          ElectricalDesignModels.CommitNew();
          SelectedElectricalDesignModel = item;
        }

      }
    }

    private bool CanCreateDesignModelCmdExecute(object param)
    {
      if (!InUse)
        return false;

      // IsDesignModelEnabled is only true once a project was selected, and && stops before Role is
      // read when it is false; creation is offered only for a project whose Role is 1.
      return IsDesignModelEnabled && SelectedProject.Role == 1;
    }

    #endregion
  }
}
