// Stand-in for Poelz.CBComm, the driver library of the CheckBox 5.1. The 5.1 protocol is not in
// this code, so this is a plain in-memory device: Connect(port) opens it on any port, and it keeps
// its clock, name, serial number, parameters and attributes while the program runs. It has recorded
// no protocols, has no transponder reader (tally writes time out) and takes firmware as Intel HEX
// lines without flashing anything. TraceInit writes the calls to <dir>\CBComm.trace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Poelz.CBComm
{
    public enum ErrorCode
    {
        eOK = 0,
        eNOT_CONNECTED,
        eINVALID_PARAMETER,
        eRMT_READ_PROT_NO_NEW_PROTOCOLS,
        eRMT_READ_ATTR_NO_DATA,
        eTALLY_TIMEOUT,
        eXPY_WRONG_RTC_NAME,
        eXPY_SET_RTC_ERROR,
        eCB_FW_COLDSTART,
        eRMT_FW_END,
        eRMT_FW_LINE_ERROR
    }

    public enum AttributeType { Number = 0, List = 1, Email = 2 }

    public class CBCommException : Exception
    {
        public CBCommException(ErrorCode error) : base(error.ToString())
        {
            Error = error;
        }

        public ErrorCode Error { get; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int step) { Step = step; }
        public int Step { get; }
    }

    public class CBComm
    {
        private const int ParameterCount = 128;
        private const int ParameterWords = 4; // value, min, max, attribute

        private static readonly CBComm _instance = new CBComm();
        private static string _traceFile;

        private readonly object _lock = new object();
        private readonly ushort[] _parameters = new ushort[ParameterCount * ParameterWords];
        private readonly SortedDictionary<int, Attribute> _attributes = new SortedDictionary<int, Attribute>();
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private string _name = string.Empty;
        private ushort _serialNr = 1;
        private int _port = -1;
        private bool _fwLoaderOpen;

        private class Attribute
        {
            public string Name;
            public AttributeType Type;
            public short Min;
            public short Max;
            public List<string> Texts;
        }

        private CBComm()
        {
            for (int nr = 0; nr < ParameterCount; nr++)
            {
                _parameters[nr * ParameterWords + 1] = 0;
                _parameters[nr * ParameterWords + 2] = ushort.MaxValue;
            }
        }

        public static CBComm Instance { get { return _instance; } }

        public static event EventHandler<ProgressEventArgs> OnProgress;

        public static void TraceInit(string directory)
        {
            Directory.CreateDirectory(directory);
            _traceFile = Path.Combine(directory, "CBComm.trace");
        }

        private void Call(string name, bool needsConnection = true)
        {
            if (_traceFile != null)
                File.AppendAllText(_traceFile, string.Format("{0:O} {1}{2}", DateTime.Now, name, Environment.NewLine));
            if (needsConnection && _port < 0)
                throw new CBCommException(ErrorCode.eNOT_CONNECTED);
            OnProgress?.Invoke(this, new ProgressEventArgs(1));
        }

        public void Connect(int port)
        {
            lock (_lock) { Call("Connect " + port, false); _port = port; }
        }

        public void DisConnect()
        {
            lock (_lock) { Call("DisConnect", false); _port = -1; }
        }

        /// <summary>The device clock; like the device it reports the year with two digits.</summary>
        public DateTime GetDateTime()
        {
            Call("GetDateTime");
            DateTime now = DateTime.Now + _clockOffset;
            return now.AddYears(-(now.Year / 100) * 100);
        }

        public void SetDateTime(DateTime dateTime)
        {
            Call("SetDateTime");
            _clockOffset = dateTime - DateTime.Now;
        }

        /// <summary>The device has recorded no protocol.</summary>
        public string ReadProtocol()
        {
            Call("ReadProtocol");
            throw new CBCommException(ErrorCode.eRMT_READ_PROT_NO_NEW_PROTOCOLS);
        }

        public void ConfirmReadOut() { Call("ConfirmReadOut"); }

        public ushort GetSerNr() { Call("GetSerNr"); return _serialNr; }

        public void PutSerNr(ushort serialNr) { Call("PutSerNr"); _serialNr = serialNr; }

        public string GetFwVersion() { Call("GetFwVersion"); return "V05.01.00"; }

        public string ReadFName() { Call("ReadFName"); return _name; }

        public void WriteFName(string name) { Call("WriteFName"); _name = name ?? string.Empty; }

        /// <summary>No transponder reader: waits for a tally that never comes.</summary>
        public string WriteReadTallyWithExpiry(string name, string expiry, int timeoutMs, bool torvedex)
        {
            Call("WriteReadTallyWithExpiry");
            throw new CBCommException(ErrorCode.eTALLY_TIMEOUT);
        }

        /// <summary>Copies the parameter table into a buffer; length = number of parameters.</summary>
        public IntPtr ReadParameters(out int length)
        {
            Call("ReadParameters");
            length = ParameterCount;
            IntPtr block = Marshal.AllocHGlobal(_parameters.Length * sizeof(ushort));
            Marshal.Copy(Array.ConvertAll(_parameters, v => unchecked((short)v)), 0, block, _parameters.Length);
            return block;
        }

        public bool GetParameter(IntPtr block, int nr, bool ignoreAttribute, out ushort value, out ushort min, out ushort max, out ushort attr)
        {
            value = min = max = attr = 0;
            if (block == IntPtr.Zero || nr < 0 || nr >= ParameterCount) return false;
            int offset = nr * ParameterWords * sizeof(ushort);
            value = unchecked((ushort)Marshal.ReadInt16(block, offset));
            min = unchecked((ushort)Marshal.ReadInt16(block, offset + 2));
            max = unchecked((ushort)Marshal.ReadInt16(block, offset + 4));
            attr = unchecked((ushort)Marshal.ReadInt16(block, offset + 6));
            return true;
        }

        public void SetParameter(IntPtr block, int nr, bool ignoreAttribute, ushort value)
        {
            if (block == IntPtr.Zero || nr < 0 || nr >= ParameterCount)
                throw new CBCommException(ErrorCode.eINVALID_PARAMETER);
            Marshal.WriteInt16(block, nr * ParameterWords * sizeof(ushort), unchecked((short)value));
        }

        /// <summary>Takes the parameter values of the buffer over into the device.</summary>
        public void WriteParameters(IntPtr block)
        {
            Call("WriteParameters");
            var values = new short[_parameters.Length];
            Marshal.Copy(block, values, 0, values.Length);
            for (int nr = 0; nr < ParameterCount; nr++)
                _parameters[nr * ParameterWords] = unchecked((ushort)values[nr * ParameterWords]);
        }

        public void FreeBuffer(IntPtr block)
        {
            if (block != IntPtr.Zero) Marshal.FreeHGlobal(block);
        }

        /// <summary>"nr=name" for each attribute.</summary>
        public List<string> GetAttributes()
        {
            Call("GetAttributes");
            if (_attributes.Count == 0) throw new CBCommException(ErrorCode.eRMT_READ_ATTR_NO_DATA);
            return _attributes.Select(a => a.Key + "=" + a.Value.Name).ToList();
        }

        public void GetAttributeProperties(int nr, out AttributeType type, out short min, out short max)
        {
            Call("GetAttributeProperties");
            Attribute a;
            if (!_attributes.TryGetValue(nr, out a)) throw new CBCommException(ErrorCode.eRMT_READ_ATTR_NO_DATA);
            type = a.Type;
            min = a.Min;
            max = a.Max;
        }

        public List<string> GetAttributeSelectText(int nr)
        {
            Call("GetAttributeSelectText");
            Attribute a;
            if (!_attributes.TryGetValue(nr, out a)) throw new CBCommException(ErrorCode.eRMT_READ_ATTR_NO_DATA);
            return new List<string>(a.Texts);
        }

        public void AddAttribute(int nr, string name, AttributeType type, short min, short max, List<string> texts)
        {
            Call("AddAttribute");
            _attributes[nr] = new Attribute { Name = name, Type = type, Min = min, Max = max, Texts = new List<string>(texts ?? new List<string>()) };
        }

        public void RemoveAttribute(byte nr) { Call("RemoveAttribute"); _attributes.Remove(nr); }

        public void RemoveAllAttributes() { Call("RemoveAllAttributes"); _attributes.Clear(); }

        public void ResetProtokoll() { Call("ResetProtokoll"); }

        public void DisableRequestLock() { Call("DisableRequestLock"); }

        public void PrepareFwLoaderFromBuffer(int port, string firmware, out int serialNr)
        {
            Call("PrepareFwLoaderFromBuffer", false);
            _port = port;
            serialNr = _serialNr;
        }

        public void LoadFwLoader() { Call("LoadFwLoader"); _fwLoaderOpen = true; }

        /// <summary>Checks one Intel HEX line; the end-of-file record ends the transfer.</summary>
        public void FwProgramLine(string line)
        {
            Call("FwProgramLine");
            if (!_fwLoaderOpen || line == null || !line.StartsWith(":") || line.Length < 11)
                throw new CBCommException(ErrorCode.eRMT_FW_LINE_ERROR);
            byte sum = 0;
            for (int i = 1; i + 1 < line.Length; i += 2)
                sum += Convert.ToByte(line.Substring(i, 2), 16);
            if (sum != 0)
                throw new CBCommException(ErrorCode.eRMT_FW_LINE_ERROR);
            if (line.Substring(7, 2) == "01")
                throw new CBCommException(ErrorCode.eRMT_FW_END);
        }

        public void CloseFwLoader() { Call("CloseFwLoader", false); _fwLoaderOpen = false; }
    }
}
