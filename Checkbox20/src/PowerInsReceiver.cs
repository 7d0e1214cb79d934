/*
 * Tracks whether any of three power input lines is live and publishes the result as
 * SignalMonitor.Instance.IsPowerSupplied. The constructor seeds the three flags from
 * DeviceControl, then starts a background thread that serves a TCP port, where each connection
 * carries one text message naming a line and its new state. ProcessRequest updates that line's
 * flag and recomputes the shared power flag as the OR of all three, so power counts as supplied
 * while at least one line is on. After construction the flags are written only by the receive
 * thread.
 */
using Checkbox20_CommonTypes;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Syvetra.Tools;
using static Checkbox20_CommonTypes.CbCommon;

namespace Checkbox20
{
    public class PowerInsReceiver
    {
        private bool isUsbIn;
        private bool isWpsIn;
        private bool isAuxIn;

        public PowerInsReceiver()
        {
            //Get initial Power supplied signal
            var initialPowerSupply = DeviceControl.GetPowerSupplyState();

            isUsbIn = initialPowerSupply.Item1;
            isWpsIn = initialPowerSupply.Item2;
            isAuxIn = initialPowerSupply.Item3;

            // Seeded before the thread starts so the flag is valid even if no message ever
            // arrives.
            if (isUsbIn || isWpsIn || isAuxIn)
                SignalMonitor.Instance.IsPowerSupplied = true;
            else
                SignalMonitor.Instance.IsPowerSupplied = false;

            Thread receiveThread = new(new ThreadStart(ReceiveThreadMethod))
            {
                Name = "PowerInsReceiveThread",
                IsBackground = true
            };

            receiveThread.Start();
        }

        private void ProcessRequest(string data)
        {
            // Expects pairs split by ';' and '=' such as line=<n>;state=1; only state 1 switches a
            // line on, any other value switches it off.
            TTKeyValueStr ttKeyValueStr = new(';', '=');
            ttKeyValueStr.FromString(data);

            PowerInLines line = (PowerInLines)ttKeyValueStr["line"].ToInt();
            bool lineState = ttKeyValueStr["state"].ToInt() == 1;

            switch (line)
            {
                case PowerInLines.USB:
                    isUsbIn = lineState;
                    break;
                case PowerInLines.WPS:
                    isWpsIn = lineState;
                    break;
                case PowerInLines.AUX:
                    isAuxIn = lineState;
                    break;
                // An unknown line number changes no flag, but the OR below still runs.
                default:
                    break;
            }

            if (isUsbIn || isWpsIn || isAuxIn)
                SignalMonitor.Instance.IsPowerSupplied = true;
            else
                SignalMonitor.Instance.IsPowerSupplied = false;
        }

        private void Listen()
        {
            byte[] bytes = new byte[1024];
            string? data = null;

            IPEndPoint endPoint;
            // In DEBUG status it binds to DebugDevelopmentPcIpAddress, which Program can set from
            // the command line; otherwise to LocalHostIpAddress.
            if (CbCommon.Status == SystemStatus.DEBUG)  // nur zum Entwickeln
                endPoint = new(DebugDevelopmentPcIpAddress, PortAppPowerInsListener);
            else
                endPoint = new(LocalHostIpAddress, PortAppPowerInsListener);

            CbLogger.Info(typeof(PowerInsReceiver), $"Start PowerIns Listener {endPoint}");

            Socket listener = new(SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(endPoint);
            listener.Listen(10);

            CbLogger.Debug(typeof(PowerInsReceiver), string.Format("PowerIns Listener at: {0}:{1}", endPoint.Address, endPoint.Port));

            while (true)
            {
                Socket? handler = null;

                try
                {
                    // Serves one connection at a time and reads a single Receive of up to 1024
                    // bytes, so a message must arrive in one piece; any error is logged and the
                    // loop goes on with the next connection.
                    handler = listener.Accept();
                    data = null;
                    int bytesRec = handler.Receive(bytes);
                    data += Encoding.ASCII.GetString(bytes, 0, bytesRec);
                    CbLogger.Debug(typeof(PowerInsReceiver), string.Format("Received: {0}", data));

                    ProcessRequest(data);
                }
                catch (Exception ex)
                {
                    CbLogger.Error(typeof(PowerInsReceiver), ex);
                }
                finally
                {
                    if (handler != null)
                    {
                        try
                        {
                            handler.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                            // The peer may already have reset or closed the connection.
                        }
                        handler.Close();
                    }
                }
            }
        }

        private void ReceiveThreadMethod()
        {
            try
            {
                // Listen loops forever, so this returns only if setup such as Bind throws; the
                // error is logged and the thread ends, leaving the last flag state in place.
                Listen();
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(PowerInsReceiver), ex);
            }
        }
    }
}
