/*
 * Runs as the Revit external application. It reads the user's language from the registry, builds
 * the dependency-injection container and the ribbon tab, and hooks document and view events. Those
 * events reload the project link stored in the active document. The class also holds the shared
 * session state that commands reach through the static Instance: login session, user,
 * subscription, selected project, application id and the active project transform. Every change to
 * that state ends in UpdateUi, which shows or hides ribbon panels and buttons to match login
 * status, allowed features and the selected application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.Common.Authentication;
using TORLENIX.QuariLia.Common.Configuration;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Export;
using TORLENIX.RevitConnector.Interfaces.Export.Structure;
using TORLENIX.RevitConnector.Interfaces.Extract;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Interfaces.Rooms;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Services.Common;
using TORLENIX.RevitConnector.Services.Export;
using TORLENIX.RevitConnector.Services.Export.Structure;
using TORLENIX.RevitConnector.Services.Extract.MEP;
using TORLENIX.RevitConnector.Services.Geometry;
using TORLENIX.RevitConnector.Services.Import;
using TORLENIX.RevitConnector.Services.MEP;
using TORLENIX.RevitConnector.Services.Revit;
using TORLENIX.RevitConnector.Services.Rooms;
using TORLENIX.RevitConnector.Utils;
using BrivoLin.Views.Utils;
using Color = System.Drawing.Color;
using Transform = Autodesk.Revit.DB.Transform;

namespace TORLENIX.RevitConnector;

public class RevitConnector : IExternalApplication
{
  /// <summary>
  /// Set in OnStartup only after the services are registered, so it stays null if startup throws
  /// before that point; InitApplicationInfo reads state through it.
  /// </summary>
  public static RevitConnector Instance { get; private set; } = null;
  /// <summary>
  /// Used as the last segment of both registry keys and of DataFolderPath, so settings and data of
  /// different Revit builds stay apart.
  /// </summary>
  public static string RevitVersion = "r2027";
  public static string RevitPlatformVersion = "2027";
  /// <summary>
  /// Defaults to English and is replaced in OnStartup when the user's registry key holds a
  /// non-empty Language value.
  /// </summary>
  public static CultureInfo CurrentCultureInfo = new CultureInfo("en");
  /// <summary>
  /// Built once by RegisterServices; callers create a scope per operation so that scoped services
  /// are disposed with it.
  /// </summary>
  public static ServiceProvider ServiceProvider { get; private set; } = null;
  /// <summary>
  /// Cache for ConfigApiUrl; it stays null or empty when the registry has no value.
  /// </summary>
  private string _configApiUrl;

  public static string ApplicationVersion
  {
    get { return "1.0"; }
  }

  public UIControlledApplication UiApp;

  /// <summary>
  /// When set before startup, the type cache is built from this assembly instead of this class's
  /// own, and command names get the "_Loader" suffix in GetCommandType.
  /// </summary>
  public Assembly Loader
  {
    get => _assemblyLoader;
    set => _assemblyLoader = value;
  }
  public MCApplicationId CurrentApplicationId { get; set; }
  /// <summary>
  /// Maps the application id to an API project source: EcoDesign gives Early, and any other id,
  /// None included, gives EcoDesign.
  /// </summary>
  public ProjectSourceId CurrentProjectSource
  {
    get => CurrentApplicationId != MCApplicationId.EcoDesign ? ProjectSourceId.EcoDesign : ProjectSourceId.Early;
  }

  // Allow the overriding of the TORLENIX API url.
  public string ConfigApiUrl
  {
    get
    {
      // Only a non-empty result is cached, so a missing registry value makes every call read the
      // registry again.
      if (!string.IsNullOrEmpty(_configApiUrl))
        return _configApiUrl;
      string src = "HKEY_LOCAL_MACHINE\\Software\\BelviLix Group\\MC3RevitConnector\\" + RevitVersion;
      // Registry.GetValue returns null when the key or value is absent; the "as string" cast also
      // yields null for a non-string value type.
      var val = Registry.GetValue(src, "ConfigApiUrl", null);
      _configApiUrl = val as string;
      return _configApiUrl;
    }
  }

  public int  ApplicationDisciplineId { get; private set; }
  public string SelectedProjectEntityId { get; private set; }
  /// <summary>
  /// Selection is judged by the project name only, so a project with an id but a blank name counts
  /// as not selected.
  /// </summary>
  public bool               ProjectIsSelected => !string.IsNullOrWhiteSpace(SelectedProject);
  public Subscription Subscription { get; private set; }
  /// <summary>
  /// Without a session this is an empty string rather than null, so callers can pass it on without
  /// a null check.
  /// </summary>
  public string       AccessToken => _authSession?.GetAccessToken() ?? string.Empty;
  /// <summary>
  /// False while no session has been set through SetAuthSession.
  /// </summary>
  public bool         IsLoggedIn  => _authSession?.IsAuthenticated() ?? false;

  public string DataFolderPath
  {
    get
    {
      string comonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

      // The folder is shared by all users and separated by RevitVersion, for example
      // CommonApplicationData\BelviLix Group\BelviLix TORLENIX Revit Connector\r2027.
      return Path.Combine(comonAppDataFolder, @"BelviLix Group\BelviLix TORLENIX Revit Connector", RevitVersion);
    }
  }

  /// <summary>
  /// Owned outside this class and handed in by SetAuthSession; both AccessToken and IsLoggedIn
  /// delegate to it.
  /// </summary>
  private ConnectorAuthSession _authSession;
  /// <summary>
  /// Created in OnStartup before the ribbon is built, because GetCommandType looks up every
  /// button's command type in it.
  /// </summary>
  private AssemblyTypeCache    _assemblyTypeCache;
  private Assembly             _assemblyLoader;

  public void SetAuthSession(ConnectorAuthSession session)
  {
    _authSession = session;
  }

  /// <summary>
  /// Reloads the project link from the document first, so the selection is current before the
  /// ribbon is refreshed.
  /// </summary>
  public void LoggedIn(Document document)
  {
    OnDocumentOpenedOrChanged(document);
    UpdateUi();
  }

  public void SetUserAndSubscription(User user, Subscription subscription)
  {
    UserInformation = user;
    Subscription    = subscription;
    UpdateUi();
  }

  /// <summary>
  /// Clears the selection before reading the document again. If the session still reports
  /// authenticated, OnDocumentOpenedOrChanged may restore it from the document; otherwise it
  /// returns early.
  /// </summary>
  public void LoggedOut(Document document)
  {
    SelectedProject         = null;
    SelectedProjectEntityId = null;
    OnDocumentOpenedOrChanged(document);
    UpdateUi();
  }

  /// <summary>
  /// Also resets the application id to None, so UpdateUi hides every application-specific export
  /// and import button.
  /// </summary>
  public void ResetProjectInfo()
  {
    CurrentApplicationId            = MCApplicationId.None;
    SelectedProject = null;
    SelectedProjectEntityId = null;
    UpdateUi();
  }

  /// <summary>
  /// A null projectInfo clears the selection and gives a transform for coordinate system type 0
  /// without true north. A non-null one casts its numeric ApplicationId straight to
  /// MCApplicationId.
  /// </summary>
  public void SetProjectInfo(Document document, RevitProjectInfo projectInfo)
  {
    if (projectInfo != null)
      CurrentApplicationId = (MCApplicationId)projectInfo.ApplicationId;
    else
      CurrentApplicationId = MCApplicationId.None;
    SelectedProject                 = projectInfo?.ProjectName;
    SelectedProjectEntityId = projectInfo?.ProjectId;
    // The transform is recomputed on each call, so commands that read ActiveProjectTransform later
    // use the coordinate choice of the latest project info.
    ActiveProjectTransform         = ProjectCoordinateSystem.GetTransform(document,
      (ProjectCoordinateSystem.Type)(projectInfo == null ? 0 : projectInfo.ProjectCoordinateSystem),
      projectInfo != null && projectInfo.UseTrueNorth);
    UpdateUi();
  }

  /// <summary>
  /// Returns true when the user may go on. When the selected feature is disallowed, it returns true
  /// with no user. When the user call fails without a 401 or 403, it also returns true with no
  /// user. Once a user is found, the default-subscription call decides the result. Any false result
  /// resets the project info.
  /// </summary>
  public bool InitApplicationInfo(MCApplicationId applicationId, out OperationResult result)
  {
    result = new OperationResult();
    // Set first, because CurrentProjectSource is derived from it and the API service is pointed at
    // that source right after.
    Instance.CurrentApplicationId = applicationId;
    using var scope      = ServiceProvider.CreateScope();
    var       apiService = scope.ServiceProvider.GetRequiredService<IMC3ApiService>();
    apiService.SetProjectSource(Instance.CurrentProjectSource);
    User         user         = null;
    Subscription subscription = null;
    var          res          = false;
    // Fetch user information from API
    if (Instance.CurrentProjectSource == ProjectSourceId.Early)
    {
      // Example: with Early allowed, a user call that fails with code 500 leaves user null and res
      // true, so no subscription is fetched. A failure with 401 leaves res false, and the project
      // info is reset below.
      if (!ConfigManager.Instance.IsEarlyAllowed)
        res = true;
      else if (!apiService.GetMC3User(out user, result))
        res = !result.Any(x => x.Code == 401 || x.Code == 403);
    }
    else
    {
      // Same rules as the Early branch, but gated by the LCA permission and using the POL user
      // endpoint.
      if (!ConfigManager.Instance.IsLcaAllowed)
        res = true;
      else if (!apiService.GetPOLUser(out user, result))
        res = !result.Any(x => x.Code == 401 || x.Code == 403);
    }

    // A successful user call leaves res false until this call, so a failing subscription request
    // alone makes the whole method fail.
    if (user != null)
    {
      res = apiService.GetDefaultSubscription(out subscription, result);
    }
    // Stored even when null, so a failed lookup clears any user and subscription left from an
    // earlier call.
    Instance.SetUserAndSubscription(user, subscription);
    if (!res)
    {
      Instance.ResetProjectInfo();
    }
    return res;
  }

  private string SelectedProject { get; set; }
  public User UserInformation { get; set; }

  public Result OnStartup(UIControlledApplication application)
  {
    try
    {
      // Must come before AddRibbonPanel, since every button's command type is resolved through
      // this cache.
      _assemblyTypeCache = AssemblyTypeCache.Create(_assemblyLoader ?? GetType().Assembly);
      // The container has to exist before the scope below asks it for the settings service.
      RegisterServices();
      using (var scope = ServiceProvider.CreateScope())
      {
        // Default setting values defined here
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        // The settings service is registered as a singleton, so this default outlives the scope
        // that fetched it.
        settingService.SetSetting(ExportSetting.TriangulateAccuracy, DefaultTriangulateAccuracy);
      }

      Instance = this;
      UiApp = application;
      // Windows opened through the window manager use this handle as their owner.
      WindowManager.Instance.OwnerHandle = RevitUtils.GetRevitMainWindowHandle();
      ApplicationDisciplineId = 2;
      // Read language selection from registry
      string src = "HKEY_CURRENT_USER\\Software\\BelviLix Group\\MC3RevitConnector\\" + RevitVersion;
      // A missing, non-string or empty value keeps the English default. An unknown culture name
      // makes CultureInfo throw, which the catch below reports as a failed startup.
      if (Registry.GetValue(src, "Language", null) is string lang && !string.IsNullOrEmpty(lang))
      {
        CurrentCultureInfo             = new CultureInfo(lang);
        Localizations.Culture = CurrentCultureInfo;
      }

      // Built with every export and import item hidden; UpdateUi later decides what becomes
      // visible.
      AddRibbonPanel(application);

      // Subscribed after the ribbon exists, because the handlers end in UpdateUi, which uses the
      // buttons.
      application.ControlledApplication.DocumentOpened += OnDocumentOpened;
      application.ControlledApplication.DocumentSavingAs += OnDocumentSavedAs;
      application.ViewActivated += OnViewActivated;

      return Result.Succeeded;
    }
    catch (Exception ex)
    {
      MessageBox.Show(Localizations.Error_AppInit + "\n" + ex.Message, Localizations.AppName);
      return Result.Failed;
    }
  }

  /// <summary>
  /// Every service is scoped except the settings service, which is a singleton so its values
  /// persist across command scopes.
  /// </summary>
  private void RegisterServices()
  {
    var services = new ServiceCollection();
    services.AddScoped<IRevitSpaceService, RevitSpaceService>();
    services.AddScoped<IRevitSystemService, RevitSystemService>();
    services.AddScoped<ILevelService, LevelService>();
    services.AddSingleton<ISettingsService, SettingsService>();
    services.AddScoped<IDesignModelOptionService, DesignModelOptionService>();
    services.AddScoped<IRevitMepCurveService, RevitMepCurveService>();
    services.AddScoped<IImportServiceObjectService, ImportServiceObjectService>();
    services.AddScoped<IImportRoutesService, ImportRoutesService>();
    services.AddScoped<IImportRisersService, ImportRisersService>();
    services.AddScoped<IImportSpatialElementService, ImportSpatialElementService>();
    services.AddScoped<IMEPCurveExtractorService, MEPCurveExtractorService>();
    services.AddScoped<IProductGeometryService, ProductGeometryService>();
    services.AddScoped<IProductDataService, ProductDataService>();
    services.AddScoped<IInsulationService, InsulationService>();
    services.AddScoped<IConnectionPortService, ConnectionPortService>();
    services.AddScoped<IMultiSystemDeviceExtractorService, MultiSystemDeviceExtractorService>();
    services.AddScoped<IAhuExtractorService, AhuExtractorService>();
    services.AddScoped<ITerminalExtractorService, TerminalExtractorService>();
    services.AddScoped<IFittingExtractorService, FittingExtractorService>();
    services.AddScoped<IMEPCurveExtractorService, MEPCurveExtractorService>();
    services.AddScoped<IComponentExtractorService, ComponentExtractorService>();
    services.AddScoped<INetworkExtractorService, NetworkExtractorService>();
    services.AddScoped<IExtractMEPDataForMC3Service, ExtractMEPDataForMC3Service>();
    services.AddScoped<IMEPExtractorService, MEPExtractorService>();
    services.AddScoped<IExportMEPToMC3Service, ExportMEPToMC3Service>();
    services.AddScoped<IReportService, ReportService>();
    services.AddScoped<IArchitecturalProjectService, ArchitecturalProjectService>();
    services.AddScoped<IExtractDataForMC3Service, ExtractDataForMC3Service>();
    services.AddScoped<IRevitMaterialService, RevitMaterialService>();
    services.AddScoped<IFilteredElementCollectorFactory, FilteredElementCollectorFactory>();
    services.AddScoped<IRoomFixerService, RoomFixerService>();
    services.AddScoped<IRoomProblemChecker, RoomProblemChecker>();
    services.AddScoped<IMissingRoomChecker, MissingRoomChecker>();
    services.AddScoped<ICurtainGridGeometryService, CurtainGridGeometryService>();
    services.AddScoped<IRoomDimensionsCalculator, RoomDimensionsCalculator>();
    services.AddScoped<IBeamExtractorService, BeamExtractorService>();
    services.AddScoped<IRoofExtractorService, RoofExtractorService>();
    services.AddScoped<ISlabExtractorService, SlabExtractorService>();
    services.AddScoped<IStairExtractorService, StairExtractorService>();
    services.AddScoped<IExtrudedGeometryService, ExtrudedGeometryService>();
    services.AddScoped<IStructureExtractorService, StructureExtractorService>();
    services.AddScoped<IWallDirectionService, WallDirectionService>();
    services.AddScoped<ICurtainWallExtractorService, CurtainWallExtractorService>();
    services.AddScoped<IRevitRoomExtractor, RevitRoomExtractor>();
    services.AddScoped<IRoomExtractorService, RoomExtractorService>();
    services.AddScoped<IExportToMC3Service, ExportToMC3Service>();
    services.AddScoped<IRevitProject, RevitProject>();
    services.AddScoped<IMC3ApiConfigService, MC3ApiConfigService>();
    services.AddScoped<IMC3ApiService, MC3ApiService>();
    services.AddScoped<IColumnExtractorService, ColumnExtractorService>();
    services.AddScoped<IWindowDoorExtractorService, WindowDoorExtractorService>();
    services.AddScoped<IExportToLocalFileService, ExportToLocalFileService>();
    services.AddScoped<ISolidFacetedBRepService, SolidFacetedBRepService>();
    services.AddScoped<IWallCenterLineService, WallCenterLineService>();
    services.AddScoped<ISolidTriangulatorService, SolidTriangulatorService>();
    services.AddScoped<IStructuresSerializationService, StructuresSerializationService>();
    services.AddScoped<IWallExtractorService, WallExtractorService>();
    services.AddLogging();
    // Assigned to the static property, so all commands share this one provider for the whole Revit
    // session.
    ServiceProvider = services.BuildServiceProvider();
  }

  /// <summary>
  /// Stored under ExportSetting.TriangulateAccuracy at every startup, before any command can read
  /// it.
  /// </summary>
  private const double DefaultTriangulateAccuracy = 0.375;

  /// <summary>
  /// Detaches the three handlers added in OnStartup; when startup failed before UiApp was set,
  /// nothing was attached through it, so nothing is removed.
  /// </summary>
  public Result OnShutdown(UIControlledApplication application)
  {
    if (UiApp != null)
    {
      UiApp.ViewActivated -= OnViewActivated;
      UiApp.ControlledApplication.DocumentOpened -= OnDocumentOpened;
      UiApp.ControlledApplication.DocumentSavingAs -= OnDocumentSavedAs;
    }
    return Result.Succeeded;
  }

  /// <summary>
  /// Runs the same document check as an open, so the project link is read again for the document
  /// being saved under a new name.
  /// </summary>
  private void OnDocumentSavedAs(object sender, DocumentSavingAsEventArgs e)
  {
    if (sender == null || e == null)
      return;
    OnDocumentOpened(e.Document);
  }

  /// <summary>
  /// Reacts only when switching between views of two different documents. The first activation has
  /// no previous document, so it triggers nothing here, and opening is handled by OnDocumentOpened.
  /// </summary>
  private void OnViewActivated(object sender, ViewActivatedEventArgs e)
  {
    if (sender == null || e == null)
      return;
    var currentView = e.CurrentActiveView;
    var document    = currentView?.Document;
    if (document != null)
    {
      var previousView = e.PreviousActiveView;
      if (previousView?.Document != null && !document.Equals(previousView.Document))
        OnDocumentOpenedOrChanged(currentView.Document);
    }
  }

  /// <summary>
  /// Lets callers suspend all document-driven reloads, for example while they open or switch
  /// documents themselves; it is checked in both document handlers.
  /// </summary>
  public bool DocumentEventHandlingOn { get; set; } = true;

  /// <summary>
  /// Family documents and null documents are ignored, so only project files can change the selected
  /// project.
  /// </summary>
  private void OnDocumentOpened(Document document)
  {
    if (!DocumentEventHandlingOn)
    {
      return;
    }

    if (document == null || document.IsFamilyDocument)
      return;
    OnDocumentOpenedOrChanged(document);
  }

  private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
  {
    if (sender == null || e == null)
    {
      return;
    }

    OnDocumentOpened(e.Document);
  }

  /// <summary>
  /// Requires a non-null document, because IsFamilyDocument is read without a null check. When the
  /// document has no stored project info, the current selection is left untouched and only the
  /// ribbon is refreshed.
  /// </summary>
  private void OnDocumentOpenedOrChanged(Document document)
  {
    if (!DocumentEventHandlingOn)
    {
      return;
    }

    if (document.IsFamilyDocument)
    {
      return;
    }

    // Without a login, reading project info is skipped entirely, and so is the ribbon refresh.
    if (!IsLoggedIn)
    {
      return;
    }

    using var scope = ServiceProvider.CreateScope();
    var       revitProjectService = scope.ServiceProvider.GetRequiredService<IRevitProject>();
    var       projectInfo         = revitProjectService.GetProjectInfo(document);
    if (projectInfo != null)
    {
      SetProjectInfo(document, projectInfo);
    }

    UpdateUi();
  }

  private RibbonPanel ExportPanel { get; set; }
  private RibbonPanel ImportPanel { get; set; }

  private PushButton ExportStructuresButton { get; set; }
  private PushButton ExportMEPButton { get; set; }
  private PushButton LoginButton { get; set; }
  private PushButton ImportRoomsButton { get; set; }
  private PushButton ImportSpacesButton { get; set; }
  private PushButton ImportDuctRisersButton { get; set; }
  private PushButton ImportPipeRisersButton { get; set; }
  private PushButton ImportRoutesButton { get; set; }
  private PushButton ImportAhusButton { get; set; }
  private PushButton ImportComponentsButton { get; set; }
  public PushButton ProjectOptionsButton { get; set; }
  /// <summary>
  /// Starts as the identity transform and is replaced only in SetProjectInfo.
  /// </summary>
  public Transform    ActiveProjectTransform { get; private set; } = Transform.Identity;

  /// <summary>
  /// Example: with a loader assembly set, "X.SettingsCommand" is looked up as
  /// "X.SettingsCommand_Loader". An unknown name throws, which aborts OnStartup with a failed
  /// result.
  /// </summary>
  private Type GetCommandType(string cmdName)
  {
    if (string.IsNullOrEmpty(cmdName))
      throw new ArgumentException("cmdName is null or empty");
    if (_assemblyLoader != null)
      cmdName += "_Loader";
    var cmdType = _assemblyTypeCache?.FindType(cmdName);
    if (cmdType == null)
      throw new InvalidOperationException($"Type not found for command {cmdName}");
    return cmdType;
  }

  /// <summary>
  /// Creates one tab with three panels. The main panel holds login, project options and the stacked
  /// settings, about and help buttons. The export and import panels start hidden until a project is
  /// selected.
  /// </summary>
  private void AddRibbonPanel(UIControlledApplication application)
  {
    string tabName = Localizations.Ribbon_TabName;
    application.CreateRibbonTab(tabName);
    RibbonPanel ribbonPanelMain = application.CreateRibbonPanel(tabName, Localizations.Ribbon_PanelMain);
    LoginButton = CreatePushButton(Localizations.Ribbon_ButtonLogin,
      Localizations.Ribbon_TooltipLogin,
      GetCommandType("TORLENIX.RevitConnector.Commands.LogInOutCommand"),
      ribbonPanelMain,
      ConvertToBitmapSource(RibbonImages.log_in_16x16),
      ConvertToBitmapSource(RibbonImages.log_in_32x32));
    // Hidden at creation; UpdateUi shows it only after login, and only when at least one of the
    // LCA or Early features is allowed.
    ProjectOptionsButton = CreatePushButton(Localizations.Ribbon_ButtonProjectOptions,
      Localizations.Ribbon_TooltipProjectOptions,
      GetCommandType("TORLENIX.RevitConnector.Commands.ProjectOptionsCommand"),
      ribbonPanelMain,
      ConvertToBitmapSource(RibbonImages.project_manager_16x16),
      ConvertToBitmapSource(RibbonImages.project_manager_32x32),
      false);
    ribbonPanelMain.AddSeparator();
    // Settings, About and Help buttons are stacked on the ribbon
    Type settingsCommandType = GetCommandType("TORLENIX.RevitConnector.Commands.SettingsCommand");
    PushButtonData settingsButtonData = new PushButtonData("Settings",
      Localizations.Ribbon_ButtonSettings,
      settingsCommandType.Assembly.Location,
      settingsCommandType.FullName)
    {
      ToolTip = Localizations.Ribbon_TooltipSettings
    };
    Type aboutCommandType = GetCommandType("TORLENIX.RevitConnector.Commands.AboutCommand");
    PushButtonData aboutButtonData = new PushButtonData("About",
      Localizations.Ribbon_ButtonAbout,
      aboutCommandType.Assembly.Location,
      aboutCommandType.FullName)
    {
      ToolTip = Localizations.Ribbon_TooltipAbout
    };
    Type helpCommandType = GetCommandType("TORLENIX.RevitConnector.Commands.HelpCommand");
    PushButtonData helpButtonData = new PushButtonData("Help",
      Localizations.Ribbon_ButtonHelp,
      helpCommandType.Assembly.Location,
      helpCommandType.FullName)
    {
      ToolTip = Localizations.Ribbon_TooltipHelp
    };
    // Stacked items return in the order they were passed, so the indexes 0 to 2 match settings,
    // about and help when the small images are set.
    IList<RibbonItem> stackedItems = ribbonPanelMain.AddStackedItems(settingsButtonData, aboutButtonData, helpButtonData);
    ((PushButton) stackedItems[0]).Image =
      ConvertToBitmapSource(RibbonImages.settings_16x16);
    ((PushButton) stackedItems[1]).Image =
      ConvertToBitmapSource(RibbonImages.about_16x16);
    ((PushButton) stackedItems[2]).Image =
      ConvertToBitmapSource(RibbonImages.help_16x16);
    ExportPanel = application.CreateRibbonPanel(tabName, Localizations.Ribbon_PanelExport);
    ExportPanel.Visible = false;
    ExportStructuresButton = CreatePushButton(Localizations.Ribbon_ButtonExportStructures,
      Localizations.Ribbon_TooltipExportStructures,
      GetCommandType("TORLENIX.RevitConnector.Commands.ExportStructuralCommand"),
      ExportPanel,
      ConvertToBitmapSource(RibbonImages.export_arc_16x16),
      ConvertToBitmapSource(RibbonImages.export_arc_32x32),
      false);
    ExportMEPButton = CreatePushButton(Localizations.Ribbon_ButtonExportMEP,
      Localizations.Ribbon_TooltipExportMEP,
      GetCommandType("TORLENIX.RevitConnector.Commands.ExportMEPCommand"),
      ExportPanel,
      ConvertToBitmapSource(RibbonImages.export_mep_16x16),
      ConvertToBitmapSource(RibbonImages.export_mep_32x32),
      false);
    ImportPanel = application.CreateRibbonPanel(tabName, Localizations.Ribbon_PanelImport);
    ImportPanel.Visible = false;
    ImportRoomsButton = CreatePushButton(Localizations.Ribbon_ButtonImportRooms,
      Localizations.Ribbon_TooltipImportRooms,
      GetCommandType("TORLENIX.RevitConnector.Commands.ImportRoomsCommand"),
      ImportPanel,
      ConvertToBitmapSource(RibbonImages.import_rooms_16x16),
      ConvertToBitmapSource(RibbonImages.import_rooms_32x32),
      false);
    ImportPanel.AddSeparator();
    ImportSpacesButton = CreatePushButton(Localizations.Ribbon_ButtonImportSpaces,
      Localizations.Ribbon_TooltipImportSpaces,
      GetCommandType("TORLENIX.RevitConnector.Commands.ImportSpacesCommand"),
      ImportPanel,
      ConvertToBitmapSource(RibbonImages.import_spaces_16x16),
      ConvertToBitmapSource(RibbonImages.import_spaces_32x32),
      false);
    ImportAhusButton = CreatePushButton(Localizations.Ribbon_ButtonImportAhus,
      Localizations.Ribbon_TooltipImportAhus,
      GetCommandType("TORLENIX.RevitConnector.Commands.ImportAhusCommand"),
      ImportPanel,
      ConvertToBitmapSource(RibbonImages.import_ahus_16x16),
      ConvertToBitmapSource(RibbonImages.import_ahus_32x32),
      false);
    ImportComponentsButton = CreatePushButton(Localizations.Ribbon_ButtonImportComponents,
      Localizations.Ribbon_TooltipImportComponents,
      GetCommandType("TORLENIX.RevitConnector.Commands.ImportComponentsCommand"),
      ImportPanel,
      ConvertToBitmapSource(RibbonImages.import_components_16x16),
      ConvertToBitmapSource(RibbonImages.import_components_32x32),
      false);
    ImportRoutesButton = CreatePushButton(Localizations.Ribbon_ButtonImportRoutes,
      Localizations.Ribbon_TooltipImportRoutes,
      GetCommandType("TORLENIX.RevitConnector.Commands.ImportServiceRoutesCommand"),
      ImportPanel,
      ConvertToBitmapSource(RibbonImages.import_routes_16x16),
      ConvertToBitmapSource(RibbonImages.import_routes_32x32),
      false);
    ImportDuctRisersButton = CreatePushButton(Localizations.Ribbon_ButtonImportDuctRisers,
      Localizations.Ribbon_TooltipImportDuctRisers,
      GetCommandType("TORLENIX.RevitConnector.Commands.ImportDuctRisersCommand"),
      ImportPanel,
      ConvertToBitmapSource(RibbonImages.import_duct_risers_16x16),
      ConvertToBitmapSource(RibbonImages.import_duct_risers_32x32),
      false);
    ImportPipeRisersButton = CreatePushButton(Localizations.Ribbon_ButtonImportPipeRisers,
      Localizations.Ribbon_TooltipImportPipeRisers,
      GetCommandType("TORLENIX.RevitConnector.Commands.ImportPipeRisersCommand"),
      ImportPanel,
      ConvertToBitmapSource(RibbonImages.import_pipe_risers_16x16),
      ConvertToBitmapSource(RibbonImages.import_pipe_risers_32x32),
      false);
  }

  /// <summary>
  /// Uses the button text as both its internal name and its label, so two buttons with the same
  /// text on one panel would clash. A non-visible button is hidden right after creation.
  /// </summary>
  private PushButton CreatePushButton(string         text,             string tooltip, Type commandClass,
                                      RibbonPanel    ribbonPanel,      ImageSource    image,
                                      ImageSource    imageLarge,       bool           visible = true)
  {
    if (commandClass == null)
      throw new ArgumentNullException("Command class null for button with text " + text);
    PushButtonData data = new PushButtonData(text, text, commandClass.Assembly.Location, commandClass.FullName);
    // AddItem returns a generic ribbon item, so the cast is checked and a failed cast throws
    // instead of returning null.
    PushButton     obj  = ribbonPanel.AddItem(data) as PushButton;
    if (obj == null)
      throw new InvalidOperationException("Could not create button with text " + text);
    obj.ToolTip = tooltip;
    if (!visible)
      obj.Visible = false;
    obj.LargeImage = imageLarge;
    obj.Image      = image;
    obj.LargeImage = imageLarge;
    return obj;
  }

  /// <summary>
  /// Returns at once while the ribbon does not exist yet. Otherwise it derives every visibility and
  /// tooltip from login state, the ConfigManager permissions, the selected project and
  /// CurrentApplicationId.
  /// </summary>
  private void UpdateUi()
  {
    if (ProjectOptionsButton == null)
      return;
    ProjectOptionsButton.Visible =
      IsLoggedIn && (ConfigManager.Instance.IsLcaAllowed || ConfigManager.Instance.IsEarlyAllowed);
    ProjectOptionsButton.ToolTip = SelectedProject == null
                                     ? Localizations.Ribbon_TooltipProjectOptions
                                     : Localizations.Ribbon_TooltipSelectedProject + ": " + SelectedProject;
    // When both features are allowed, the Early block below sets ExportPanel.Visible again to the
    // same value.
    if (ConfigManager.Instance.IsLcaAllowed)
    {
      ExportPanel.Visible      = ProjectIsSelected;
      // The structures export and the import buttons are left as they are here; only the Early
      // block below touches them.
      ExportMEPButton.Visible = ProjectIsSelected && CurrentApplicationId == MCApplicationId.LCALighting;
    }

    if (ConfigManager.Instance.IsEarlyAllowed)
    {
      ExportPanel.Visible      = ProjectIsSelected;
      ExportStructuresButton.Visible = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;
      
      ImportPanel.Visible      = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;
      ImportRoomsButton.Visible = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;
      ImportSpacesButton.Visible = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;
      ImportDuctRisersButton.Visible = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;
      ImportPipeRisersButton.Visible = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;
      ImportRoutesButton.Visible = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;
      ImportAhusButton.Visible = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;
      ImportComponentsButton.Visible  = ProjectIsSelected && CurrentApplicationId == MCApplicationId.EcoDesign;

    }

    // The login button toggles its label, so one command serves both login and logout.
    LoginButton.ItemText = IsLoggedIn
                             ? Localizations.Ribbon_ButtonLogout
                             : Localizations.Ribbon_ButtonLogin;
    if (IsLoggedIn)
    {
      // When the user has no email, the tooltip falls back to the plain logout text and the
      // subscription line is not shown.
      string emailStr       = UserInformation?.Email != null
                                ? Localizations.Ribbon_TooltipCurrentUser + ": " + UserInformation?.Email
                                : string.Empty;
      string subscriptionStr         = Subscription?.Name != null ? Localizations.Ribbon_TooltipCurrentSubscription + ": " + Subscription.Name
                                  : string.Empty;
      LoginButton.ToolTip = !string.IsNullOrEmpty(emailStr)
                              ? $"{emailStr}\n{subscriptionStr}"
                              : Localizations.Ribbon_TooltipLogout;
    }
    else
    {
      LoginButton.ToolTip = Localizations.Ribbon_TooltipLogin;
    }
  }

  /// <summary>
  /// Converts an embedded GDI+ bitmap into a WPF image source for the Revit ribbon, which takes
  /// ImageSource values.
  /// </summary>
  private static BitmapSource ConvertToBitmapSource(Bitmap gdiPlusBitmap)
  {
    // GetHbitmap creates a native GDI bitmap that the garbage collector does not free.
    var hBitmap = gdiPlusBitmap.GetHbitmap();
    try
    {
      return Imaging.CreateBitmapSourceFromHBitmap(
        hBitmap,
        IntPtr.Zero,
        System.Windows.Int32Rect.Empty,
        BitmapSizeOptions.FromEmptyOptions());
    }
    finally
    {
      // Done in finally so the native handle is released even when the conversion throws;
      // CreateBitmapSourceFromHBitmap has already copied the pixels, so the handle is no longer
      // needed.
      DeleteObject(hBitmap);
    }
  }

  /// <summary>
  /// Win32 call that releases the GDI handle created by GetHbitmap.
  /// </summary>
  [System.Runtime.InteropServices.DllImport("gdi32.dll")]
  private static extern bool DeleteObject(IntPtr hObject);
}
