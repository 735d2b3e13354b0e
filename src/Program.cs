using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
namespace DebugDevice{
static class Program{static int Main(string[] args){if(args.Length>0&&args[0]=="--elevated-helper")return ElevatedWorker.Run(args);if(args.Length==1&&args[0]=="--access-self-test")return AccessSelfTest.Run();if(args.Length>=2&&args[0]=="--read-log-archive")return ReadLogArchive(args[1],args.Skip(2).ToArray());Console.Error.WriteLine("usage: DebugDevice --access-self-test | --read-log-archive PATH [TERM ...] | --elevated-helper NAME PID TICKS");return 1;}
/// <summary>
/// Reads the archive through the elevated helper and prints the filtered, redacted summary: exit
/// code 0 when it is ok, 1 when it is not or the helper is not granted or lost, 2 for a path or
/// terms that ArchiveLogs.Validate refuses.
/// </summary>
static int ReadLogArchive(string path,string[] terms){Dictionary<string,object> request=new Dictionary<string,object>{{"path",path}};if(terms.Length>0)request["terms"]=terms;try{ArchiveLogs.Validate("read_log_archive",request);}catch(InvalidDataException){Console.Error.WriteLine("The archive path or search terms are not accepted: the path must be absolute with a drive letter and end in .zip, with at most 8 terms of 1 to 40 characters.");return 2;}
using(AdminHelper helper=new AdminHelper()){string status=helper.Ensure(DateTime.UtcNow.AddMinutes(5),new ManualResetEvent(false));if(status!="granted"){Console.WriteLine(status);return 1;}try{Dictionary<string,object> result=ArchiveLogs.Filter(helper.ExecuteArchive(Guid.NewGuid().ToString("N"),request,60,new ManualResetEvent(false)));Console.WriteLine(result["stdout"]);return Convert.ToInt32(result["exit_code"])==0?0:1;}catch(HelperLostException){Console.Error.WriteLine("Administrator access was lost; the result is unknown.");return 1;}}}}
}
