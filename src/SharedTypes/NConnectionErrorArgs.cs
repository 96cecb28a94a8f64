/*
 * Event data for a connection failure, carrying the error and a ReconnectThreshold value; only
 * this assembly can create it.
 */
using System;

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    public class NConnectionErrorArgs : EventArgs
    {
        internal NConnectionErrorArgs(Exception ex, double reconnectThreshold)
        {
            Error = ex;
            ReconnectThreshold = reconnectThreshold;
        }

        public Exception Error { get; private set; }

        public double ReconnectThreshold { get; private set; }
    }
}
