/*
 * Delivers UI requests to one NetMQ endpoint from a dedicated background thread. SendRequest only
 * enqueues and signals, so callers never block on the network; the send thread drains the queue in
 * order, and SendToUi performs each exchange under a mutex shared with the other pipes, opening a
 * fresh request socket per attempt, sending UTF-8 data and waiting for an acknowledgement. Each
 * request gets up to three attempts; after the last one the error is rethrown only when
 * validateResponse is set, and the send thread then logs it and moves on.
 */
using Checkbox20_CommonTypes;
using CbRemote;
using NetMQ;
using NetMQ.Sockets;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Checkbox20
{
    class UISendPipe
    {
        private const int Timeout = 1000;
        private const int SendInterval = 25;
        private const int MutexTimeout = 10000;

        private readonly string uiAddress;
        private readonly Mutex mutex;
        private readonly AutoResetEvent autoResetEvent = new(false);
        private readonly ConcurrentQueue<UISendData> sendQueue = new();
        /// <summary>
        /// Decides whether a final failed attempt throws and is logged, or is dropped silently.
        /// </summary>
        private bool validateResponse;

        public UISendPipe(string uiAddress, Mutex mutex, bool validateResponse)
        {
            this.uiAddress = uiAddress;
            this.mutex = mutex;
            Thread sendThread = new(new ThreadStart(SendThreadMethod))
            {
                Name = "UISendPipeThread",
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            sendThread.Start();

            this.validateResponse = validateResponse;
        }

        /// <summary>
        /// An acknowledgement is accepted when it splits on ';' into at least four fields with STX
        /// first, ETX fourth and the request's UiReq value in the second, e.g. STX;7;...;ETX for
        /// request 7. char.Parse and int.Parse throw on fields of the wrong shape, which the retry
        /// loop counts as a failed attempt.
        /// </summary>
        private bool ValidateResponse(string responseStr, int reqNr)
        {
            string[] fields = responseStr.Split(';');

            if (fields.Length < 4)
                return false;

            if (char.Parse(fields[0]) != (char)CbCommon.Remote.STX)
                return false;

            if (char.Parse(fields[3]) != (char)CbCommon.Remote.ETX)
                return false;

            if (int.Parse(fields[1]) != reqNr)
                return false;

            return true;
        }

        private void SendToUi(UiReq req, string data)
        {
            int tryCount = 3;

            // The mutex is shared by all pipes of one UISendProcessor, so only one exchange runs
            // at a time; waiting longer than MutexTimeout throws and the request is lost, since it
            // is already dequeued.
            if (mutex.WaitOne(MutexTimeout))
            {
                CbLogger.Debug(typeof(UISendPipe), $"{Environment.CurrentManagedThreadId}:SendToUI: send ui data: {data} to {uiAddress}");

                try
                {

                    for (int i = 0; i < tryCount; i++)
                    {
                        try
                        {
                            // A new socket per attempt keeps a failed request/reply exchange from
                            // leaving the socket stuck waiting for a reply.
                            using (var requestSocket = new RequestSocket(uiAddress))
                            {
                                byte[] dataSend = System.Text.Encoding.UTF8.GetBytes(data);

                                if (!requestSocket.TrySendFrame(TimeSpan.FromMilliseconds(Timeout), dataSend, dataSend.Length))
                                    throw new TimeoutException("Could not send data to the user interface!");

                                string responseStr = string.Empty;
                                if (!requestSocket.TryReceiveFrameString(TimeSpan.FromMilliseconds(Timeout), out responseStr))
                                    throw new TimeoutException("Could not receive the acknowledge from user interface!");

                                if (!ValidateResponse(responseStr, (int)req))
                                    throw new InvalidDataException("Reveived invald acknowledge from user interface");

                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Earlier failures just retry; on the third attempt the exception is
                            // rethrown only for a validating pipe, otherwise the loop ends and the
                            // request counts as done.
                            if (i == tryCount - 1)
                            {
                                if (validateResponse)
                                    throw;
                            }
                        }
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                throw new TimeoutException("Mutex timeout on sending data to user interface");
            }
        }

        /// <summary>
        /// Wakes on each signal and empties the whole queue, so several requests queued before one
        /// wake-up still all go out, in order. After a failed send it goes on with what is still
        /// queued without waiting for a new signal.
        /// </summary>
        private void SendThreadMethod()
        {
            while (true)
            {
                try
                {
                    if (sendQueue.Count > 0 || autoResetEvent.WaitOne())
                    {
                        while (sendQueue.Count > 0)
                        {
                            if (sendQueue.TryDequeue(out var sendQueueElem))
                            {
                                SendToUi(sendQueueElem.Request, sendQueueElem.Data);
                                CbLogger.Debug(typeof(UISendPipe), $"{Environment.CurrentManagedThreadId}:SendToUI: ui data has been sent to {uiAddress} {sendQueueElem.Data}");
                                // Keeps consecutive requests at least SendInterval (25 ms) apart.
                                Thread.Sleep(SendInterval);
                                CbLogger.Debug(typeof(UISendPipe), $"{Environment.CurrentManagedThreadId}:SendToUI: ready for next request after {uiAddress}: {sendQueueElem.Data}");
                            }
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("UISendPipe-AutoResetEvent timed out!");
                    }
                }
                catch (Exception ex)
                {
                    CbLogger.Error(typeof(UISendPipe), ex);
                }
            }
        }

        public void SendRequest(UiReq req, string data)
        {
            // Enqueue before Set so the woken thread finds the item; the Count check in the send
            // loop also catches items added while a drain was already running.
            sendQueue.Enqueue(new UISendData(req, data));
            autoResetEvent.Set();
        }
    }
}
