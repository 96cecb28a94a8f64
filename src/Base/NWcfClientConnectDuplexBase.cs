/*
 * Duplex client connection that reconnects by itself when the server's keep-alive calls stop.
 * CreateChannel makes a new callback for each channel, and the callback's watchdog timeout is
 * taken from the reconnect interval. When the watchdog expires or the server calls CloseService,
 * AbortAndRetry disables the callback, disconnects and arms the one-shot reconnect timer. When
 * that timer elapses it calls Connect. If Connect fails, ConnectionError is raised and the
 * callback's watchdog is re-armed, so the cycle repeats until a connect succeeds or Disconnect
 * sets disconnectRequested. Subscribe takes the server's timeout as the new reconnect interval.
 */
using ZENMETRA.Common.Localization.ResourcePool;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.Resource;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using System;
using System.Timers;
using System.Threading;

namespace ZENMETRA.Platform.Services.Client.Base
{
    public abstract class NWcfClientConnectDuplexBase<T, TCallbackIntf, singletonType> : NWcfClientConnectBase<T, singletonType> where TCallbackIntf : NWcfCallbackHandlerBase, new() where singletonType : class, new()
    {
        public delegate void ConnectionErrorHandler(object sender, NConnectionErrorArgs args);

        public event ConnectionErrorHandler ConnectionError
        {
            add { ConnectionErrorHandler comparand; var currentValue = evConnectionError; do { comparand = currentValue; var newValue = (ConnectionErrorHandler)Delegate.Combine(comparand, value); currentValue = Interlocked.CompareExchange(ref evConnectionError, newValue, comparand); } while (currentValue != comparand); }
            remove { ConnectionErrorHandler comparand; var currentValue = evConnectionError; do { comparand = currentValue; var newValue = (ConnectionErrorHandler)Delegate.Remove(comparand, value); currentValue = Interlocked.CompareExchange(ref evConnectionError, newValue, comparand); } while (currentValue != comparand); }
        }

        private bool disconnectRequested;
        internal TCallbackIntf callback = default(TCallbackIntf);
        private System.Timers.Timer reconnectTimer = new System.Timers.Timer();
        private ConnectionErrorHandler evConnectionError;

        [Serializable]
        public delegate string AbortAndRetryMessageHandler();

        protected abstract NSubscribeResult SubscribeClient(T proxy, string subscriberInfo);

        private double GetTotalReconnectThreshold()
        {
            // Seconds until the next reconnect attempt after a failure: the reconnect delay plus
            // the watchdog interval. With the default 10 s delay and a 10 s timeout, this gives 10
            // + 15 = 25 s.
            return TimeSpan.FromMilliseconds(reconnectTimer.Interval).TotalSeconds + CallbackRef().IsAliveIntervalSecs();
        }

        private void cbRef_CheckAliveExpired()
        {
            // The logged message names the reconnect delay in seconds.
            AbortAndRetry(string.Format(Translator.Translate(ServicesClientResources.ErrorOnEndPoint_RetryingInSecs), TimeSpan.FromMilliseconds(reconnectTimer.Interval).TotalSeconds));
        }

        private void reconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (disconnectRequested)
            {
                return;
            }
            try
            {
                reconnectTimer.Enabled = false;
                Connect();
            }
            catch (Exception ee)
            {
                if (evConnectionError.Assigned())
                {
                    this.evConnectionError(this, new NConnectionErrorArgs(ee, GetTotalReconnectThreshold()));
                }
                // Re-arming the current callback's watchdog makes it expire again, which calls
                // AbortAndRetry and so schedules another attempt.
                callback.Enable();
            }
        }

        public NWcfClientConnectDuplexBase()
            : base()
        {
            reconnectTimer.Enabled = false;
            reconnectTimer.AutoReset = false;
            // The default delay of 10 s holds until Subscribe gets a timeout from the server.
            reconnectTimer.Interval = TimeSpan.FromSeconds(10).TotalMilliseconds;
            reconnectTimer.Elapsed += new ElapsedEventHandler(reconnectTimer_Elapsed);
        }

