/*
 * Carries the bytes of one received message and the remote endpoint they came from.
 */
using System;
using System.Net;

namespace Olfactometer.Networking;

public class IncomingEventArgs(byte[] data, IPEndPoint remoteHost) : EventArgs
{
    public readonly byte[] NetworkMessage = data;
    public readonly IPEndPoint RemoteHost = remoteHost;
}
