/*
 * Adds a text body to Frame: outgoing frames get a UTF-8 body and a tail, while frames built from
 * raw bytes are stored as given.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Syvetra.Communication.Protocol
{
    public class PrtclFrame : Frame
    {
        public PrtclFrame()
        {

        }

        public PrtclFrame(byte requestCode, string payLoad) : base(requestCode)
        {
            // A null body leaves the separators adjacent, which PayLoad reads back as null.
            if (payLoad != null)
            {
                frameBytesList.AddRange(Encoding.UTF8.GetBytes(payLoad.ToString()));
            }
            AddTail();
        }

        public PrtclFrame(byte requestCode) : this(requestCode, (string)null)
        {

        }

        public PrtclFrame(byte[] frameBytes)
        {
            // No tail is added; the bytes are kept exactly as given.
            this.AddBytes(frameBytes);
        }

        public virtual string PayLoad
        {
            get
            {
                if (frameBytesList.Count < HeaderLength)
                { 
                    return null; 
                }

                // Adjacent separators, or fewer than two, mean an empty body.
                if (LastSepCharPos - (FirstSepCharPos + 1) <= 0)
                {
                    return null;
                }

                string s = Encoding.UTF8.GetString(frameBytesList.ToArray());
                // Positions are found again in the decoded text because multibyte UTF-8 characters
                // make character indices differ from byte indices.
                int startIndex = s.IndexOf(';');
                int endIndex = s.LastIndexOf(';');

                s = s.Substring(startIndex + 1, endIndex - (startIndex + 1));

                if(string.IsNullOrEmpty(s))
                {
                    return null;
                }

                return s;
            }
        }
    }
}
