/*
 * Carries one request's outcome: which DC_REQ it was, whether it failed, and its result.
 */
using System;

namespace CheckBox5_1_Workbench.Comm
{
    public class ProcessDataComm_EventArgs : EventArgs
    {
        public DC_REQ RequestId { get; set; }
        public bool HasError { get; set; }
        public object Result { get; set; }
    }
}
