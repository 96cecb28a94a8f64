/*
 * Tests of the connection subclasses against one ServerFixture, which xUnit creates once for the
 * class and disposes after it. The fixture starts its server in the constructor and stops it in
 * Dispose. Its TCP, HTTP and REST addresses are the ones the test subclasses read from settings.
 * The tests cover pooled calls and partial reconnection, retries that end in the error delegate,
 * and errors from background calls. They also cover the HTTP, REST and custom bindings, and the
 * REST and SOAP error behaviours answering with the service's message.
 */
using System;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Xunit;
using ZENMETRA.Platform.Services.Client.Base;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;

namespace ZENMETRA.Platform.Services.Client.Tests
{
  public class ServerFixture : IDisposable
  {
    public readonly StandInServer.StandInServer Server;

    public ServerFixture() : this(new StandInServer.StandInServer
    {
      NetTcpAddress = "net.tcp://127.0.0.1:9101/Test/Service",
      HttpAddress = "http://127.0.0.1:9104/Test/Service",
      RestAddress = "http://127.0.0.1:9105/Test/api"
    })
    {
    }

    /// <summary>
    /// Subclasses such as HeaderServerFixture pass in a server with other addresses. Starting it
    /// here makes it listen before any test in the class runs.
    /// </summary>
    protected ServerFixture(StandInServer.StandInServer server)
    {
      Server = server;
      Server.Start();
    }

    public void Dispose() { Server.Stop(); }
  }

  public class ConnectionTests : IClassFixture<ServerFixture>
  {
    [Fact]
    public void PooledTcpConnectionReadsItsAddressFromSettingsAndCallsThroughThePool()
    {
      var connection = new TcpConnection();
      connection.Connect();
      Assert.True(connection.IsReady());
      // Two matches TcpConnection's pool size, one AfterConnect for each opened connection.
      Assert.Equal(2, connection.AfterConnectCount);
      Assert.Equal("net.tcp://127.0.0.1:9101/Test/Service", connection.EndPointAddress());
      NServiceCallResult result = null;
      connection.Call(proxy => result = proxy.TestConnection(), error => Assert.Null(error));
      Assert.Equal(NServiceCallStatus.OK, result.CallStatus);
      // The service echoes the headers it received. The correlation id is a 36-character GUID, and
      // Lang follows the caller's UI culture, which is English here.
      Assert.Matches("CorrelationId=[0-9a-f-]{36}; Lang=English", result.CallStatusText);
      connection.Disconnect();
      Assert.False(connection.IsReady());
    }

    [Fact]
    public void CallWithOnePooledConnectionDownOpensOnlyTheMissingOneAndDisconnectClosesTheDroppedOne()
    {
      var connection = new TcpConnection();
      connection.Connect();
      // DisableService is non-public, so it is reached through reflection. Index 0 targets the
      // first pooled entry, which is the one the test expects Call to reopen alone.
      typeof(NWcfClientConnectBase<INService, TcpConnection>)
        .GetMethod("DisableService", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(int) }, null)
        .Invoke(connection, new object[] { 0 });
      connection.Call(proxy => proxy.TestConnection(), error => Assert.Null(error));
      // Three is the two initial connections plus the single reopened one, so the healthy
      // connection was left alone.
      Assert.Equal(3, connection.AfterConnectCount);
      connection.Disconnect();
      // Three disconnects: the two live connections plus the one that was dropped earlier.
      Assert.Equal(3, connection.AfterDisconnectCount);
    }

    [Fact]
    public void ErrorBehaviourMadeFromConfigurationKeepsItsTypeAndDetailSetting()
    {
      // CreateBehavior is protected, so the nested subclass exposes it through Create.
      var created = new RestErrorBehaviourElement { IncludeExceptionDetails = true }.Create();
      Assert.IsType<RestErrorBehaviourElement>(created);
      Assert.True(((NServiceErrorBehaviour)created).IncludeExceptionDetails);
    }

    class RestErrorBehaviourElement : NRestServiceErrorBehaviour
    {
      public object Create() { return CreateBehavior(); }
    }

