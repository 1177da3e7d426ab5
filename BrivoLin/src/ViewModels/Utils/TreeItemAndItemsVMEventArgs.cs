/*
 * Event argument classes that pass one TreeItemVM, or a list of them, to event handlers through
 * settable properties.
 */
using System;
using System.Collections.Generic;

namespace BrivoLin.ViewModels.Utils
{
	public class TreeItemVMEventArgs : EventArgs
	{
		public TreeItemVMEventArgs(TreeItemVM ti)
		{
			Item = ti;
		}
		public TreeItemVM Item { get; set; }
	}

	public class TreeItemsVMEventArgs : EventArgs
	{
		public TreeItemsVMEventArgs(List<TreeItemVM> tis)
		{
			Items = tis;
		}
		public List<TreeItemVM> Items { get; set; }
	}
}
