/*
 * Base view-model for a user control that records whether it has loaded. OnControlLoaded marks it
 * loaded and then runs the OnLoaded hook for subclasses.
 */
using BrivoLin.ViewModels.Interfaces;

namespace BrivoLin.ViewModels
{
    public class UserControlVM : VMBase, IUserControlVM
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public UserControlVM() : base()
        {
            loaded = false;
        }

        private bool loaded;
        /// <summary>
        /// It gets or sets the loading state.
        /// </summary>
        public virtual bool IsLoaded
        {
            get
            {
                // A plain field, so changing IsLoaded raises no change notification.
                return loaded;
            }
            set
            {
                loaded = value;
            }
        }

        public virtual void OnControlLoaded()
        {
            // Set before OnLoaded, so overrides already see IsLoaded as true.
            IsLoaded = true;

            OnLoaded();
        }


        protected virtual void OnLoaded()
        {
        }
    }
}
