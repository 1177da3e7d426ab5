using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace BrivoLin.ViewModels
{
	/// <summary>
	/// Base view-model: keeps property values by property name and raises PropertyChanged on
	/// every set. The expression overloads only take the member name, so both forms reach the
	/// same value; a value never set reads as default(T).
	/// </summary>
	public class VMBase : INotifyPropertyChanged
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public VMBase()
		{ }

		public event PropertyChangedEventHandler PropertyChanged;

		public bool InUse
		{
			get { return PropertyValue<bool>(nameof(InUse)); }
			set { SetPropertyValue(nameof(InUse), value); }
		}

		protected T PropertyValue<T>(string propertyName)
		{
			object value;
			return values.TryGetValue(propertyName, out value) ? (T)value : default(T);
		}

		protected void SetPropertyValue<T>(string propertyName, T value)
		{
			values[propertyName] = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected T PropertyValue<T>(Expression<Func<T>> property)
		{
			return PropertyValue<T>(PropertyName(property));
		}

		protected void SetPropertyValue<T>(Expression<Func<T>> property, T value)
		{
			SetPropertyValue(PropertyName(property), value);
		}

		private static string PropertyName<T>(Expression<Func<T>> property)
		{
			return ((MemberExpression)property.Body).Member.Name;
		}
	}
}
