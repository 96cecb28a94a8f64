/*
 * Client-side message inspector for outgoing calls. It attaches itself through
 * ApplyClientBehavior, then stamps each outgoing request with correlation, language,
 * authorization, security-info and extra headers. It also checks each reply's AuthenticationResult
 * header and throws NServiceAuthorizationException on any non-success result. Subclasses decide
 * how a header is written into or read from a message. The values to forward come from the static
 * FromHeader, through NWcfUtils.
 */
using ZENMETRA.Common.Localization.Extensions;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Platform.Services.Client.Constants;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Security.OAuth;
using ZENMETRA.Security.OAuth.Results;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using SerializerFactory = ZENMETRA.Common.Utils.Serialization.NSerializer;

namespace ZENMETRA.Platform.Services.Client.Inspectors.Bases
{
    public abstract class NClientMessageInspectorBase : IClientMessageInspector, IEndpointBehavior
    {
        /// <summary>
        /// Reentrancy guard for each thread: a request sent on the same thread while headers are
        /// being built passes through without headers, instead of recursing.
        /// </summary>
        [ThreadStatic]
        private bool breakToken;
        protected abstract void AddToHeader(ref System.ServiceModel.Channels.Message request, string key, string value);
        protected abstract string FromHeader(ref System.ServiceModel.Channels.Message reply, string key);

        internal static string FromHeader(string key) { return NWcfUtils.FromHeader(key); }

        #region IClientMessageInspector Members

        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            var result = FromHeader(ref reply, StringConstants.AuthenticationResult);
            // A reply without the header is accepted as it is.
            if (result.NotAssigned())
            {
                return;
            }
            var authenticationResult = SerializerFactory.JSONSimple.Deserialize<OAuthTokenResult>(result);
            if (authenticationResult.ResultType != OAuthResultTypes.Success)
            {
                throw new Exceptions.NServiceAuthorizationException(authenticationResult.ResultMessage);
            }
        }

        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
        {
            // Requests on the same channel build their headers one at a time.
            lock(channel)
            {
                if (breakToken)
                {
                    return true;
                }
                try
                {
                    breakToken = true;

                    // An existing correlation id is carried on, otherwise a new GUID is used.
                    var correlationId = FromHeader(StringConstants.CorrelationId);
                    if (correlationId.NotAssigned())
                    {
                        correlationId = Guid.NewGuid().ToString();
                    }
                    AddToHeader(ref request, StringConstants.CorrelationId, correlationId);


                    var lang = FromHeader(StringConstants.Lang);
                    if (lang.Assigned())
                    {
                        AddToHeader(ref request, StringConstants.Lang, lang);
                    }
                    else
                    {
                        // With no language given, the current thread's UI culture is converted to
                        // the language enum.
                        AddToHeader(ref request, StringConstants.Lang, Thread.CurrentThread.CurrentUICulture.CultureInfoToLanguageTypeEnum().ToString());
                    }

                    var serializedAuthentication = NWcfUtils.GetTokenFromHeader();
                    OAuthIdentityResult identityInfoResult = null;
                    if (serializedAuthentication.Assigned())
                    {
                        identityInfoResult = OAuthIdentityManager.GetIdentityInfo(serializedAuthentication, false);
                        if (identityInfoResult.Assigned())
                        {
                            AddToHeader(ref request, StringConstants.IdentityInfo, SerializerFactory.JSONSimple.Serialize<OAuthIdentityResult>(identityInfoResult));
                        }
                    }

                    // Cases: a token that resolves to an identity sends IdentityInfo and no
                    // Authorization header. A token that doesn't resolve is sent as the bearer.
                    // With no token, the OnGetToken handler is asked, and its AccessToken, if any,
                    // is sent as the bearer.
                    if (serializedAuthentication.Assigned() && identityInfoResult.NotAssigned())
                    {
                        AddToHeader(ref request, StringConstants.Authorization, string.Format(StringConstants.BearerFormat, serializedAuthentication));
                    }
                    else if (identityInfoResult.NotAssigned())
                    {
                        var tokenResult = OAuthIdentityManager.Fire_OnGetToken();
                        if (tokenResult.Assigned() && tokenResult.AccessToken.Assigned())
                        {
                            AddToHeader(ref request, StringConstants.Authorization, string.Format(StringConstants.BearerFormat, tokenResult.AccessToken));
                        }
                    }

                    var securityInfo = FromHeader(StringConstants.AuthenticationSecurityInfo);
                    if (securityInfo.Assigned())
                    {
                        AddToHeader(ref request, StringConstants.AuthenticationSecurityInfo, securityInfo);
                    }
                    else
                    {
                        var secInfo = OAuthIdentityManager.Fire_OnGetSecurityInfo();
                        if (secInfo.Assigned() && secInfo.SecurityId.Assigned() && secInfo.SecuritySecret.Assigned())
                        {
                            // Both the id and the secret must be present, and they are joined as
                            // "id|secret".
                            AddToHeader(ref request, StringConstants.AuthenticationSecurityInfo, secInfo.SecurityId.Value.ToString() + "|" + secInfo.SecuritySecret.Value.ToString());
                        }
                    }


                    // Subclass headers are added last, after all the standard ones.
                    var otherParams = GetExtraHeaderParams();
                    if (otherParams.Assigned())
                    {
                        foreach (var otherParam in otherParams)
                        {
                            AddToHeader(ref request, otherParam.Key, otherParam.Value);
                        }
                    }
                    return true;
                }
                finally
                {
                    // The guard is cleared even when building a header throws, so later requests
                    // on this thread still get headers.
                    breakToken = false;
                }
            }
        }

        /// <summary>
        /// Returns null by default, so no extra headers are added.
        /// </summary>
        public virtual Dictionary<string, string> GetExtraHeaderParams()
        {
            return null;
        }
        #endregion

        #region IEndpointBehavior Members

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Registering as a behavior on an endpoint is what makes this inspector run for that
            // endpoint's calls.
            clientRuntime.MessageInspectors.Add(this);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        #endregion
    }
}
