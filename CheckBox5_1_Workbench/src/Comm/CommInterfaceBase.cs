/*
 * Defines the contract that both protocol implementations fulfil, so CommInterface can route calls
 * to either one. The completion event is a single static delegate field, so all subclasses raise
 * to the same subscribers.
 */
using System;
using System.Windows.Forms;

namespace CheckBox5_1_Workbench.Comm
{
    abstract class CommInterfaceBase
    {
        /// <summary>
        /// This is a plain public static field rather than an event, so any code can assign it and
        /// replace every existing handler.
        /// </summary>
        public static EventHandler<ProcessDataComm_EventArgs> ProcessDataComm_CompletedEvent;

        abstract public bool IsConnected { get; protected set; }

        abstract public void ProcessDataCommAsync(DC_REQ req);
        abstract public void ProcessDataCommAsync(DC_REQ req, object[] args);
        abstract public void ProcessDataCommAsync(DC_REQ req, object[] args, AsyncCallback callback);
        abstract public void CbDisconnect();
        abstract public bool CbConnect();
        abstract public object ProcessDataComm(DC_REQ req, object[] args = null);
        abstract public event EventHandler Connected;
        abstract public event EventHandler Disconnected;
    }
}
