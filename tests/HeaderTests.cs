/*
 * Checks the headers that calls carry and how a refused token is handled, over both SOAP and REST.
 * The services echo received headers into CallStatusText as "Name=value; " pairs, and Header
 * parses those pairs. AssertHeaders registers token and security-info handlers on
 * OAuthIdentityManager through WithHandlers and sets the UI culture and ExtraHeaders. It expects a
 * fresh correlation id on every call, the language, the bearer token, the security info and the
 * extra header. A call made with no handler must then throw NServiceAuthorizationException without
 * retrying or disconnecting. Another test hosts ChainingService and expects it to reuse the
 * incoming correlation id and forward the Authorization header downstream. ExtraHeaders and the
 * handlers are process-wide, so every path resets them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZENMETRA.Platform.Services.Client.Base;
using ZENMETRA.Platform.Services.Client.Exceptions;
using ZENMETRA.Platform.Services.Client.Inspectors;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Security.OAuth;
using ZENMETRA.Security.OAuth.Results;
using ZENMETRA.StandInServer;

namespace ZENMETRA.Platform.Services.Client.Tests
{
  class ExtraSoapInspector : NClientMessageInspector
  {
    /// <summary>
    /// The inspectors read the static ExtraHeaders each time they are asked, so a test changes the
    /// extra headers just by assigning that field.
    /// </summary>
    public override Dictionary<string, string> GetExtraHeaderParams() { return HeaderTests.ExtraHeaders; }
  }

  class ExtraWebInspector : NClientMessageWebInspector
  {
    public override Dictionary<string, string> GetExtraHeaderParams() { return HeaderTests.ExtraHeaders; }
  }

  public class AuthorizedTcpConnection : NWcfClientConnectBase<INAuthorizedService, AuthorizedTcpConnection>
  {
    /// <summary>
    /// A pool of one connection means IsReady after a refusal shows that this single connection was
    /// kept.
    /// </summary>
    protected override int GetNumberOfConnections() { return 1; }
    protected override System.ServiceModel.Description.IEndpointBehavior GetClientMessageInspector() { return new ExtraSoapInspector(); }
    protected override string GetClientConnAddrKey() { return "AuthorizedTcpTestAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return null; }
  }

  public class AuthorizedRestConnection : NWcfClientConnectWebHttpBindingBase<INAuthorizedService, AuthorizedRestConnection>
  {
    protected override int GetNumberOfConnections() { return 1; }
    protected override System.ServiceModel.Description.IEndpointBehavior GetClientMessageInspector() { return new ExtraWebInspector(); }
    protected override string GetClientConnAddrKey() { return "AuthorizedRestTestAddr"; }
    protected override string Msg_EndPointNotFoundException() { return "not found"; }
    protected override string Msg_ServiceClosing() { return null; }
    protected override string Msg_ServiceClosed() { return null; }
    protected override string Msg_ServiceFaulted() { return null; }
  }

  /// <summary>A service whose operation calls the stand-in server on, inside its own request.</summary>
  public class ChainingService : INService
  {
    /// <summary>
    /// Runs inside an incoming request and calls the HeaderServerFixture's TCP service through a
    /// new connection. Any error is turned into the result instead of being thrown.
    /// </summary>
    public NServiceCallResult TestConnection()
    {
      var downstream = new TcpConnection();
      downstream.Connect("net.tcp://127.0.0.1:9301/Test/Service");
      NServiceCallResult result = null;
      downstream.Call(proxy => result = proxy.TestConnection(), error => result = new NServiceCallResult(error));
      downstream.Disconnect();
      // The answer has the form "incoming <id> downstream <downstream text>", which the chaining
      // test parses. FromHeader reads the correlation id of the incoming request.
      return new NServiceCallResult(NServiceCallStatus.OK, "incoming " + NWcfUtils.FromHeader("CorrelationId") + " downstream " + result.CallStatusText);
    }
  }

  public class HeaderServerFixture : ServerFixture
  {
    public HeaderServerFixture() : base(new StandInServer.StandInServer
    {
      NetTcpAddress = "net.tcp://127.0.0.1:9301/Test/Service",
      AuthorizedAddress = "net.tcp://127.0.0.1:9302/Test/Authorized",
      AuthorizedRestAddress = "http://127.0.0.1:9303/Test/Authorized/api",
      AcceptedToken = "good-token"
    })
    {
    }
  }

  /// <summary>The token and security-info handlers are process-wide: only this class sets them.</summary>
  public class HeaderTests : IClassFixture<HeaderServerFixture>
  {
    /// <summary>
    /// Shared by the inspectors and every test in this class, and set back to null in finally
    /// blocks so no later call picks up stale headers.
    /// </summary>
    public static Dictionary<string, string> ExtraHeaders;

    private static string Header(string text, string name)
    {
      // The name must sit at the start of the text or after "; ", so it cannot match the tail of a
      // longer name. For example, "CorrelationId=abc; Lang=English" with the name "Lang" gives
      // "English". A missing name gives null.
      var match = Regex.Match(text, "(^|; )" + name + "=([^;]*)");
      return match.Success ? match.Groups[2].Value : null;
    }

    private static void WithHandlers(string token, Action action)
    {
      // Two new GUIDs, which the echoed AuthenticationSecurityInfo header is expected to show as
      // "id|secret".
      var secret = new OAuthSecurityInfoResult { SecurityId = Guid.NewGuid(), SecuritySecret = Guid.NewGuid() };
      Func<OAuthTokenResult> onToken = () => new OAuthTokenResult { AccessToken = token };
      Func<OAuthSecurityInfoResult> onSecurityInfo = () => secret;
      OAuthIdentityManager.OnGetToken += onToken;
      OAuthIdentityManager.OnGetSecurityInfo += onSecurityInfo;
      try
      {
        action();
      }
      finally
      {
        // The handlers are removed in finally so that a failing action cannot leave them
        // registered for the rest of the process.
        OAuthIdentityManager.OnGetToken -= onToken;
        OAuthIdentityManager.OnGetSecurityInfo -= onSecurityInfo;
      }
    }

    private static void AssertHeaders(Func<NServiceCallResult> call)
    {
      var culture = Thread.CurrentThread.CurrentUICulture;
      // The pt-BR UI culture is expected to show up as Lang=Portuguese.
      Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
      ExtraHeaders = new Dictionary<string, string> { { "Tenant", "north" } };
      try
      {
        string first = null, second = null, securityInfo = null;
        WithHandlers("good-token", () =>
        {
          // Two calls, so the test can show that each call gets a new correlation id.
          first = call().CallStatusText;
          second = call().CallStatusText;
          securityInfo = Header(first, "AuthenticationSecurityInfo");
        });
        Assert.True(Guid.TryParse(Header(first, "CorrelationId"), out _));
        Assert.NotEqual(Header(first, "CorrelationId"), Header(second, "CorrelationId"));
        Assert.Equal("Portuguese", Header(first, "Lang"));
        Assert.Equal("Bearer good-token", Header(first, "Authorization"));
        Assert.Matches("^[0-9a-f-]{36}\\|[0-9a-f-]{36}$", securityInfo);
        Assert.Equal("north", Header(first, "Tenant"));
        ExtraHeaders = null;
        // This call runs outside WithHandlers, so no token handler is registered. The server,
        // which accepts only "good-token", refuses it.
        var refused = Assert.Throws<NServiceAuthorizationException>(() => call());
        Assert.Equal("The bearer token was refused", refused.Message);
      }
      finally
      {
        Thread.CurrentThread.CurrentUICulture = culture;
        ExtraHeaders = null;
      }
    }

    private static NServiceCallResult Call<T>(NWcfClientConnectBase<INAuthorizedService, T> connection, Func<INAuthorizedService, NServiceCallResult> operation) where T : new()
    {
      NServiceCallResult result = null;
      Exception failure = null;
      var messages = 0;
      // The retry-message counter stays at zero and IsReady stays true, which shows the refusal
      // was neither retried nor disconnected. The failure is rethrown so Assert.Throws in the
      // caller sees it.
      connection.Call(proxy => result = operation(proxy), error => failure = error, false, message => messages++);
      Assert.Equal(0, messages);
      Assert.True(connection.IsReady());
      if (failure != null)
      {
        throw failure;
      }
      return result;
    }

    [Fact]
    public void SoapCallsCarryTheHeadersAndARefusalRaisesTheAuthorizationErrorWithoutRetryOrDisconnect()
    {
      var connection = new AuthorizedTcpConnection();
      AssertHeaders(() => Call(connection, proxy => proxy.TestConnection()));
      connection.Disconnect();
    }

    [Fact]
    public void RestCallsCarryTheHeadersAndARefusalRaisesTheAuthorizationErrorWithoutRetryOrDisconnect()
    {
      var connection = new AuthorizedRestConnection();
      AssertHeaders(() => Call(connection, proxy => proxy.Ping()));
      connection.Disconnect();
    }

    [Fact]
    public void ChainedCallReusesTheIncomingCorrelationIdAndForwardsTheBearerToken()
    {
      var host = new ServiceHost(typeof(ChainingService));
      // Hosts ChainingService in-process on the library's net.tcp binding, so its operation runs
      // with a real incoming request context.
      host.AddServiceEndpoint(typeof(INService), NWcfUtils.InitNetTCPBinding(), "net.tcp://127.0.0.1:9304/Test/Chaining");
      host.Open();
      try
      {
        // The Authorization header is supplied through ExtraHeaders, not through a token handler.
        // The incoming request then carries a bearer that the chaining service should forward.
        ExtraHeaders = new Dictionary<string, string> { { "Authorization", "Bearer incoming-token" } };
        // The channel uses ExtraSoapInspector, so the call carries ExtraHeaders.
        var proxy = NWcfUtils.GetChannel<INService>("net.tcp://127.0.0.1:9304/Test/Chaining", null, SecurityMode.None, true, new ExtraSoapInspector());
        var text = proxy.TestConnection().CallStatusText;
        var incoming = Regex.Match(text, "^incoming (\\S+) downstream ").Groups[1].Value;
        // Twelve is the length of " downstream ". The Substring keeps only the downstream echo,
        // and that echo's CorrelationId must equal the incoming one.
        Assert.Equal(incoming, Header(text.Substring(text.IndexOf(" downstream ") + 12), "CorrelationId"));
        // Authorization appears only in the downstream echo, so finding it there shows the
        // incoming bearer was forwarded.
        Assert.Contains("Authorization=Bearer incoming-token", text);
        ((ICommunicationObject)proxy).Abort();
      }
      finally
      {
        ExtraHeaders = null;
        host.Abort();
      }
    }

    [Fact]
    public void WithoutATokenHandlerNoAuthorizationIsSent()
    {
      NServiceCallResult result = null;
      var connection = new TcpConnection();
      connection.Connect("net.tcp://127.0.0.1:9301/Test/Service");
      connection.Call(proxy => result = proxy.TestConnection(), error => Assert.Null(error));
      // No token handler is registered here, so Header finds no Authorization pair and returns
      // null.
      Assert.Null(Header(result.CallStatusText, "Authorization"));
      connection.Disconnect();
    }
  }
}
