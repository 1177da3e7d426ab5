/*
 * Snapshot of a view model's RestorableProperty values, keyed by property name. Building it from a
 * VMBase stores each value through GetPropertyValueCopy, and a nested property gets its own
 * VMState for its child view model. ApplyTo writes the stored values back. ValuesForConfig and
 * InitFromConfig convert between the snapshot and a name-to-value dictionary through an
 * IRestorableValueBuilder, and nested states become nested dictionaries.
 */
using BrivoLin.Utils;
using BrivoLin.ViewModels;
using BrivoLin.ViewModels.Interfaces;
using System;
using System.Collections.Generic;

namespace BrivoLin.ViewModels.Utils
{
	public class VMState
	{
		/// <summary>
		/// Holds a stored value, a child VMState for a nested property, or null.
		/// </summary>
		private readonly Dictionary<string, object> stateValues = new Dictionary<string, object>();

		public VMState()
		{ }

		public VMState(VMBase vm)
		{
			InitFromVM(vm);
		}

		/// <summary>
		/// Nested values are applied into the child instance the property already holds rather than
		/// replacing it; a missing or null child is skipped.
		/// </summary>
		public bool ApplyTo(VMBase vm)
		{
			Type vmType = vm.GetType();
			System.Reflection.PropertyInfo[] props = vmType.GetProperties();
			bool result = true;
			foreach (var prop in props)
			{
				if (IsPropertyValid(prop))
				{
					object propVal = null;
					// result is false if any restorable property has no stored value.
					bool found = stateValues.TryGetValue(prop.Name, out propVal);
					result = result && found;
					if (found)
					{
						RestorablePropertyAttribute attr = GetPropertyAttribute(prop);
						if (attr != null)
						{
							if (attr.IsNested)
							{
								if (propVal != null && !typeof(VMState).IsAssignableFrom(propVal.GetType()))
								{
									throw new InvalidOperationException(string.Format("Nested restorable property value must be type of CRevVMState (property: {0}).", prop.Name));
								}
								VMBase childVM = prop.GetValue(vm, null) as VMBase;
								if (childVM != null)
								{
									VMState state = propVal as VMState;
									if (state != null)
									{
										state.ApplyTo(childVM);
									}
								}
							}
							else
							{
								object propValCopy = null;
								// Value types and ICloneable values pass through
								// GetPropertyValueCopy before being set; any other non-null value
								// is not set.
								if (GetPropertyValueCopy(propVal, out propValCopy))
								{
									prop.SetValue(vm, propValCopy, null);
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns a top-level stored value only when its runtime type is TValue, so a stored long
		/// asked for as int gives false.
		/// </summary>
		public bool TryGetPropertyValue<TValue>(string property, out TValue val)
		{
			object obj = null;
			val = default(TValue);
			if (!stateValues.TryGetValue(property, out obj))
				return false;

			if (obj is TValue)
			{
				val = (TValue)obj;
				return true;
			}

			return false;
		}

		public Dictionary<string, object> ValuesForConfig(VMBase vm
			, IRestorableValueBuilder valueBuilder)
		{
			Dictionary<string, object> configValues = new Dictionary<string, object>();

			Type vmType = vm.GetType();

			// Walks the stored names rather than the view model's properties; a value the builder
			// declines is left out of the result.
			foreach (var stateValue in stateValues)
			{
				System.Reflection.PropertyInfo prop = vmType.GetProperty(stateValue.Key);
				RestorablePropertyAttribute attr = GetPropertyAttribute(prop);
				object cfgValue;
				if (attr.IsNested)
				{
					VMBase childVM = prop.GetValue(vm, null) as VMBase;
					VMState state = stateValue.Value as VMState;
					if (childVM != null && state != null)
					{
						Dictionary<string, object> childValues = state.ValuesForConfig(childVM, valueBuilder);
						configValues.Add(stateValue.Key, childValues);
					}
				}
				else
				{
					cfgValue = null;
					if (valueBuilder.GetValueForConfig(stateValue.Value, out cfgValue))
					{
						configValues.Add(stateValue.Key, cfgValue);
					}
				}
			}

			return configValues;
		}
		public void InitFromConfig(VMBase vm
			, IRestorableValueBuilder valueBuilder
			, Dictionary<string, object> props)
		{
			// Each current property value goes to the builder as the type template. Names are
			// stored with Dictionary.Add, so the state must not already hold them.
			Type vmType = vm.GetType();
			System.Reflection.PropertyInfo[] vmProps = vmType.GetProperties();
			foreach (var vmProp in vmProps)
			{
				if (IsPropertyValid(vmProp))
				{
					object vmPropVal = null;
					if (props.TryGetValue(vmProp.Name, out vmPropVal))
					{
						object vmPropValObj = vmProp.GetValue(vm, null);
						RestorablePropertyAttribute attr = GetPropertyAttribute(vmProp);
						// A nested entry is read only from a nested dictionary, and only into a
						// child view model that already exists.
						if (attr.IsNested
							&& vmPropVal is Dictionary<string, object>)
						{
							Dictionary<string, object> childPropVal = vmPropVal as Dictionary<string, object>;
							VMBase childVM = vmPropValObj as VMBase;
							if (childVM != null)
							{
								// The child's config values are stored in its own nested VMState.
								VMState childState = new VMState();
								childState.InitFromConfig(childVM, valueBuilder, childPropVal);
								stateValues.Add(vmProp.Name, childState);
							}
						}
						else
						{
							if (valueBuilder.GetValueFromConfig(vmPropVal, ref vmPropValObj))
							{
								StorePropertyValue(vmProp, vmPropValObj);
							}
						}
					}
				}
			}
		}

		private static RestorablePropertyAttribute GetPropertyAttribute(System.Reflection.PropertyInfo propInfo)
		{
			// Inherited attributes count, and the first one found is used.
			object[] attrs = propInfo.GetCustomAttributes(typeof(RestorablePropertyAttribute), true);
			RestorablePropertyAttribute res = null;
			if (attrs != null && attrs.Length > 0)
				res = (RestorablePropertyAttribute)attrs[0];
			return res;
		}

		private bool GetPropertyValueCopy(object source, out object copy)
		{
			copy = null;

			// Null counts as a successful copy, so ApplyTo can write null back.
			if (source == null)
				return true;
			else if (source is ValueType)
			{
				copy = source;
				return true;
			}
			else if (source is ICloneable)
			{
				copy = ((ICloneable)source).Clone();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Intializes all restorable properties
		/// </summary>
		/// <param name="vm">The instance of VMBase</param>
		private void InitFromVM(VMBase vm)
		{
			Type vmType = vm.GetType();
			System.Reflection.PropertyInfo[] props = vmType.GetProperties();

			foreach (var prop in props)
			{
				if (IsPropertyValid(prop))
				{
					object propVal = prop.GetValue(vm, null);
					StorePropertyValue(prop, propVal);
				}
			}
		}
		private bool IsPropertyValid(System.Reflection.PropertyInfo propInfo)
		{
			// Indexed properties are never stored.
			if (propInfo.GetIndexParameters().GetLength(0) > 0)
			{
				return false;
			}
			if (!propInfo.IsDefined(typeof(RestorablePropertyAttribute), true))
				return false;

			return true;
		}
		private bool StorePropertyValue(System.Reflection.PropertyInfo propInfo, object propValue)
		{
			string propName = propInfo.Name;
			RestorablePropertyAttribute attr = GetPropertyAttribute(propInfo);
			if (attr == null)
				return false;

			if (attr.IsNested)
			{
				// A null nested value is still stored as null, so ApplyTo counts the property as
				// found.
				if (propValue != null)
				{
					if (!typeof(VMBase).IsAssignableFrom(propValue.GetType()))
					{
						throw new InvalidOperationException(string.Format("Nested restorable property must be inherited from CRevVMBase (property: {0}).", propInfo.Name));
					}

					// Recurses through the VMState constructor, so nested view models are captured
					// at any depth.
					VMState childState = new VMState((VMBase)propValue);
					stateValues.Add(propName, childState);
					return true;
				}
				stateValues.Add(propName, null);
				return true;
			}

			object propValCopy = null;
			// A value that cannot be copied is not stored, and a later ApplyTo returns false
			// because of it.
			if (GetPropertyValueCopy(propValue, out propValCopy))
			{
				stateValues.Add(propName, propValCopy);
				return true;
			}

			return false;
		}
	}
}
