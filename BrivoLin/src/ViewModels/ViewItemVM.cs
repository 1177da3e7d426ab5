/*
 * List item for one drawing view. The name and id go to SimpleItemVM, and the view's type and
 * template id are kept alongside; both are fixed once the item is constructed.
 */
using BrivoLin.ViewModels;

namespace BrivoLin.ViewModels
{
    /// <summary>
    /// It manages a Revit view item content.
    /// </summary>
    public class ViewItemVM : SimpleItemVM
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="viewName">View name.</param>
        /// <param name="id">View identificator.</param>
        /// <param name="type">View type.</param>
        /// <param name="templateViewId">View template id.</param>
        public ViewItemVM(string viewName, long id, RevitViewType type, long templateViewId) :
            base(viewName, id)
        {
            ViewType = type;
            // Stored as given; nothing checks here whether a template id refers to an existing
            // view.
            ViewTemplateId = templateViewId;
        }

        /// <summary>
        /// It gets the view type.
        /// </summary>
        public RevitViewType ViewType { get; private set; }

        /// <summary>
        /// It gets the view template id. By default there is not one.
        /// </summary>
        public long ViewTemplateId { get; private set; }
    }
}
