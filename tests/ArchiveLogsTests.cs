using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace DebugDevice.Tests {
  public class ArchiveLogsTests {
    static Dictionary<string, object> Args(object path, string key = null, object value = null) {
      var args = new Dictionary<string, object> { { "path", path } }; if (key != null) args[key] = value; return args;
    }

    internal static byte[] Zip(params string[] namesAndTexts) {
      using (var memory = new MemoryStream()) {
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
          for (int i = 0; i < namesAndTexts.Length; i += 2)
            using (var stream = zip.CreateEntry(namesAndTexts[i]).Open()) { var bytes = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]); stream.Write(bytes, 0, bytes.Length); }
        return memory.ToArray();
      }
    }

    // The status of the summary, or of the refusal that Read throws.
    static string Status(byte[] zip, Dictionary<string, object> args, out Dictionary<string, object> summary) {
      summary = null;
      try { summary = ArchiveLogs.Read(new MemoryStream(zip), args, () => { }); return (string)summary["status"]; }
      catch (Exception ex) { return (string)ex.GetType().GetField("Status").GetValue(ex); }
    }

    [Fact]
    public void ValidateRefusesPathsIdsAndTermsOutsideItsRules() {
      ArchiveLogs.Validate("read_log_archive", Args("C:\\logs\\app.zip", "entry_ids", new[] { 1, 2 }));
      var refused = new[] {
        Args("logs/app.zip"), Args("C:/logs/app.txt"), Args("C:/logs/../app.zip"), Args("C:/logs/a:b.zip"), Args("C:/logs/\u0001.zip"), Args(5),
        Args("C:/a.zip", "entry_ids", new[] { 1, 1 }), Args("C:/a.zip", "entry_ids", new[] { 2000 }), Args("C:/a.zip", "entry_ids", Enumerable.Range(0, 9).ToArray()), Args("C:/a.zip", "entry_ids", "1"),
        Args("C:/a.zip", "terms", new[] { "" }), Args("C:/a.zip", "terms", Enumerable.Repeat("x", 9).ToArray()), Args("C:/a.zip", "other", 1),
      };
      foreach (var args in refused) Assert.Throws<InvalidDataException>(() => ArchiveLogs.Validate("read_log_archive", args));
      Assert.Throws<InvalidDataException>(() => ArchiveLogs.Validate("stream_logs", Args("C:/a.zip")));
    }

    [Fact]
    public void ReadRefusesBrokenArchivesAndSelects() {
      Dictionary<string, object> summary;
      var zip = Zip("a.log", "first error\n", "b.log", string.Join("\n", Enumerable.Range(1, 50).Select(i => "line " + i)));
      Assert.Equal("ok", Status(zip, Args("C:/a.zip", "entry_ids", new[] { 1 }), out summary));
      var excerpt = (Dictionary<string, object>)((List<object>)summary["excerpts"]).Single();
      Assert.Equal(1, excerpt["entry_id"]);
      Assert.Equal(40, ((string)excerpt["text"]).Split('\n').Length);

      var encrypted = (byte[])zip.Clone();
      for (int i = encrypted.Length - 22; i >= 0; i--) if (BitConverter.ToUInt32(encrypted, i) == 0x02014b50) { encrypted[i + 8] |= 1; break; }
      Assert.Equal("encrypted", Status(encrypted, Args("C:/a.zip"), out summary));
      Assert.Equal("not_zip", Status(zip.Concat(new byte[] { 1, 2, 3 }).ToArray(), Args("C:/a.zip"), out summary));
      Assert.Equal("unsupported", Status(Zip("picture.png", "png"), Args("C:/a.zip"), out summary));
    }

    [Fact]
    public void FilterAndRedactFailClosed() {
      var summary = "{\"archive_version\":1,\"status\":\"ok\",\"entries\":[],\"excerpts\":[],\"total_entries\":0,\"skipped_entries\":0,\"truncated\":false,\"extra\":1}";
      var filtered = ArchiveLogs.Filter(Privacy.Result(0, summary, "", false));
      Assert.Equal(-1, filtered["exit_code"]);
      Assert.Contains("\"status\":\"privacy_blocked\"", (string)filtered["stdout"]);

      Assert.Equal("[sensitive log line withheld]\n[sensitive value withheld]\nafter", ArchiveLogs.Redact("api key:\nabc123\nafter"));
      Assert.Equal("before\n[private key withheld]", ArchiveLogs.Redact("before\n-----BEGIN RSA PRIVATE KEY-----\nMIIE\n"));
    }
  }
}
