// Stand-in server: hosts one StandInService, in place of the maker's services, over net.tcp
// (INDependencyEnabledRestService, which is an INService, the duplex INDuplexService and the
// authorization-controlled contract), basic HTTP
// (INService) and REST (INDependencyEnabledRestService and the authorization-controlled contract).
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;

namespace ZENMETRA.StandInServer
{
  /// <summary>
  /// Set the addresses and options, then Start. An unassigned address leaves that endpoint out;
  /// each net.tcp endpoint has a port of its own, as Mono's net.tcp listeners don't share one.
  /// </summary>
  public class StandInServer : IDisposable
  {
    /// <summary>
    /// Mono's hosting isn't thread-safe (its HTTP listener table, its configuration reading):
    /// servers in one process start and stop one at a time.
    /// </summary>
    private static readonly object hostingLock = new object();
    private readonly List<ServiceHost> hosts = new List<ServiceHost>();
    private Timer heartbeat;

    public StandInServer()
    {
      ClientValidationTimeoutSecs = 10;
    }

    public string NetTcpAddress { get; set; }
    public string DuplexAddress { get; set; }
    public string AuthorizedAddress { get; set; }
    public string HttpAddress { get; set; }
    /// <summary>REST addresses end in "/api"; neither may lie under the other.</summary>
    public string RestAddress { get; set; }
    public string AuthorizedRestAddress { get; set; }
    /// <summary>The timeout that Subscribe answers, in seconds.</summary>
    public int ClientValidationTimeoutSecs { get; set; }
    /// <summary>Seconds between IsAlive calls; the client validation timeout when not set.</summary>
    public int HeartbeatIntervalSecs { get; set; }
    /// <summary>The one bearer token that the authorization-controlled contract accepts.</summary>
    public string AcceptedToken { get; set; }
    /// <summary>The SOAP faults then carry an ExceptionDetail.</summary>
    public bool IncludeExceptionDetails { get; set; }

    public StandInService Service { get; private set; }

    public void Start()
    {
      lock (hostingLock)
      {
        Service = new StandInService(ClientValidationTimeoutSecs, AcceptedToken);
        var host = new ServiceHost(Service);
        AddEndpoint(host, typeof(INDependencyEnabledRestService), NWcfUtils.InitNetTCPBinding(), NetTcpAddress);
        AddEndpoint(host, typeof(INDuplexService), NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, true), DuplexAddress);
        AddEndpoint(host, typeof(INAuthorizedService), NWcfUtils.InitNetTCPBinding(), AuthorizedAddress);
        AddEndpoint(host, typeof(INService), NWcfUtils.InitBasicHttpBinding(), HttpAddress);
        host.Description.Behaviors.Add(new NServiceErrorBehaviour { IncludeExceptionDetails = IncludeExceptionDetails });
        Open(host);
        var restHost = new WebServiceHost(Service);
        AddEndpoint(restHost, typeof(INDependencyEnabledRestService), NWcfUtils.InitWebHttpBinding(), RestAddress);
        AddEndpoint(restHost, typeof(INAuthorizedService), NWcfUtils.InitWebHttpBinding(), AuthorizedRestAddress);
        restHost.Description.Behaviors.Add(new NRestServiceErrorBehaviour());
        Open(restHost);
        var period = TimeSpan.FromSeconds(HeartbeatIntervalSecs > 0 ? HeartbeatIntervalSecs : ClientValidationTimeoutSecs);
        heartbeat = new Timer(state => Service.SendHeartbeats(), null, period, period);
      }
    }

    /// <summary>Subscribers get CloseService before the hosts close.</summary>
    public void Stop()
    {
      if (heartbeat.Assigned())
      {
        heartbeat.Dispose();
        heartbeat = null;
      }
      Service.CloseSubscribers();
      lock (hostingLock)
      {
        foreach (var host in hosts)
        {
          try
          {
            host.Close(TimeSpan.FromSeconds(2));
          }
          catch (Exception)
          {
            host.Abort();
          }
        }
        hosts.Clear();
      }
    }

    public void Dispose()
    {
      Stop();
    }

    private static void AddEndpoint(ServiceHost host, Type contract, System.ServiceModel.Channels.Binding binding, string address)
    {
      if (address.Assigned())
      {
        var endpoint = host.AddServiceEndpoint(contract, binding, address);
        if (host is WebServiceHost)
        {
          endpoint.Behaviors.Add(new WebHttpBehavior());
        }
      }
    }

    private void Open(ServiceHost host)
    {
      if (host.Description.Endpoints.Count == 0)
      {
        return;
      }
      host.Open();
      hosts.Add(host);
      foreach (var endpoint in host.Description.Endpoints)
      {
        Console.WriteLine("{0} at {1}", endpoint.Contract.Name, endpoint.Address.Uri);
      }
    }
  }
}
