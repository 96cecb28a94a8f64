/*
 * Keeps a pool of open WCF client channels to one endpoint and spreads calls over them by usage
 * count. ConnectToService opens the needed number of channels in parallel through
 * Internal_ConnectToService, whose Opened handler adds each channel to the refCountObject array,
 * and IsReady holds only while enough enabled channels exist. Call and AsyncCall give NWcfUtils
 * the Reconnect… methods, which pick the enabled channel with the lowest count and raise that
 * count. ConnectToService also starts a periodic scaler, which disables the busiest channel and
 * reopens the shortfall, and a periodic closer, which shuts channels that AddService dropped.
 * Disconnect stops both tasks before closing every pooled channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.Inspectors;
using ZENMETRA.Platform.Services.Client.Resource;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Common.Types.Patterns;
namespace ZENMETRA.Platform.Services.Client.Base
{
  /// <summary>
  /// Classe com comportamento en comum entre <see cref="NWcfClientConnectHttp{T,singletonType}"/> e <see cref="NWcfClientConnect{T,singletonType}"/>
  /// </summary>
  /// <typeparam name="T">Tipo da interface do canal</typeparam>
  /// <typeparam name="singletonType">Tipo da classe do Singleton</typeparam>
  public abstract partial class NWcfClientConnectBase<T, singletonType> : IDisposable where singletonType : new()
  {
    #region private

    #region private fields
    /// <summary>
    /// Armazena o ultimo endereço que se obteve sucesso ao conectar
    /// </summary>
    string curAddress = string.Empty;
    /// <summary>
    /// Lock usado no evento de faulted para que apenas uma instancia do evento execute por vez
    /// </summary>
    private object faultedLock = new object();

    /// <summary>
    /// Access a ConnectionScaler Item while holding a write lock
    /// </summary>
    private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    /// <summary>
    /// List of all the wcf references active
    /// </summary>
    private RefCountObject[] refCountObject = new RefCountObject[] {};

    /// <summary>
    /// Lock for replacing refCountObject; the array itself is replaced, so it can't be the lock.
    /// </summary>
    private readonly object refCountObjectLocker = new object();

    /// <summary>
    /// Disabled entries that AddService removed from refCountObject wait here until
    /// CloseQueuedConnections closes them; every access locks the list itself.
    /// </summary>
    private readonly List<RefCountObject> refCountObjectCleanerList
      = new List<RefCountObject>();

    /// <summary>
    /// Derives from NSingleton&lt;singletonType&gt; and adds no members.
    /// </summary>
    private class InstanceClass : NSingleton<singletonType>
    {
    }

    /// <summary>
    /// One pooled channel with its usage count and enabled flag; both numbers go through
    /// Interlocked so the scaler task and callers can read them without a shared lock.
    /// </summary>
    class RefCountObject
    {
      /// <summary>
      /// Number of times the channel was handed out; the least-used selection picks the entry with
      /// the lowest value.
      /// </summary>
      private long fCount = 0;
      /// <summary>
      /// 1 while usable, -1 once disabled; nothing sets it back, so a disabled entry stays disabled
      /// until AddService drops it.
      /// </summary>
      private long fEnabled = 1;
      private T fSvcRef = default(T);

      /// <summary>
      /// The starting count lets a new channel enter the pool just below its least used peer.
      /// </summary>
      public RefCountObject(T svcRef, long count = 0)
      {
        fSvcRef = svcRef;
        fCount = count;
      }

      public void IncRef()
      {
        Interlocked.Increment(ref fCount);
      }

      public void Disable()
      {
        Interlocked.Exchange(ref fEnabled, -1);
      }

      public long Count
      {
        get { return Interlocked.Read(ref fCount); }
        set { Interlocked.Exchange(ref fCount, value); }
      }

      public bool Enabled { get { return Interlocked.Read(ref fEnabled) != -1; } }

      public T SvcRef { get { return fSvcRef; } }
    }
    #endregion

    #region private methods
    /// <summary>
    /// Counts entries still enabled; disabled ones stay in the array until the next AddService, so
    /// they are skipped here.
    /// </summary>
    private int ActiveConnectionCount()
    {
      return refCountObject.Where(rc => rc.Enabled).Count();
    }

    /// <summary>
    /// True when at least GetNumberOfConnections enabled channels exist; with 8 wanted and 7
    /// enabled it is false, which is what makes ConnectToService open more.
    /// </summary>
    private bool ConnectionCountMet()
    {
      return (ActiveConnectionCount() >= GetNumberOfConnections());
    }

    /// <summary>
    /// Returns the first enabled channel in array order, or default(T) when none is enabled or the
    /// pool is empty.
    /// </summary>
    private T GetAnyWcfService()
    {
      T lresult = default(T);
      foreach (RefCountObject refObject in refCountObject)
      {
        lock (refObject)
        {
          if (refObject.Enabled)
          {
            lresult = refObject.SvcRef;
            break;
          }
        }
      }

      return lresult;
    }

    /// <summary>
    /// -1 is the not-found value from FindIndex and the selection methods, mapped to default(T)
    /// here.
    /// </summary>
    private T GetWcfServiceByIndex(int index)
    {
      if (index == -1)
      {
        return default(T);
      }

      return refCountObject[index].SvcRef;
    }

    /// <summary>
    /// Matches by reference, not by equality, and yields -1 when the channel is not pooled.
    /// </summary>
    private int GetWcfServiceIndex(T svcRef)
    {
      return Array.FindIndex(refCountObject, rc => ReferenceEquals(rc.SvcRef, svcRef));
    }

    /// <summary>
    /// Scans enabled entries and keeps the first with the strictly lowest count, so ties go to the
    /// earlier index; counts [3,1,1] give index 1. Returns null and index -1 when no entry is
    /// enabled.
    /// </summary>
    private RefCountObject GetLeastUsedObject(out int index)
    {
      RefCountObject lMin = null;
      index = -1;
      var icount = -1;
      var lowestCount = long.MaxValue - 1;
      foreach (var robject in refCountObject)
      {
        icount++;
        if (robject.Enabled)
        {
          var robjectCount = robject.Count;
          if (robjectCount >= lowestCount) continue;

          lowestCount = robjectCount;
          lMin = robject;
          index = icount;
        }
      }

      return lMin;
    }

    /// <summary>
    /// The index is passed back so the caller can raise that same entry's count.
    /// </summary>
    private T GetWcfService(out int index)
    {
      var lr = GetLeastUsedObject(out index);
      return lr.Assigned() ? lr.SvcRef : default(T);
    }

    /// <summary>
    /// Only counts above zero can win, and ties keep the earlier index. icount ends at 0 when the
    /// array holds exactly one entry, so a single-channel pool gives -1 and the scaler leaves its
    /// only channel alone; an empty pool also gives -1.
    /// </summary>
    private int GetMostUsedSvcIdx()
    {
      var lMaxIdx = -1;
      var icount = -1;
      var highestCount = 0L;
      foreach (var robject in refCountObject)
      {
        icount++;
        if (robject.Enabled)
        {
          var robjectCount = robject.Count;
          if (robjectCount <= highestCount) continue;

          highestCount = robjectCount;
          lMaxIdx = icount;
        }
      }
      return icount == 0 ? -1 : lMaxIdx;
    }

    /// <summary>
    /// An unknown channel yields index -1, which the overload below ignores.
    /// </summary>
    private void DisableService(T svcRef)
    {
      var refIdx = GetWcfServiceIndex(svcRef);
      DisableService(refIdx);
    }

    private void DisableService(int index)
    {
      if (index == -1)
      {
        return;
      }

      refCountObject[index].Disable();
    }

    /// <summary>
    /// The new entry starts at the lowest enabled count minus one, floored at zero, so it is chosen
    /// next: counts [5,3] give it 2, [0,4] give it 0. The array is rebuilt rather than edited,
    /// dropping disabled entries into the cleaner list so their channels are closed later instead
    /// of here.
    /// </summary>
    private void AddService(T svcRef)
    {
      lock (refCountObjectLocker)
      {
        var idx = -1;
        var robjectWithLessConn = GetLeastUsedObject(out idx);
        var minCount = robjectWithLessConn.Assigned() ? robjectWithLessConn.Count : 0;
        if (minCount > 0)
        {
          minCount--;
        }
        var filtered = new List<RefCountObject>(refCountObject);
        filtered.RemoveAll(rco =>
        {
          var res = !rco.Enabled;
          if (res)
          {
            lock (refCountObjectCleanerList)
            {
              refCountObjectCleanerList.Add(rco);
            }
          }

          return res;
        });
        filtered.Add(new RefCountObject(svcRef, minCount));
        refCountObject = filtered.ToArray();
      }
    }

    /// <summary>
    /// The index comes from GetWcfService and refers to the array as it was when the selection ran.
    /// </summary>
    private void IncrementService(int index)
    {
      refCountObject[index].IncRef();
    }

    /// <summary>
    /// Try close current wcf <see cref="ICommunicationObject"/>, this method doesn't use the Interface.
    /// </summary>
    /// <exception cref="Exception">Returns a open exception if took some problem</exception>
    private void Internal_TryCloseConnection(T svcRef)
    {
      try
      {
        // BeforeDisconnect runs first, then the entry is disabled so no caller selects it while it
        // closes.
        BeforeDisconnect();
        DisableService(svcRef);
        NWcfUtils.CloseConnection((ICommunicationObject)svcRef);
      }
      catch (Exception ex)
      {
        // The failure is logged and rethrown wrapped in the translated message, so callers see one
        // message type.
        var errorMessage = Translator.Translate(ServicesClientResources.ErrorOnClosingConnection);
        NSingleton<NTrace>.Instance().Error(errorMessage, ex);
        throw new Exception(errorMessage, ex);
      }
    }

    private void TryCloseConnection(T svcRef)
    {
      Internal_TryCloseConnection(svcRef);
    }

    private void TryCloseConnections()
    {
      // The scaler and closer stop first so the scaler cannot reopen channels while the pool is
      // being shut down.
      CloseConnectionScaler();
      var iCount = -1;
      foreach (var refObject in refCountObject)
      {
        iCount++;
        // Reads the current array by position; an entry whose channel is default(T) is skipped. An
        // exception from one close leaves the loop.
        var svcRef = GetWcfServiceByIndex(iCount);
        if (svcRef.Assigned())
        {
          Internal_TryCloseConnection(svcRef);
        }
      }
    }

    /// <summary>
    /// Closes the connections that AddService queued after they were disabled, then empties the
    /// queue.
    /// </summary>
    private void CloseQueuedConnections()
    {
      lock (refCountObjectCleanerList)
      {
        foreach (var cleaned in refCountObjectCleanerList)
        {
          if (cleaned.SvcRef.Assigned())
          {
            NWcfUtils.CloseConnection((ICommunicationObject)cleaned.SvcRef);
          }
        }
        refCountObjectCleanerList.Clear();
      }
    }

    /// <summary>
    /// Initialize the Connection Scaler 
    /// </summary>
    private void InitConnectionScaler()
    {
      // Checked outside and again inside connectionScalerLocker so concurrent connects start each
      // task at most once.
      if (connectionScaler.NotAssigned())
      {
        bool lockWasTaken = false;
        try
        {
          // The Monitor.Enter overload with lockWasTaken lets the finally release the lock only if
          // it was actually acquired.
          System.Threading.Monitor.Enter(connectionScalerLocker, ref lockWasTaken);
          Action lCloserMethod = null;
          if (connectionCloser.NotAssigned())
          {
            connectionCloserTokenSource = new CancellationTokenSource();
            connectionCloserToken = connectionCloserTokenSource.Token;

            lCloserMethod = CloseQueuedConnections;

            // The closer runs CloseQueuedConnections on a four-minute period, cancelled through
            // connectionCloserTokenSource.
            connectionCloser = lCloserMethod.PeriodicTask(TimeSpan.FromMinutes(4), connectionCloserToken);

            NSingleton<NTrace>.Instance().Info(string.Format(Translator.Translate(ServicesClientResources.ConnectionScalerInitialized), GetType().Name));
          }
          // This check runs under the lock because another thread may have started the scaler
          // after the outer check.
          if (connectionScaler.NotAssigned())
          {
            NSingleton<NTrace>.Instance().Info(string.Format(Translator.Translate(ServicesClientResources.InitializingConnectionScaler), GetType().Name));

            connectionScalerTokenSource = new CancellationTokenSource();
            connectionScalerToken = connectionScalerTokenSource.Token;

            Action task = () =>
            {
              try
              {
                // The busiest channel is disabled and ConnectToService opens the missing ones; its
                // Opened handler then calls AddService, which moves the disabled entry to the
                // cleaner list for the closer.
                var svcIdx = GetMostUsedSvcIdx();
                if (svcIdx > -1)
                {
                  DisableService(svcIdx);
                  ConnectToService("", true);
                }
              }
              catch (Exception ex)
              {
                // Errors are only logged, so one failed round does not end the periodic task.
                NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesClientResources.ErrorWhileScalingConnections), GetType().Name), ex);
              }
            };
            // Runs the scaling step on a one-minute period.
            connectionScaler = task.PeriodicTask(TimeSpan.FromMinutes(1), connectionScalerToken);
          }
        }
        finally
        {
          if (lockWasTaken) System.Threading.Monitor.Exit(connectionScalerLocker);
        }
      }
    }

    /// <summary>
    /// Close Connection Scaler, and its child process
    /// </summary>
    private void CloseConnectionScaler()
    {
      // Same check-lock-recheck pattern as InitConnectionScaler, on the same locker, so start and
      // stop do not interleave.
      if (connectionScaler.Assigned())
      {
        bool lockWasTaken = false;
        try
        {
          System.Threading.Monitor.Enter(connectionScalerLocker, ref lockWasTaken);
          if (connectionScaler.Assigned())
          {
            try
            {
              TaskLibExtensions.HandleTaskCancellation(new[]{connectionScaler}, connectionScalerTokenSource, connectionScalerToken,
                () => NSingleton<NTrace>.Instance().Info(string.Format(Translator.Translate(ServicesClientResources.ConnectionScalerTaskClosed), GetType().Name)),
                ex => NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesClientResources.ErrorClosingConnectionScalerTask), GetType().Name), ex));
            }
            finally
            {
              // Cleared in finally so a later InitConnectionScaler sees the scaler as absent even
              // if cancellation failed.
              connectionScaler = null;
              connectionScalerTokenSource = null;
            }
          }
          if (connectionCloser.Assigned())
          {
            try
            {
              TaskLibExtensions.HandleTaskCancellation(new[] { connectionCloser }, connectionCloserTokenSource, connectionCloserToken,
                () => NSingleton<NTrace>.Instance().Info(string.Format(Translator.Translate(ServicesClientResources.ConnectionCloserTaskClosed), GetType().Name)),
                ex => NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesClientResources.ErrorClosingConnectionCloserTask), GetType().Name), ex));
            }
            finally
            {
              // Connections still queued for closing are closed here, as the closer would.
              CloseQueuedConnections();
              // Cleared after the queue is drained, so a later start creates a fresh closer.
              connectionCloser = null;
              connectionCloserTokenSource = null;
            }
          }
        }
        finally
        {
          if (lockWasTaken) System.Threading.Monitor.Exit(connectionScalerLocker);
        }
      }
    }

    /// <summary>
    /// Read end point address from config
    /// </summary>
    /// <param name="endPointAddr">explicit endpoint address</param>
    /// <returns>Returns the endpoint address</returns>
    private string TryReadEndpointAddress(string endPointAddr)
    {
      try
      {
        // An explicit address wins; otherwise the configured one is used. An empty result is
        // turned into an exception so it reaches the common error path below.
        var addr = endPointAddr.Assigned() ? endPointAddr : GetEndPointAddress();
        if (addr.NotAssigned())
        {
          throw new OperationCanceledException();
        }
        var addrProto = ProtocolPrefix();
        if (!addr.StartsWith(addrProto.Replace(":", "")))
        {
          addr = addrProto + addr;
        }
        // Subclasses may rewrite the final address through ReplaceEndpointAddress.
        addr = ReplaceEndpointAddress(addr);
        return addr;
      }
      catch (Exception e)
      {
        // Every failure here, including a missing address, is logged and rethrown with the
        // endpoint-not-found message.
        NSingleton<NTrace>.Instance().Error(Msg_EndPointNotFoundException());
        throw new Exception(Msg_EndPointNotFoundException(), e);
      }
    }

    /// <summary>
    /// Internal connection method using end point address from Endpoint
    /// </summary>
    /// <param name="endPointAddr">Address for duplex mode</param>
    /// <param name="recurseCount">Just if original connection.. used for recurse execution</param>
    /// <returns>Returns current endpoint address</returns>
    private string Internal_ConnectToService(string endPointAddr = "", int recurseCount = 0)
    {
      var addr = endPointAddr;
      try
      {
        addr = TryReadEndpointAddress(endPointAddr);
        if (addr.NotAssigned())
        {
          return string.Empty;
        }
        // Set by the Opened, Closed or Faulted handler, whichever runs; the WaitOne below blocks
        // until one of them finishes.
        var instanceUnloaded = new AutoResetEvent(false);

        // The operation timeout is unlimited under a debugger and 30 seconds otherwise.
        var tmpService = CreateChannel(addr,
                                             Debugger.IsAttached ? TimeSpan.MaxValue : TimeSpan.FromSeconds(30));
          //Connect with maximum timeout in debug mode or 30 seconds if normal operation

        ((ICommunicationObject)tmpService).Closing += (sender, e) =>
        {
          var message = Msg_ServiceClosing();
          if (message.Assigned()) NSingleton<NTrace>.Instance().Info(message);
        };

        ((ICommunicationObject)tmpService).Closed += (sender, e) =>
        {
          try
          {
            var message = Msg_ServiceClosed();
            if (message.Assigned())
            {
              NSingleton<NTrace>.Instance().Info(message);
            }
            AfterDisconnectExecute();
            if (AfterDisconnect != null)
            {
              AfterDisconnect.Invoke();
            }
          }
          catch (Exception ex)
          {
            NSingleton<NTrace>.Instance().Error(Translator.Translate(ServicesClientResources.ErrorWhileClosingHost), ex);
          }
          finally
          {
            instanceUnloaded.Set();
          }
        };
        ((ICommunicationObject)tmpService).Faulted += (sender, e) =>
        {
          try
          {
            // Serializes fault handling across all channels of this instance, so only one channel
            // is closed and replaced at a time.
            lock (faultedLock)
            {
              var message = Msg_ServiceFaulted();
              if (message.Assigned())
              {
                NSingleton<NTrace>.Instance().Info(message);
              }

              // The faulted channel is disabled and closed before the replacement opens.
              TryCloseConnection(tmpService);
              // Only a first-level connection reconnects on fault; the replacement runs with
              // recurseCount 1 and does not reconnect again.
              if (recurseCount < 1)
              {
                addr = Internal_ConnectToService(addr, recurseCount + 1);
              }
            }
          }
          catch (Exception ex)
          {
            if (!SnoozeConnectionExceptions()) NSingleton<NTrace>.Instance().Error(ex);
          }
          finally
          {
            instanceUnloaded.Set();
          }
        };
        ((ICommunicationObject)tmpService).Opening += (sender, e) =>
        {
          BeforeConnectExecute();
          if (BeforeConnect.Assigned()) BeforeConnect.Invoke();
        };
        ((ICommunicationObject)tmpService).Opened += (sender, e) =>
        {
          try
          {
            // Only channels that reach Opened enter the pool; the Opening and Opened handlers also
            // run the subclass hooks and public events.
            AddService(tmpService);
            AfterConnectExecute();
            if (AfterConnect.Assigned()) AfterConnect.Invoke();
          }
          catch (Exception ex)
          {
            NSingleton<NTrace>.Instance().Error(Translator.Translate(ServicesClientResources.ErrorAfterOpeningEndPoint), ex);
          }
          finally
          {
            instanceUnloaded.Set();
          }
        };
        ((ICommunicationObject)tmpService).Open();

        // Holds the calling task until the channel has opened, closed or faulted.
        instanceUnloaded.WaitOne();
      }
      catch (Exception e)
      {
        if (!SnoozeConnectionExceptions()) NSingleton<NTrace>.Instance().Error(e);
        // Nested attempts rethrow unchanged; only the outermost call wraps the error.
        if (recurseCount != 0) throw;
        //trata a exceção do tipo AggregateExcepion
        var excpToReport = e.InnerException.Assigned() ? e.InnerException : e;
        if (!SnoozeConnectionExceptions()) NSingleton<NTrace>.Instance().Error(excpToReport);
        throw new CommunicationException(string.Format(Translator.Translate(ServicesClientResources.ErrorOnEstablishingServiceConnection), addr,
                                                       excpToReport.Assigned() ? excpToReport.Message : string.Empty), excpToReport);
      }
      return addr;
    }

    /// <summary>
    /// Internal connection method using end point address from Endpoint
    /// </summary>
    /// <param name="endPointAddr">Address for duplex mode</param>
    /// <param name="acquireNeededOnly">true if task need to acquire to ensure min number of connections</param>
    /// <returns>Returns current endpoint address</returns>
    private bool ConnectToService(string endPointAddr = "", bool acquireNeededOnly = false)
    {
      // Fast exit without the lock; this return skips the finally, so the scaler is not started
      // from here.
      if (IsReady()) return true;
      try
      {
        /*
         * all or nothing 
         */
        _lock.EnterWriteLock();
        // Rechecked under the write lock, since another thread may have filled the pool while this
        // one waited.
        if (IsReady()) return true;

        // Every task waits on this event, so all connection attempts start together once the loop
        // has queued them.
        var manualResetCtrl = new ManualResetEvent(false);
        var taskList = new List<Task>();
        var ntasks = GetNumberOfConnections();

        // Only the shortfall is opened, never fewer than one: 8 wanted with 5 enabled opens 3.
        if (acquireNeededOnly)
        {
          ntasks = GetNumberOfConnections() - ActiveConnectionCount();
          if (ntasks <= 0) ntasks = 1;
        }

        var addrList = new List<String>();
        // Each task opens one channel and records the address it reached.
        for (var itask = 0; itask < ntasks; itask++)
          taskList.Add(Task.Run(() =>
          {
                    //espera a trava de liberação
                    manualResetCtrl.WaitOne();
                    var addr = Internal_ConnectToService(endPointAddr);
                    lock (addrList)
              addrList.Add(addr);
          }));
        //libera a trava para conectar
        manualResetCtrl.Set();
        try
        {
          Task.WaitAll(taskList.ToArray());
        }
        catch (Exception ex)
        {
          // Task.WaitAll raises an AggregateException; its first inner exception is rethrown
          // instead.
          ex = ex.InnerException ?? ex;
          throw ex;
        }
        finally
        {
          // Every task has ended here, so none waits on the event any more.
          manualResetCtrl.Dispose();
        }
        //Atribui o endereço
        lock (addrList)
        {
          // Empty addresses from failed attempts are dropped, and the first remaining address
          // becomes the one EndPointAddress reports.
          addrList.RemoveAll(s => s.NotAssigned());
          curAddress = addrList.Distinct().FirstOrDefault();
        }
        return IsReady();
      }
      finally
      {
        // The write lock is released before the scaler starts, so the scaler task can take it when
        // it reconnects.
        if (_lock.IsWriteLockHeld) _lock.ExitWriteLock();
        InitConnectionScaler();
      }
    }

    #endregion

    #region internal virtual

    /// <summary>
    /// Builds the channel from the virtual hooks for security mode, port sharing and message
    /// inspector.
    /// </summary>
    internal virtual T CreateChannel(string addr, TimeSpan? operationTimeout)
    {
      return NWcfUtils.GetChannel<T>(addr, operationTimeout, WcfSecurityMode(), PortSharingEnabled(), GetClientMessageInspector());
    }
    #endregion

    #region protected virtual methods

    /// <summary>
    /// Return a message inspector to be used by the consumer
    /// </summary>
    /// <returns></returns>
    protected virtual IEndpointBehavior GetClientMessageInspector()
    {
      // The default inspector is attached to every channel CreateChannel builds.
      return new NClientMessageInspector();
    }

    protected virtual string GetEndPointAddress()
    {
      // Looks the address up by the key the subclass supplies in GetClientConnAddrKey.
      return NWcfUtils.GetEndpointAddress(GetClientConnAddrKey());
    }

    /// <summary>
    /// Identity by default; applied after the protocol prefix has been added.
    /// </summary>
    protected virtual string ReplaceEndpointAddress(string address)
    {
      return address;
    }

    /// <summary>
    /// Called from the channel's Opening event, before the BeforeConnect event.
    /// </summary>
    protected virtual void BeforeConnectExecute()
    {
      //no action here
    }
    /// <summary>
    /// Called from the Opened handler after the channel has entered the pool.
    /// </summary>
    protected virtual void AfterConnectExecute()
    {
      //no action here
    }

    /// <summary>
    /// Called by Internal_TryCloseConnection before the channel is disabled and closed.
    /// </summary>
    protected virtual void BeforeDisconnect()
    {
    }

    /// <summary>
    /// Called from the Closed handler, before the AfterDisconnect event.
    /// </summary>
    protected virtual void AfterDisconnectExecute()
    {
      //no action here
    }

    protected virtual bool PortSharingEnabled()
    {
      return true;
    }
    protected virtual SecurityMode WcfSecurityMode()
    {
      return SecurityMode.None;
    }

    /// <summary>
    /// Returning true stops connection errors from being logged; they are still thrown.
    /// </summary>
    protected virtual bool SnoozeConnectionExceptions()
    {
      return false;
    }

    /// <summary>
    /// Get number os connections to be done
    /// </summary>
    /// <returns></returns>
    protected virtual int GetNumberOfConnections()
    {
      // Sets the pool size that IsReady requires, the number of tasks ConnectToService starts, and
      // the retry count in Call and AsyncCall.
      return Environment.ProcessorCount;
    }

    protected void DoDisconnect()
    {
      TryCloseConnections();
    }
    #endregion

    #region internal virtual methods
    /// <summary>
    /// Prepended by TryReadEndpointAddress when the address lacks it.
    /// </summary>
    internal virtual string ProtocolPrefix()
    {
      return "net.tcp:";
    }
    #endregion

    #endregion

    #region protected
    #region Configuration Constants

    /// <summary>
    /// Chave da configuração do endereço de conexão com o serviço de comunicação
    /// </summary>
    protected abstract string GetClientConnAddrKey();

    /// <summary>
    /// Chave que refere a key da chave do token para ser usado no Header do http
    /// </summary>
    /// <returns></returns>
    protected string GetTokenKey()
    {
      // Fixed key name, independent of the subclass.
      return ("Token");
    }

    /// <summary>
    /// Returns the known exception under some tests
    /// </summary>
    /// <param name="ex">current exception</param>
    /// <param name="hostAddress">address of remote host</param>
    /// <returns></returns>
    protected virtual Exception GetKnownException(Exception ex, string hostAddress)
    {
      // Communication errors are wrapped with the host address in the message; any other exception
      // is returned unchanged.
      if (NWcfUtils.IsCommunicationException(ex))
      {
        return new Exception(string.Format(Translator.Translate(ServicesClientResources.ErrorOnEstablishingServiceConnection), hostAddress,
                                            ex.Assigned() ? ex.Message : string.Empty), ex);
      }

      //returns unknown error
      return ex;
    }
    #endregion

    #region Mensagens
    /// <summary>
    /// Mensagem padrão caso não encontre o endereço no cache
    /// </summary>
    protected abstract string Msg_EndPointNotFoundException();

    /// <summary>
    /// Mensagem para o evento Closing ao fechar a conexão
    /// </summary>
    protected abstract string Msg_ServiceClosing();

    /// <summary>
    /// Mensagem para o evento Closed ao fechar a conexão
    /// </summary>
    protected abstract string Msg_ServiceClosed();

    /// <summary>
    /// Mensagem para o evento Faulted ao fechar a conexão
    /// </summary>
    protected abstract string Msg_ServiceFaulted();

    #endregion
    #endregion

    #region public
    /// <summary>
    /// Returns the shared instance held by NSingleton for singletonType.
    /// </summary>
    public static singletonType Instance()
    {
      return NSingleton<singletonType>.Instance();
    }
    /// <summary>
    /// Opens only the channels missing from the pool, at least one.
    /// </summary>
    public virtual void Connect(string address = "")
    {
      ConnectToService(address, true);
    }

    public virtual void Disconnect()
    {
      DoDisconnect();
    }

    /// <summary>
    /// Gives current end point address
    /// </summary>
    /// <returns>current end point address</returns>
    public string EndPointAddress()
    {
      // Empty until a ConnectToService call records an address.
      return curAddress;
    }

    /// <summary>
    /// Tells if channel is connected to the server
    /// </summary>
    /// <returns>return true if connected</returns>
    public bool IsReady()
    {
      // Needs an enabled channel and the full pool size; a partly filled pool reports false.
      return GetAnyWcfService().Assigned() && ConnectionCountMet();
    }

    /// <summary>
    /// Checks if are connected and if not connect
    /// </summary>
    /// <returns>True if connected</returns>
    public bool CheckIfConnected()
    {
      // When not ready, opens the shortfall and returns whether the pool is full afterwards.
      return IsReady() ||
             ConnectToService("", true);
    }

    public virtual void Call(NWcfUtils.CallDelegate<T> callDelegate, NWcfUtils.ErrorDelegate errorDlg,
                             bool isDuplex = false, NWcfUtils.MessageDelegate messageHandler = null, byte maxRetries = 2,
                             bool closeConnectionAfterCall = false)
    {
      // A zero maxRetries stays zero; any other value is replaced by the pool size plus one, so 8
      // connections give 9.
      maxRetries = maxRetries == 0 ? (byte)0 : (byte)(GetNumberOfConnections() + 1);

      // Passes ReconnectToCommunicationService as the callback that supplies a channel and
      // DoDisconnect as the one that disconnects; messages and errors are logged before the
      // caller's handlers run.
      NWcfUtils.SynchCall(callDelegate,
                    message =>
                    {
                      NSingleton<NTrace>.Instance().Info(message);
                      if (messageHandler.Assigned()) messageHandler.Invoke(message);
                    }, error =>
                    {
                      NSingleton<NTrace>.Instance().Error(error);
                      errorDlg.Invoke(error);
                    }, isDuplex, () =>
                    {
                      //does nothing
                    },
                    () =>
                    {
                      //it is not always you need a notification
                    }, ReconnectToCommunicationService, () => DoDisconnect(), maxRetries, closeConnectionAfterCall,
                    GetNumberOfConnections()
              );
    }

    public void AsyncCall(NWcfUtils.CallDelegate<T> callDelegate, NWcfUtils.ErrorDelegate errorDlg,
                          NWcfUtils.NotificationDelegate connectionErrDlg, NWcfUtils.MessageDelegate messageHandler = null,
                          bool isDuplex = false, byte maxRetries = 2, bool closeConnectionAfterCall = false)
    {
      try
      {
        // Same retry rule as in Call.
        maxRetries = maxRetries == 0 ? (byte)0 : (byte)(GetNumberOfConnections() + 1);
        NWcfUtils.AsyncCall(callDelegate, message =>
        {
          NSingleton<NTrace>.Instance().Info(message);
          if (messageHandler.Assigned()) messageHandler.Invoke(message);
        }, error =>
        {
          NSingleton<NTrace>.Instance().Error(error);
          errorDlg.Invoke(error);
        }, connectionErrDlg, isDuplex, () =>
        {
          //does nothing
        },
                          () =>
                          {
                            //it is not always you need a notification
                          }, ReconnectToHttpCommunicationService, () => DoDisconnect(), maxRetries, closeConnectionAfterCall,
                          GetNumberOfConnections()
          );
      }
      catch (Exception e)
      {
        // Setup errors go to the error delegate instead of the caller.
        errorDlg.Invoke(e);
      }
    }
    #endregion
    #region Events
    public delegate void ConnectionHandler();
    /// <summary>
    /// Event triggered after connection is opened
    /// </summary>
    public event ConnectionHandler AfterConnect;
    /// <summary>
    /// Event triggered before Connect
    /// </summary>
    public event ConnectionHandler BeforeConnect;
    /// <summary>
    /// Event triggered after disconnect
    /// </summary>
    public event ConnectionHandler AfterDisconnect;
    #endregion
    #region Impl Interfaces
    /// <summary>
    /// Suppressing finalization keeps the finalizer from disconnecting a second time.
    /// </summary>
    public void Dispose()
    {
      Disconnect();
      System.GC.SuppressFinalize(this);
    }

    ~NWcfClientConnectBase()
    {
      try
      {
        Disconnect();
      }
      catch (Exception)
      {
        // Already logged by Internal_TryCloseConnection; an exception here would end the process.
      }
    }
    #endregion
    #region Connection Scaler handlers
    /// <summary>
    /// Running scaler and closer tasks; a null task means it is not running, which is what Init and
    /// Close test.
    /// </summary>
    private Task connectionScaler;
    private Task connectionCloser;
    private CancellationTokenSource connectionScalerTokenSource;
    private CancellationTokenSource connectionCloserTokenSource;
    CancellationToken connectionScalerToken = new CancellationToken();
    CancellationToken connectionCloserToken = new CancellationToken();
    #endregion
    #region Connection Scaler lockers
    /// <summary>
    /// Guards starting and stopping both periodic tasks.
    /// </summary>
    object connectionScalerLocker = new object();
    #endregion
    #region intermediate methods
    /// <summary>
    /// Connects if needed, then hands out the least used enabled channel and raises its count:
    /// counts [2,0,1] return index 1 and leave [2,1,1]. Returns null and an empty host address when
    /// not connected.
    /// </summary>
    ICommunicationObject ReconnectToCommunicationService(out string hostAddress)
    {
      var isConnected = CheckIfConnected();
      hostAddress = isConnected ? EndPointAddress() : string.Empty;
      int index = -1;
      var channel = isConnected ? GetWcfService(out index) as ICommunicationObject : null;

      if (channel.Assigned())
      {
        IncrementService(index);
      }

      return channel;
    }

    /// <summary>
    /// Same selection as ReconnectToCommunicationService; AsyncCall uses this one.
    /// </summary>
    ICommunicationObject ReconnectToHttpCommunicationService(out string hostAddress)
    {
      var isConnected = CheckIfConnected();
      hostAddress = isConnected ? EndPointAddress() : string.Empty;
      int index = -1;
      var channel = isConnected ? GetWcfService(out index) as ICommunicationObject : null;

      if (channel.Assigned())
      {
        IncrementService(index);
      }

      return channel;
    }
    #endregion
  }
}
