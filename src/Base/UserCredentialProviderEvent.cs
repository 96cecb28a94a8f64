/*
 * Declares a callback that returns an OAuth token result when invoked.
 */
using ZENMETRA.Security.OAuth.Results;

namespace ZENMETRA.Platform.Services.Client.Base
{
    public delegate OAuthTokenResult UserCredentialProviderEvent();
}
