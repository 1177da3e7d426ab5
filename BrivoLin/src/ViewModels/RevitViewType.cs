namespace BrivoLin.ViewModels
{
	/// <summary>
	/// Kind of a Revit view. Cast to long it is the item id of ViewTypeItemVM, used as a bit flag
	/// by FilterViewsVM, whose default mask 31 checks the five kinds below.
	/// </summary>
	public enum RevitViewType
	{
		undefined = 0,
		FloorPlan = 1,
		CeilingPlan = 2,
		Elevation = 4,
		Section = 8,
		ThreeD = 16
	}
}
