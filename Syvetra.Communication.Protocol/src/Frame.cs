/*
 * Holds one frame as a byte list laid out as STX, two ASCII hex digits of the request code, a
 * separator, a body, a second separator, two hex checksum digits and ETX. Outgoing frames come
 * from the request-code constructor, a body appended by a subclass, then AddTail; incoming bytes
 * are appended with AddByte or AddBytes and then read through the properties.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Syvetra.Communication.Protocol
{
    public abstract class Frame
    {
        /// <summary>
        /// Every property recomputes from this buffer, so appends or DiscardFrame change later
        /// results.
        /// </summary>
        protected readonly List<byte> frameBytesList = new List<byte>();

        public Frame()
        {
        }

        public Frame(byte requestCode)
        {
            frameBytesList.Add((byte)ControlChars.STX);
            // The code is written as two uppercase hex digits, so 0x1A becomes the bytes '1' 'A'.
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

        public virtual int HeaderLength => FrameSTXLength + FrameRequestCodeLength + FrameSepCharLength;

        protected virtual int FirstSepCharPos => frameBytesList.IndexOf((byte)ControlChars.SepChar);

        protected virtual int LastSepCharPos => frameBytesList.LastIndexOf((byte)ControlChars.SepChar);

        public virtual byte RequestCode
        {
            get
            {
                // Fewer than four bytes cannot hold STX plus both hex digits, so 0 is returned
                // instead of parsing.
                if (frameBytesList.Count < HeaderLength)
                {
                    return 0;
                }

                return byte.Parse(Encoding.ASCII.GetString(frameBytesList.ToArray(), FrameSTXLength, FrameRequestCodeLength), System.Globalization.NumberStyles.HexNumber);
            }
        }

        public virtual byte Checksum
        {
            get
            {
                // Equal positions mean at most one separator (both -1 when there is none), so
                // there is no checksum field and 0xff is returned.
                if (FirstSepCharPos == LastSepCharPos)
                {
                    return 0xff;
                }

                return byte.Parse(Encoding.ASCII.GetString(frameBytesList.ToArray(), LastSepCharPos + 1, FrameChecksumLength), System.Globalization.NumberStyles.HexNumber);
            }
        }

        private byte CalculateChecksum()
        {
            byte checkSum = 0x00;
            // Sums from after STX through the last separator, wrapping modulo 256; for code 0x1A
            // with an empty body, 0x31+0x41+0x3B+0x3B gives 0xE8.
            for (int i = FrameSTXLength; i <= LastSepCharPos; i++)
            {
                checkSum = (byte)(checkSum + frameBytesList[i]);
            }

            return checkSum;
        }

        protected void AddTail()
        {
            // The closing separator goes in before the checksum is computed, so it is counted in
            // the sum.
            frameBytesList.Add((byte)ControlChars.SepChar);
            frameBytesList.AddRange(Encoding.ASCII.GetBytes(CalculateChecksum().ToString("X2",System.Globalization.CultureInfo.InvariantCulture)));
            frameBytesList.Add((byte)ControlChars.ETX);
        }

        public virtual bool IsChecksumValid => Checksum == CalculateChecksum();

        public virtual byte[] FrameBytes => frameBytesList.ToArray();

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
