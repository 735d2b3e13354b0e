using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DebugDevice {
  // The archive operations other than read_log_archive, and archive_version 2 output. None is
  // defined yet, so every operation is refused, every run is unsupported and every such output
  // fails closed; no archive state is held.
  internal static class StreamingLogs {
    public static void Validate(string operation, Dictionary<string, object> args) { throw new InvalidDataException(); }
    public static Dictionary<string, object> Run(string operation, Dictionary<string, object> args, int timeout, ManualResetEvent cancel, bool administrator, bool unfiltered = false) { return ArchiveLogs.Status("unsupported"); }
    public static Dictionary<string, object> Filter(Dictionary<string, object> result, bool unfiltered = false) {
      var output = ArchiveLogs.Status("privacy_blocked"); if (result.ContainsKey("cancelled")) output["cancelled"] = result["cancelled"] is bool && (bool)result["cancelled"];
      return output;
    }
    public static void Clear(bool content) { }
  }
}
