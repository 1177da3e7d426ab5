/*
 * Base window view model that tracks load, close and interrupt state and takes restorable
 * snapshots of itself. OnWindowLoaded sets InUse, which subclasses read to turn on their checks,
 * and OnWindowClosed clears it.
 */
using BrivoLin.Utils;
using BrivoLin.ViewModels.Interfaces;
using BrivoLin.ViewModels.Utils;
using System;
using System.Windows.Input;

namespace BrivoLin.ViewModels
{
	public class WindowVM : VMBase, IWindowVM, IRestorableVM, IInterruptableWindowVM
	{
		public WindowVM()
			: base()
		{
			InUse = false;
			Interrupted = false;
			IsWindowLoaded = false;

			InterruptCommand = new RelayCommand(p => ExecuteInterruptCommand(p), p => true);
		}

		public ICommand InterruptCommand { get; set; }
		public int InterruptId { get; set; }
		public bool Interrupted { get; set; }

		public bool IsWindowLoaded { get; set; }

		public Action<object> InterruptExecutedAction { get; set; }

		public virtual bool RestorableUserConfigEnabled
		{
			get
			{
				return !string.IsNullOrEmpty(RestorableUserConfigVersion);
			}
		}

		public virtual string RestorableUserConfigVersion => string.Empty;

		public virtual void OnWindowClosed(bool result)
		{
			InUse = false;
			IsWindowLoaded = false;
		}

		public virtual void OnWindowLoaded()
		{
			InUse = true;
			Interrupted = false;
			IsWindowLoaded = true;
		}

		public virtual void ApplyRestorableState(VMState state, string restorableVersion)
		{
			// A stored version that is ordinally newer than RestorableUserConfigVersion is
			// ignored. With current "2", stored "3" is skipped while stored "1" or "2" is applied;
			// a null stored version counts as empty.
			if (string.CompareOrdinal(RestorableUserConfigVersion, restorableVersion ?? string.Empty) < 0)
				return;
			
			state.ApplyTo(this);
		}

		public VMState GetRestorableState()
		{
			return new VMState(this);
		}

		public void ExecuteInterruptCommand(object param)
		{
			Interrupted = true;
			int interruptedId = 0;

			// A param that is not an integer leaves InterruptId unchanged; the action is still
			// called, with null.
			if (int.TryParse(param?.ToString(), out interruptedId))
			{
				InterruptId = interruptedId;
			}
			if (InterruptExecutedAction != null)
			{
				InterruptExecutedAction(null);
			}
		}
	}
}
