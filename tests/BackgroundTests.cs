/*
 * Two tests of pool behaviour that runs in the background, each against its own StandInServer
 * started inside the test. The first connects a two-connection pool and waits for AfterConnect to
 * fire a third time, which means one connection was opened again. It then expects the pool to be
 * ready and still answering calls. The second holds a background call open, cancels every
 * background call in the process through NWcfUtils.AbortAsyncCalls, and expects a later AsyncCall
 * never to run.
 */
using System;
using System.Threading;
using Xunit;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;

namespace ZENMETRA.Platform.Services.Client.Tests
{
  public class ConnectionScalerTests
  {
    [Fact]
    public void ScalerReplacesTheBusiestConnectionAfterItsPeriodAndThePoolStillAnswers()
    {
      using (var server = new StandInServer.StandInServer { NetTcpAddress = "net.tcp://127.0.0.1:9131/Test/Service" })
      {
        server.Start();
        // Key selects the settings entry that the argument-less Connect reads its address from.
        // The pool's two connections account for the first two AfterConnect calls.
        var connection = new TcpConnection { Key = "ScalerTestAddr" };
        connection.Connect();
        connection.Call(proxy => proxy.TestConnection(), error => Assert.Null(error));
        // A count of 3 is the two initial connections plus one reopened. WaitFor fails the test if
        // this has not happened within 80 seconds.
        DuplexTests.WaitFor(() => connection.AfterConnectCount == 3, 80);
        Assert.True(connection.IsReady());
        NServiceCallResult result = null;
        connection.Call(proxy => result = proxy.TestConnection(), error => Assert.Null(error));
        Assert.Equal(NServiceCallStatus.OK, result.CallStatus);
        connection.Disconnect();
      }
    }
  }

  [CollectionDefinition("AbortAsyncCalls", DisableParallelization = true)]
  public class AbortAsyncCallsCollection
  {
  }

  /// <summary>
  /// AbortAsyncCalls cancels background calls for the whole process, for good: this collection
  /// runs alone, after the parallel ones.
  /// </summary>
  [Collection("AbortAsyncCalls")]
  public class AbortAsyncCallsTests
  {
    [Fact]
    public void AbortAsyncCallsAbortsPendingCallsAndLaterCallsDoNothing()
    {
      using (var server = new StandInServer.StandInServer { NetTcpAddress = "net.tcp://127.0.0.1:9121/Test/Service" })
      {
        server.Start();
        var connection = new TcpConnection();
        connection.Connect("net.tcp://127.0.0.1:9121/Test/Service");
        var started = new ManualResetEvent(false);
        var aborted = new ManualResetEvent(false);
        var laterCall = new ManualResetEvent(false);
        var cancelled = false;
        connection.AsyncCall(proxy =>
        {
          try
          {
            started.Set();
            // The infinite sleep keeps the call running until it is aborted. Setting started first
            // lets the test know the call is in flight before it aborts.
            Thread.Sleep(Timeout.Infinite);
          }
          catch (ThreadAbortException)
          {
            // AbortAsyncCalls waits for the call's own clean-up.
            Thread.Sleep(500);
            aborted.Set();
          }
        }, error => { }, () => { });
        Assert.True(started.WaitOne(TimeSpan.FromSeconds(20)));
        // AbortAsyncCalls is expected to return only after the aborted call's catch block has
        // finished its 500 ms sleep. That is why aborted is checked with a zero wait.
        NWcfUtils.AbortAsyncCalls(() => cancelled = true, error => Assert.Null(error));
        Assert.True(cancelled);
        Assert.True(aborted.WaitOne(0));
        connection.AsyncCall(proxy => laterCall.Set(), error => { }, () => { });
        // The one-second window is how long the test waits to show that the cancellation lasts:
        // the new call's delegate never runs.
        Assert.False(laterCall.WaitOne(TimeSpan.FromSeconds(1)));
        connection.Disconnect();
      }
    }
  }
}
