/*
 * Keeps VMState objects in memory by view model id for as long as the cache lives. Saving a null
 * state changes nothing, saving under a known id replaces the old state, and lookups always report
 * an empty version.
 */
using BrivoLin.Utils.Interfaces;
using BrivoLin.ViewModels.Interfaces;
using System.Collections.Generic;

namespace BrivoLin.ViewModels.Utils
{
	public class VMStateCache : IVMStateProvider
	{
		private readonly Dictionary<string, VMState> vmStates
			= new Dictionary<string, VMState>();
		
		public bool HasStateForVm(string vmId)
		{
			if (string.IsNullOrEmpty(vmId))
				return false;

			return vmStates.ContainsKey(vmId);
		}

		public bool GetRestorableState(IRestorableVM vm
			, string vmId
			, out string restoredVersion
			, out VMState state)
		{
			restoredVersion = string.Empty;
			if (vmStates.TryGetValue(vmId, out state))
			{
				return true;
			}
			return false;
		}
		public bool SaveState(IRestorableVM vm, string vmId, VMState state)
		{
			if (state != null)
			{
				if (vmStates.ContainsKey(vmId))
					vmStates[vmId] = state;
				else
					vmStates.Add(vmId, state);
			}
			return true;
		}
	}
}
