/*
 * Reads characters from a barcode scanner that shows up as the input device node /dev/input/event1
 * and keeps them in a shared buffer. RunBarcodeScanner starts a background thread that runs cat on
 * the node and decodes its output in 16-byte records into characters. A one-second timer is
 * restarted on every byte, and when it fires StopBarcodeReader kills cat, which ends the read
 * loop. Callers poll IsBarcodeReady and then call GetBarcode. The thread field is null whenever no
 * scan is running.
 */
using System.Diagnostics;
using System.Text;
using System.Timers;

using Checkbox20_CommonTypes;

namespace Checkbox20Device;

internal class CbBarcode
{
    #region Singleton

    private static CbBarcode _instance;

    /// <summary>
    /// Creates the single instance on the first call and returns that same instance on every later
    /// call.
    /// </summary>
    public static CbBarcode GetInstance()
    {
        if (_instance == null)
        {
            _instance = new CbBarcode();
        }

        return _instance;
    }

    #endregion Singleton

    /// <summary>
    /// Holds the characters decoded during the current scan. RunBarcodeScanner clears it, but
    /// GetBarcode does not, so the last barcode stays readable until the next scan starts.
    /// </summary>
    private readonly StringBuilder _barcodeBuffer = new StringBuilder();

    private Process _barcodeProcess;
    /// <summary>
    /// Also serves as the running flag: it is non-null while a scan is active and set back to null
    /// by StopBarcodeReader. RunBarcodeScanner and IsBarcodeReady both test it.
    /// </summary>
    private Thread _barcodeThread;

    public string GetBarcode()
    {
        return _barcodeBuffer.ToString();
    }

    public void RunBarcodeScanner()
    {
        // If a scan is already running, the call does nothing rather than opening a second reader
        // on the same device.
        if (_barcodeThread != null)
        {
            return;
        }

        if (!IsBarcodeReaderConnected())
        {
            return;
        }

        // Clearing here drops the previous barcode, so the buffer holds only characters from this
        // scan.
        _barcodeBuffer.Clear();

        _barcodeThread = new Thread(RunBarcodeScannerThread);
        _barcodeThread.Name = "BarCodeScannerThread";
        _barcodeThread.Start();
    }

    /// <summary>
    /// The reader counts as connected when the fixed device node exists as a file; nothing is
    /// opened or read.
    /// </summary>
    public bool IsBarcodeReaderConnected()
    {
        var deviceId = GetDeviceId();

        return File.Exists(deviceId);
    }

    public void RunBarcodeScannerThread()
    {
        CbLogger.Debug(typeof(CbBarcode), "Start Barcode reader");

        //  Short barcodes (e.g. 13 digits) are received within a few seconds,
        //  but we need to give some timeout.
        //  Barcode receiver process is stopped after timeout.
        System.Timers.Timer t = new System.Timers.Timer(1000);
        // The one-shot timer starts disabled and is first armed by the first byte read. It
        // therefore measures silence after input begins, and until any byte arrives the read below
        // blocks.
        t.AutoReset = false;
        t.Elapsed += Timeout_Elapsed;
        t.Enabled = false;

        List<byte> buf = new List<byte>();

        var deviceId = GetDeviceId();
        try
        {
            // cat copies the raw bytes of the device node to standard output, which this thread
            // reads one byte at a time.
            _barcodeProcess = new Process
                              {
                                  StartInfo = new ProcessStartInfo
                                              {
                                                  FileName = "cat",
                                                  Arguments = deviceId,
                                                  RedirectStandardInput = false,
                                                  RedirectStandardOutput = true,
                                                  RedirectStandardError = false,
                                                  UseShellExecute = false,
                                                  CreateNoWindow = true,
                                                  WorkingDirectory = "/opt/Checkbox20/",
                                                  StandardOutputEncoding = Encoding.UTF8
                                              }
                              };

            _barcodeProcess.Start();

            int counter = 1;
            while (true)
            {
                // The loop ends when cat has been killed or its stream returns end of data. This
                // is how a timeout, or an outside StopBarcodeReader call, stops the thread.
                if (_barcodeProcess.HasExited)
                {
                    return;
                }

                var read = _barcodeProcess.StandardOutput.BaseStream.ReadByte();
                if (read < 0)
                {
                    return;
                }

                var b = (byte)read;

                // Restarting on every byte means scanning stops only after 1000 ms with no data.
                // For example, a code whose bytes keep arriving is read in full and stopped one
                // second after its last byte.
                t.Stop();
                t.Start();

                buf.Add(b);
                counter++;

                // counter starts at 1 and rises after each byte, so it passes 16 exactly when buf
                // holds 16 bytes. Each record is judged at that point and then discarded.
                if (counter > 16)
                {
                    // A record adds a character only when byte 8 is 1 and byte 12 is 0. The key
                    // code is taken from byte 10, and all other records are dropped.
                    if (buf[8] == 1 && buf[12] == 0)
                    {
                        _barcodeBuffer.Append(GetCharFromKeyCode(buf[10]));
                    }

                    counter = 1;
                    buf.Clear();
                }
            }
        }
        catch (Exception e)
        {
            // Failures, including a read from a stream already closed by the timeout, are only
            // logged at debug level before the thread ends.
            CbLogger.Debug(typeof(CbBarcode), e.ToString());
        }
        finally
        {
            // When the timeout has already stopped the reader, this second StopBarcodeReader call
            // returns at its null check.
            t.Elapsed -= Timeout_Elapsed;
            StopBarcodeReader();
        }
    }

