/*
 * Lease sponsor that renews each lease for LifetimeServices.RenewOnCallTime until Release is set
 * or the lease is null, when it returns zero.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Remoting.Lifetime;

namespace CRReportingServer
{
	[Serializable]
	public class Sponsor : ISponsor
	{	
		public bool Release
		{
			get;
			set;
		}

		#region ISponsor Members

		[SecurityPermission(SecurityAction.LinkDemand,Flags=SecurityPermissionFlag.Infrastructure)]
		public TimeSpan Renewal(ILease lease)
		{
			if(lease == null || Release)
				return TimeSpan.Zero;

			return LifetimeServices.RenewOnCallTime;
		}

		#endregion
	}
}
