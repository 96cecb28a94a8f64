/*
 * Concrete connection and callback subclasses for the tests. They fix the settings key, pool size,
 * binding details and message texts that the library base classes ask for. TcpConnection and
 * DuplexConnection count AfterConnect, and TcpConnection also AfterDisconnect, through the base
 * classes' events, and the tests read those counts. DuplexConnection creates its callbacks through
 * CreateCallback, which hooks each new callback's watchdog event. DuplexCallback counts heartbeats
 * before passing them to its base class.
 */
using System;
using System.Threading;
using System.ServiceModel.Channels;
using ZENMETRA.Platform.Services.Client.Base;
using ZENMETRA.Platform.Services.Client.SharedTypes;

namespace ZENMETRA.Platform.Services.Client.Tests
{
  /// <summary>Connection subclasses as a caller writes them, each reading its own settings key.</summary>
  public class TcpConnection : NWcfClientConnectBase<INService, TcpConnection>
  {
    /// <summary>
    /// A public field, so a test can point the connection at another settings entry before
    /// connecting. GetClientConnAddrKey returns it.
    /// </summary>
    public string Key = "TcpTestAddr";
    public int AfterConnectCount;
    public int AfterDisconnectCount;

    /// <summary>
    /// The handlers are attached in the constructor, so every connect and disconnect the base class
    /// reports is counted from the first Connect on.
    /// </summary>
    public TcpConnection()
    {
      AfterConnect += () => AfterConnectCount++;
      AfterDisconnect += () => AfterDisconnectCount++;
    }

    /// <summary>
    /// Two pooled connections, which is why a plain Connect leaves AfterConnectCount at 2.
    /// </summary>
    protected override int GetNumberOfConnections() { return 2; }
    protected override string GetClientConnAddrKey() { return Key; }
    protected override string Msg_EndPointNotFoundException() { return "not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return null; }
  }

  public class HttpConnection : NWcfClientConnectHttpBindingBase<INService, HttpConnection>
  {
    protected override string GetClientConnAddrKey() { return "HttpTestAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return null; }
  }

  public class RestConnection : NWcfClientConnectWebHttpBindingBase<INDependencyEnabledRestService, RestConnection>
  {
    protected override string GetClientConnAddrKey() { return "RestTestAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return null; }
  }

  public class CustomConnection : NWcfClientConnectCustomBindingBase<INService, CustomConnection>
  {
    /// <summary>
    /// Matches the net.tcp address read from TcpTestAddr, so this connection reaches the same
    /// service as TcpConnection through a custom binding.
    /// </summary>
    protected override string GetProtocolPrefix() { return "net.tcp:"; }
    protected override Binding GetCustomBinding()
    {
      return new CustomBinding(new BinaryMessageEncodingBindingElement(), new TcpTransportBindingElement());
    }
    protected override string GetClientConnAddrKey() { return "TcpTestAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return null; }
  }

  public class DuplexCallback : NWcfCallbackHandlerBase, INServiceCallback
  {
    public int IsAliveCount;

    void INServiceCallback.IsAlive()
    {
      // Interlocked, because callbacks arrive on other threads than the test reading the count.
      // The base IsAlive still runs afterwards.
      Interlocked.Increment(ref IsAliveCount);
      IsAlive();
    }
  }

  public class DuplexConnection : NWcfClientConnectDuplexBase<INDuplexService, DuplexCallback, DuplexConnection>
  {
    public string Key = "DuplexTestAddr";
    public int AfterConnectCount, CheckAliveExpiredCount;

    public DuplexConnection()
    {
      AfterConnect += () => Interlocked.Increment(ref AfterConnectCount);
    }

    /// <summary>
    /// Exposes the callback that CallbackRef currently returns, so tests can read its heartbeat
    /// count.
    /// </summary>
    public DuplexCallback Callback { get { return CallbackRef(); } }

    protected override DuplexCallback CreateCallback()
    {
      // Every callback the base class creates gets the CheckAliveExpired handler, so watchdog
      // expiries are counted across reconnects.
      var callback = base.CreateCallback();
      callback.CheckAliveExpired += () => Interlocked.Increment(ref CheckAliveExpiredCount);
      return callback;
    }

    /// <summary>
    /// Maps the base class's subscribe step onto the service's Subscribe operation.
    /// </summary>
    protected override NSubscribeResult SubscribeClient(INDuplexService proxy, string subscriberInfo) { return proxy.Subscribe(subscriberInfo); }
    protected override string GetClientConnAddrKey() { return Key; }
    protected override string Msg_EndPointNotFoundException() { return "not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return null; }
  }
}
