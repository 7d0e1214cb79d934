/*
 * A Frame whose body is a UTF-8 string. The requestCode constructors write the header, the text
 * and the tail, while the byte[] constructor wraps a received frame, whose text PayLoad extracts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Syvetra.Communication.Protocol
{
    public class PrtclFrame : Frame
    {
        public virtual string PayLoad
        {
            get
            {
                if (frameBytesList.Count < HeaderLength)
                    return null;
                else if (LastSepCharPos - (FirstSepCharPos + 1) <= 0)
                    return null;
                else
                {
                    string Message = Encoding.UTF8.GetString(frameBytesList.ToArray());
                    // Using the last ';' as the end of the body lets the body itself contain ';',
                    // since the checksum digits and ETX never do.
                    int FirstDataBodyCharPos = Message.IndexOf(';');
                    int LastdataBodyCharPos = Message.LastIndexOf(';');
                    Message = Message.Substring(FirstDataBodyCharPos + 1, LastdataBodyCharPos - FirstDataBodyCharPos - 1);
                    return (string.IsNullOrEmpty(Message)) ? null : Message;
                }
            }
        }

        public PrtclFrame()
        { }

        public PrtclFrame(byte requestCode, string payLoad):base(requestCode)
        {
            if (payLoad != null)
                frameBytesList.AddRange(Encoding.UTF8.GetBytes(payLoad.ToString()));

            AddTail();
        }

        public PrtclFrame(byte requestCode)
            : this(requestCode, null)
        { }

        public PrtclFrame(byte[] frameBytes)
        {
            AddBytes(frameBytes);
        }
    }
}
