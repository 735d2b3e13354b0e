using System;
using System.Collections.Generic;
using System.IO;
namespace DebugDevice{
static class Privacy{public static Dictionary<string,object> Result(int exitCode,string stdout,string stderr,bool timedOut){return new Dictionary<string,object>{{"exit_code",exitCode},{"stdout",stdout},{"stderr",stderr},{"timed_out",timedOut}};}
/// <summary>
/// Rebuilds a script result from its four keys and cancelled. Text passes ArchiveLogs.Content when
/// unfiltered and ArchiveLogs.Redact otherwise; any failure gives exit code -1 with empty output
/// instead of an exception, since a throw on the command thread would end the helper.
/// </summary>
public static Dictionary<string,object> AdminResult(Dictionary<string,object> result,bool unfiltered){Dictionary<string,object> output;try{if(!(result["exit_code"] is int)||!(result["stdout"] is string)||!(result["stderr"] is string)||!(result["timed_out"] is bool))throw new InvalidDataException();output=Result((int)result["exit_code"],Text((string)result["stdout"],unfiltered),Text((string)result["stderr"],unfiltered),(bool)result["timed_out"]);}catch(Exception){output=Result(-1,"","",false);}if(result!=null&&result.ContainsKey("cancelled"))output["cancelled"]=result["cancelled"] is bool&&(bool)result["cancelled"];return output;}
static string Text(string text,bool unfiltered){return unfiltered?ArchiveLogs.Content(text):ArchiveLogs.Redact(text);}}
}
