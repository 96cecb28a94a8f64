// Stand-in for the maker's ZENMETRA.Common utilities (not served by any registry): tracing,
// value and task extensions, application settings and JSON serialization.
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZENMETRA.Common.Types.Patterns;

namespace ZENMETRA.Common.Utils.Diagnostics.Tracing
{
  /// <summary>Writes each entry as one line to standard error.</summary>
  public class NTrace : NSingleton<NTrace>
  {
    public void Info(string message) { Info(message, true); }

    public void Info(string message, bool withTime) { Write("INFO", message, withTime); }

    public void Error(string message) { Write("ERROR", message, true); }

    public void Error(Exception ex) { Write("ERROR", ex == null ? string.Empty : ex.ToString(), true); }

    public void Error(string message, Exception ex) { Error(message + (ex == null ? string.Empty : " " + ex)); }

    private static void Write(string level, string message, bool withTime)
    {
      Console.Error.WriteLine((withTime ? DateTime.Now.ToString("HH:mm:ss.fff ") : string.Empty) + level + " " + message);
    }
  }
}

namespace ZENMETRA.Common.Utils.Extensions
{
  public static class ObjectExtensions
  {
    /// <summary>Null, a null Nullable and an empty string are not assigned.</summary>
    public static bool Assigned<T>(this T value)
    {
      object boxed = value;
      var text = boxed as string;
      return boxed != null && (text == null || text.Length > 0);
    }

    public static bool NotAssigned<T>(this T value)
    {
      return !value.Assigned();
    }

    /// <summary>True when the exception, or one it wraps, is a T.</summary>
    public static bool ActualExceptionIs<T>(this Exception ex) where T : Exception
    {
      if (ex == null) return false;
      if (ex is T) return true;
      var aggregate = ex as AggregateException;
      if (aggregate != null && aggregate.InnerExceptions.Any(inner => inner.ActualExceptionIs<T>())) return true;
      return ex.InnerException.ActualExceptionIs<T>();
    }

    /// <summary>Runs the action once per period, the first time after one period, until cancelled.</summary>
    public static Task PeriodicTask(this Action action, TimeSpan period, CancellationToken token)
    {
      return Task.Run(async () =>
      {
        while (!token.IsCancellationRequested)
        {
          await Task.Delay(period, token);
          action();
        }
      }, token);
    }
  }

  public static class TaskLibExtensions
  {
    /// <summary>Cancels the tasks and waits for them; a cancelled or finished task counts as closed.</summary>
    public static void HandleTaskCancellation(Task[] tasks, CancellationTokenSource tokenSource, CancellationToken token,
      Action onCancelled, Action<Exception> onError)
    {
      try
      {
        tokenSource.Cancel();
        Task.WaitAll(tasks);
        onCancelled();
      }
      catch (AggregateException ex)
      {
        if (ex.Flatten().InnerExceptions.All(inner => inner is OperationCanceledException))
          onCancelled();
        else
          onError(ex);
      }
      catch (Exception ex)
      {
        onError(ex);
      }
    }
  }
}

namespace ZENMETRA.Common.Utils.Settings
{
  /// <summary>Reads the appSettings of the running program's config file.</summary>
  public static class NAppSettings
  {
    public static string ReadSetting(string key, string defaultValue)
    {
      return ConfigurationManager.AppSettings[key] ?? defaultValue;
    }
  }
}

namespace ZENMETRA.Common.Utils.Serialization
{
  public static class NSerializer
  {
    public static readonly NJsonSerializer JSONSimple = new NJsonSerializer();
  }

  /// <summary>Hands on to Newtonsoft.Json.</summary>
  public class NJsonSerializer
  {
    public string Serialize<T>(T value) { return JsonConvert.SerializeObject(value); }

    public T Deserialize<T>(string json) { return JsonConvert.DeserializeObject<T>(json); }
  }
}
