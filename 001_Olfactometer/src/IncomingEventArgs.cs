/*
 * Pairs received network message bytes with their sender endpoint, both fixed at construction.
 */
using System;
using System.Net;

namespace Olfactometer
{
	public class IncomingEventArgs : EventArgs
	{
		public IncomingEventArgs(byte[] data, IPEndPoint remoteHost)
		{
		    NetworkMessage = data;
		    RemoteHost = remoteHost;
		}

		public readonly byte[] NetworkMessage;
		public readonly IPEndPoint RemoteHost;
	}
}
