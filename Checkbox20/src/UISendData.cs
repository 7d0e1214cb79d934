/*
 * Pairs one UI request kind with its payload string while it waits in a UISendPipe queue.
 */
using CbRemote;

namespace Checkbox20
{
    class UISendData
    {
        public UiReq Request { get; private set; }
        public string Data { get; private set; }

        public UISendData(UiReq request, string data)
        {
            Request = request;
            Data = data;
        }
    }
}
