/*
 * Unit tests of client helpers that need no server. They cover resource translation with and
 * without its error-code prefix, rewriting .svc addresses to the REST api address, and building
 * endpoint discovery scope keys. They also cover which exceptions count as communication errors
 * and which ones lead to a disconnect.
 */
using System;
using System.ServiceModel;
using Xunit;
using ZENMETRA.Platform.Services.Client.Exceptions;
using ZENMETRA.Platform.Services.Client.Resource;
using ZENMETRA.Platform.Services.Client.Utils;

namespace ZENMETRA.Platform.Services.Client.Tests
{
  public class TranslatorAndRulesTests
  {
    [Fact]
    public void TranslateGivesTheResourceTextWithTheErrorCodeOnlyWhenAskedAndCoded()
    {
      // Translate() adds the "SvcClient-2: " code by default, and Translate(false) leaves it off.
      // RetryingInSecs carries no code, so even Translate(true) gives the plain text.
      Assert.Equal("SvcClient-2: Error Occured while Establishing Connection To Service", ServicesClientResources.ErrorOnEstablishingServiceConnection.Translate());
      Assert.Equal("Error Occured while Establishing Connection To Service", ServicesClientResources.ErrorOnEstablishingServiceConnection.Translate(false));
      Assert.Equal("Retrying in {0} secs", ServicesClientResources.RetryingInSecs.Translate(true));
    }

    /// <summary>
    /// The absolute .svc address has its last segment replaced with "api". Relative .svc names and
    /// addresses that are already api addresses come back unchanged.
    /// </summary>
    [Theory]
    [InlineData("http://host/app/Service.svc", "http://host/app/api")]
    [InlineData("http://host/app/api", "http://host/app/api")]
    [InlineData("Service.svc", "Service.svc")]
    [InlineData("/Service.svc", "/Service.svc")]
    public void ReplaceRestEndpointAddressToApiRewritesOnlySvcAddresses(string address, string expected)
    {
      Assert.Equal(expected, NWcfUtils.ReplaceRestEndpointAddressToApi(address));
    }

    [Fact]
    public void EndpointDiscoveryScopeKeyKeepsAbsoluteUrisAndWrapsBareNames()
    {
      Assert.Equal(new Uri("net.tcp://host/scope"), NWcfUtils.GetEndpointDiscoveryScopeKey("net.tcp://host/scope"));
      Assert.Equal(new Uri("http://Billing/ZENMETRA/Services"), NWcfUtils.GetEndpointDiscoveryScopeKey("Billing"));
      Assert.Null(NWcfUtils.GetEndpointDiscoveryScopeKey(""));
    }

    [Fact]
    public void CommunicationErrorsAreRecognisedAndOnlyAuthorizationFailuresKeepTheConnection()
    {
      // Inner exceptions are inspected, so a CommunicationException wrapped in a plain Exception
      // still counts as a communication error. TimeoutException counts too.
      var wrapped = new Exception("outer", new CommunicationException("inner"));
      Assert.True(NWcfUtils.IsCommunicationException(wrapped));
      Assert.True(NWcfUtils.IsCommunicationException(new TimeoutException()));
      Assert.False(NWcfUtils.IsCommunicationException(new InvalidOperationException()));
      Assert.False(NWcfUtils.IsCommunicationException(null));
      // A wrapped communication error asks for a disconnect. An authorization failure and null do
      // not, which keeps the connection.
      Assert.True(NWcfUtils.DisconnectIfNeeded(wrapped));
      Assert.False(NWcfUtils.DisconnectIfNeeded(new NServiceAuthorizationException("refused")));
      Assert.False(NWcfUtils.DisconnectIfNeeded(null));
    }
  }
}
