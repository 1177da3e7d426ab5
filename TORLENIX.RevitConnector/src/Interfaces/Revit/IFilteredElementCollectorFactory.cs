using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.Revit
{
    /// <summary>
    /// Builds element collectors behind an interface so that callers can swap in another
    /// implementation.
    /// </summary>
    public interface IFilteredElementCollectorFactory
    {
        /// <summary>
        /// Returns a <see cref="FilteredElementCollector"/> for the given document.
        /// This method wraps <see cref="FilteredElementCollector"/> class.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <param name="applyViewFiltering">Whether view filtering is applied.</param>
        /// <param name="phaseParameter">The phase parameter used for filtering.</param>
        /// <returns>The created <see cref="FilteredElementCollector"/>.</returns>
        public FilteredElementCollector CreateElementCollector( Document document, bool applyViewFiltering = true, BuiltInParameter phaseParameter = BuiltInParameter.VIEW_PHASE );
    }
}
