using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace DebugDevice{
/// <summary>
/// Runs one PowerShell script (powershell.exe on Windows, pwsh elsewhere) with a timeout and a
/// cancel. The script travels on standard input, since a command line cannot hold 64000 bytes, and
/// is parsed whole as one script block. NO_COLOR keeps terminal escapes out of the captured text.
/// </summary>
sealed class Command{const string Loader="& ([scriptblock]::Create((New-Object IO.StreamReader([Console]::OpenStandardInput(),(New-Object Text.UTF8Encoding($false)))).ReadToEnd()))";readonly string script;readonly int timeout;readonly ManualResetEvent cancel;readonly object guard=new object();Process process;bool killed;
public Command(string script,int timeout,ManualResetEvent cancel){this.script=script;this.timeout=timeout;this.cancel=cancel;}
/// <summary>
/// A killed process reports exit code -1; timed_out is set only when the timeout killed it. Output
/// still open 5 seconds after the exit (held by a process the script started) is given up as empty.
/// </summary>
public Dictionary<string,object> Run(){ProcessStartInfo info=new ProcessStartInfo(Environment.OSVersion.Platform==PlatformID.Win32NT?"powershell.exe":"pwsh","-NoProfile -NonInteractive -Command \""+Loader+"\""){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};info.EnvironmentVariables["NO_COLOR"]="1";Process p=new Process{StartInfo=info};bool timedOut=false;try{lock(guard){if(killed||cancel.WaitOne(0))return Privacy.Result(-1,"","",false);p.Start();process=p;}
Task<string> output=p.StandardOutput.ReadToEndAsync(),error=p.StandardError.ReadToEndAsync();try{byte[] body=new UTF8Encoding(false).GetBytes(script);p.StandardInput.BaseStream.Write(body,0,body.Length);p.StandardInput.Close();}catch(IOException){}
Stopwatch watch=Stopwatch.StartNew();while(!p.WaitForExit(100)){if(cancel.WaitOne(0))Kill();else if(watch.Elapsed.TotalSeconds>=timeout){timedOut=true;Kill();}}Task.WaitAll(new Task[]{output,error},5000);
lock(guard)return Privacy.Result(killed?-1:p.ExitCode,output.IsCompleted?output.Result:"",error.IsCompleted?error.Result:"",timedOut);}finally{lock(guard)process=null;p.Dispose();}}
public void Kill(){lock(guard){killed=true;if(process==null)return;try{process.Kill();}catch(Exception){}}}}
}