        protected void AbortAndRetry(string errMsg)
        {
            NTrace.Instance().Info(Translator.Translate(ServicesClientResources.ClosingCallback), false);
            // The watchdog is stopped first, so it can't fire again while the connection is being
            // torn down.
            CallbackRef().Disable();
            NTrace.Instance().Info(Translator.Translate(ServicesClientResources.ClosingConnection), false);
            DoDisconnect();
            NTrace.Instance().Info(errMsg, false);
            // With AutoReset off, this schedules exactly one reconnect attempt.
            reconnectTimer.Enabled = true;
        }

        protected TCallbackIntf CallbackRef()
        {
            return callback;
        }

        internal override T CreateChannel(string addr, TimeSpan? operationTimeout)
        {
            // Each channel gets a fresh callback, and CreateCallback disables the previous one.
            callback = CreateCallback();
            return NWcfUtils.GetChannelForDuplex<T, TCallbackIntf>(callback, addr, operationTimeout, WcfSecurityMode(), PortSharingEnabled(), GetClientMessageInspector());
        }
        protected override int GetNumberOfConnections()
        {
            // A duplex client holds a single connection.
            return 1;
        }
        protected virtual TCallbackIntf CreateCallback()
        {
            if (CallbackRef().Assigned())
            {
                CallbackRef().Disable();
            }
            var result = new TCallbackIntf();
            var tm = TimeSpan.FromMilliseconds(reconnectTimer.Interval);
            // The timeout follows the reconnect delay in seconds: 10000 ms gives 10, so the
            // watchdog interval is 15 s.
            result.ClientValidationTimeoutSecs = Convert.ToInt32(tm.TotalSeconds);
            // Expiry of this callback leads into AbortAndRetry.
            result.CheckAliveExpired += new NWcfCallbackHandlerBase.CheckAliveExpiredHandler(cbRef_CheckAliveExpired);
            return result;
        }

        protected override void BeforeDisconnect()
        {
            if (CallbackRef().Assigned())
            {
                CallbackRef().Disable();
            }
        }

        protected override void AfterConnectExecute()
        {
            // A successful connect clears any earlier disconnect request, so automatic reconnects
            // work again.
            disconnectRequested = false;
            base.AfterConnectExecute();
        }

        public override void Connect(string address = "")
        {
            disconnectRequested = false;
            base.Connect(address);
        }

        public override void Disconnect()
        {
            // The flag is set before disconnecting, so a reconnect timer that elapses during or
            // after the disconnect returns without reconnecting.
            disconnectRequested = true;
            base.Disconnect();
        }

        public NSubscribeResult Subscribe(string subscriberInfo)
        {
            NSubscribeResult result = null;
            Call(proxy =>
            {
                result = SubscribeClient(proxy, subscriberInfo);
            }, error =>
            {
                // A failed call becomes an error result rather than an exception.
                result = new NSubscribeResult() { CallStatus = NServiceCallStatus.Error, CallStatusText = error.Message };
            }, true, null, 2, false);

            // Any pending reconnect is cancelled once a subscribe attempt returns, whatever its
            // status.
            reconnectTimer.Enabled = false;
            // An error result carries no timeout (0), which is no valid interval: the delay stays.
            if (result.ClientValidationTimeoutSecs > 0)
            {
                // Example: a server timeout of 30 sets a 30000 ms delay, and the next callback
                // gets a 30 s timeout with a 45 s watchdog.
                reconnectTimer.Interval = TimeSpan.FromSeconds(result.ClientValidationTimeoutSecs).TotalMilliseconds;
            }
            return result;
        }

        public void AsyncCallForDuplex(NWcfUtils.CallDelegate<T> callDelegate, NWcfUtils.ErrorDelegate errorDlg, AbortAndRetryMessageHandler AbortRetryMessage)
        {
            // The third argument to AsyncCall runs AbortAndRetry, and the handler is asked for the
            // message text only at that point.
            AsyncCall(callDelegate, errorDlg, () =>
            {
                AbortAndRetry(AbortRetryMessage());
            }, null, true, 0, false);
        }
    }
}
