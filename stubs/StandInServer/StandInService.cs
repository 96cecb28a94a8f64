// Stand-in for the maker's services: one service class for the library's shared contracts,
// answering from its input and the headers it receives.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using Newtonsoft.Json.Linq;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Platform.Services.Client;
using ZENMETRA.Platform.Services.Client.Constants;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Attributes;
using ZENMETRA.Security.OAuth.Results;

namespace ZENMETRA.StandInServer
{
  /// <summary>A contract whose connections need authorization.</summary>
  [ServiceContract(Namespace = Namespaces.Services, Name = "INAuthorizedService")]
  [AuthorizationControlledConnect]
  public interface INAuthorizedService : INRestService
  {
  }

  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
  public class StandInService : INDependencyEnabledRestService, INDuplexService, INAuthorizedService
  {
    private static readonly string[] OperationTypes = { "insert", "delete", "update", "truncate" };
    private readonly ConcurrentDictionary<string, INServiceCallback> subscribers = new ConcurrentDictionary<string, INServiceCallback>();
    private readonly int clientValidationTimeoutSecs;
    private readonly string acceptedToken;

    public StandInService(int clientValidationTimeoutSecs, string acceptedToken)
    {
      this.clientValidationTimeoutSecs = clientValidationTimeoutSecs;
      this.acceptedToken = acceptedToken;
    }

    public NServiceCallResult TestConnection()
    {
      return Answer();
    }

    public NServiceCallResult Ping()
    {
      return Answer();
    }

    /// <summary>A small JSON document listing the contract's operations.</summary>
    public Stream GetSwaggerJSon()
    {
      var contract = typeof(INDependencyEnabledRestService);
      var operations = new[] { contract }.Concat(contract.GetInterfaces())
        .SelectMany(type => type.GetMethods())
        .Where(method => method.IsDefined(typeof(OperationContractAttribute), false))
        .Select(method =>
        {
          var invoke = (WebInvokeAttribute)Attribute.GetCustomAttribute(method, typeof(WebInvokeAttribute));
          return new { name = method.Name, method = invoke.Assigned() ? invoke.Method : null, path = invoke.Assigned() ? invoke.UriTemplate : null };
        });
      WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
      var json = NSerializer.JSONSimple.Serialize(new { swagger = "2.0", info = new { title = contract.Name }, operations });
      return new MemoryStream(Encoding.UTF8.GetBytes(json));
    }

    public NServiceCallResult ChangeOccuredWithSubscriberId(string operationtype, string subscriberid, string changeditems)
    {
      Guid subscriber;
      if (!Guid.TryParse(subscriberid, out subscriber))
      {
        throw new ArgumentException(string.Format("subscriberid '{0}' is not a GUID", subscriberid));
      }
      return Changed(operationtype, "subscriber " + subscriber, changeditems);
    }

    public NServiceCallResult ChangeOccuredWithTableName(string operationtype, string table, string changeditems)
    {
      if (table.NotAssigned())
      {
        throw new ArgumentException("table is empty");
      }
      return Changed(operationtype, "table " + table, changeditems);
    }

    /// <summary>Keeps the caller's callback channel under a new subscription id.</summary>
    public NSubscribeResult Subscribe(string subscriberInfo)
    {
      if (subscriberInfo.NotAssigned())
      {
        throw new ArgumentException("subscriberInfo is empty");
      }
      var subscription = Guid.NewGuid().ToString();
      subscribers[subscription] = OperationContext.Current.GetCallbackChannel<INServiceCallback>();
      return new NSubscribeResult(subscription, clientValidationTimeoutSecs);
    }

    /// <summary>Calls IsAlive on every subscriber; one whose callback fails is dropped.</summary>
    public void SendHeartbeats()
    {
      foreach (var subscriber in subscribers.ToArray())
      {
        try
        {
          subscriber.Value.IsAlive();
        }
        catch (Exception)
        {
          INServiceCallback dropped;
          subscribers.TryRemove(subscriber.Key, out dropped);
        }
      }
    }

    public void CloseSubscribers()
    {
      foreach (var subscription in subscribers.Keys.ToArray())
      {
        INServiceCallback subscriber;
        if (subscribers.TryRemove(subscription, out subscriber))
        {
          try
          {
            subscriber.CloseService();
          }
          catch (Exception)
          {
            // A subscriber that is already gone needs no close.
          }
        }
      }
    }

    private static NServiceCallResult Changed(string operationtype, string target, string changeditems)
    {
      if (!OperationTypes.Contains(operationtype))
      {
        throw new ArgumentException(string.Format("operationtype '{0}' is not one of {1}", operationtype, string.Join(", ", OperationTypes)));
      }
      JArray items;
      try
      {
        items = JArray.Parse(changeditems ?? string.Empty);
      }
      catch (Exception ex)
      {
        throw new ArgumentException("changeditems is not a JSON array: " + ex.Message);
      }
      return new NServiceCallResult(NServiceCallStatus.OK, string.Format("{0} of {1} item(s) on {2}", operationtype, items.Count, target));
    }

    /// <summary>
    /// OK, naming every request header as NWcfUtils.FromHeader reads it. On the
    /// authorization-controlled contract the bearer token is checked first, and the reply carries
    /// the AuthenticationResult.
    /// </summary>
    private NServiceCallResult Answer()
    {
      var context = OperationContext.Current;
      var isRest = context.Host is WebServiceHost;
      var names = isRest
        ? WebOperationContext.Current.IncomingRequest.Headers.AllKeys
        : context.IncomingMessageHeaders.Where(header => header.Namespace.Length == 0).Select(header => header.Name).ToArray();
      var text = string.Join("; ", names.Select(name => name + "=" + NWcfUtils.FromHeader(name)));
      if (IsAuthorizationControlled(context))
      {
        var authorized = acceptedToken.Assigned() && NWcfUtils.GetTokenFromHeader() == acceptedToken;
        var result = new OAuthTokenResult
        {
          ResultType = authorized ? OAuthResultTypes.Success : OAuthResultTypes.Refused,
          ResultMessage = authorized ? "Authorized" : "The bearer token was refused"
        };
        var json = NSerializer.JSONSimple.Serialize(result);
        if (isRest)
        {
          WebOperationContext.Current.OutgoingResponse.Headers[StringConstants.AuthenticationResult] = Uri.EscapeDataString(json);
        }
        else
        {
          context.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(StringConstants.AuthenticationResult, string.Empty, json));
        }
        if (!authorized)
        {
          return new NServiceCallResult(NServiceCallStatus.Error, result.ResultMessage);
        }
      }
      return new NServiceCallResult(NServiceCallStatus.OK, text);
    }

    private static bool IsAuthorizationControlled(OperationContext context)
    {
      var dispatcher = context.EndpointDispatcher;
      return context.Host.Description.Endpoints
        .Where(endpoint => endpoint.Contract.Name == dispatcher.ContractName && endpoint.Contract.Namespace == dispatcher.ContractNamespace)
        .Any(endpoint => endpoint.Contract.ContractType.IsDefined(typeof(AuthorizationControlledConnectAttribute), true));
    }
  }
}
