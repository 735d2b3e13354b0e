/*
 * Reads a zip archive of logs from a local drive and returns a bounded, redacted JSON summary of
 * its text entries and excerpts; any other operation goes to StreamingLogs. Run validates the
 * arguments, rejects network drives and reparse points, then hands the open stream to Read. Read
 * parses the central directory by hand with Central, filters entries with Eligible, and
 * decompresses chosen entries through ZipArchive under size, time and character budgets. Redact or
 * Content cleans each name and text. Run then passes its own output through Filter, which
 * re-parses and re-checks the JSON and turns any failure into a "privacy_blocked" result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DebugDevice {
  internal static class ArchiveLogs {
    /// <summary>
    /// Limits: 8 MiB of decompressed data per entry, 32 MiB decompressed across all entries, and
    /// 100 MiB for the archive file itself.
    /// </summary>
    private const int MaxEntry = 8 * 1024 * 1024, MaxTotal = 32 * 1024 * 1024, MaxArchive = 100 * 1024 * 1024;
    /// <summary>
    /// Filter accepts only these status strings; any other value makes the whole result
    /// "privacy_blocked".
    /// </summary>
    private static readonly HashSet<string> Statuses = new HashSet<string> { "ok", "not_found", "not_zip", "encrypted", "too_large", "unsupported", "permission_denied", "cancelled", "failed", "privacy_blocked" };
    /// <summary>
    /// Thrown with a status string; Run catches it and turns it into Empty(status).
    /// </summary>
    private sealed class BoundException : Exception { public readonly string Status; public BoundException(string status) { Status = status; } }
    /// <summary>
    /// One central-directory record; Id is its zero-based position in directory order and is later
    /// used as an index into ZipArchive.Entries.
    /// </summary>
    private sealed class Item { public int Id; public string Name; public long Bytes; public uint Attributes; public ushort Flags, Method; }

    /// <summary>
    /// Any key other than path, entry_ids and terms is rejected. The path must start with a drive
    /// letter, end in .zip, be 1–1024 chars, have no control characters, no colon after the drive,
    /// and no ".." segment; for example "C:/x/../a.zip" fails.
    /// </summary>
    public static void Validate(string operation, Dictionary<string, object> args) {
      if (operation != "read_log_archive") { StreamingLogs.Validate(operation, args); return; }
      if (args == null || !args.ContainsKey("path") || !(args["path"] is string)) throw new InvalidDataException();
      foreach (var key in args.Keys) if (key != "path" && key != "entry_ids" && key != "terms") throw new InvalidDataException();
      var path = (string)args["path"];
      if (path.Length < 1 || path.Length > 1024 || !Regex.IsMatch(path, @"^[A-Za-z]:[\\/]") || !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(path, @"[\x00-\x1f\x7f]") || path.Substring(2).Contains(":") || Array.IndexOf(path.Replace('\\', '/').Split('/'), "..") >= 0) throw new InvalidDataException();
      var ids = new HashSet<int>();
      // A duplicate id fails because Add returns false; the ninth distinct id fails the Count
      // check.
      if (args.ContainsKey("entry_ids")) foreach (var item in Values(args["entry_ids"])) { if (!(item is int) || (int)item < 0 || (int)item >= 2000 || !ids.Add((int)item) || ids.Count > 8) throw new InvalidDataException(); }
      int terms = 0;
      // Because || short-circuits, ++terms runs only for a term that passed the earlier checks, so
      // the ninth valid term throws.
      if (args.ContainsKey("terms")) foreach (var item in Values(args["terms"])) { if (!(item is string) || ((string)item).Length < 1 || ((string)item).Length > 40 || Regex.IsMatch((string)item, @"[\x00-\x1f]") || ++terms > 8) throw new InvalidDataException(); }
    }
    /// <summary>
    /// Strings and dictionaries are also IEnumerable, so they are excluded here to require a
    /// list-like value.
    /// </summary>
    private static IEnumerable Values(object value) { if (value is string || value is IDictionary || !(value is IEnumerable)) throw new InvalidDataException(); return (IEnumerable)value; }
    /// <summary>
    /// The IgnoreCase option is why the [A-Z] classes in the patterns below also match lowercase.
    /// </summary>
    private static string Sub(string value, string pattern, string replacement) { return Regex.Replace(value, pattern, replacement, RegexOptions.IgnoreCase); }
    public static string Redact(string text, Action check = null) {
      // Private key blocks: opening-marker-to-EOF, fail closed.
      text = Regex.Replace(text, @"-----BEGIN[^\r\n]*PRIVATE KEY-----[\s\S]*?(?:-----END[^\r\n]*PRIVATE KEY-----|\z)", "[private key withheld]");
      // nextValue carries over to the next line when a credential line ends in ':' or '='. For
      // example, "token =" followed by its value on the next line yields two withheld markers.
      var output = new List<string>(); bool nextValue = false; int lineCount = 0;
      foreach (var rawLine in text.Split('\n')) {
        if (check != null && lineCount++ % 128 == 0) check();
        var line = rawLine.TrimEnd('\r');
        // The line after a withheld "key:" line is dropped whatever it holds, even if it is blank.
        if (nextValue) { output.Add("[sensitive value withheld]"); nextValue = false; continue; }
        if (line.Length > 4096) { output.Add("[long log line withheld]"); continue; }
        // Credential field/value context precedes generic pattern replacement.
        if (Regex.IsMatch(line, @"(?i)(?:password|passwd|pwd|secret|token|credential|authorization|cookie|api[ _-]?key|private[ _-]?key)\s*[""']?\s*[:=]|\b(?:ssh-rsa|ssh-ed25519)\s")) {
          output.Add("[sensitive log line withheld]"); nextValue = Regex.IsMatch(line, @"[:=]\s*$"); continue;
        }
        // The order matters: credential tokens are replaced before URL, path and address patterns
        // get a chance to split them.
        line = Sub(line, @"\b(?:Bearer|Basic)\s+[A-Za-z0-9+/_.=-]+", "[credential]");
        line = Sub(line, @"\b(?:sk-[A-Za-z0-9_-]+|gh[pousr]_[A-Za-z0-9_]+|github_pat_[A-Za-z0-9_]+|(?:AKIA|ASIA)[A-Z0-9]{16}|eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+)\b", "[credential]");
        line = Sub(line, @"\b(?:https?|ftp)://[^\s<>""']+", "[url]");
        // Windows drive and UNC paths, and Unix paths under common root folders, are replaced up
        // to the next whitespace, quote or separator.
        line = Sub(line, @"(?:\b[A-Z]:[\\/]|\\\\)[^\s<>""',;]*|(?<!\w)/(?:home|Users|root|tmp|var|etc|opt|mnt|media)/[^\s<>""',;]*", "[path]");
        line = Sub(line, @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", "[email]");
        // IPv4 dotted quads and colon-separated MAC addresses; the lookarounds keep version
        // strings such as "1.2.3.4.5" from matching.
        line = Sub(line, @"(?<![\w.])(?:\d{1,3}\.){3}\d{1,3}(?![\w.])|\b(?:[0-9a-f]{2}:){5}[0-9a-f]{2}\b", "[address]");
        // IPv6 either in "::" compressed form, with an optional %zone suffix, or as eight full
        // groups.
        line = Sub(line, @"(?<![\w:])(?=[0-9a-f:]*::)[0-9a-f:]*:[0-9a-f:]+(?:%[\w.-]+)?(?![\w:])|(?<![\w:])(?:[0-9a-f]{1,4}:){7}[0-9a-f]{1,4}(?![\w:])", "[address]");
        line = Sub(line, @"\b[0-9a-f]{8}-(?:[0-9a-f]{4}-){3}[0-9a-f]{12}\b", "[identifier]");
        line = Sub(line, @"\b(?:user(?:_?name)?|account|host(?:_?name)?|computer(?:_?name)?|serial(?:_?number)?|domain)\s*[""']?\s*[:=]\s*[^\s,;]+", "[identifier]");
        line = Sub(line, @"\b(?:[A-Z0-9_-]+\.)+(?:local|internal|lan|corp)\b", "[host]");
        // The current user, machine and domain names are replaced only as whole words.
        foreach (var identifier in new[] { Environment.UserName, Environment.MachineName, Environment.UserDomainName })
          if (!string.IsNullOrEmpty(identifier)) line = Sub(line, @"(?<![\w])" + Regex.Escape(identifier) + @"(?![\w])", "[identifier]");
        // Runs last, so earlier bracketed placeholders, which contain spaces and brackets, are not
        // caught; any remaining run of 32 or more token characters is hidden.
        line = Regex.Replace(line, @"(?<![\w])[A-Za-z0-9_+/=-]{32,}(?![\w])", "[opaque value]");
        output.Add(line);
      }
      // CR is stripped per line, so CRLF input comes back with LF endings.
      return string.Join("\n", output.ToArray());
    }

    /// <summary>
    /// Used in unfiltered mode instead of Redact: it changes nothing but rejects C0 controls other
    /// than tab, LF and CR, and also DEL and the C1 range.
    /// </summary>
    internal static string Content(string text) { if (text == null || Regex.IsMatch(text, @"[\x00-\x08\x0b\x0c\x0e-\x1f\x7f-\x9f]")) throw new InvalidDataException(); return text; }
    /// <summary>
    /// Holds exactly seven keys, the count that Filter requires.
    /// </summary>
    private static Dictionary<string, object> Empty(string status) { return new Dictionary<string, object> { {"archive_version", 1}, {"status", status}, {"entries", new List<object>()}, {"excerpts", new List<object>()}, {"total_entries", 0}, {"skipped_entries", 0}, {"truncated", false} }; }
    private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 256 * 1024 }; }
    /// <summary>
    /// The exit code is 0 only for "ok".
    /// </summary>
    public static Dictionary<string, object> Status(string status) { return Privacy.Result(status == "ok" ? 0 : -1, Json().Serialize(Empty(status)), string.Empty, false); }
    /// <summary>
    /// Only boxed int or long values in the range 0..maximum pass; doubles and numeric strings
    /// fail.
    /// </summary>
    private static bool Integer(object value, long maximum) { return (value is int || value is long) && Convert.ToInt64(value) >= 0 && Convert.ToInt64(value) <= maximum; }

    /// <summary>
    /// Re-checks a result produced by Run. Version 2 payloads go to StreamingLogs.Filter. Version 1
    /// payloads are checked field by field, and names and excerpts are redacted again unless
    /// unfiltered is set; any exception yields exit code -1 and "privacy_blocked".
    /// </summary>
    public static Dictionary<string, object> Filter(Dictionary<string, object> result, bool unfiltered = false) {
      // Parse errors are swallowed here so that malformed stdout falls through to the strict
      // checks below, which then block it.
      try { var parsed = Json().Deserialize<Dictionary<string, object>>(Convert.ToString(result["stdout"])); if (parsed != null && parsed.ContainsKey("archive_version") && Convert.ToInt32(parsed["archive_version"]) == 2) return StreamingLogs.Filter(result, unfiltered); } catch { }
      // cancelled is copied only as a real bool; any other value becomes false.
      var output = Privacy.Result(Convert.ToInt32(result["exit_code"]), string.Empty, string.Empty, Convert.ToBoolean(result["timed_out"])); if (result.ContainsKey("cancelled")) output["cancelled"] = result["cancelled"] is bool && (bool)result["cancelled"];
      try {
        var raw = Convert.ToString(result["stdout"]); if (raw.Length > 128 * 1024) throw new InvalidDataException(); var value = Json().Deserialize<Dictionary<string, object>>(raw);
        // A missing key throws KeyNotFoundException, which the outer catch also turns into
        // privacy_blocked.
        if (value == null || value.Count != 7 || !Integer(value["archive_version"], 1) || Convert.ToInt32(value["archive_version"]) != 1 || !(value["status"] is string) || !Statuses.Contains((string)value["status"]) || !Integer(value["total_entries"], 2000) || !Integer(value["skipped_entries"], 2000) || !(value["truncated"] is bool)) throw new InvalidDataException();
        var entries = new List<object>(); var excerpts = new List<object>(); var ids = new HashSet<int>(); int total = 0;
        foreach (var itemValue in Values(value["entries"])) {
          var item = itemValue as Dictionary<string, object>;
          // At most 80 entries, each with a unique id in 0..1999 and a byte count no larger than
          // MaxEntry.
          if (item == null || item.Count != 3 || !Integer(item["id"], 1999) || !Integer(item["bytes"], MaxEntry) || !(item["name"] is string) || !ids.Add(Convert.ToInt32(item["id"])) || entries.Count >= 80) throw new InvalidDataException();
          // Names must already be bare file names, since Read strips the directory part.
          var rawName = (string)item["name"]; if (rawName.Length < 1 || rawName.Length > 160 || rawName.Contains("/") || rawName.Contains("\\")) throw new InvalidDataException();
          // Placeholders can be longer than the text they replace, so the name is cut back to 160
          // chars.
          string name = unfiltered ? Content(rawName) : Redact(rawName, null); if (name.Length > 160) name = name.Substring(0, 160);
          entries.Add(new Dictionary<string, object> { {"id", item["id"]}, {"name", name}, {"bytes", item["bytes"]} });
        }
        foreach (var excerptValue in Values(value["excerpts"])) {
          var excerpt = excerptValue as Dictionary<string, object>;
          // Each excerpt must point at an id listed in entries, and there can be at most 8
          // excerpts.
          if (excerpt == null || excerpt.Count != 3 || !Integer(excerpt["entry_id"], 1999) || !ids.Contains(Convert.ToInt32(excerpt["entry_id"])) || !(excerpt["text"] is string) || !(excerpt["truncated"] is bool) || excerpts.Count >= 8) throw new InvalidDataException();
          // Redaction can lengthen text, so re-filtered excerpts that pass Read's 16000-char
          // budget may exceed it here and block the whole result.
          string text = unfiltered ? Content((string)excerpt["text"]) : Redact((string)excerpt["text"], null); total += text.Length; if (total > 16000) throw new InvalidDataException(); excerpts.Add(new Dictionary<string, object> { {"entry_id", excerpt["entry_id"]}, {"text", text}, {"truncated", excerpt["truncated"]} });
        }
        // For a non-ok status the payload is reset, dropping any entries or excerpts.
        value["entries"] = entries; value["excerpts"] = excerpts; if ((string)value["status"] != "ok") value = Empty((string)value["status"]);
        output["stdout"] = Json().Serialize(value); return output;
      } catch { output["exit_code"] = -1; output["stdout"] = Json().Serialize(Empty("privacy_blocked")); return output; }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; an early end of stream means
    /// "not_zip".
    /// </summary>
    private static byte[] Bytes(Stream input, int count) { var bytes = new byte[count]; int offset = 0; while (offset < count) { int n = input.Read(bytes, offset, count - offset); if (n == 0) throw new BoundException("not_zip"); offset += n; } return bytes; }
    /// <summary>
    /// Reads at most 65557 bytes from the end of the file (the 22-byte end-of-central-directory
    /// record plus the largest 65535-byte comment) and scans backward for its signature.
    /// </summary>
    private static List<Item> Central(Stream raw, Action check) {
      long length = raw.Length; if (length > MaxArchive) throw new BoundException("too_large"); int tail = (int)Math.Min(length, 65557); raw.Seek(-tail, SeekOrigin.End); byte[] bytes = Bytes(raw, tail); int eocd = -1;
      for (int i = tail - 22; i >= 0; i--) if (BitConverter.ToUInt32(bytes, i) == 0x06054b50) { eocd = i; break; }
      // The comment length must make the record end exactly at the end of the file, so trailing
      // data is rejected.
      if (eocd < 0 || eocd + 22 + BitConverter.ToUInt16(bytes, eocd + 20) != tail) throw new BoundException("not_zip");
      ushort disk = BitConverter.ToUInt16(bytes, eocd + 4), start = BitConverter.ToUInt16(bytes, eocd + 6), total = BitConverter.ToUInt16(bytes, eocd + 8), count = BitConverter.ToUInt16(bytes, eocd + 10);
      uint size = BitConverter.ToUInt32(bytes, eocd + 12), offset = BitConverter.ToUInt32(bytes, eocd + 16);
      // Multi-disk archives and ZIP64 marker values are reported as unsupported.
      if (disk != 0 || start != 0 || total != count || count == 65535 || size == 0xffffffff || offset == 0xffffffff) throw new BoundException("unsupported");
      // The directory must end exactly where the end record begins. For example, with a 1000-byte
      // file, tail 1000 and the record at 950, offset 800 and size 150 pass.
      if (count > 2000 || size > 4 * 1024 * 1024) throw new BoundException("too_large"); if ((long)offset + size != length - tail + eocd) throw new BoundException("not_zip");
      raw.Position = offset; var result = new List<Item>();
      for (int i = 0; i < count; i++) {
        // Each record has a 46-byte fixed part; check runs once per record.
        check(); byte[] header = Bytes(raw, 46); if (BitConverter.ToUInt32(header, 0) != 0x02014b50) throw new BoundException("not_zip");
        ushort flags = BitConverter.ToUInt16(header, 8); ushort nameLength = BitConverter.ToUInt16(header, 28); ushort extraLength = BitConverter.ToUInt16(header, 30); ushort commentLength = BitConverter.ToUInt16(header, 32);
        // The skipped extra and comment fields must stay inside the directory bounds.
        byte[] nameBytes = Bytes(raw, nameLength); if (raw.Position + extraLength + commentLength > offset + size) throw new BoundException("not_zip"); raw.Seek(extraLength + commentLength, SeekOrigin.Current);
        // Flag bit 11 marks UTF-8 names, which are decoded strictly so invalid bytes throw; other
        // names use code page 437. Offset 24 is the uncompressed size, 38 the external attributes
        // and 10 the compression method.
        result.Add(new Item { Id = i, Name = (flags & 2048) != 0 ? new UTF8Encoding(false, true).GetString(nameBytes) : Encoding.GetEncoding(437).GetString(nameBytes), Bytes = BitConverter.ToUInt32(header, 24), Attributes = BitConverter.ToUInt32(header, 38), Flags = flags, Method = BitConverter.ToUInt16(header, 10) });
      }
      // Reading must end exactly at the end of the directory; the stream is then rewound for
      // ZipArchive.
      if (raw.Position != offset + size) throw new BoundException("not_zip"); raw.Position = 0; return result;
    }
    /// <summary>
    /// Accepts relative paths with no "..", no control characters and no Unix symlink mode (0xA000
    /// in the upper attribute bits), a log-like extension including rotated ".log.N", stored or
    /// deflate compression, and a size of at most MaxEntry.
    /// </summary>
    private static bool Eligible(Item item) {
      string path = item.Name.Replace('\\', '/'); return !path.StartsWith("/") && !Regex.IsMatch(path, @"^[A-Za-z]:") && Array.IndexOf(path.Split('/'), "..") < 0 && !Regex.IsMatch(path, @"[\x00-\x1f\x7f]") && (item.Attributes >> 16 & 0xF000) != 0xA000 &&
        Regex.IsMatch(path, @"\.(?:log(?:\.\d+)?|txt|csv|json|jsonl|ndjson|xml)$", RegexOptions.IgnoreCase) && (item.Method == 0 || item.Method == 8) && item.Bytes <= MaxEntry;
    }

    /// <summary>
    /// Only administrators may read archives. check throws "cancelled" on the cancel signal or once
    /// the timeout in seconds has elapsed; it is passed down to every loop.
    /// </summary>
    public static Dictionary<string, object> Run(string operation, Dictionary<string, object> args, int timeout, ManualResetEvent cancel, bool administrator, bool unfiltered = false) {
      if (operation != "read_log_archive") return StreamingLogs.Run(operation, args, timeout, cancel, administrator, unfiltered);
      if (!administrator) return Status("permission_denied");
      var clock = Stopwatch.StartNew();
      Action check = () => { if (cancel.WaitOne(0) || clock.Elapsed.TotalSeconds >= timeout) throw new BoundException("cancelled"); };
      Dictionary<string, object> summary;
      try {
        Validate(operation, args); check(); var path = (string)args["path"];
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
          // Only fixed and removable drives are allowed; network and other drive types are
          // unsupported.
          var full = Path.GetFullPath(path); var drive = new DriveInfo(Path.GetPathRoot(full)); if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) throw new BoundException("unsupported");
          // Walks from the full path up to the drive root; a reparse point anywhere on the way
          // makes the request unsupported.
          for (var part = full; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part)) { if ((File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0) throw new BoundException("unsupported"); if (part == Path.GetPathRoot(part)) break; }
        }
        using (var raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) summary = Read(raw, args, check, unfiltered);
        // Checked again after the read, so a timeout during the last stage still reports
        // "cancelled".
        check();
      } catch (BoundException ex) { summary = Empty(ex.Status);
      } catch (FileNotFoundException) { summary = Empty("not_found"); } catch (DirectoryNotFoundException) { summary = Empty("not_found");
      } catch (UnauthorizedAccessException) { summary = Empty("permission_denied"); } catch (InvalidDataException) { summary = Empty("not_zip");
      } catch { summary = Empty("failed"); }
      // The result is passed through Filter, so Run's own JSON goes through the same checks and
      // redaction as any other input.
      var output = Privacy.Result((string)summary["status"] == "ok" ? 0 : -1, Json().Serialize(summary), string.Empty, clock.Elapsed.TotalSeconds >= timeout); if (cancel.WaitOne(0)) output["cancelled"] = true;
      return Filter(output, unfiltered);
    }

    internal static Dictionary<string, object> Read(Stream raw, Dictionary<string, object> args, Action check, bool unfiltered = false) {
      var central = Central(raw, check); var eligible = new List<Item>();
      // A single encrypted entry, even one that is not eligible, fails the whole archive.
      foreach (var item in central) { if ((item.Flags & 1) != 0) throw new BoundException("encrypted"); if (Eligible(item)) eligible.Add(item); }
      if (eligible.Count == 0) return Empty("unsupported");
      // Requested ids that are not eligible are ignored silently; with no ids, the first 8
      // eligible entries are chosen.
      var selected = new List<Item>(); var explicitIds = new HashSet<int>(); if (args.ContainsKey("entry_ids")) foreach (var item in Values(args["entry_ids"])) explicitIds.Add(Convert.ToInt32(item));
      foreach (var item in eligible) if (explicitIds.Count > 0 ? explicitIds.Contains(item.Id) : selected.Count < 8) selected.Add(item);
      // Selected entries come first, so the list capped at 80 below always includes them.
      var extracted = new List<Item>(selected); foreach (var item in eligible) if (!selected.Contains(item)) extracted.Add(item);
      var entries = new List<object>();
      // The directory part is dropped after redaction; a name left empty becomes "log".
      foreach (var item in extracted) { if (entries.Count >= 80) break; string name = unfiltered ? Content(item.Name.Replace('\\', '/')) : Redact(item.Name.Replace('\\', '/')); name = name.Substring(name.LastIndexOf('/') + 1); if (name.Length > 160) name = name.Substring(0, 160); entries.Add(new Dictionary<string, object> { {"id", item.Id}, {"name", name.Length > 0 ? name : "log"}, {"bytes", item.Bytes} }); }
      // truncated starts true when there are more than 80 eligible entries to list.
      var summary = Empty("ok"); summary["entries"] = entries; summary["total_entries"] = central.Count; summary["skipped_entries"] = central.Count - eligible.Count; summary["truncated"] = eligible.Count > 80;
      var excerpts = (List<object>)summary["excerpts"]; int uncompressed = 0, remaining = 16000; List<string> terms = new List<string>(); if (args.ContainsKey("terms")) foreach (var item in Values(args["terms"])) terms.Add((string)item); if (terms.Count == 0) terms.AddRange(new[] { "error", "fail", "exception", "warning", "timeout", "错误", "失败" });
      // leaveOpen is true because Run's using block owns the stream.
      using (var archive = new ZipArchive(raw, ZipArchiveMode.Read, true)) {
        // The count must match the hand-parsed directory so that Item.Id indexes the same entry.
        if (archive.Entries.Count != central.Count) throw new BoundException("not_zip");
        foreach (var selection in selected) {
          // Stops before the declared sizes would pass 32 MiB in total or once the 16000-char
          // budget is used up.
          check(); if (uncompressed + selection.Bytes > MaxTotal || remaining <= 0) { summary["truncated"] = true; break; }
          var zipEntry = archive.Entries[selection.Id]; if (zipEntry.Length != selection.Bytes) throw new BoundException("not_zip"); byte[] decoded;
          // Each read asks for at most one byte more than the entry's remaining allowance, so an
          // entry that is larger than its declared size is caught; uncompressed counts the actual
          // bytes across all entries.
          using (var input = zipEntry.Open()) using (var buffer = new MemoryStream()) { var data = new byte[65536]; while (true) { check(); int n = input.Read(data, 0, Math.Min(data.Length, MaxEntry - (int)buffer.Length + 1)); if (n == 0) break; uncompressed += n; if (buffer.Length + n > MaxEntry || uncompressed > MaxTotal) throw new BoundException("too_large"); buffer.Write(data, 0, n); } decoded = buffer.ToArray(); }
          // UTF-16 is chosen by its BOM; otherwise strict UTF-8 is tried with its BOM stripped,
          // then code page 54936. An entry that fails every decoding is counted as skipped.
          string text; try { if (decoded.Length >= 2 && decoded[0] == 0xff && decoded[1] == 0xfe) text = new UnicodeEncoding(false, true, true).GetString(decoded, 2, decoded.Length - 2); else if (decoded.Length >= 2 && decoded[0] == 0xfe && decoded[1] == 0xff) text = new UnicodeEncoding(true, true, true).GetString(decoded, 2, decoded.Length - 2); else { text = new UTF8Encoding(false, true).GetString(decoded); if (text.Length > 0 && text[0] == 0xfeff) text = text.Substring(1); } } catch (DecoderFallbackException) { try { text = Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(decoded); } catch { summary["skipped_entries"] = Convert.ToInt32(summary["skipped_entries"]) + 1; continue; } }
          // Text with control characters is treated as binary and skipped.
          if (Regex.IsMatch(text, @"[\x00-\x08\x0b\x0c\x0e-\x1f]")) { summary["skipped_entries"] = Convert.ToInt32(summary["skipped_entries"]) + 1; continue; }
          var lines = (unfiltered ? Content(text) : Redact(text, check)).Split('\n'); var chosen = new SortedSet<int>(); for (int count = 0, i = 0; i < lines.Length && count < 64; i++) { check(); bool match = false; foreach (var term in terms) if (lines[i].IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) { match = true; break; } if (!match) continue; count++; for (int j = Math.Max(0, i - 2); j < Math.Min(lines.Length, i + 3); j++) chosen.Add(j); }
          // Without any match, the first 40 lines are used.
          if (chosen.Count == 0) for (int i = 0; i < Math.Min(40, lines.Length); i++) chosen.Add(i);
          // Each excerpt is capped at the smaller of the remaining budget and 8000. For example,
          // with 10000 remaining, a 9000-char excerpt is cut to 8000, leaving 2000 for the next
          // entry.
          var lineList = new List<string>(); foreach (int i in chosen) lineList.Add(lines[i]); string excerpt = string.Join("\n", lineList.ToArray()); int limit = Math.Min(remaining, 8000); bool truncated = chosen.Count < lines.Length || excerpt.Length > limit; if (excerpt.Length > limit) excerpt = excerpt.Substring(0, limit); remaining -= excerpt.Length;
          excerpts.Add(new Dictionary<string, object> { {"entry_id", selection.Id}, {"text", excerpt}, {"truncated", truncated} }); if (truncated) summary["truncated"] = true;
        }
      }
      // Run serializes this summary, and Filter checks it again.
      return summary;
    }
  }
}
