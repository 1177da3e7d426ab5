/*
 * Contracts that views and WindowManager look for on a view model; a view model takes part by
 * implementing one. WindowManager makes the IRestorableVM of its configuration the DataContext and
 * restores and saves its state. ModelessWindowBase asks IConfirmOnExitVM before closing on OK.
 */
using BrivoLin.ViewModels.Utils;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace BrivoLin.ViewModels.Interfaces
{
	public interface IItemVM
	{
		string Text1 { get; }
		long Id { get; }
	}

	public interface IUserControlVM
	{
		void OnControlLoaded();
	}

	public interface IWindowVM
	{
		void OnWindowLoaded();
		void OnWindowClosed(bool result);
	}

	public interface IModelessWindowVM
	{
		void OnWindowVisibilityChanged(bool isVisible);
	}

	public interface IConfirmOnExitVM
	{
		/// <summary>False refuses to close the window.</summary>
		bool ConfirmOnOK();
		bool ConfirmOnCancel();
	}

	public interface IRestorableVM
	{
		bool RestorableUserConfigEnabled { get; }
		string RestorableUserConfigVersion { get; }
		/// <summary>
		/// WindowManager calls this before the window is shown, passing the state and
		/// restoredVersion it received from IVMStateProvider.GetRestorableState.
		/// </summary>
		void ApplyRestorableState(VMState state, string restorableVersion);
		VMState GetRestorableState();
	}

	public interface IInterruptableWindowVM
	{
		ICommand InterruptCommand { get; set; }
		int InterruptId { get; set; }
		bool Interrupted { get; set; }
		/// <summary>
		/// WindowManager sets this action. It closes a modeless window, or sets DialogResult to
		/// true on a modal one so that ShowWindow returns true.
		/// </summary>
		Action<object> InterruptExecutedAction { get; set; }
	}

	public interface IFilterableVM<T>
	{
		T FilterCondition { get; set; }
	}

	public interface IRestorableValueBuilder
	{
		bool GetValueForConfig(object vmValue, out object restorableValue);
		bool GetValueFromConfig(object configValue, ref object restorableValue);
	}

	public interface IRestorablePropertyHolder
	{
		/// <summary>Names of the properties stored as "Name=value" pairs.</summary>
		IEnumerable<string> RestorableProperties { get; }
	}
}
