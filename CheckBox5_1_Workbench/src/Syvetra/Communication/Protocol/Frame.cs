/*
 * Builds and reads text frames laid out as STX, two ASCII hex digits of the request code, ';',
 * body, ';', two hex checksum digits, ETX, kept in one growing byte list. A sender writes the
 * header through the requestCode constructor, appends the body, then calls AddTail. Received bytes
 * enter through the byte[] constructor or AddByte/AddBytes, and RequestCode, Checksum and
 * IsChecksumValid then read them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Syvetra.Communication.Protocol
{
    public abstract class Frame
    {
        public Frame()
        {}

        public Frame(byte requestCode)
        {
            frameBytesList.Add((byte)ControlChars.STX);    
            frameBytesList.AddRange(Encoding.ASCII.GetBytes(requestCode.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
            frameBytesList.Add((byte)ControlChars.SepChar);
        }

        public Frame(byte[] frameBytes)
        {
            frameBytesList.AddRange(frameBytes);
        }

        protected const int FrameSTXLength = 1;
        protected const int FrameRequestCodeLength = 2;
        protected const int FrameSepCharLength = 1;
        protected const int FrameChecksumLength = 2;

        /// <summary>
        /// 4 bytes: STX, the two request-code digits and the first ';'.
        /// </summary>
        public virtual int HeaderLength { get { return FrameSTXLength + FrameRequestCodeLength + FrameSepCharLength; } }

        protected virtual int FirstSepCharPos
        {
            get
            {
                return frameBytesList.IndexOf((byte)ControlChars.SepChar);
            }
        }

        protected virtual int LastSepCharPos
        {
            get
            {
                return frameBytesList.LastIndexOf((byte)ControlChars.SepChar);
            }
        }

        public enum ControlChars : byte
        {
            STX = 02,
            ETX = 03,
            SepChar = 0x3b,
        }

        /// <summary>
        /// Returns 0 while the header is incomplete; otherwise the characters at indexes 1 and 2
        /// are parsed as hex, so '0','5' gives 5, and characters that are not hex digits throw
        /// FormatException.
        /// </summary>
        public virtual byte RequestCode
        {
            get
            {
                if (frameBytesList.Count < HeaderLength)
                    return 0;
                else
                    return Byte.Parse(Encoding.ASCII.GetString(frameBytesList.ToArray(), 1, 2), System.Globalization.NumberStyles.HexNumber);
            }
        }

        public virtual byte Checksum
        {
            get
            {
                // Equal positions mean fewer than two separators (both are -1 when there is none),
                // so there is no checksum field yet and 0xff is returned.
                if (FirstSepCharPos == LastSepCharPos)
                    return 0xff;
                else
                    return Byte.Parse(Encoding.ASCII.GetString(frameBytesList.ToArray(), LastSepCharPos + 1, 2), System.Globalization.NumberStyles.HexNumber);
            }
        }

        public virtual bool IsChecksumValid { get { return Checksum == CalculateChecksum(); } }

        public virtual byte[] FrameBytes { get { return frameBytesList.ToArray(); } }

        protected readonly List<byte> frameBytesList = new List<byte>();

        /// <summary>
        /// Sums every byte after STX up to and including the last ';', wrapping at 256. For request
        /// code 0x05 without a body: 0x30+0x35+0x3B+0x3B = 0xDB, written as "DB".
        /// </summary>
        private byte CalculateChecksum()
        {
            byte checksum = 0;

            // summe bilden
            for (int i = 1; i <= LastSepCharPos; i++)
                checksum += this.frameBytesList[i];

            return checksum;
        }

        /// <summary>
        /// The closing ';' must be added before CalculateChecksum runs, because the sum ends at the
        /// last separator.
        /// </summary>
        protected void AddTail()
        {
            frameBytesList.Add((byte)ControlChars.SepChar);
            frameBytesList.AddRange(Encoding.ASCII.GetBytes(CalculateChecksum().ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
            frameBytesList.Add((byte)ControlChars.ETX);
        }

        public virtual void DiscardFrame()
        {
            frameBytesList.Clear();
        }

        public virtual void AddByte(byte b)
        {
            frameBytesList.Add(b);
        }

        public virtual void AddBytes(byte[] bytes)
        {
            frameBytesList.AddRange(bytes);
        }

    }
}
