/*
 * Turns restorable view model values into config strings and back. A plain value becomes one
 * string. An object implementing IRestorablePropertyHolder becomes "Name=value" pairs joined by
 * semicolons, such as "Width=10;Mode=Auto", covering its public properties that are named in
 * RestorableProperties. Reading back needs the current value as a template, because its runtime
 * type decides how each string is parsed.
 */
using BrivoLin.ViewModels.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BrivoLin.ViewModels.Utils
{
	public class RestorableStringValueBuilder : IRestorableValueBuilder
	{
		public bool GetValueForConfig(object vmValue, out object restorableValue)
		{
			restorableValue = null;
			string value = string.Empty;

			if (vmValue is IRestorablePropertyHolder)
			{
				IRestorablePropertyHolder propHolder = vmValue as IRestorablePropertyHolder;

				Type vmType = propHolder.GetType();
				PropertyInfo[] props = vmType.GetProperties();

				foreach (var prop in props)
				{
					// Pairs follow reflection order. A listed property that is null, or is neither
					// a string nor a value type, throws.
					if (propHolder.RestorableProperties.Contains(prop.Name))
					{
						if (value.Length > 0)
							value += ";";
						object propValue = prop.GetValue(propHolder, null);
						string propValueStr = string.Empty;
						if (!ConvertToString(propValue, out propValueStr))
						{
							throw new InvalidOperationException("Property type not supported");
						}

						value += prop.Name + "=" + propValueStr;
					}
				}
			}
			else
			{
				// A null value is not written, so the property keeps its value on restore.
				if (vmValue == null)
					return false;
				if (!ConvertToString(vmValue, out value))
				{
					throw new InvalidOperationException("Property type not supported");
				}
			}
			restorableValue = value;
			return true;
		}
		public bool GetValueFromConfig(object configValue, ref object restorableValue)
		{
			string value = configValue as string;
			if (value == null)
				return false;

			if (restorableValue is IRestorablePropertyHolder)
			{
				IRestorablePropertyHolder propHolder = restorableValue as IRestorablePropertyHolder;

				Type vmType = propHolder.GetType();
				PropertyInfo[] props = vmType.GetProperties();

				Dictionary<string, string> values = null;
				try
				{
					// A part without "=" or a repeated name throws inside the query, and that is
					// reported as failure.
					values = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(part => part.Split('='))
						.ToDictionary(split => split[0], split => split[1]);
				}
				catch (Exception)
				{
					return false;
				}

				if (values == null || values.Count == 0)
					return false;

				foreach (var prop in props)
				{
					if (propHolder.RestorableProperties.Contains(prop.Name)
						&& values.ContainsKey(prop.Name))
					{
						string propValueStr = values[prop.Name];
						object cachedPropValue = prop.GetValue(propHolder, null);
						// A pair that does not parse is skipped, and that property keeps its
						// value.
						if (ConvertFromString(propValueStr, ref cachedPropValue))
						{
							prop.SetValue(propHolder, cachedPropValue);
						}
					}
				}
			}
			else
			{
				if (restorableValue == null)
					return false;
				// For a plain value, the existing value picks the target type; a string takes the
				// config text directly, even when it is empty.
				if (restorableValue is string)
					restorableValue = value;
				else if (!ConvertFromString(value, ref restorableValue))
				{
					throw new InvalidOperationException("Property type not supported");
				}
			}
			return true;
		}

		private bool ConvertToString(object propValue, out string strVal)
		{
			strVal = string.Empty;

			if (propValue == null)
				return false;

			if (propValue is string)
			{
				strVal = propValue as string;
			}
			else if (propValue is ValueType)
			{
				strVal = propValue.ToString();
				// Replaces a culture's decimal comma, so the double 1.5 is written as "1.5" under
				// a comma culture.
				if (propValue is double)
				{
					strVal = strVal.Replace(',', '.');
				}
			}
			else
				return false;

			return true;
		}
		private bool ConvertFromString(string strVal, ref object propValue)
		{
			// Empty text or a null template fails. A holder property then keeps its value, while a
			// plain non-string value makes the caller throw.
			if (string.IsNullOrEmpty(strVal) || propValue == null)
				return false;

			if (propValue is string)
			{
				propValue = strVal;
			}
			else if (propValue is ValueType)
			{
				try
				{
					if (propValue is Guid)
					{
						propValue = new Guid(strVal);
					}
					else if (propValue is Enum)
					{
						// Parses enum names, and numeric text as well.
						propValue = Enum.Parse(propValue.GetType(), strVal);
					}
					else
					{
						// A float or decimal is stored as written, so a decimal comma is read as a point.
						if (propValue is float || propValue is decimal)
							strVal = strVal.Replace(',', '.');
						// Uses the invariant culture, so only a point is read as the decimal
						// separator.
						propValue = Convert.ChangeType(strVal, propValue.GetType(), CultureInfo.InvariantCulture);
					}
				}
				catch (Exception)
				{
					return false;
				}
			}
			else
				return false;

			return true;
		}
	}
}
