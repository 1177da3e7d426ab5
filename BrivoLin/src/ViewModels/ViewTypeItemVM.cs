/*
 * List item for one view type with a check box. The enum value cast to long becomes the item id,
 * and every IsChecked set raises ValueChanged.
 */
using System;

namespace BrivoLin.ViewModels
{
    public class ViewTypeItemVM : SimpleItemVM
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="viewTypeName">View type name.</param>
        /// <param name="type">View type.</param>
        public ViewTypeItemVM(string viewTypeName, RevitViewType type) :
            base(viewTypeName, (long)type)
        {
            ViewType = type;
            // No handler can be attached yet, so this initial false raises nothing.
            IsChecked = false;
        }

        public event EventHandler ValueChanged;

        public bool IsChecked
        {
            get
            {
                return PropertyValue<bool>(nameof(IsChecked));
            }
            set
            {
                SetPropertyValue(nameof(IsChecked), value);
                // Fires on every set, even when the value is unchanged.
                IsCheckedChanged();
            }
        }

        /// <summary>
        /// It gets the view type information.
        /// </summary>
        public RevitViewType ViewType { get; private set; }


        private void IsCheckedChanged()
        {
            ValueChanged?.Invoke(this, new EventArgs());
        }
    }
}
