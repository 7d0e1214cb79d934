/*
 * Sends a protocol frame over a NetMQ request socket and returns the first valid reply. A mutex
 * lets only one caller transfer at a time. Each attempt opens a new socket, so a missing reply
 * cannot leave a request socket waiting to receive. After three failed attempts, or if the mutex
 * cannot be acquired in time, the caller gets an exception.
 */
using System;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using Syvetra.Communication.Protocol;
using Checkbox20_CommonTypes;

namespace Checkbox20
{
    public class Communicator
    {
        private const int Retries = 3;
        /// <summary>
        /// Milliseconds to wait for another transfer to finish; a caller blocked for longer than 6
        /// s fails without sending anything.
        /// </summary>
        private const int MutexTimeout = 6000;
        private readonly string connectionString;
        private readonly Mutex mutex = new Mutex();

        public Communicator(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public PrtclFrame Transfer(PrtclFrame txFrame, int readTimeout)
        {
            if (mutex.WaitOne(MutexTimeout))
            {
                try
                {
                    for (int retry = 0; retry < Retries; retry++)
                    {
                        PrtclFrame rxFrame = new PrtclFrame();
                        try
                        {
                            using (RequestSocket client = new RequestSocket(connectionString))
                            {
                                client.SendFrame(txFrame.FrameBytes);

                                byte[] buffer;
                                if (client.TryReceiveFrameBytes(TimeSpan.FromMilliseconds(readTimeout), out buffer))
                                {
                                    rxFrame.AddBytes(buffer);
                                    // The reply must echo the sent request code and pass its
                                    // checksum; otherwise the socket is disposed and the next
                                    // attempt starts.
                                    if (rxFrame.RequestCode == txFrame.RequestCode && rxFrame.IsChecksumValid)
                                        return rxFrame;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors are logged and do not stop the loop, so one failed attempt
                            // still leaves the remaining retries.
                            CbLogger.Error(typeof(Communicator), e);
                        }
                    }
                    // X2 prints the request code as two hex digits, for example 10 becomes 0x0A.
                    throw new Exception($"Failed to Request cmdCode 0x{txFrame.RequestCode:X2}!");
                }
                finally
                {
                    // Releasing in finally frees the mutex both when a frame is returned and when
                    // the exception is thrown.
                    mutex.ReleaseMutex();
                }
            }
            throw new Exception("Communicator.Request(): Mutex-Timeout occurred!");
        }
    }
}