    [Fact]
    public void CallWithoutServerReachesTheErrorDelegateWithTheTranslatedMessageAfterItsRetries()
    {
      var connection = new TcpConnection { Key = "NoServerTestAddr" };
      var messages = 0;
      Exception failure = null;
      // The message delegate counts retry messages. Four are expected before Call gives up and
      // passes the translated error, with its SvcClient-2 code prefix, to the error delegate.
      connection.Call(proxy => proxy.TestConnection(), error => failure = error, false, message => messages++);
      Assert.StartsWith("SvcClient-2: Error Occured while Establishing Connection To Service", failure.Message);
      Assert.Equal(4, messages);
    }

    [Fact]
    public void AsyncCallReachesTheCallDelegateAndReportsCommunicationErrorsToTheConnectionDelegate()
    {
      var called = new ManualResetEvent(false);
      var connectionError = new ManualResetEvent(false);
      new TcpConnection().AsyncCall(proxy => { proxy.TestConnection(); called.Set(); }, error => { }, () => { });
      // The unreachable key makes the connection fail. The test expects that failure to reach the
      // third delegate, not the error delegate.
      new TcpConnection { Key = "NoServerTestAddr" }.AsyncCall(proxy => { }, error => { }, () => connectionError.Set());
      Assert.True(called.WaitOne(TimeSpan.FromSeconds(20)));
      Assert.True(connectionError.WaitOne(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public void HttpRestAndCustomBindingConnectionsCallTheirServices()
    {
      NServiceCallResult http = null, rest = null, custom = null;
      new HttpConnection().Call(proxy => http = proxy.TestConnection(), error => Assert.Null(error));
      var restConnection = new RestConnection();
      // The changed-items JSON array holds two items, which the service reports back as "update of
      // 2 item(s)".
      restConnection.Call(proxy => rest = proxy.ChangeOccuredWithTableName("update", "Orders", "[{\"x\":1},{\"x\":2}]"), error => Assert.Null(error));
      new CustomConnection().Call(proxy => custom = proxy.TestConnection(), error => Assert.Null(error));
      Assert.StartsWith("CorrelationId=", http.CallStatusText);
      // For REST the endpoint address is the api form that the fixture's RestAddress uses.
      Assert.Equal("http://127.0.0.1:9105/Test/api", restConnection.EndPointAddress());
      Assert.Equal("update of 2 item(s) on table Orders", rest.CallStatusText);
      Assert.Equal(NServiceCallStatus.OK, custom.CallStatus);
    }

    [Fact]
    public void RestErrorBehaviourAnswersAnErrorResultWithTheMessage()
    {
      // Mono writes the JSON answer as XML, which the library's REST client can't read back.
      var body = new WebClient().DownloadString("http://127.0.0.1:9105/Test/api/changeoccuredwithsubscriberid?operationtype=insert&subscriberid=nope&changeditems=[]");
      // The pattern accepts CallStatus 1 written either as JSON or as XML with a number type
      // attribute.
      Assert.Matches("CallStatus\\W+(type=.number.>)?1", body);
      Assert.Contains("subscriberid 'nope' is not a GUID", body);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SoapErrorBehaviourAnswersAFaultWithTheMessage(bool includeExceptionDetails)
    {
      // The two cases use separate ports, so each has its own server and its own
      // IncludeExceptionDetails setting.
      var address = "net.tcp://127.0.0.1:" + (includeExceptionDetails ? 9107 : 9108) + "/Test/Service";
      using (var server = new StandInServer.StandInServer { NetTcpAddress = address, IncludeExceptionDetails = includeExceptionDetails })
      {
        server.Start();
        // A raw channel from GetChannel lets the fault surface as an exception instead of passing
        // through a connection's error delegate.
        var proxy = NWcfUtils.GetChannel<INDependencyEnabledRestService>(address);
        var fault = Assert.ThrowsAny<FaultException>(() => proxy.ChangeOccuredWithTableName("merge", "Orders", "[]"));
        Assert.Equal("operationtype 'merge' is not one of insert, delete, update, truncate", fault.Message);
        // With details switched on, the fault is expected to arrive as
        // FaultException<ExceptionDetail>; without them, as a plain FaultException.
        Assert.Equal(includeExceptionDetails, fault is FaultException<ExceptionDetail>);
        ((ICommunicationObject)proxy).Abort();
      }
    }
  }
}
