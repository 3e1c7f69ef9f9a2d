/*
 * Connects a TcpClient to an address and port but stops waiting after a timeout. It returns true
 * only when the connect finished in time and the client reports itself connected. Timeouts and
 * completions without a connection are logged at info level, exceptions are logged as warnings,
 * and each of these cases returns false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ValteMex.NetPath.Shared.ErrorCodes;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Probing.Common.Util
{
    public static class TcpClientExtension
    {

        public static bool ConnectWithTimeout(this TcpClient tcpClient, IPAddress targetHost, ushort destinationPort, TimeSpan timeout)
        {
            try
            {
                // Wait returns false when the timeout passes first, and rethrows a failed connect
                // as an exception that the catch below handles.
                if (tcpClient.ConnectAsync(targetHost, destinationPort).Wait(timeout))
                {
                    if (tcpClient.Connected)
                    {
                        return true;
                    }

                    Logger.Info($"ConnectWithTimeout attempts to connect to {targetHost}:{destinationPort} ... encountered error!");
                }
                else
                {
                    Logger.Info($"ConnectWithTimeout attempts to connect to {targetHost}:{destinationPort} ... encountered timeout!");
                }

            }
            catch (Exception ex)
            {
                Logger.Warn($"ConnectWithTimeout attempts to connect to {targetHost}:{destinationPort} ... encountered error {ex.Message}",
                    ErrCode.From(Codes.Probe.ConnectWithTimeoutFailed)
                );
            }

            return false;
        }
        private static readonly Log Logger = new Log();
    }
}