    /// <summary>
    /// Closing the stream and killing cat unblocks the reading thread. The method may run on the
    /// timer thread or on the reader thread.
    /// </summary>
    public void StopBarcodeReader()
    {
        if (_barcodeThread is null)
        {
            return;
        }

        _barcodeProcess.StandardOutput.BaseStream.Close();
        _barcodeProcess.Kill();
        _barcodeThread = null;
        CbLogger.Debug(typeof(CbBarcode), "Barcode reader stopped");
    }

    private void Timeout_Elapsed(object sender, ElapsedEventArgs e)
    {
        StopBarcodeReader();
    }

    /// <summary>
    /// Both connection checks and the cat command use this fixed path.
    /// </summary>
    private static string GetDeviceId()
    {
        return "/dev/input/event1";
    }

    /// <summary>
    /// This is the same check as IsBarcodeReaderConnected.
    /// </summary>
    public bool IsConnected()
    {
        return File.Exists(GetDeviceId());
    }

    /// <summary>
    /// This is true only once a scan has produced at least one character and the reader has
    /// stopped, so a poller sees the finished barcode rather than part of one.
    /// </summary>
    public bool IsBarcodeReady()
    {
        return !string.IsNullOrEmpty(_barcodeBuffer.ToString()) && _barcodeThread == null;
    }

    /// <summary>
    /// Two ranges of codes give the same digits; for example, 2 and 79 both return '1'. A code with
    /// no case returns '\0', and the caller still appends that character.
    /// </summary>
    private char GetCharFromKeyCode(byte keyCode)
    {
        switch (keyCode)
        {
            case 2:  // 1
                return '1';
            case 3:  // 2
                return '2';
            case 4:  // 3
                return '3';
            case 5:  // 4
                return '4';
            case 6:  // 5
                return '5';
            case 7:  // 6
                return '6';
            case 8:  // 7
                return '7';
            case 9:  // 8
                return '8';
            case 10: // 9
                return '9';
            case 11: // 0
                return '0';
            case 12: // -
                return '-';
            case 13: // =
                return '=';
            case 16:
                return 'Q';
            case 17:
                return 'W';
            case 18:
                return 'E';
            case 19:
                return 'R';
            case 20:
                return 'T';
            case 21:
                return 'Y';
            case 22:
                return 'U';
            case 23:
                return 'I';
            case 24:
                return 'O';
            case 25:
                return 'P';
            case 30:
                return 'A';
            case 31:
                return 'S';
            case 32:
                return 'D';
            case 33:
                return 'F';
            case 34:
                return 'G';
            case 35:
                return 'H';
            case 36:
                return 'J';
            case 37:
                return 'K';
            case 38:
                return 'L';
            case 39:
                return ';'; // ;
            case 44:
                return 'Z';
            case 45:
                return 'X';
            case 46:
                return 'C';
            case 47:
                return 'V';
            case 48:
                return 'B';
            case 49:
                return 'N';
            case 50:
                return 'M';
            case 71: /* KP_7 */
                return '7';
            case 72: /* KP_8 */
                return '8';
            case 73: /* KP_9 */
                return '9';
            case 74: /* KP_MINUS */
                return '-';
            case 75: /* KP_4 */
                return '4';
            case 76: /* KP_5 */
                return '5';
            case 77: /* KP_6 */
                return '6';
            case 78: /* KP_PLUS */
                return '+';
            case 79: /* KP_1 */
                return '1';
            case 80: /* KP_2 */
                return '2';
            case 81: /* KP_3 */
                return '3';
            case 82: /* KP_0 */
                return '0';
            case 83: /* KP_DECIMAL */
                return ',';
        }

        return '\0';
    }
}
