/*
 * Keeps one process-wide registry that maps integer handles to TLS socket objects. Add returns the
 * handle, Tls looks it up and Remove drops it.
 */
using System;
using System.Collections.Concurrent;
using Evlarel.Iec.Sockets.Shared;

namespace Evlarel.Iec.Sockets.TLS
{
	public class CacheFB
	{
		public const int InvalidHandle = 0;

		// Prevent the compiler adding a public constructor.
		internal CacheFB()
		{
		}

		~CacheFB()
		{
		}

		public static CacheFB Instance
		{
			get
			{
				return CacheFB.instance;
			}
		}
		static CacheFB instance = new CacheFB();

		internal void Remove(Int32 handle)
		{
			cache.Remove(handle);
		}
		
		internal int Add(TLS_SOCKET_IMPL o)
		{
			return cache.Add(o);
		}

		internal TLS_SOCKET_IMPL Tls(Int32 handle)
		{
			// The as cast yields null when the stored object is not a TLS_SOCKET_IMPL.
			return cache.At(handle) as TLS_SOCKET_IMPL;
		}

		Cache cache = new Cache();
	}
}
