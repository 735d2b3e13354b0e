using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DebugDevice.Tests {
  // The jobs as users start them: the built DebugDevice.exe as a child process (under mono off
  // Windows), since inside the test runner Application.ExecutablePath is the runner.
  public class ProgramTests {
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    static int Run(out string stdout, params string[] args) {
      var program = Path.Combine(Folder, "DebugDevice.exe");
      var line = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
      var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
      var info = new ProcessStartInfo(windows ? program : "mono", windows ? line : "\"" + program + "\" " + line) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      using (var process = Process.Start(info)) {
        var error = process.StandardError.ReadToEndAsync();
        stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        stdout += error.Result;
        return process.ExitCode;
      }
    }

    [Fact]
    public void AccessSelfTestPassesEveryCheck() {
      string output;
      Assert.Equal(0, Run(out output, "--access-self-test"));
      Assert.Contains("\"success\":true", output);
    }

    [Fact]
    public void ReadLogArchiveShowsRedactedExcerpts() {
      var relative = "C:/" + Guid.NewGuid().ToString("N") + "/logs.zip";
      var path = Path.Combine(Folder, relative);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, ArchiveLogsTests.Zip("app.log", "starting\nERROR cannot reach 10.20.30.40\npassword: x\ndone\n", "data.csv", "a,b\n1,2\n", "picture.png", "\u0089PNG"));
      string output;
      Assert.Equal(0, Run(out output, "--read-log-archive", relative, "error"));
      Assert.Contains("\"status\":\"ok\"", output);
      Assert.Contains("ERROR cannot reach [address]", output);
      Assert.Contains("[sensitive log line withheld]", output);
      Assert.DoesNotContain("password", output);
      Assert.Contains("\"skipped_entries\":1", output);

      Assert.Equal(1, Run(out output, "--read-log-archive", relative.Replace("logs.zip", "missing.zip")));
      Assert.Contains("\"status\":\"not_found\"", output);
      Assert.Equal(2, Run(out output, "--read-log-archive", "logs/app.zip"));
    }
  }
}
