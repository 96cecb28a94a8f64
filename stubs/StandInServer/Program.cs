// Stand-in server: hosts the library's shared contracts, in place of the maker's services, on
// the loopback addresses of its App.config; an argument Key=Value overrides a setting. Ctrl+C
// stops it.
using System;
using System.Linq;
using System.Threading;
using ZENMETRA.Common.Utils.Settings;

namespace ZENMETRA.StandInServer
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      Func<string, string, string> setting = (key, defaultValue) => args.Where(arg => arg.StartsWith(key + "="))
        .Select(arg => arg.Substring(key.Length + 1)).DefaultIfEmpty(NAppSettings.ReadSetting(key, defaultValue)).Last();
      var server = new StandInServer
      {
        NetTcpAddress = setting("NetTcpAddress", ""),
        DuplexAddress = setting("DuplexAddress", ""),
        AuthorizedAddress = setting("AuthorizedAddress", ""),
        HttpAddress = setting("HttpAddress", ""),
        RestAddress = setting("RestAddress", ""),
        AuthorizedRestAddress = setting("AuthorizedRestAddress", ""),
        ClientValidationTimeoutSecs = int.Parse(setting("ClientValidationTimeoutSecs", "10")),
        AcceptedToken = setting("AcceptedToken", "")
      };
      var stopped = new ManualResetEvent(false);
      Console.CancelKeyPress += (sender, e) =>
      {
        e.Cancel = true;
        stopped.Set();
      };
      server.Start();
      Console.WriteLine("Stand-in server listening; Ctrl+C stops it.");
      stopped.WaitOne();
      server.Stop();
      return 0;
    }
  }
}
