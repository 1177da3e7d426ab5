/*
 * Report row with a severity and an optional element id. Exactly one of error, warning or info is
 * set at any time: each setter accepts only true and clears the other two, and both constructors
 * start at info. ElementReference is 0 when the row concerns no element.
 */
using System;
using System.Text;

using BrivoLin.ViewModels;

namespace TORLENIX.RevitConnector.UI.ViewModels.Report
{
    public class ReportItemVM : SimpleItemVM
    {
        #region Attributes...
        private bool _isError;
        private bool _isWarning;
        private bool _isInfo;

        #endregion //Attributes...
        #region Constructors...
        public ReportItemVM(string text, long id) : base(text, id)
        {
            ElementReference = 0;
            IsInfo = true;
        }

        public ReportItemVM(string text, long id, long elemRef) : base(text, id)
        {
            ElementReference = elemRef;
            IsInfo = true;
        }
        #endregion //Constructors...

        #region Properties...
        public long ElementReference { get; set; }
        public bool IsError
        {
            get { return _isError; }
            set
            {
                // Setting false would leave no severity set, so it is refused; severity changes
                // only by setting another flag to true.
                if (!value) throw new InvalidOperationException("Setting \"true\" only allowed.");
                _isError = true;
                _isWarning = false;
                _isInfo = false;
            }
        }
        public bool IsWarning
        {
            get { return _isWarning; }
            set
            {
                if (!value) throw new InvalidOperationException("Setting \"true\" only allowed.");
                _isWarning = true;
                _isError = false;
                _isInfo = false;
            }
        }
        public bool IsInfo
        {
            get { return _isInfo; }
            set
            {
                if (!value) throw new InvalidOperationException("Setting \"true\" only allowed.");
                _isInfo = true;
                _isError = false;
                _isWarning = false;
            }
        }

        #endregion //Properties...

        #region Methods...
        /// <summary>
        /// Builds the key used to spot duplicate messages, text then id, e.g. text "Missing level"
        /// with Id 7 gives "Missing level (7 )".
        /// </summary>
        public override string ToString()
        {
            var stb = new StringBuilder(Text1);
            stb.Append(" (");
            stb.Append(Id.ToString());
            stb.Append(" )");
            return stb.ToString();
        }
        #endregion //Methods...

        #region Subtypes...
        /// <summary>
        /// Values match the numeric Role checks elsewhere: 0 for message rows, 1 for element rows.
        /// </summary>
        public enum ReportItemRoles
        {
            MessageRole = 0,
            ElementRole = 1
        }
        #endregion //Subtypes...
    }
}
