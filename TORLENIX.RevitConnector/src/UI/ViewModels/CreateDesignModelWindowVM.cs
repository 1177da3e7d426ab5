/*
 * Holds the name and description the user enters for a new design model, in a modal dialog view
 * model whose properties are stored through the base class's PropertyValue and SetPropertyValue
 * helpers.
 */
using BrivoLin.ViewModels;
using BrivoLin.Utils;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
    /// <summary>
    ///  View model class for CreateDesignModelWindow.xaml
    /// </summary>
    class CreateDesignModelWindowVM : ModalDlgVM
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CreateDesignModelWindowVM()
            : base()
        {
            // Both start empty rather than null, so bound text boxes and callers reading them
            // always get a string.
            Name = string.Empty;
            Description = string.Empty;
        }

        /// <summary>
        /// Name of the new design model
        /// </summary>
        public string Name
        {
            get { return PropertyValue<string>(() => Name); }
            set { SetPropertyValue<string>(() => Name, value); }
        }

        /// <summary>
        /// Description of the new design model
        /// </summary>
        public string Description
        {
            get { return PropertyValue<string>(() => Description); }
            set { SetPropertyValue<string>(() => Description, value); }
        }
    }
}
