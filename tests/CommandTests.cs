using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace DebugDevice.Tests {
  public class CommandTests {
    [Fact]
    public void DiagnosticsPrintTheirChecks() {
      foreach (var operation in Diagnostics.Operations) {
        var result = Diagnostics.Run(operation, new Dictionary<string, object>(), new ManualResetEvent(false));
        Assert.Equal(0, result["exit_code"]);
        var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)result["stdout"]);
        foreach (Dictionary<string, object> check in (ArrayList)report["checks"]) { Assert.IsType<string>(check["check"]); Assert.IsType<bool>(check["passed"]); }
      }
      Assert.Equal(-1, Diagnostics.Run("registry", new Dictionary<string, object>(), new ManualResetEvent(false))["exit_code"]);
    }

    [Fact]
    public void TimeoutAndCancelKillTheScript() {
      var watch = Stopwatch.StartNew();
      var timedOut = new Command("Start-Sleep -Seconds 15", 1, new ManualResetEvent(false)).Run();
      Assert.True((bool)timedOut["timed_out"]);
      Assert.Equal(-1, timedOut["exit_code"]);
      Assert.True(watch.Elapsed.TotalSeconds < 10);

      var cancel = new ManualResetEvent(false);
      watch.Restart();
      using (new Timer(delegate { cancel.Set(); }, null, 750, Timeout.Infinite)) {
        var cancelled = new Command("Start-Sleep -Seconds 15", 20, cancel).Run();
        Assert.Equal(-1, cancelled["exit_code"]);
        Assert.False((bool)cancelled["timed_out"]);
      }
      Assert.True(watch.Elapsed.TotalSeconds < 10);
    }
  }
}
