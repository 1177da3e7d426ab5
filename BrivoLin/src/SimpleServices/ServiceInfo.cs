/*
 * Pairs an IService with a string id. A null service is rejected when the object is built, while
 * the id is stored as given, null included.
 */
using System;

namespace BrivoLin.SimpleServices
{
	public class ServiceInfo
	{
		#region Fields
		private readonly string id;
		private readonly IService service;
		#endregion Fields
		#region Constructor
		public ServiceInfo(string id, IService service)
		{
			if (service == null)
			{
				throw new ArgumentException("service is null");
			}

			this.id = id;
			this.service = service;
		}
		#endregion Constructor
		#region properties
		public string Id => id;
		public IService Service => service;
		#endregion properties
	}
}
