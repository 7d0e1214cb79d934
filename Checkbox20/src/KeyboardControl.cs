using Checkbox20_CommonTypes;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static Checkbox20_CommonTypes.CbCommon;

namespace Checkbox20
{
    /// <summary>
    /// EventArgs for KeyboardControl
    /// </summary>
    public class KeyboardEventArgs
    {
        public GpioList Key { get; set; }
        public Checkbox20_CommonTypes.CbCommon.KeyStatus Status { get; set; }
    }

    /// <summary>
    /// KeyboardControl class for receiving key events from composite device to master module.
    /// </summary>
    public class KeyboardControl
    {

        /// <summary>
        /// The key status event.
        /// </summary>
        public event EventHandler<KeyboardEventArgs> KeyStatusChanged;


        /// <summary>
        /// Start listening for keys on port 5558.
        /// </summary>
        public void StartListening()
        {
            // One receive of at most 1024 bytes is read per connection. A key message longer than
            // that, or one split across several TCP segments, arrives truncated.
            byte[] bytes = new Byte[1024];
            string data = null;

            // Establish the local endpoint for the socket.  
            IPEndPoint localEndPoint;
            // In development status the listener binds to the development PC address instead of
            // localhost, both on port 5558.
            if (CbCommon.Status == SystemStatus.systemstatus_development)
                localEndPoint = new IPEndPoint(DebugDevelopmentPcIpAddress, PortAppKeyboardListener);
            else
                localEndPoint = new IPEndPoint(LocalHostIpAddress, PortAppKeyboardListener);

            CbLogger.Info(typeof(KeyboardControl), $"Start Listener KeyBoard {localEndPoint}");
            
            
            // Create a TCP/IP socket.  
            Socket listener = new Socket(SocketType.Stream, ProtocolType.Tcp);

            // Bind the socket to the local endpoint and listen for incoming connections.  
            listener.Bind(localEndPoint);
            listener.Listen(10);
            CbLogger.Debug(typeof(DeviceControl), String.Format("Keyboard Listener at: {0}:{1}", localEndPoint.Address, PortAppKeyboardListener));
            // Start listening for connections.  
            while (true)
            {
                try
                {
                    Socket socket = listener.Accept();
                    data = null;

                    // An incoming connection needs to be processed.  

                    int bytesRec = socket.Receive(bytes);

                    data += Encoding.ASCII.GetString(bytes, 0, bytesRec);
                    CbLogger.Debug(typeof(DeviceControl), String.Format("Key received: {0}", data));

                    // The event is raised on this listener thread before the socket is closed.
                    // Slow handlers therefore delay the next key.
                    ProcessRequest(data);

                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                }
                catch (Exception ex)
                {
                    CbLogger.Error(typeof(DeviceControl), ex);
                }
            }
        }


        /// <summary>
        /// Process the incoming data.
        /// </summary>
        private void ProcessRequest(string data)
        {
            // The payload uses ';' between pairs and '=' between key and value, for example
            // "KEY=3;STATUS=1".
            var tts = new Syvetra.Tools.TTKeyValueStr(';', '=');
            tts.FromString(data);

            var args = new KeyboardEventArgs();
            args.Key = (GpioList)(int)(uint)tts["KEY"];
            args.Status = (KeyStatus)(int)(uint)tts["STATUS"];

            OnKeyStatusChanged(args);
        }

        /// <summary>
        /// Initializing the KeyboardControlModul (internal). Start Background Thread which listening for incoming network data
        /// </summary>
        public void Init()
        {
            // This is a background thread, so it does not keep the process alive. Calling Init
            // twice makes the second bind on port 5558 fail.
            Thread responseThread = new Thread(KeyboardThread);
            responseThread.Name = "KeyboardThread";
            responseThread.IsBackground = true;
            responseThread.Priority = ThreadPriority.BelowNormal;
            responseThread.Start();
        }


        /// <summary>
        /// Keyboard data receiving thread.
        /// </summary>
        private void KeyboardThread()
        {
            StartListening();
        }


        /// <summary>
        /// Raises the keyboard status changed event.
        /// </summary>
        protected virtual void OnKeyStatusChanged(KeyboardEventArgs args)
        {
            KeyStatusChanged?.Invoke(this, args);
        }
    }
}
