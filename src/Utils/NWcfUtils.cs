/*
 * Builds and runs WCF client connections: it reads and normalizes endpoint addresses from
 * settings, creates preset bindings and channel proxies for TCP and HTTP variants, finds services
 * by UDP discovery and reads incoming headers on the service side. SynchCall drives one operation
 * through the caller's delegates: it gets a proxy from the reconnect delegate, runs the code block
 * through InternalCall, retries communication and timeout errors with pauses from RetryIfNeeded,
 * and reports the final error through the error delegate. AsyncCall runs SynchCall on a dedicated
 * thread and records a task for it in a shared list guarded by one lock. AbortAsyncCalls cancels
 * the single shared token, which aborts running calls, then waits for the recorded tasks and
 * empties the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ZENMETRA.Platform.Services.Client.Constants;
using ZENMETRA.Platform.Services.Client.Exceptions;
using ZENMETRA.Platform.Services.Client.Resource;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Settings;

namespace ZENMETRA.Platform.Services.Client.Utils
{
    public static class NWcfUtils
    {
        #region Fields

        /// <summary>
        /// One token source shared by every AsyncCall; nothing in this class replaces it, so once
        /// AbortAsyncCalls cancels it, each later AsyncCall ends as cancelled without running its
        /// code block.
        /// </summary>
        private static CancellationTokenSource cancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Tasks recorded by AsyncCall for AbortAsyncCalls to wait on; finished ones are pruned
        /// only when a new task is stored, and the whole list is emptied after an abort.
        /// </summary>
        private static List<Task> taskList = new List<Task>();

        /// <summary>
        /// Lock object for taskList; StoreTask and AbortAsyncCalls both take it, so no task is
        /// stored while an abort is waiting.
        /// </summary>
        private static object taskListObj = new object();

        #endregion Fields

        #region Delegates

        /// <summary>
        /// Receives the channel, cast to the service interface, and runs the caller's operation on
        /// it.
        /// </summary>
        public delegate void CallDelegate<T>(T proxy);

        public delegate void ErrorDelegate(Exception e);

        public delegate void MessageDelegate(string message);

        public delegate void NotificationDelegate();

        /// <summary>
        /// Supplies a connection for each SynchCall attempt and reports through hostAddress the
        /// host used, which error messages include; returning null counts as a communication
        /// failure and is retried.
        /// </summary>
        public delegate ICommunicationObject ReconnectDelegate(out string hostAddress);

        #endregion Delegates

        #region Public Methods and Operators

        public static string GetEndpointAddress()
        {
            return GetEndpointAddress("ConnectionAddr");
        }

        public static string GetEndpointAddress(string key)
        {
            // The setting is read with an empty default, and a value that is not assigned throws
            // instead of yielding an empty address.
            var address = NAppSettings.ReadSetting(key, "");
            if (address.NotAssigned())
            {
                throw new Exception("Connection address not found. Error reading connection address");
            }
            // An address that names its own scheme (http://, https://) is kept as it is.
            if (!address.StartsWith("net.tcp:") && !address.Contains("://"))
            {
                address = string.Format("net.tcp:{0}", address);
            }
            return address;
        }

        public static string ReplaceRestEndpointAddressToApi(string address)
        {
            if(!address.EndsWith(".svc"))
                return address;
            
            var lastIndexOf = address.LastIndexOf("/");
            // No slash, or only one at the very start, leaves the address as it is.
            if (lastIndexOf < 1)
                return address;

            address = address.Remove(lastIndexOf);
            address += "/api";
            return address;
        }
        /// <summary>
        ///     Provides connection closes with abort if needed.
        /// </summary>
        /// <param name="connection">The proxy</param>
        public static void CloseConnection(ICommunicationObject connection)
        {
            if (connection.Assigned())
            {
                try
                {
                    // Only an opened channel is closed gracefully; one in any other state, such as
                    // Faulted, is aborted, since Close on a faulted channel throws.
                    if (connection.State == CommunicationState.Opened)
                    {
                        connection.Close();
                    }
                    else
                    {
                        connection.Abort();
                    }
                }
                catch
                {
                    // A Close that fails, for example on timeout, falls back to Abort so the
                    // channel is still torn down.
                    connection.Abort();
                }
            }
        }

        public static string FromHeader(string key)
        {
            // Outside a service operation there is no OperationContext, so null is returned.
            if (OperationContext.Current.NotAssigned())
            {
                return null;
            }
            string result = null;
            // Services hosted by WebServiceHost read the HTTP header; others look up a SOAP
            // message header of that name in the empty namespace, giving null when it is absent.
            if (OperationContext.Current.Host is WebServiceHost)
            {
                result = WebOperationContext.Current.IncomingRequest.Headers[key];
            }
            else if (OperationContext.Current.IncomingMessageHeaders.FindHeader(key, string.Empty) > -1)
            {
                result = OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(key, string.Empty);
            }
            return result;
        }

        public static string GetTokenFromHeader()
        {
            var authorization = FromHeader(StringConstants.Authorization);
            if (!authorization.Assigned())
            {
                return null;
            }
            // Strips the word Bearer and surrounding white space, so "Bearer abc123" yields
            // abc123; a header without it is returned trimmed.
            return authorization.Replace(StringConstants.Bearer, string.Empty).Trim();
        }

        public static Uri GetEndpointDiscoveryScopeKey(string key)
        {
            if (key.NotAssigned())
            {
                // Unassigned keys give null.
                return null;
            }
            Uri result;
            if (!Uri.TryCreate(key, UriKind.Absolute, out result))
            {
                return new Uri(string.Format("http://{0}/ZENMETRA/Services", key));
            }
            return result;
        }

        /// <summary>
        /// Probes for services over UDP multicast discovery, blocking until maxResult endpoints
        /// answer or durationInSecond elapses.
        /// </summary>
        public static Collection<EndpointDiscoveryMetadata> FindNWcfServicesByScopes(string[] scopes,
            int maxResult = 100, int durationInSecond = 5)
        {
            using (var client = new DiscoveryClient(new UdpDiscoveryEndpoint()))
            {
                var criteria = new FindCriteria {ScopeMatchBy = FindCriteria.ScopeMatchByExact};
                foreach (var scope in scopes)
                {
                    // Unassigned entries are skipped; the rest are normalized by
                    // GetEndpointDiscoveryScopeKey and must match a service scope exactly.
                    if (scope.Assigned())
                    {
                        criteria.Scopes.Add(GetEndpointDiscoveryScopeKey(scope));
                    }
                }
                criteria.MaxResults = maxResult;
                criteria.Duration = TimeSpan.FromSeconds(durationInSecond);
                var result = client.Find(criteria);
                return new Collection<EndpointDiscoveryMetadata>(result.Endpoints);
            }
        }

        /// <summary>
        /// Builds the TCP binding used by GetChannel and GetChannelForDuplex: 5 second open and
        /// send limits, a 2 second close, no receive timeout, and size and reader quotas at
        /// Int32.MaxValue so large messages are not rejected.
        /// </summary>
        public static NetTcpBinding InitNetTCPBinding(SecurityMode mode = SecurityMode.None, bool portSharing = true,
            bool reliableSession = false)
        {
            var binding = new NetTcpBinding(mode, reliableSession)
            {
                OpenTimeout = TimeSpan.FromSeconds(5),
                CloseTimeout = TimeSpan.FromSeconds(2),
                SendTimeout = TimeSpan.FromSeconds(5),
                MaxReceivedMessageSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                PortSharingEnabled = portSharing,
                ReaderQuotas =
                    new XmlDictionaryReaderQuotas
                    {
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxDepth = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    }
            };
            // Mono's NetTcpBinding has no reliable session: its ReliableSession is null there.
            if (binding.ReliableSession != null)
            {
                binding.ReliableSession.Enabled = reliableSession;
                // Ordered delivery and an unlimited inactivity timeout keep an idle reliable
                // session from being dropped.
                binding.ReliableSession.Ordered = true;
                binding.ReliableSession.InactivityTimeout = TimeSpan.MaxValue;
            }
            return binding;
        }

        public static NetNamedPipeBinding InitNetNamedPipeBinding(
            NetNamedPipeSecurityMode mode = NetNamedPipeSecurityMode.None)
        {
            // Same limits as the TCP binding, for named pipe connections.
            return new NetNamedPipeBinding(mode)
            {
                OpenTimeout = TimeSpan.FromSeconds(5),
                CloseTimeout = TimeSpan.FromSeconds(2),
                SendTimeout = TimeSpan.FromSeconds(5),
                MaxReceivedMessageSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                ReaderQuotas =
                    new XmlDictionaryReaderQuotas
                    {
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxDepth = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    }
            };
        }

        public static BasicHttpBinding InitBasicHttpBinding(BasicHttpSecurityMode mode = BasicHttpSecurityMode.None)
        {
            // The HTTP variants use a 2 second open timeout and a 30 second send timeout, with the
            // same unbounded receive timeout and quotas.
            return new BasicHttpBinding(mode)
            {
                OpenTimeout = TimeSpan.FromSeconds(2),
                CloseTimeout = TimeSpan.FromSeconds(2),
                SendTimeout = TimeSpan.FromSeconds(30),
                MaxReceivedMessageSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                ReaderQuotas =
                    new XmlDictionaryReaderQuotas
                    {
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxDepth = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    }
            };
        }

        public static WSHttpBinding InitWsHttpBinding(SecurityMode mode = SecurityMode.None,
            bool reliableSession = false)
        {
            return new WSHttpBinding(mode, reliableSession)
            {
                OpenTimeout = TimeSpan.FromSeconds(2),
                CloseTimeout = TimeSpan.FromSeconds(2),
                SendTimeout = TimeSpan.FromSeconds(30),
                MaxReceivedMessageSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                ReliableSession = {Enabled = reliableSession, Ordered = true, InactivityTimeout = TimeSpan.MaxValue},
                ReaderQuotas =
                    new XmlDictionaryReaderQuotas
                    {
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxDepth = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    }
            };
        }

        public static WebHttpBinding InitWebHttpBinding(WebHttpSecurityMode mode = WebHttpSecurityMode.None)
        {
            // Used by GetChannelForWebHttp, which adds JSON formatting on top.
            return new WebHttpBinding(mode)
            {
                OpenTimeout = TimeSpan.FromSeconds(2),
                CloseTimeout = TimeSpan.FromSeconds(2),
                SendTimeout = TimeSpan.FromSeconds(30),
                MaxReceivedMessageSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                ReaderQuotas =
                    new XmlDictionaryReaderQuotas
                    {
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxDepth = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    },
                MaxBufferSize = Int32.MaxValue
            };
        }

        public static WSDualHttpBinding InitWsDualHttpBinding(WSDualHttpSecurityMode mode =
            WSDualHttpSecurityMode.None)
        {
            // Used by GetChannelForDuplexWsHttpBinding; only ordering and inactivity of the
            // reliable session are set here.
            return new WSDualHttpBinding(mode)
            {
                OpenTimeout = TimeSpan.FromSeconds(2),
                CloseTimeout = TimeSpan.FromSeconds(2),
                SendTimeout = TimeSpan.FromSeconds(30),
                MaxReceivedMessageSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                ReliableSession = {Ordered = true, InactivityTimeout = TimeSpan.MaxValue},
                ReaderQuotas =
                    new XmlDictionaryReaderQuotas
                    {
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxDepth = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue
                    }
            };
        }

        public static TSrvIntf GetChannel<TSrvIntf>(string address, TimeSpan? operationTimeout = null, 
            SecurityMode security = SecurityMode.None, bool portSharingEnabled = true, IEndpointBehavior clientInspector = null)
        {
            // A new factory is created per call, and the channel comes back in the Created state;
            // InternalCall opens it when asked to check the proxy.
            var f = new ChannelFactory<TSrvIntf>(InitNetTCPBinding(security, portSharingEnabled),
                new EndpointAddress(address));
            if (clientInspector.Assigned())
            {
                // The inspector must be added before GetProxy creates the channel, because the
                // factory applies endpoint behaviors when it opens.
                f.Endpoint.EndpointBehaviors.Add(clientInspector);
            }
            return GetProxy(f, operationTimeout);
        }

        public static TSrvIntf GetChannelForDuplex<TSrvIntf, TCallbackIntf>(TCallbackIntf callback, string address,
            TimeSpan? operationTimeout = null, SecurityMode security = SecurityMode.None, bool portSharingEnabled = true, IEndpointBehavior clientInspector = null)
        {
            // The callback object is wrapped in an InstanceContext so calls from the service are
            // dispatched to it; the TCP binding here is built with reliable session on.
            var df = new DuplexChannelFactory<TSrvIntf>(new InstanceContext(callback),
                InitNetTCPBinding(security, portSharingEnabled, true),
                new EndpointAddress(address));
            if (clientInspector.Assigned())
            {
                df.Endpoint.EndpointBehaviors.Add(clientInspector);
            }
            return GetProxy(df, operationTimeout);
        }

        public static TSrvIntf GetChannelForDuplexWsHttpBinding<TSrvIntf, TCallbackIntf>(TCallbackIntf callback,
            string address, TimeSpan? operationTimeout = null, WSDualHttpSecurityMode security = WSDualHttpSecurityMode.None, IEndpointBehavior clientInspector = null)
        {
            var df = new DuplexChannelFactory<TSrvIntf>(new InstanceContext(callback),
                InitWsDualHttpBinding(security), new EndpointAddress(address));
            if (clientInspector.Assigned())
            {
                df.Endpoint.EndpointBehaviors.Add(clientInspector);
            }
            return GetProxy(df, operationTimeout);
        }

        public static TSrvIntf GetChannelForBasicHttp<TSrvIntf>(string address, TimeSpan? operationTimeout = null,
            BasicHttpSecurityMode security = BasicHttpSecurityMode.None, IEndpointBehavior clientInspector = null)
        {
            var f = new ChannelFactory<TSrvIntf>(InitBasicHttpBinding(security), new EndpointAddress(address));
            if (clientInspector.Assigned())
            {
                f.Endpoint.EndpointBehaviors.Add(clientInspector);
            }
            return GetProxy(f, operationTimeout);
        }

        public static TSrvIntf GetChannelForWebHttp<TSrvIntf>(string address, TimeSpan? operationTimeout = null,
            WebHttpSecurityMode security = WebHttpSecurityMode.None, IEndpointBehavior clientInspector = null)
        {
            var f = new ChannelFactory<TSrvIntf>(InitWebHttpBinding(security), new EndpointAddress(address));
            // Requests and replies are sent as JSON with automatic format selection off, and
            // FaultExceptionEnabled surfaces server errors as FaultException on the client.
            f.Endpoint.Behaviors.Add(new WebHttpBehavior
            {
                DefaultOutgoingRequestFormat = WebMessageFormat.Json,
                DefaultOutgoingResponseFormat = WebMessageFormat.Json,
                AutomaticFormatSelectionEnabled = false,
                FaultExceptionEnabled = true
            });
            if (clientInspector.Assigned())
            {
                f.Endpoint.EndpointBehaviors.Add(clientInspector);
            }
            return GetProxy(f, operationTimeout);
        }

        public static TSrvIntf GetChannelForCustomBinding<TSrvIntf>(Binding customBinding, string address,
            TimeSpan? operationTimeout = null)
        {
            // The caller's binding is used unchanged and no inspector is attached.
            var f = new ChannelFactory<TSrvIntf>(customBinding, new EndpointAddress(address));
            return GetProxy(f, operationTimeout);
        }

        public static string[] FindEndPoints(Type serviceInterfaceType)
        {
            // Discovers endpoints by contract type over UDP with the default search criteria and
            // returns their addresses as strings.
            using (var client = new DiscoveryClient(new UdpDiscoveryEndpoint()))
            {
                var endPoints = client.Find(new FindCriteria(serviceInterfaceType)).Endpoints;
                return endPoints.Select(s => s.Address.Uri.ToString()).ToArray();
            }
        }

        #endregion Public Methods and Operators

        #region Methods

        /// <summary>
        /// Runs the code block on the proxy and returns any exception instead of throwing it, null
        /// on success, so SynchCall can decide whether to retry.
        /// </summary>
        private static Exception InternalCall<ISvcProxy>(ICommunicationObject proxy, CallDelegate<ISvcProxy> codeBlock,
            bool isDuplex, bool checkProxyBeforeAfterCall)
        {
            Exception ex = null;
            try
            {
                // Only non-duplex calls with checkProxyBeforeAfterCall open a new channel first
                // and close it after the block succeeds; duplex channels are neither opened nor
                // closed here.
                if (!isDuplex)
                {
                    if (checkProxyBeforeAfterCall && proxy.State == CommunicationState.Created)
                    {
                        proxy.Open();
                    }
                }
                // A proxy that does not implement ISvcProxy fails this cast, and that exception is
                // returned like any other.
                codeBlock((ISvcProxy) proxy);
                if (!isDuplex)
                {
                    if (checkProxyBeforeAfterCall)
                    {
                        proxy.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                ex = exception;
            }
            return ex;
        }

        /// <summary>
        /// Wraps communication and timeout errors in a localized message naming hostAddress and the
        /// original message, keeping the original as inner exception; other exceptions pass through
        /// unchanged.
        /// </summary>
        private static Exception CheckIfKnownException(Exception ex, string hostAddress)
        {
            if (IsCommunicationException(ex))
            {
                return new Exception(
                    string.Format(
                        Translator.Translate(ServicesClientResources.ErrorOnEstablishingServiceConnection, true),
                        hostAddress, ex.Assigned() ? ex.Message : string.Empty), ex);
            }
            return ex;
        }

        /// <summary>
        /// Called after failed attempt i: while attempts remain, it pauses i - connectionCount
        /// seconds, never below zero, so with connectionCount 1 and maxRetries 3 the pauses after
        /// attempts 0, 1 and 2 are 0, 0 and 1 second.
        /// </summary>
        private static void RetryIfNeeded(MessageDelegate messageHandler, byte maxRetries, int i, int connectionCount)
        {
            if (i < maxRetries)
            {
                double sleep = i < connectionCount ? 0 : checked(i - connectionCount);
                messageHandler(string.Format(Translator.Translate(ServicesClientResources.RetryingInSecs, true), sleep));
                Thread.Sleep(TimeSpan.FromSeconds(sleep));
                return;
            } 
            
            // After the last attempt a give-up message is sent, except when no retries were
            // allowed at all and i is 0.
            if(i > 0)
                messageHandler(
                    Translator.Translate(ServicesClientResources
                        .MaxRetryCountExceeded_CancellinOpr, true));
        }

        private static TSrvIntf GetProxy<TSrvIntf>(ChannelFactory<TSrvIntf> factory, TimeSpan? operationTimeout)
        {
            // When operationTimeout is given it replaces the binding's send timeout for each call
            // on this channel.
            var proxy = factory.CreateChannel();
            if (operationTimeout.Assigned())
            {
                ((IContextChannel)proxy).OperationTimeout = operationTimeout.Value;
            }
            return proxy;
        }

        /// <summary>
        ///     Synchronously calls the service operation.
        /// </summary>
        /// <param name="codeBlock">
        ///     The code to be executed on the service within the protected block.
        /// </param>
        /// <param name="maxRetries">
        ///     Number of retries of the codeBlock when a communication error has occured.
        /// </param>
        /// <exception cref="ArgumentNullException"></exception>
        public static bool SynchCall<ISvcProxy>(CallDelegate<ISvcProxy> codeBlock, MessageDelegate messageHandler,
            ErrorDelegate errorHandler, bool isDuplex, NotificationDelegate beforeExecuteHandler,
            NotificationDelegate afterExecuteHandler, ReconnectDelegate reconnectHandler,
            NotificationDelegate disconnectHandler = null, byte maxRetries = 0, bool closeConAfterCall = true,
            int connectionCount = 1)
        {
            // Checked before any handler runs, so a missing reconnect delegate throws to the
            // caller instead of reaching errorHandler.
            if (reconnectHandler.NotAssigned())
            {
                throw new ArgumentNullException("reconnectHandler");
            }
            Exception ex = null;
            ICommunicationObject proxy = null;
            string hostAddress = string.Empty;
            try
            {
                if (beforeExecuteHandler.Assigned())
                {
                    beforeExecuteHandler();
                }
                // Makes up to maxRetries + 1 attempts, each with a fresh proxy from
                // reconnectHandler; maxRetries 2 means attempts i = 0, 1 and 2.
                for (var i = 0; i <= maxRetries; i = checked (i + 1))
                {
                    try
                    {
                        // Cleared so an error from the previous attempt does not make this attempt
                        // skip InternalCall.
                        ex = null;
                        proxy = reconnectHandler(out hostAddress);
                        if (proxy.NotAssigned())
                        {
                            // A missing proxy is treated as a communication failure so it goes
                            // down the retry path.
                            ex = new CommunicationException();
                        }
                        if (ex.NotAssigned())
                        {
                            ex = InternalCall(proxy, codeBlock, isDuplex, closeConAfterCall);
                        }
                    }
                    catch (Exception exception)
                    {
                        ex = exception;
                    }
                    // Success, or any error other than a communication or timeout failure, ends
                    // the loop at once; only those two kinds are retried.
                    if (ex.NotAssigned() || !IsCommunicationException(ex))
                    {
                        break;
                    }
                    RetryIfNeeded(messageHandler, maxRetries, i, connectionCount);
                }
                // The disconnect handler runs after any failure except exactly
                // NServiceAuthorizationException, and after every call when closeConAfterCall is
                // set.
                if (DisconnectIfNeeded(ex) || closeConAfterCall)
                {
                    if (disconnectHandler.Assigned())
                    {
                        disconnectHandler();
                    }
                }
                if (ex.Assigned())
                {
                    // Rethrown so the catch below reports it through errorHandler, wrapped by
                    // CheckIfKnownException with the last host address.
                    throw ex;
                }
            }
            catch (Exception exception)
            {
                // Exceptions from beforeExecuteHandler, messageHandler or disconnectHandler also
                // land here and make the call return false.
                ex = exception;
                if (errorHandler.Assigned())
                {
                    errorHandler(CheckIfKnownException(exception, hostAddress));
                }
            }
            finally
            {
                // Runs whether the call succeeded, failed or errorHandler itself threw.
                if (afterExecuteHandler.Assigned())
                {
                    afterExecuteHandler();
                }
            }
            // False when the last attempt, or a handler, left an exception.
            return ex.NotAssigned();
        }

        private static void StoreTask(Task task)
        {
            lock (taskListObj)
            {
                // Iterates over a copy so finished tasks can be removed from taskList during the
                // loop, which keeps the list from growing with completed calls.
                taskList.ToList().ForEach(t =>
                {
                    var taskEnded = t.Status == TaskStatus.Canceled || t.Status == TaskStatus.Faulted ||
                                    t.Status == TaskStatus.RanToCompletion;
                    if (taskEnded)
                    {
                        taskList.Remove(t);
                    }
                });
                taskList.Add(task);
            }
        }

        public static bool IsCommunicationException(Exception ex)
        {
            // True for a non-null exception that ActualExceptionIs matches to
            // CommunicationException or TimeoutException; these are the only errors SynchCall
            // retries.
            return ex.Assigned() &&
                   (ex.ActualExceptionIs<CommunicationException>() || ex.ActualExceptionIs<TimeoutException>());
        }

        public static bool DisconnectIfNeeded(Exception ex)
        {
            // Compares the exact type, so a subclass of NServiceAuthorizationException still
            // counts as needing a disconnect; null gives false.
            return ex.Assigned() && ex.GetType() != typeof(NServiceAuthorizationException);
        }

        /// <summary>
        /// Runs SynchCall on a dedicated long-running thread and returns at once; SynchCall's
        /// result is discarded, so outcomes reach the caller only through the handlers.
        /// </summary>
        public static void AsyncCall<ISvcProxy>(CallDelegate<ISvcProxy> codeBlock, MessageDelegate messageHandler,
            ErrorDelegate errorHandler, NotificationDelegate connectionErrorHandler, bool isDuplex,
            NotificationDelegate beforeExecuteHandler, NotificationDelegate afterExecuteHandler,
            ReconnectDelegate reconnectHandler, NotificationDelegate disconnectHandler = null, byte maxRetries = 0,
            bool closeConAfterCall = true, int connectionCount = 1)
        {
            var tcs = new TaskCompletionSource<object>();
            // Uses the shared token, so if it is cancelled before the task starts the delegate
            // never runs.
            var task = Task.Factory.StartNew(delegate
            {
                ErrorDelegate errorRouter = null;
                try
                {
                    // Covers a cancel that happens after the task started but before the call
                    // begins.
                    if (cancellationSource.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled();
                    }
                    else
                    {
                        // Thread.CurrentThread is evaluated when this delegate is created, so a
                        // later cancel aborts this worker thread; disposing the registration after
                        // SynchCall stops a later cancel from reaching it.
                        using (cancellationSource.Token.Register(Thread.CurrentThread.Abort))
                        {
                            if (errorRouter == null)
                            {
                                // With no connectionErrorHandler every error goes to errorHandler;
                                // with one, only communication and timeout errors are reported, to
                                // it alone, and other errors reach neither handler.
                                errorRouter = delegate(Exception error)
                                {
                                    if (connectionErrorHandler.NotAssigned())
                                    {
                                        errorHandler(error);
                                    }
                                    else
                                    {
                                        if (IsCommunicationException(error))
                                        {
                                            connectionErrorHandler();
                                        }
                                    }
                                };
                            }
                            SynchCall(codeBlock, messageHandler, errorRouter, isDuplex, beforeExecuteHandler, afterExecuteHandler, reconnectHandler,
                                disconnectHandler, maxRetries, closeConAfterCall, connectionCount);
                            tcs.SetResult(null);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An abort caused by cancellation arrives as ThreadAbortException and marks
                    // the completion source cancelled rather than faulted.
                    if (cancellationSource.IsCancellationRequested || exception is ThreadAbortException)
                    {
                        tcs.TrySetCanceled();
                    }
                    else
                    {
                        tcs.TrySetException(exception);
                    }
                }
            }, cancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // Stored so AbortAsyncCalls can wait for it: this ends when the call has ended, or when the
            // task was cancelled before it started (Mono never ends a task whose thread was aborted).
            StoreTask(Task.WhenAny(task, tcs.Task));
        }

        /// <summary>
        /// Cancels every in-flight AsyncCall and waits for all recorded tasks before reporting
        /// success; holding the lock blocks StoreTask in the meantime.
        /// </summary>
        public static void AbortAsyncCalls(NotificationDelegate successHandler, ErrorDelegate errorHandler)
        {
            lock (taskListObj)
            {
                try
                {
                    // Cancel(false) runs every registered callback, aborting each running call's
                    // thread, and gathers any callback exceptions into one AggregateException that
                    // goes to errorHandler.
                    cancellationSource.Cancel(false);
                    // The token is already cancelled, so it can't bound the wait.
                    Task.WaitAll(taskList.ToArray());
                    successHandler();
                }
                catch (Exception e)
                {
                    // An OperationCanceledException is treated as a successful abort.
                    if (!(e is OperationCanceledException))
                    {
                        errorHandler(e);
                    }
                    else
                    {
                        successHandler();
                    }
                }
                finally
                {
                    // The list is emptied even when waiting failed, so the next abort does not
                    // wait on these tasks again.
                    taskList.Clear();
                }
            }
        }

        #endregion Methods
    }
}
