// The library's example: subclasses its connection classes as a caller would, and calls the
// stand-in server (stubs/StandInServer) at the addresses in App.config.
// Usage: mono ZENMETRA.Example.exe <insert|delete|update|truncate> <table> <changed items as a JSON array>
using System;
using ZENMETRA.Platform.Services.Client.Base;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;

namespace ZENMETRA.Example
{
  public class ServiceConnection : NWcfClientConnectBase<INService, ServiceConnection>
  {
    protected override string GetClientConnAddrKey() { return "ServiceConnectionAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "Service address not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return "Service connection faulted"; }
  }

  public class RestConnection : NWcfClientConnectWebHttpBindingBase<INDependencyEnabledRestService, RestConnection>
  {
    protected override string GetClientConnAddrKey() { return "RestConnectionAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "REST address not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return "REST connection faulted"; }
  }

  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length != 3)
      {
        Console.WriteLine("Usage: ZENMETRA.Example.exe <insert|delete|update|truncate> <table> <changed items as a JSON array>");
        return 2;
      }
      NWcfUtils.ErrorDelegate onError = error => Console.WriteLine("Error: " + error.Message);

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
      return 0;
    }

    private static void Print(string operation, NServiceCallResult result)
    {
      Console.WriteLine("{0}: {1} {2}", operation, result.CallStatus, result.CallStatusText);
    }
  }
}
