/*
 * Fans each UI request out to one UISendPipe per address; all pipes share one mutex, so their
 * exchanges never overlap.
 */
using CbRemote;
using System.Collections.Generic;
using System.Threading;

namespace Checkbox20
{
    class UISendProcessor
    {
        private readonly System.Threading.Mutex mutex = new();
        private readonly List<UISendPipe> sendPipes = new();

        public UISendProcessor(string uiAddress)
        {
            sendPipes.Add(new UISendPipe(uiAddress, mutex, true));
        }

        public UISendProcessor(IEnumerable<string> uiAddresses)
        {
            // Only the first address's pipe rethrows failed sends: with A and B, A validates and B
            // does not.
            bool validateResponse = true;

            foreach (var uiAddress in uiAddresses)
            {
                sendPipes.Add(new UISendPipe(uiAddress, mutex, validateResponse));
                validateResponse = false;
            }
        }

        public void SendRequest(UiReq req, string data)
        {
            foreach (var sendPipe in sendPipes)
            {
                sendPipe.SendRequest(req, data);
            }
        }
    }
}
