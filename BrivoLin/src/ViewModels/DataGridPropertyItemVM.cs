namespace BrivoLin.ViewModels
{
	/// <summary>
	/// Named row of a property data grid.
	/// </summary>
	public abstract class DataGridPropertyItemVM : VMBase
	{
		public DataGridPropertyItemVM(string name)
		{
			Name = name;
		}

		public string Name
		{
			get { return PropertyValue<string>(nameof(Name)); }
			set { SetPropertyValue(nameof(Name), value); }
		}
	}
}
