/*
 * Watchdog for a duplex callback: a one-shot timer raises CheckAliveExpired unless IsAlive
 * restarts it within IsAliveIntervalSecs, which is 1.5 × ClientValidationTimeoutSecs. Enable arms
 * the timer and Disable stops it, and an instance starts disabled. CloseService raises the same
 * event at once, without waiting for the timer.
 */
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using System;
using System.Timers;
using System.Threading;

namespace ZENMETRA.Platform.Services.Client.Base
{
    public abstract class NWcfCallbackHandlerBase : INServiceCallback
    {
        public delegate void CheckAliveExpiredHandler();

        public int ClientValidationTimeoutSecs { get; set; }
        private bool stopRequested;
        private System.Timers.Timer timer = new System.Timers.Timer();
        private CheckAliveExpiredHandler evCheckAliveExpired;
        public event CheckAliveExpiredHandler CheckAliveExpired
        {
            // Subscriptions are added and removed with a compare-and-swap loop, so concurrent
            // subscribers don't lose each other's handlers without a lock.
            add { CheckAliveExpiredHandler comparand; var currentValue = evCheckAliveExpired; do { comparand = currentValue; var newValue = (CheckAliveExpiredHandler)Delegate.Combine(comparand, value); currentValue = Interlocked.CompareExchange(ref evCheckAliveExpired, newValue, comparand); } while (currentValue != comparand); }
            remove { CheckAliveExpiredHandler comparand; var currentValue = evCheckAliveExpired; do { comparand = currentValue; var newValue = (CheckAliveExpiredHandler)Delegate.Remove(comparand, value); currentValue = Interlocked.CompareExchange(ref evCheckAliveExpired, newValue, comparand); } while (currentValue != comparand); }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // An Elapsed already queued when Disable ran still arrives here, and this check keeps
            // it from raising the event.
            if (stopRequested)
            {
                return;
            }
            timer.Enabled = false;
            // Read once, so a handler removed on another thread can't leave a null to invoke.
            var handler = evCheckAliveExpired;
            if (handler.Assigned())
            {
                handler();
            }
        }

        public NWcfCallbackHandlerBase()
            : base()
        {
            ClientValidationTimeoutSecs = 10;
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.AutoReset = false;
            // The timer stays off until Enable, so a new handler can't expire before it is in use.
            Disable();
        }

        public void Disable()
        {
            stopRequested = true;
            timer.Enabled = false;
        }

        public void Enable()
        {
            stopRequested = false;
            // The interval is recomputed on each Enable, so a changed ClientValidationTimeoutSecs
            // takes effect at the next arm: 10 gives 15 s, which is 15000 ms.
            timer.Interval = TimeSpan.FromSeconds(IsAliveIntervalSecs()).TotalMilliseconds;
            timer.Enabled = true;
        }

        public void IsAlive()
        {
            Disable();
            Enable();
        }

        public void CloseService()
        {
            var handler = evCheckAliveExpired;
            if (handler.Assigned())
            {
                handler();
            }
        }

        public double IsAliveIntervalSecs()
        {
            // Example: the default of 10 gives 15 s, so the server has half the timeout again as
            // slack before expiry.
            return (1.5 * ClientValidationTimeoutSecs);
        }
    }
}
