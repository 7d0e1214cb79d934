using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Syvetra.Comm
{
    /// <summary>
    /// Base channel contract; the dictionary-based settings and open overloads are kept only for
    /// older drivers.
    /// </summary>
    public interface ITTComm
    {
        [Obsolete]
        void SetCommSettings(Dictionary<string, string> settings);
        [Obsolete]
        Dictionary<string, string> GetCommSettings();

        /// <summary>
        /// True when received data is waiting, so a read can be issued without blocking on an empty
        /// channel.
        /// </summary>
        bool DataAvailable { get; }

        CommDescriptor Descriptor { get; }

        [Obsolete]
        void Open();
        [Obsolete]
        void Open(bool handshake);
        [Obsolete]
        void Open(bool handshake, bool findMachine);
        [Obsolete]
        void Open(Dictionary<string, string> settings);
        [Obsolete]
        void Open(Dictionary<string, string> settings, bool findMachine);

        /// <summary>
        /// Reads and writes are meant to be called only while this is true.
        /// </summary>
        bool IsOpen { get; }

        void Close();

        /// <summary>
        /// Drops pending received data, e.g. before sending a new command so stale replies are not
        /// read.
        /// </summary>
        void DiscardBuffer();

        /// <summary>
        /// Reads the next byte from the SerialPort input buffer and returns the corresponding byte.
        /// </summary>
        /// <returns> The byte returned will be between 0-255.</returns>
        int ReadByte();

        /// <summary>
        /// Reads the next character (1-byte encoded character) from the SerialPort input buffer and returns the corresponding character.
        /// </summary>
        /// <returns> The character returned will be between 0-255.</returns>
        int ReadChar();

        /// <summary>
        /// Reads up to count bytes from the SerialPort input buffer and writes 
        /// them into buffer starting at offset
        /// </summary>
        /// <param name="buffer">The byte array to write the input to.</param>
        /// <param name="offset">The offset in buffer at which to begin writing.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>Number of bytes read</returns>
        int Read(byte[] buffer, int offset, int count);

        /// <summary>
        /// Reads up to count characters (1-byte encoded characters) from the SerialPort input buffer and writes 
        /// them into buffer starting at offset.
        /// </summary>
        /// <param name="buffer">Buffer that will hold the characters that are read.</param>
        /// <param name="offset">The offset in buffer to place the characters that were read.</param>
        /// <param name="count">Number of characters to read.</param>
        /// <returns>Number of bytes read</returns>
        int Read(char[] buffer, int offset, int count);

        /// <summary>
        /// Reads up to the next line terminator and returns the text without waiting indefinitely
        /// only if the driver applies a timeout.
        /// </summary>
        string ReadLine();

        void WriteLine(string str);

        void Write(string str);

        void Write(byte[] buffer, int offset, int count);

        void Write(char[] buffer, int offset, int count);
    }

    /// <summary>
    /// Adds typed TTSettings in place of the string dictionaries of the base interface.
    /// </summary>
    public interface ITTComm_V2 : ITTComm
    {
        void SetSettings(TTSettings settings);
        TTSettings GetSettings();

        void Open(TTSettings settings);
        /// <summary>
        /// findMachine asks the driver to search for the device while opening, as in the older
        /// overloads.
        /// </summary>
        void Open(TTSettings settings, bool findMachine);
    }

    /// <summary>
    /// Adds per-call timeouts; -1 means wait without limit, so values below -1 are not allowed.
    /// </summary>
    public interface ITTComm_V3 : ITTComm_V2
    {
        /// <summary>
        /// Reads the next byte from the SerialPort input buffer and returns the corresponding byte.
        /// </summary>
        /// <param name="timeout"> It must be equal or greater than -1.</param>
        /// <returns> The byte returned will be between 0-255.</returns>
        int ReadByte(int timeout);

        /// <summary>
        /// Reads the next character (1-byte encoded character) from the SerialPort input buffer and returns the corresponding character.
        /// </summary>
        /// <param name="timeout"> It must be equal or greater than -1.</param>
        /// <returns> The character returned will be between 0-255.</returns>
        int ReadChar(int timeout);

        /// <summary>
        /// Reads up to count bytes from the SerialPort input buffer and writes 
        /// them into buffer starting at offset
        /// </summary>
        /// <param name="timeout"> It must be equal or greater than -1.</param>
        /// <param name="buffer">The byte array to write the input to.</param>
        /// <param name="offset">The offset in buffer at which to begin writing.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>Number of bytes read</returns>
        int Read(byte[] buffer, int offset, int count, int timeout);

        /// <summary>
        /// Reads up to count characters (1-byte encoded characters) from the SerialPort input buffer and writes 
        /// them into buffer starting at offset.
        /// </summary>
        /// <param name="timeout"> It must be equal or greater than -1.</param>
        /// <param name="buffer">Buffer that will hold the characters that are read.</param>
        /// <param name="offset">The offset in buffer to place the characters that were read.</param>
        /// <param name="count">Number of characters to read.</param>
        /// <returns>Number of bytes read</returns>
        int Read(char[] buffer, int offset, int count, int timeout);

        /// <summary>
        /// Same as ReadLine, bounded by the given timeout in milliseconds.
        /// </summary>
        string ReadLine(int timeout);
    }

    /// <summary>
    /// Virtual COM port channel opened with explicit port, speed, handshake and timeout instead of
    /// a settings object.
    /// </summary>
    public interface ITTCommVCP : ITTComm
    {
        void Open(String portName, int baudRate, Handshake handshake, int timeout);

        /// <summary>
        /// Reopens the already chosen port with new line parameters; the port name is kept from
        /// Open.
        /// </summary>
        void Restart(int baudRate, Handshake handshake, int timeout);
    }

    /// <summary>
    /// Same VCP operations on top of the typed-settings contract rather than the base one.
    /// </summary>
    public interface ITTCommVCP_V2 : ITTComm_V2
    {
        void Open(String portName, int baudRate, Handshake handshake, int timeout);

        void Restart(int baudRate, Handshake handshake, int timeout);
    }

}
