/*
 * Declares the four-string settings structure used when TLS is started. Also declares a base type
 * whose Active property keeps the shared active TLS socket count in step with its own flag.
 */
using System.Iec61131Lib;
using Eclr;
using Eclr.Net.Security;
using Evlarel.Iec.Sockets.Shared;

namespace Evlarel.Iec.Sockets.TLS
{
	[Iec61131.Engineering.Prototypes.Structure()]
	public struct ConnectInfo
	{
		public IecString80 TrustStoreName;
		public IecString80 IdentityStoreName;
		public IecString80 CipherList;
		public IecString80 HostName;
		public void ctor()
		{
			this.TrustStoreName.ctor();
			this.IdentityStoreName.ctor();
			this.CipherList.ctor();
			this.HostName.ctor();
		}
		public void rctor()
		{
			this.TrustStoreName.ctor();
			this.IdentityStoreName.ctor();
			this.CipherList.ctor();
			this.HostName.ctor();
		}
	}


	public class TlsSocketFB
	{
		bool logical_active = false;
		protected bool Active
		{
			set
			{
				// The count changes only on a real transition, so writing the same value twice
				// leaves it alone.
				if (logical_active != value)
				{
					logical_active = value;
					if (value)
					{
						TlsSysVars.ActiveTlsSocketInc();
					}
					else
					{
						TlsSysVars.ActiveTlsSocketDec();
					}
				}
			}
			get
			{
				return logical_active;
			}
		}
	}
}
