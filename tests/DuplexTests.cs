/*
 * Duplex subscription tests against a server that sends heartbeats. The class also provides the
 * StartServer, WaitFor and ConnectAndSubscribe helpers that the other test classes use. The tests
 * check that regular heartbeats keep a subscription ready, and that stopping the server raises
 * ConnectionError until a new server comes up on the same address and the connection reconnects.
 * They also check that a missed heartbeat fires the watchdog once, and that AsyncCallForDuplex
 * asks for its retry message only when the call fails.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZENMETRA.Platform.Services.Client.SharedTypes;

namespace ZENMETRA.Platform.Services.Client.Tests
{
  /// <summary>
  /// Mono's duplex client channel never finishes Close: each teardown waits out its close timeout
  /// (a minute) before the library aborts the channel, so these tests wait that long, and end with
  /// a Disconnect in the background.
  /// </summary>
  public class DuplexTests
  {
    public static StandInServer.StandInServer StartServer(string address, int heartbeatIntervalSecs = 1)
    {
      var server = new StandInServer.StandInServer { DuplexAddress = address, ClientValidationTimeoutSecs = 1, HeartbeatIntervalSecs = heartbeatIntervalSecs };
      server.Start();
      return server;
    }

    internal static void WaitFor(Func<bool> condition, int seconds)
    {
      // Polls every 100 ms until the condition holds or the deadline passes. It then checks the
      // condition once more, so a timeout fails the test through the assertion.
      var deadline = DateTime.Now.AddSeconds(seconds);
      while (!condition() && DateTime.Now < deadline)
      {
        Thread.Sleep(100);
      }
      Assert.True(condition());
    }

    public static DuplexConnection ConnectAndSubscribe(string key)
    {
      var connection = new DuplexConnection { Key = key };
      connection.Connect();
      var result = connection.Subscribe("tests");
      Assert.Equal(NServiceCallStatus.OK, result.CallStatus);
      // The subscribe result echoes the server's ClientValidationTimeoutSecs, which StartServer
      // sets to 1.
      Assert.Equal(1, result.ClientValidationTimeoutSecs);
      Assert.True(Guid.TryParse(result.Subscription, out _));
      return connection;
    }

    [Fact]
    public void HeartbeatsKeepTheConnectionUpAndCloseServiceTearsItDownUntilTheServerIsBack()
    {
      const string address = "net.tcp://127.0.0.1:9201/Test/Duplex";
      var server = StartServer(address);
      var connection = ConnectAndSubscribe("DuplexTestAddr");
      var errors = 0;
      double threshold = 0;
      connection.ConnectionError += (sender, args) => { threshold = args.ReconnectThreshold; errors++; };
      // Past the first callback's watchdog: 1.5 x the default 10 s.
      Thread.Sleep(16000);
      // At one heartbeat per second, 16 seconds should bring at least 10 IsAlive callbacks, and
      // the watchdog should never expire.
      Assert.True(connection.Callback.IsAliveCount >= 10);
      Assert.True(connection.IsReady());
      Assert.Equal(0, connection.CheckAliveExpiredCount);

      server.Stop();
      // Stopping the server should mark the connection not ready within 5 seconds. ConnectionError
      // can take up to 90 seconds because each teardown waits out Mono's close timeout.
      WaitFor(() => !connection.IsReady(), 5);
      WaitFor(() => errors > 0, 90);
      Assert.Equal(2.5, threshold);
      // A new server on the same address lets the connection reconnect by itself, which raises
      // AfterConnectCount to 2.
      using (StartServer(address))
      {
        WaitFor(() => connection.AfterConnectCount == 2, 15);
        Assert.True(connection.IsReady());
      }
      Task.Run(() => connection.Disconnect());
    }

    [Fact]
    public void SubscribeWithoutServerReturnsTheErrorResult()
    {
      var result = new DuplexConnection { Key = "NoServerTestAddr" }.Subscribe("tests");
      Assert.Equal(NServiceCallStatus.Error, result.CallStatus);
      Assert.StartsWith("SvcClient-2: Error Occured while Establishing Connection To Service", result.CallStatusText);
    }
  }

  public class MissedHeartbeatTests
  {
    [Fact]
    public void MissedHeartbeatFiresTheWatchdogOnceAndTheConnectionIsRetried()
    {
      // Heartbeats every 20 s: the first one arms the 15 s watchdog, which expires before the next.
      using (DuplexTests.StartServer("net.tcp://127.0.0.1:9203/Test/Duplex", 20))
      {
        var connection = DuplexTests.ConnectAndSubscribe("MissedHeartbeatTestAddr");
        // The first heartbeat arrives within 25 seconds. Only after it does can the watchdog,
        // which it arms, expire.
        DuplexTests.WaitFor(() => connection.Callback.IsAliveCount == 1, 25);
        DuplexTests.WaitFor(() => !connection.IsReady(), 20);
        DuplexTests.WaitFor(() => connection.AfterConnectCount == 2, 90);
        // The extra 3 seconds give a second watchdog expiry time to show up before the count is
        // checked.
        Thread.Sleep(3000);
        Assert.Equal(1, connection.CheckAliveExpiredCount);
        Assert.True(connection.IsReady());
        Task.Run(() => connection.Disconnect());
      }
    }
  }

  /// <summary>A failed call disconnects first, which takes Mono its close timeout.</summary>
  public class AsyncCallForDuplexTests
  {
    [Fact]
    public void AsyncCallForDuplexAsksForTheRetryMessageOnlyOnFailure()
    {
      using (DuplexTests.StartServer("net.tcp://127.0.0.1:9202/Test/Duplex"))
      {
        var connection = new DuplexConnection();
        connection.Connect("net.tcp://127.0.0.1:9202/Test/Duplex");
        var called = new ManualResetEvent(false);
        var retryMessage = new ManualResetEvent(false);
        connection.AsyncCallForDuplex(proxy => { proxy.TestConnection(); called.Set(); }, error => { }, () => { retryMessage.Set(); return "retrying"; });
        Assert.True(called.WaitOne(TimeSpan.FromSeconds(10)));
        // A successful call must not ask for the retry message. One second is the window the test
        // waits to show this.
        Assert.False(retryMessage.WaitOne(TimeSpan.FromSeconds(1)));
        // Throwing CommunicationException takes the failure path, which asks for the retry
        // message. The 90-second wait covers the disconnect's close timeout.
        connection.AsyncCallForDuplex(proxy => { throw new CommunicationException("lost"); }, error => { }, () => { retryMessage.Set(); return "retrying"; });
        Assert.True(retryMessage.WaitOne(TimeSpan.FromSeconds(90)));
        Task.Run(() => connection.Disconnect());
      }
    }
  }
}
