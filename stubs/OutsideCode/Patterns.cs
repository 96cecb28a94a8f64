// Stand-in for the maker's ZENMETRA.Common library (not served by any registry): the singleton
// pattern and the exception base class that the client library derives from.
using System;

namespace ZENMETRA.Common.Types.Patterns
{
  /// <summary>One lazily made, thread-safe instance per T.</summary>
  public class NSingleton<T> where T : new()
  {
    private static readonly Lazy<T> instance = new Lazy<T>(() => new T(), true);

    public static T Instance()
    {
      return instance.Value;
    }
  }
}

namespace ZENMETRA.Common.Types.Exceptions
{
  [Serializable]
  public class NExceptionBase : Exception
  {
    public NExceptionBase() { }
    public NExceptionBase(string message) : base(message) { }
    public NExceptionBase(string message, Exception inner) : base(message, inner) { }
  }
}
