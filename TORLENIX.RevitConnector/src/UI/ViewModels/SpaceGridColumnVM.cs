/*
 * Grid column view model that adds a SpaceColumnType tag to the base column: the header-and-source
 * constructor tags it eColNone, while the two-source constructor takes the tag from the caller.
 */
using BrivoLin.ViewModels;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
  public class SpaceGridColumnVM : GridColumnVM
  {
    #region Constructors

    public SpaceGridColumnVM(string header, string source) : base(header, source)
    {
      ColType = SpaceColumnType.eColNone;
    }

    public SpaceGridColumnVM(string header, string src1, string src2, SpaceColumnType ct, bool isChecked = true) : base(header, src1, src2, isChecked)
    {
      ColType = ct;
    }

    #endregion

    #region Properties

    public SpaceColumnType ColType { get; set; }

    #endregion
  }

}
