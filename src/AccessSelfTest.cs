/*
 * Runs an end-to-end check of the elevated helper and returns 0 only if every step passes. The
 * steps run in this order: confirm admin rights, run each diagnostic operation, check how launch
 * errors map to statuses, start the helper, then do a normal run, a timeout, a cancellation, a
 * resumed run, and a forced loss of the helper, and finally wait for the child process to exit. A
 * failed Assert throws InvalidOperationException, and its message becomes failed_check. The
 * finally block always disposes the helper and prints the collected results as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
namespace DebugDevice{
static class AccessSelfTest{static void Assert(bool ok,string code){if(!ok)throw new InvalidOperationException(code);}
/// <summary>
/// ArgumentException means no process has this id, so it counts as gone. Any other error counts as
/// still running, so the cleanup loop keeps waiting.
/// </summary>
static bool Gone(int pid){try{using(Process p=Process.GetProcessById(pid))return p.HasExited;}catch(ArgumentException){return true;}catch(Exception){return false;}}
public static int Run(){Dictionary<string,object> result=new Dictionary<string,object>();AdminHelper helper=null;ManualResetEvent complete=new ManualResetEvent(false);int code=1;try{Assert(Session.IsAdmin(),"start_as_administrator");
foreach(string operation in Diagnostics.Operations){Dictionary<string,object> diagnostic=Diagnostics.Run(operation,new Dictionary<string,object>(),new ManualResetEvent(false));Assert(Convert.ToInt32(diagnostic["exit_code"])==0,"diagnostic_unavailable");result[operation]=true;}
// Error 1223 maps to declined, and any other code, such as 5, maps to failed.
Assert(AdminHelper.LaunchFailureStatus(1223)=="declined"&&AdminHelper.LaunchFailureStatus(5)=="failed","cancel_mapping");result["cancel_mapping"]=true;
// Ensure gets a three-minute deadline. childId is captured now because Shutdown later clears the
// child reference.
helper=new AdminHelper();Assert(helper.Ensure(DateTime.UtcNow.AddMinutes(3),complete)=="granted"&&helper.Alive,"helper_start");int childId=helper.ChildId;result["helper_peer_verification"]=true;
Dictionary<string,object> receipt=helper.Execute(new string('a',32),"Write-Output '{\"checks\":[{\"check\":\"healthy\",\"passed\":true}]}'",10,new ManualResetEvent(false));Assert(Convert.ToInt32(receipt["exit_code"])==0&&Convert.ToString(receipt["stdout"]).Contains("healthy"),"helper_receipt");result["helper_receipt"]=true;
// A 15-second sleep with a 1-second timeout must come back marked timed_out. Dispatch itself gives
// up only after timeout plus 15 seconds.
Dictionary<string,object> timeout=helper.Execute(new string('b',32),"Start-Sleep -Seconds 15",1,new ManualResetEvent(false));Assert(Convert.ToBoolean(timeout["timed_out"]),"helper_timeout");result["helper_timeout"]=true;
// The timer sets the cancel event after 750 ms, which makes Dispatch send a cancel message. The
// receipt must then report cancelled.
ManualResetEvent cancelled=new ManualResetEvent(false);using(Timer pause=new Timer(delegate(object o){cancelled.Set();},null,750,Timeout.Infinite)){Dictionary<string,object> paused=helper.Execute(new string('c',32),"Start-Sleep -Seconds 15",20,cancelled);Assert(paused.ContainsKey("cancelled")&&Convert.ToBoolean(paused["cancelled"]),"helper_pause");}
Assert(helper.Alive,"helper_preserved_after_pause");result["pause_retains_helper"]=true;
Dictionary<string,object> resumed=helper.Execute(new string('d',32),"Write-Output '{\"checks\":[{\"check\":\"healthy\",\"passed\":true}]}'",10,new ManualResetEvent(false));Assert(Convert.ToInt32(resumed["exit_code"])==0,"helper_resume");result["helper_resume"]=true;
// Revoking during a started run must throw HelperLostException rather than return a result,
// because the run's outcome is unknown.
bool lost=false;using(Timer loss=new Timer(delegate(object o){helper.RevokeCapability();},null,750,Timeout.Infinite)){try{helper.Execute(new string('e',32),"Start-Sleep -Seconds 15",20,new ManualResetEvent(false));}catch(HelperLostException){lost=true;}}Assert(lost,"lost_result_stays_unknown");result["lost_result_stays_unknown"]=true;
// Polls every 100 ms, for up to 6 seconds, for the child to exit after its pipe has closed.
Stopwatch cleanup=Stopwatch.StartNew();while(!Gone(childId)&&cleanup.Elapsed.TotalSeconds<6)Thread.Sleep(100);Assert(Gone(childId),"helper_cleanup");result["helper_cleanup"]=true;code=0;}catch(Exception ex){result["failed_check"]=ex is InvalidOperationException?ex.Message:"unexpected_runtime_error";}finally{complete.Set();if(helper!=null)helper.Dispose();result["success"]=code==0;result["client_version"]="1.5.0";string json=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);try{File.WriteAllText(Path.Combine(Path.GetTempPath(),"DebugDevice-access-self-test.json"),json,System.Text.Encoding.UTF8);}catch{}Console.WriteLine(json);}return code;}}
}
