/*
 * Base of every connector command: Revit calls Execute, which keeps the active document, opens one
 * service scope for the run and calls ExecuteCommand. Services a command resolves through
 * GetService come from that scope, so the report service it shows is the one its services filled.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;

namespace TORLENIX.RevitConnector.Commands
{
    public abstract class BaseCommand : IExternalCommand
    {
        private IServiceScope _serviceScope;

        protected Document ActiveDocument { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ActiveDocument = commandData.Application.ActiveUIDocument?.Document;
            using (_serviceScope = RevitConnector.ServiceProvider.CreateScope())
            {
                return ExecuteCommand();
            }
        }

        protected T GetService<T>() => _serviceScope.ServiceProvider.GetRequiredService<T>();

        public abstract Result ExecuteCommand();
    }
}
