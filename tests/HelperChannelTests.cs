using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Xunit;

namespace DebugDevice.Tests {
  public class HelperChannelTests {
    [Fact]
    public void VerifyRefusesAPeerThatIsNotTheGivenProcess() {
      var name = "DebugDevice-" + Guid.NewGuid().ToString("N");
      int self = Process.GetCurrentProcess().Id;
      using (var server = PrivatePipe.Create(name))
      using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut)) {
        var connected = server.BeginWaitForConnection(null, null);
        client.Connect(5000);
        server.EndWaitForConnection(connected);
        PrivatePipe.Verify(server, self, false);
        PrivatePipe.Verify(client, self, true);
        Assert.ThrowsAny<Exception>(() => PrivatePipe.Verify(server, self + 1, false));
        Assert.ThrowsAny<Exception>(() => PrivatePipe.Verify(client, self + 1, true));
      }
    }

    [Fact]
    public void HelperJobsRefusesCancelledAndRepeatedIds() {
      var jobs = new HelperJobs();
      jobs.Cancel("cancelled-before-start");
      Assert.False(jobs.TryStart("cancelled-before-start"));
      Assert.True(jobs.TryStart("fresh-request-id"));
      Assert.False(jobs.TryStart("fresh-request-id"));
    }

    [Fact]
    public void AdminResultRedactsWhenFilteredAndFailsClosed() {
      var result = Privacy.Result(0, "reached 10.1.2.3", "", false);
      result["cancelled"] = true;
      var kept = Privacy.AdminResult(result, true);
      Assert.Equal("reached 10.1.2.3", kept["stdout"]);
      Assert.Equal(true, kept["cancelled"]);
      Assert.Equal("reached [address]", Privacy.AdminResult(result, false)["stdout"]);

      foreach (var broken in new[] { Privacy.Result(0, "\u001b[31mred", "", false), new Dictionary<string, object> { { "exit_code", 0 }, { "stdout", "text" } } }) {
        var refused = Privacy.AdminResult(broken, true);
        Assert.Equal(-1, refused["exit_code"]);
        Assert.Equal("", refused["stdout"]);
      }
    }

    [Fact]
    public void ElevatedWorkerRefusesALaunchNotInHelperForm() {
      var parent = Process.GetCurrentProcess().Id.ToString();
      var name = "DebugDevice-" + Guid.NewGuid().ToString("N");
      Assert.Equal(1, ElevatedWorker.Run(new[] { "--elevated-helper", "Other-pipe", parent, DateTime.UtcNow.AddMinutes(5).Ticks.ToString() }));
      Assert.Equal(1, ElevatedWorker.Run(new[] { "--elevated-helper", name, parent, DateTime.UtcNow.AddMinutes(-1).Ticks.ToString() }));
    }
  }
}
