using BrivoLin.ViewModels.Interfaces;
using System;

namespace BrivoLin.ViewModels.Utils
{
	/// <summary>
	/// This attribute should be used by each property in VMBase derived classes when an instance value should be
	/// stored and read back later.
	/// 
	/// Indicates the attribute defines your intent that the attributed VM property will have its value remembered 
	/// across restarts and between sessions. 
	/// 
	/// The restorable value of a property must be one of the simple following types:
	/// - string
	/// - ValueType
	/// - ICloneable
	/// A nested property holds a VMBase derived instance whose own restorable properties are stored as well.
	/// 
	/// The implementation of the process could be found at the VMState class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class RestorablePropertyAttribute : Attribute
	{
		public RestorablePropertyAttribute()
		{
			IsNested = false;
		}
		/// <summary>
		/// Pass true when the property holds a VMBase-derived child whose own restorable properties
		/// should be stored as a nested state.
		/// </summary>
		public RestorablePropertyAttribute(bool isNested)
		{
			IsNested = isNested;
		}
		public bool IsNested { get; set; }
	}
}
