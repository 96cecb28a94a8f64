// Stand-in for the maker's ZENMETRA.Security.OAuth sign-in client (a sign-in service, not rebuilt):
// the application supplies its token and security info through events; no identity server
// resolves tokens here.
using System;

namespace ZENMETRA.Security.OAuth.Results
{
  public enum OAuthResultTypes
  {
    Success,
    Refused
  }

  public class OAuthTokenResult
  {
    public OAuthResultTypes ResultType { get; set; }
    public string ResultMessage { get; set; }
    public string AccessToken { get; set; }
  }

  public class OAuthIdentityResult
  {
  }

  public class OAuthSecurityInfoResult
  {
    public Guid? SecurityId { get; set; }
    public Guid? SecuritySecret { get; set; }
  }
}

namespace ZENMETRA.Security.OAuth
{
  using ZENMETRA.Security.OAuth.Results;

  public static class OAuthIdentityManager
  {
    public static event Func<OAuthTokenResult> OnGetToken;
    public static event Func<OAuthSecurityInfoResult> OnGetSecurityInfo;

    public static OAuthTokenResult Fire_OnGetToken()
    {
      var handler = OnGetToken;
      return handler == null ? null : handler();
    }

    public static OAuthSecurityInfoResult Fire_OnGetSecurityInfo()
    {
      var handler = OnGetSecurityInfo;
      return handler == null ? null : handler();
    }

    /// <summary>There is no identity server here, so no token resolves to identity info.</summary>
    public static OAuthIdentityResult GetIdentityInfo(string token, bool throwOnError)
    {
      return null;
    }
  }
}
