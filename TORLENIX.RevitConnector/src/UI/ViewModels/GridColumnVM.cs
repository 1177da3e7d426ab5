/*
 * Describes one settings-grid column: up to four header texts, two source strings, two cell
 * colours, a role number and flags for checked state, image template use and comparison
 * highlighting, all kept as properties of the VMBase base. The constructors chain, each calling
 * the simpler one before setting its own values, so every property not passed in keeps the
 * defaults set by the parameterless constructor.
 */
using BrivoLin.ViewModels;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
    /// <summary>
    /// This class control grid cell values for settings
    /// </summary>
    public class GridColumnVM : VMBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public GridColumnVM() : base()
        {
            // Every string starts empty and both colours transparent, so a column built by any
            // constructor has no null text and no visible cell tint; IsChecked starts true.
            HeaderText1 = string.Empty;
            HeaderText2 = string.Empty;
            HeaderText3 = string.Empty;
            HeaderText4 = string.Empty;
            Source1 = string.Empty;
            Source2 = string.Empty;
            CellColor1 = Colors.Transparent;
            CellColor2 = Colors.Transparent;
            Role = 0;
            CellComparisonHiglight = false;
            IsChecked = true;
            UseImageTemplate = false;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="header">Header text</param>
        /// <param name="source">Source</param>
        public GridColumnVM(string header, string source) : this()
        {
            // Only the first header and first source are set; HeaderText2 to 4 and Source2 keep
            // the empty defaults from this().
            HeaderText1 = header;
            Source1 = source;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="header">Header text</param>
        /// <param name="source1">Source 1</param>
        /// <param name="source2">Source 2</param>
        /// <param name="isChecked">Checked as default</param>
        public GridColumnVM(string header, string source1, string source2, bool isChecked = true) : this(header, source1)
        {
            // Runs after the two-argument constructor, so header and source1 are already stored;
            // leaving isChecked at its default of true matches the parameterless constructor.
            Source2 = source2;
            IsChecked = isChecked;
        }

        #region Public properties
        public string HeaderText1 
        { 
            get { return PropertyValue<string>(() => HeaderText1); } 
            set { SetPropertyValue<string>(() => HeaderText1, value); } 
        }

        public string HeaderText2
        {
            get { return PropertyValue<string>(() => HeaderText2); }
            set { SetPropertyValue<string>(() => HeaderText2, value); }
        }

        public string HeaderText3
        {
            get { return PropertyValue<string>(() => HeaderText3); }
            set { SetPropertyValue<string>(() => HeaderText3, value); }
        }

        public string HeaderText4
        {
            get { return PropertyValue<string>(() => HeaderText4); }
            set { SetPropertyValue<string>(() => HeaderText4, value); }
        }

        public string Source1
        {
            get { return PropertyValue<string>(() => Source1); }
            set { SetPropertyValue<string>(() => Source1, value); }
        }

        public string Source2
        {
            get { return PropertyValue<string>(() => Source2); }
            set { SetPropertyValue<string>(() => Source2, value); }
        }

        public int Role
        {
            get { return PropertyValue<int>(() => Role); }
            set { SetPropertyValue<int>(() => Role, value); }
        }

        public bool IsChecked
        {
            get { return PropertyValue<bool>(() => IsChecked); }
            set { SetPropertyValue<bool>(() => IsChecked, value); }
        }

        public bool UseImageTemplate
        {
            get { return PropertyValue<bool>(() => UseImageTemplate); }
            set { SetPropertyValue<bool>(() => UseImageTemplate, value); }
        }

        /// <summary>
        /// Color is a value type, so these properties always hold a colour, and Transparent is
        /// where they start.
        /// </summary>
        public Color CellColor1
        {
            get { return PropertyValue<Color>(() => CellColor1); }
            set { SetPropertyValue<Color>(() => CellColor1, value); }
        }

        public Color CellColor2
        {
            get { return PropertyValue<Color>(() => CellColor2); }
            set { SetPropertyValue<Color>(() => CellColor2, value); }
        }

        /// <summary>
        /// Starts false; like the two cell colours, it is only stored here, and nothing in this
        /// class reads it.
        /// </summary>
        public bool CellComparisonHiglight
        {
            get { return PropertyValue<bool>(() => CellComparisonHiglight); }
            set { SetPropertyValue<bool>(() => CellComparisonHiglight, value); }
        }
        #endregion
    }
}
