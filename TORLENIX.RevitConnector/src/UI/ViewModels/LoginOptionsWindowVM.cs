/*
 * View model for a login-options window that wraps the supplied application items in a
 * ListCollectionView and preselects one of them.
 */
using BrivoLin.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
    class LoginOptionsWindowVM : WindowVM
    {
        public LoginOptionsWindowVM(List<SimpleItemVM> applications)
        {
            if (applications == null) throw new ArgumentNullException(nameof(applications));
            Applications = new ListCollectionView(applications);

            // An empty list leaves SelectedApplication unset; otherwise the first item with
            // IsSelected wins, else the first item (items A, B flagged selects B).
            if (applications.Count > 0)
                SelectedApplication = applications.FirstOrDefault(x => x.IsSelected) ?? applications.First();
        }

        public SimpleItemVM SelectedApplication
        {
            get => PropertyValue(() => SelectedApplication);
            set => SetPropertyValue(() => SelectedApplication, value);
        }

        /// <summary>
        /// Only the constructor assigns this view.
        /// </summary>
        public ListCollectionView Applications
        {
            get => PropertyValue(() => Applications);
            private set => SetPropertyValue(() => Applications, value);
        }
    }
}
