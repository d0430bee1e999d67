/*
 * Keeps one process-wide registry that turns socket implementation objects into integer handles
 * and back, storing them in a Cache. The typed lookups cast with as, so a handle of the wrong
 * kind, or one that is not found, yields null instead of an exception.
 */
using Evlarel.Iec.Sockets.Shared;
using System.Collections.Generic;

namespace Evlarel.Iec.Sockets.IP
{
	public class CacheFB
	{
		private Cache cache = new Cache();
		/// <summary>
		/// Handle value that stands for no socket.
		/// </summary>
		public const int InvalidHandle = 0;

		public const int IsNewTcpHandle = 1 << 30;
		public const int IsNewUdpHandle = 1 << 29;

		private static CacheFB instance = new CacheFB();
		public static CacheFB Instance { get { return instance; } }
		internal CacheFB() { }
		~CacheFB() { }

		internal void Remove(int handle)
		{
			cache.Remove(handle);
		}

		internal int Add(TCP_SOCKET_IMPL o)
		{
			return cache.Add(o);
		}

		internal int Add(UDP_SOCKET_IMPL o)
		{
			return cache.Add(o);
		}


		internal int Add(UDP_SOCKET_IMPL_2 o)
		{
			return cache.Add(o);
		}

		internal TCP_SOCKET_IMPL Tcp(int handle)
		{
			return cache.At(handle) as TCP_SOCKET_IMPL;
		}

		internal UDP_SOCKET_IMPL Udp(int handle)
		{
			return cache.At(handle) as UDP_SOCKET_IMPL;
		}

		internal UDP_SOCKET_IMPL_2 Udp_2(int handle)
		{
			return cache.At(handle) as UDP_SOCKET_IMPL_2;
		}

		internal int MaximumNumOfHandles()
		{
			return cache.MaxNumOfCacheElements();
		}
	}
}
