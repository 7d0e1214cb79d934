/*
 * Drives a machine over a serial port, implementing ITTComm_V3 on top of one shared SerialPort and
 * a TTSettings object that holds port name, baud rate, handshake, retry counts and read timeout.
 * Every settings-based Open overload ends in Open(bool, bool), which applies the settings to the
 * port, opens it and can optionally probe for the machine. If the configured port does not answer,
 * the probe scans every port name. Probing relies on RequestReply, which writes a request and
 * polls for any reply. Reads and writes pass straight to the port, and the timeout overloads swap
 * ReadTimeout for one call and restore it afterwards. Restart closes the port, waits for a USB
 * virtual port to drop out of the port list, and reopens it through the port-name overload, which
 * waits for the port to reappear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

namespace Syvetra.Comm
{
    public class TTCommUart : ITTComm_V3
    {
        /// <summary>
        /// The one port object for the whole lifetime; FindMachineAndConnect renames and reopens
        /// this same instance while scanning.
        /// </summary>
        private readonly SerialPort _serialPort = new SerialPort();
        /// <summary>
        /// Replaced by reference in SetSettings and written back by FindMachineAndConnect, so a
        /// successful scan changes ComPort in the caller's settings object.
        /// </summary>
        private TTSettings _settings = new TTSettings();
        /// <summary>
        /// Set by the Open paths and by a successful scan, and cleared by Close; IsOpen needs this
        /// and an open port together.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// Writes the request up to TxRetries times, and after each write polls ReadExisting up to
        /// RxRetries times, 100 ms apart. With TxRetries 3 and RxRetries 10 the worst case is 3
        /// writes and 30 polls, about 3 s of sleeping. The first non-empty chunk is returned as is,
        /// so it may hold only part of a reply. If nothing arrives, or either count is zero or
        /// less, the result is "". Exceptions from ReadExisting count as a poll with no sleep,
        /// while exceptions from Write reach the caller.
        /// </summary>
        private string RequestReply(string req)
        {
            string rsp = "";

            for (int i = 0; i < _settings.SettingsUart.TxRetries; i++)
            {
                _serialPort.Write(req);

                for (int j = 0; j < _settings.SettingsUart.RxRetries; j++)
                {
                    try
                    {
                        if ((rsp = _serialPort.ReadExisting()).Length > 0)
                        {
                            return rsp;
                        }

                        // Sleeps only after an empty read, so a reply that is already buffered
                        // returns at once.
                        Thread.Sleep(100);
                    }
                    catch { }
                }
            }

            return rsp;
        }

        /// <summary>
        /// Two-stage probe on the port that is currently open; any exception, including one from
        /// writing, is reported as no machine.
        /// </summary>
        private bool IsMachineConnected()
        {
            try
            {
                string req = "\u0001T;0;0;0;\u0003";
                string rsp;

                rsp = RequestReply(req);

                // Any reply to the first request that contains ':' is enough.
                if (rsp.Contains(':')) return true;

                req = "\u0001G1;0;0;0;\u0003";
                rsp = RequestReply(req);

                // A reply identical to the request is treated as an echo, not as an answer from a
                // machine.
                if (rsp == req) return false;

                if (rsp.Contains('\u0003'))
                {
                    int result = 0;
                    if (int.TryParse(rsp.Substring(0, rsp.Length - 1), out result))
                    {
                        return true;
                    }
                    else
                    {
                        // no machine connected
                        return false;
                    }
                }
                else return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the names from GetPortNames in the order returned, keeping the baud rate,
        /// handshake and timeouts already set on the port. The first port that answers the probe
        /// wins, and its name is stored in the settings. Ports that throw while opening or probing
        /// are skipped.
        /// </summary>
        private bool FindMachineAndConnect()
        {
            string[] ports = SerialPort.GetPortNames();

            foreach (string port in ports)
            {
                try
                {
                    // PortName cannot be changed while the port is open, so the previous candidate
                    // is closed first.
                    _serialPort.Close();
                    _serialPort.PortName = port;
                    _serialPort.Open();

                    if (IsMachineConnected())
                    {
                        _isConnected = true;
                        _settings.SettingsUart.ComPort = port;
                        return _isConnected;
                    }
                }
                catch
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Re-reads the port list until portName appears (true) or timeout milliseconds pass
        /// (false); a timeout of zero or less returns false at once.
        /// </summary>
        private bool WaitForComPortAvailability(string portName, int timeout)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                if (SerialPort.GetPortNames().Contains(portName))
                    return true;
                else
                {
                    string error = (string.Format("ComPort {0} not available", portName));
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Mirror of WaitForComPortAvailability: true as soon as portName is no longer listed,
        /// false once timeout milliseconds pass.
        /// </summary>
        private bool WaitForComPortNotAvailability(string portName, int timeout)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                if (!(SerialPort.GetPortNames().Contains(portName)))
                    return true;
                else
                {
                    string error = (string.Format("ComPort {0} not available", portName));
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses WMI Win32_SerialPort: finds the entry whose DeviceID equals portName and reports
        /// whether its PNPDeviceID contains "USB". Off Windows, or when no entry matches, the
        /// result is false.
        /// </summary>
        private bool IsComPortVcp(string portName)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ConnectionOptions connectionOptions = new ConnectionOptions();
                ManagementScope managementScope = new ManagementScope("root\\cimv2", connectionOptions);
                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, new ObjectQuery("select * from Win32_SerialPort"));
                ManagementObjectCollection pnpEntities = managementObjectSearcher.Get();

                foreach (ManagementBaseObject managementBaseObject in pnpEntities)
                {
                    if ((string)managementBaseObject.GetPropertyValue("DeviceID") == portName)
                    {
                        if (((string)managementBaseObject.GetPropertyValue("PNPDeviceID")).Contains("USB"))
                            return true;
                        else
                            return false;
                    }
                }

                return false;
            }
            else
                return false;
        }

        #region ITTComm implementation

        /// <summary>
        /// Stores the caller's object itself; it takes effect on the next Open.
        /// </summary>
        public void SetSettings(TTSettings settings)
        {
            _settings = settings;
        }

        public TTSettings GetSettings()
        {
            return _settings;
        }

        /// <summary>
        /// Changes only the keys that are present; numbers that do not parse leave the old value,
        /// and a Handshake string that matches no case exactly falls back to XOnXOff.
        /// </summary>
        [Obsolete]
        public void SetCommSettings(Dictionary<string, string> settings)
        {
            if (settings.ContainsKey("ComPort"))
                _settings.SettingsUart.ComPort = settings["ComPort"];

            int res = 0;
            if (settings.ContainsKey("Baudrate") && int.TryParse(settings["Baudrate"], out res))
                _settings.SettingsUart.Baudrate = res;

            if (settings.ContainsKey("Handshake"))
            {
                switch (settings["Handshake"])
                {
                    case "None":
                        _settings.SettingsUart.Handshake = Handshake.None;
                        break;

                    case "RequestToSend":
                        _settings.SettingsUart.Handshake = Handshake.RequestToSend;
                        break;

                    case "RequestToSendXOnXOff":
                        _settings.SettingsUart.Handshake = Handshake.RequestToSendXOnXOff;
                        break;

                    case "XOnXOff":
                        _settings.SettingsUart.Handshake = Handshake.XOnXOff;
                        break;

                    default:
                        _settings.SettingsUart.Handshake = Handshake.XOnXOff;
                        break;
                }
            }

            if (settings.ContainsKey("RxRetries") && int.TryParse(settings["RxRetries"], out res))
                _settings.SettingsUart.RxRetries = res;

            if (settings.ContainsKey("TxRetries") && int.TryParse(settings["TxRetries"], out res))
                _settings.SettingsUart.TxRetries = res;

            if (settings.ContainsKey("ReadTimeout") && int.TryParse(settings["ReadTimeout"], out res))
                _settings.SettingsUart.ReadTimeout = res;
        }

        /// <summary>
        /// Uses the same keys SetCommSettings reads, and Handshake is written with the enum name,
        /// so the dictionary can be fed back unchanged.
        /// </summary>
        [Obsolete]
        public Dictionary<string, string> GetCommSettings()
        {
            var settings = new Dictionary<string, string>
            {
                { "ComPort", _settings.SettingsUart.ComPort },
                { "Baudrate", _settings.SettingsUart.Baudrate.ToString() },
                { "Handshake", _settings.SettingsUart.Handshake.ToString() },
                { "RxRetries", _settings.SettingsUart.RxRetries.ToString() },
                { "TxRetries", _settings.SettingsUart.TxRetries.ToString() },
                { "ReadTimeout", _settings.SettingsUart.ReadTimeout.ToString() }
            };

            return settings;
        }

        public bool DataAvailable
        {
            // Reads BytesToRead, which SerialPort refuses while the port is closed.
            get { return _serialPort.BytesToRead > 0; }
        }

        /// <summary>
        /// Returns the comm-driver descriptor.
        /// </summary>
        public CommDescriptor Descriptor
        {
            // Builds a new descriptor on every get, with Version taken from the executing
            // assembly.
            get
            {
                return new CommDescriptor()
                {
                    Name = "Uart-Kommunikations-Treiber",
                    Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    Author = "Syvetra",
                    Description = "Kommunikationstreiber für UART-Schnittstelle"
                };
            }
        }

        /// <summary>
        /// Opens the configured communication-interface; finds the machine automatically.
        /// </summary>
        public void Open()
        {
            Open(true, true);
        }

        /// <summary>
        /// Opens the configured communication-interface; finds the machine automatically.
        /// </summary>
        /// <param name="handshake">Enable or disable handshake.</param>
        [Obsolete]
        public void Open(bool handshake)
        {
            Open(handshake, true);
        }

        /// <summary>
        /// Opens the configured communication-interface.
        /// Handshake is taken from the settings.
        /// Searching for machine can be true/false via parameter.
        /// Baudrate from settings will be used.
        /// </summary>
        /// <param name="handshake"></param>
        public void Open(bool handshake, bool findMachine)
        {
            // Closed first because SerialPort does not allow PortName to be set on an open port.
            if (_serialPort.IsOpen) { _serialPort.Close(); }

            _serialPort.PortName = _settings.SettingsUart.ComPort;
            // A USB virtual port always opens at 460800, whatever the configured baud rate; for
            // example, a configured 9600 on a USB port still gives 460800.
            _serialPort.BaudRate = IsComPortVcp(_serialPort.PortName) ? 460800 : _settings.SettingsUart.Baudrate;
            _serialPort.Handshake = _settings.SettingsUart.Handshake;
            _serialPort.Encoding = Encoding.ASCII;
            _serialPort.ReadTimeout = _settings.SettingsUart.ReadTimeout;
            // The write timeout is fixed at 6000 ms and does not come from the settings.
            _serialPort.WriteTimeout = 6000;

            _serialPort.Open();

            // Probes the configured port first and scans all ports only if it stays silent; a
            // failed scan throws IOException. Without findMachine the port counts as connected
            // without any probe.
            if (findMachine)
            {
                // find machine automatically
                if (IsMachineConnected())
                    _isConnected = true;
                else
                {
                    // A successful scan leaves the port open under a different name and rewrites
                    // ComPort in the settings.
                    if (!FindMachineAndConnect())
                        throw new IOException("Attempt to connect failed! No Machine found!");
                }
            }
            else
                _isConnected = true;
        }

        [Obsolete]
        public void Open(Dictionary<string, string> settings)
        {
            SetCommSettings(settings);
            Open(true, true);
        }

        public void Open(TTSettings settings)
        {
            SetSettings(settings);
            Open(true, true);
        }

        [Obsolete]
        public void Open(Dictionary<string, string> settings, bool findMachine)
        {
            SetCommSettings(settings);
            Open(false, findMachine);
        }

        public void Open(TTSettings settings, bool findMachine)
        {
            SetSettings(settings);
            Open(false, findMachine);
        }

        /// <summary>
        /// Opens the interface specified by portName, baudRate and handshake
        /// The machine will not be found.
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="handshake"></param>
        /// <param name="timeout"></param>
        public void Open(string portName, int baudRate, Handshake handshake, int timeout)
        {
            // Waits up to timeout milliseconds for the name to be listed, then replaces the
            // settings with a new TTSettings, so any retries and read timeout set earlier are not
            // carried over. It opens without probing, and the USB baud override still applies.
            if (!WaitForComPortAvailability(portName, timeout))
                throw new IOException(string.Format("ComPort {0} is not available!", portName));

            TTSettings settings = new TTSettings();
            settings.SettingsUart.ComPort = portName;
            settings.SettingsUart.Baudrate = baudRate;
            settings.SettingsUart.Handshake = handshake;

            SetSettings(settings);

            Open(true, false);
        }

        public bool IsOpen
        {
            // False after Close, and also when the port is open but no connection was ever
            // recorded.
            get { return _isConnected && _serialPort.IsOpen; }
        }

        /// <summary>
        /// Closes the interface.
        /// </summary>
        public void Close()
        {
            // Clears the flag even if the port was never opened; buffers are discarded and the
            // port closed only when it is open.
            if (_isConnected)
                _isConnected = false;

            if (_serialPort.IsOpen)
            {
                _serialPort.DiscardOutBuffer();
                _serialPort.DiscardInBuffer();
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Reopens the current interface with the given parameter.
        /// </summary>
        /// <param name="baudRate"></param>
        /// <param name="handshake"></param>
        /// <param name="timeout"></param>
        public void Restart(int baudRate, Handshake handshake, int timeout)
        {
            // Taken before Close, so the reopen uses the same name.
            string portName = _serialPort.PortName;

            if (_serialPort.IsOpen)
                Close();

            // For a USB port, waits up to timeout milliseconds for the name to leave the list but
            // ignores the result. Open then waits up to timeout again for it to return, so the
            // worst case is about twice the timeout.
            if (IsComPortVcp(portName))
                WaitForComPortNotAvailability(_serialPort.PortName, timeout);

            Open(portName, baudRate, handshake, timeout);
        }

        /// <summary>
        /// Cleans the internal in and out buffer. Should be called at the beginning of communication.
        /// </summary>
        public void DiscardBuffer()
        {
            // Clears pending output and then unread input, so replies to earlier requests cannot
            // be taken as answers to the next one.
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
        }

        /// <summary>
        ///  Reads a character from the communication-interface
        /// </summary>
        /// <returns>the byte-value of the received character</returns>
        public int ReadByte()
        {
            // Blocks until a byte arrives or ReadTimeout expires; SerialPort reports expiry with
            // TimeoutException.
            return _serialPort.ReadByte();
        }

        public int ReadChar()
        {
            return _serialPort.ReadChar();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _serialPort.Read(buffer, offset, count);
        }

        public int Read(char[] buffer, int offset, int count)
        {
            return _serialPort.Read(buffer, offset, count);
        }

        public string ReadLine()
        {
            // Reads up to the port's NewLine sequence; WriteLine appends the same sequence.
            return _serialPort.ReadLine();
        }

        public void WriteLine(string str)
        {
            _serialPort.WriteLine(str);
        }

        public void Write(string str)
        {
            _serialPort.Write(str);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _serialPort.Write(buffer, offset, count);
        }

        public void Write(char[] buffer, int offset, int count)
        {
            _serialPort.Write(buffer, offset, count);
        }

        #region overloads with timeout

        /// <summary>
        /// Each timeout overload saves ReadTimeout, sets the per-call value, and restores the saved
        /// value in finally, so a TimeoutException does not leave the temporary timeout in place.
        /// </summary>
        public int ReadByte(int timeout)
        {
            int oldTimeout = 0, ret = 0;

            try
            {
                oldTimeout = _serialPort.ReadTimeout;
                _serialPort.ReadTimeout = timeout;
                ret = ReadByte();
            }
            finally
            {
                _serialPort.ReadTimeout = oldTimeout;
            }

            return ret;
        }

        /// <summary>
        /// Same save-and-restore as ReadByte(int), wrapped around ReadChar.
        /// </summary>
        public int ReadChar(int timeout)
        {
            int oldTimeout = 0, ret = 0;

            try
            {
                oldTimeout = _serialPort.ReadTimeout;
                _serialPort.ReadTimeout = timeout;
                ret = ReadChar();
            }
            finally
            {
                _serialPort.ReadTimeout = oldTimeout;
            }

            return ret;
        }

        /// <summary>
        /// Same save-and-restore, wrapped around the byte-array Read.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            int oldTimeout = 0, ret = 0;

            try
            {
                oldTimeout = _serialPort.ReadTimeout;
                _serialPort.ReadTimeout = timeout;
                ret = Read(buffer, offset, count);
            }
            finally
            {
                _serialPort.ReadTimeout = oldTimeout;
            }

            return ret;
        }

        /// <summary>
        /// Same save-and-restore, wrapped around the char-array Read.
        /// </summary>
        public int Read(char[] buffer, int offset, int count, int timeout)
        {
            int oldTimeout = 0, ret = 0;

            try
            {
                oldTimeout = _serialPort.ReadTimeout;
                _serialPort.ReadTimeout = timeout;
                ret = Read(buffer, offset, count);
            }
            finally
            {
                _serialPort.ReadTimeout = oldTimeout;
            }

            return ret;
        }

        /// <summary>
        /// Same save-and-restore, wrapped around ReadLine.
        /// </summary>
        public string ReadLine(int timeout)
        {
            int oldTimeout = 0;
            string ret = string.Empty;

            try
            {
                oldTimeout = _serialPort.ReadTimeout;
                _serialPort.ReadTimeout = timeout;
                ret = ReadLine();
            }
            finally
            {
                _serialPort.ReadTimeout = oldTimeout;
            }

            return ret;
        }

        #endregion  // overloads with timeout

        #endregion  // ITTComm implementation
    }
}
