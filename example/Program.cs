// The library's example: subclasses its connection classes as a caller would, and calls the
// stand-in server (stubs/StandInServer) at the addresses in App.config.
// Usage: mono ZENMETRA.Example.exe <insert|delete|update|truncate> <table> <changed items as a JSON array>
using System;
using System.ServiceModel;
using System.Threading;
using ZENMETRA.Common.Utils.Settings;
using ZENMETRA.Platform.Services.Client;
using ZENMETRA.Platform.Services.Client.Base;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Attributes;
using ZENMETRA.Security.OAuth;
using ZENMETRA.Security.OAuth.Results;

namespace ZENMETRA.Example
{
  /// <summary>
  /// Each connection class passes itself as the last type argument of its base, which is how
  /// Instance() in Main returns that class. The overrides supply only the settings key of the
  /// address and the texts for endpoint and channel events, and return null where a class has no
  /// text.
  /// </summary>
  public class ServiceConnection : NWcfClientConnectBase<INService, ServiceConnection>
  {
    protected override string GetClientConnAddrKey() { return "ServiceConnectionAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "Service address not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return "Service connection faulted"; }
  }

  /// <summary>
  /// This has the same shape as ServiceConnection, but uses the web HTTP base and is typed on the
  /// REST contract whose Ping and ChangeOccuredWithTableName Main calls.
  /// </summary>
  public class RestConnection : NWcfClientConnectWebHttpBindingBase<INDependencyEnabledRestService, RestConnection>
  {
    protected override string GetClientConnAddrKey() { return "RestConnectionAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "REST address not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return "REST connection faulted"; }
  }

  /// <summary>The service's contract whose connections need authorization, as the client declares it.</summary>
  [ServiceContract(Namespace = Namespaces.Services, Name = "INAuthorizedService")]
  [AuthorizationControlledConnect]
  public interface INAuthorizedService : INRestService
  {
  }

  /// <summary>Supplies the application's token from the setting that GetTokenKey names.</summary>
  public class AuthorizedConnection : NWcfClientConnectBase<INAuthorizedService, AuthorizedConnection>
  {
    public AuthorizedConnection()
    {
      // OnGetToken is static, so each instance built adds one more handler. The token setting is
      // read each time the event fires, and a missing setting gives an empty string, never null.
      OAuthIdentityManager.OnGetToken += () => new OAuthTokenResult { AccessToken = NAppSettings.ReadSetting(GetTokenKey(), "") };
    }

    protected override int GetNumberOfConnections() { return 1; }
    protected override string GetClientConnAddrKey() { return "AuthorizedConnectionAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "Authorized service address not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return "Authorized service connection faulted"; }
  }

  /// <summary>Prints the first heartbeat, then keeps the base class's watchdog going.</summary>
  public class ExampleCallback : NWcfCallbackHandlerBase, INServiceCallback
  {
    /// <summary>
    /// This starts unset and is never reset, so only the first heartbeat changes it; Main waits on
    /// it after subscribing.
    /// </summary>
    public static readonly ManualResetEvent FirstIsAlive = new ManualResetEvent(false);

    /// <summary>
    /// The base class's IsAlive runs first, keeping its watchdog going, and only then does the
    /// event release Main.
    /// </summary>
    void INServiceCallback.IsAlive()
    {
      IsAlive();
      FirstIsAlive.Set();
    }
  }

  public class DuplexConnection : NWcfClientConnectDuplexBase<INDuplexService, ExampleCallback, DuplexConnection>
  {
    /// <summary>
    /// Main reads the Subscription id and ClientValidationTimeoutSecs from the result this passes
    /// through.
    /// </summary>
    protected override NSubscribeResult SubscribeClient(INDuplexService proxy, string subscriberInfo) { return proxy.Subscribe(subscriberInfo); }
    protected override string GetClientConnAddrKey() { return "DuplexConnectionAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "Duplex address not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return "Duplex connection faulted"; }
  }

  public static class Program
  {
    public static int Main(string[] args)
    {
      // Main needs exactly three arguments, or it prints the usage and exits with code 2. Only the
      // server checks the arguments' contents, in the REST call below.
      if (args.Length != 3)
      {
        Console.WriteLine("Usage: ZENMETRA.Example.exe <insert|delete|update|truncate> <table> <changed items as a JSON array>");
        return 2;
      }
      NWcfUtils.ErrorDelegate onError = error => Console.WriteLine("Error: " + error.Message);

      // Each connection here is opened with Connect, used through Call with onError, and closed
      // with Disconnect before the next one is used.
      var service = ServiceConnection.Instance();
      service.Connect();
      service.Call(proxy => Print("TestConnection over net.tcp", proxy.TestConnection()), onError);
      service.Disconnect();

      var rest = RestConnection.Instance();
      rest.Connect();
      Console.WriteLine("REST address: " + rest.EndPointAddress());
      rest.Call(proxy => Print("Ping over REST", proxy.Ping()), onError);
      rest.Call(proxy => Print("ChangeOccuredWithTableName over REST", proxy.ChangeOccuredWithTableName(args[0], args[1], args[2])), onError);
      rest.Disconnect();

      var authorized = AuthorizedConnection.Instance();
      authorized.Call(proxy => Print("TestConnection on the authorization-controlled contract", proxy.TestConnection()), onError);
      authorized.Disconnect();

      var duplex = DuplexConnection.Instance();
      duplex.Connect();
      var subscription = duplex.Subscribe("example");
      Print("Subscribe over duplex net.tcp", subscription);
      Console.WriteLine("Subscription: " + subscription.Subscription);
      // This waits three validation timeouts plus one second. With the server's default of 10,
      // that is 31 seconds, while the server's heartbeat timer, unless given its own interval,
      // fires every 10 seconds.
      Console.WriteLine(ExampleCallback.FirstIsAlive.WaitOne(TimeSpan.FromSeconds(3 * subscription.ClientValidationTimeoutSecs + 1))
        ? "IsAlive heartbeat received from the server" : "No heartbeat from the server");
      // Mono's duplex channel waits out its close timeout (a minute) before the library aborts it.
      Console.WriteLine("Disconnecting the duplex connection");
      duplex.Disconnect();
      return 0;
    }

    private static void Print(string operation, NServiceCallResult result)
    {
      Console.WriteLine("{0}: {1} {2}", operation, result.CallStatus, result.CallStatusText);
    }
  }
}
