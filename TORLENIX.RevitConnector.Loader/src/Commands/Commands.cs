/*
 * Declares the Revit external command classes that the host can start, one per connector action.
 * Each class has an empty body, so all of its behaviour comes from the base command type it
 * extends, and the only thing added here is the three attributes Revit reads when it runs the
 * command. The base types are named without a qualifying using, so they must resolve through this
 * namespace or one that encloses it. Revit finds a command by its full class name, so renaming a
 * class or changing this namespace breaks whatever refers to that name.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace TORLENIX.RevitConnector.Commands
{
#if COMMANDS_REPEATS // repeats of the per-file *_Loader.cs classes: kept out of the build
    /// <summary>
    /// With manual transaction mode, Revit opens no transaction around the command, so any model
    /// change made by the inherited code must run inside a transaction that code starts itself.
    /// Journaling with command data means a replayed journal hands back the values the command
    /// stored in its journal data.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ExportStructuralCommand_Loader : ExportStructuralCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class HelpCommand_Loader : HelpCommand { }

    /// <summary>
    /// The body stays empty, so a change to how this command behaves belongs in ImportAhusCommand;
    /// only the attributes are set here.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportAhusCommand_Loader : ImportAhusCommand { }
#endif

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportPipingUnitsCommand_Loader : ImportPipingUnitsCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportSwitchboardsCommand_Loader : ImportSwitchboardsCommand { }

#if COMMANDS_REPEATS
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportComponentsCommand_Loader : ImportComponentsCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportDuctRisersCommand_Loader : ImportDuctRisersCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportPipeRisersCommand_Loader : ImportPipeRisersCommand { }
#endif

    /// <summary>
    /// The attributes are the same on every class, so each command, whether it imports, exports or
    /// only shows a dialog, gets the same transaction and journaling handling.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportCableTraysCommand_Loader : ImportCableTraysCommand { }

#if COMMANDS_REPEATS
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportServiceRoutesCommand_Loader : ImportServiceRoutesCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportRoomsCommand_Loader : ImportRoomsCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ImportSpacesCommand_Loader : ImportSpacesCommand { }

    /// <summary>
    /// Sign-in and sign-out use manual transaction mode like the import commands, so Revit wraps
    /// none of them in a transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class LogInOutCommand_Loader : LogInOutCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class SettingsCommand_Loader : SettingsCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ProjectOptionsCommand_Loader : ProjectOptionsCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class DeleteMEPElementsCommand_Loader : DeleteMEPElementsCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class DownloadFromMC3Command_Loader : DownloadFromMC3Command { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class DownloadIFCFileCommand_Loader : DownloadIFCFileCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ExportToLocalFileCommand_Loader : ExportToLocalFileCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class DownloadSpaceBoundariesCommand_Loader : DownloadSpaceBoundariesCommand { }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class CreateProjectCommand_Loader : CreateProjectCommand { }

    /// <summary>
    /// Any new command needs its own subclass in this namespace, with the same three attributes,
    /// before Revit can start it by name.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class UploadIfcFileCommand_Loader : UploadIfcFileCommand { }
#endif

}
