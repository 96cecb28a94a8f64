using System;
using ZENMETRA.Common.Types.Exceptions;

namespace ZENMETRA.Platform.Services.Client.Exceptions
{
    /// <summary>
    /// Thrown on the client by AfterReceiveReply when the reply's AuthenticationResult header
    /// reports anything but success. Serializable, as Mono's proxies copy the exceptions they pass on.
    /// </summary>
    [Serializable]
    public class NServiceAuthorizationException : NExceptionBase
    {
        public NServiceAuthorizationException()
            : base()
        {
        }

        public NServiceAuthorizationException(string message)
            : base(message)
        {
        }

        public NServiceAuthorizationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
