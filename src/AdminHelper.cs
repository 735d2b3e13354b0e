/*
 * Starts a copy of the running executable elevated through the runas verb and talks to it over a
 * private named pipe. Only one run or archive request can be in flight at a time, and its result
 * is filtered before it is returned. Ensure creates the pipe, starts the child, checks the
 * connected peer and exchanges hello and ready messages. It then publishes the pipe and child
 * under guard with a new generation number and starts a reader thread and a ping watcher. The
 * generation (epoch) ties each thread and send to one connection, so a stale thread's Shutdown
 * cannot close a newer connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
namespace DebugDevice{
/// <summary>
/// guard protects the connection state and the pending request. writeGuard makes pipe writes happen
/// one at a time, and launchGuard does the same for Ensure. An empty pendingId means no request is
/// waiting for a result.
/// </summary>
sealed class AdminHelper:IDisposable{NamedPipeServerStream pipe;Process child;Thread reader;readonly object guard=new object(),writeGuard=new object(),launchGuard=new object();bool alive,disposed,pendingArchive;int generation;Dictionary<string,object> receipt;string pendingId="";readonly ManualResetEvent received=new ManualResetEvent(false);
public AdminHelper(){}
public bool Alive{get{lock(guard)return alive&&!disposed;}}
public int ChildId{get{lock(guard)return child==null?0:child.Id;}}
public static string LaunchFailureStatus(int nativeError){return nativeError==1223?"declined":"failed";}
public void RevokeCapability(){Shutdown();}
/// <summary>
/// Returns granted, cancelled, declined or failed, and waits at most 60 seconds for the child to
/// connect. Stop and deadline are checked again under guard after the handshake, so a late stop
/// does not publish the connection. The candidate locals are nulled once their ownership moves to
/// the fields, so finally disposes them only on failure. The watcher pings every 2 seconds until
/// stop, the deadline or a send failure, then shuts down its own epoch.
/// </summary>
public string Ensure(DateTime deadline,ManualResetEvent stop){lock(launchGuard){if(Alive)return"granted";if(stop.WaitOne(0)||DateTime.UtcNow>=deadline)return"cancelled";NamedPipeServerStream candidate=null;Process candidateChild=null;try{NamedPipeServerStream current;int epoch;string name="DebugDevice-"+Guid.NewGuid().ToString("N");candidate=PrivatePipe.Create(name);IAsyncResult connected=candidate.BeginWaitForConnection(null,null);ProcessStartInfo info=new ProcessStartInfo(Application.ExecutablePath,"--elevated-helper "+name+" "+Process.GetCurrentProcess().Id+" "+deadline.Ticks){UseShellExecute=true,Verb="runas",WorkingDirectory=Path.GetDirectoryName(Application.ExecutablePath)};candidateChild=Process.Start(info);if(candidateChild==null)throw new InvalidOperationException();if(WaitHandle.WaitAny(new WaitHandle[]{connected.AsyncWaitHandle,stop},60000)!=0)throw new OperationCanceledException();candidate.EndWaitForConnection(connected);PrivatePipe.Verify(candidate,candidateChild.Id,false);PrivatePipe.Write(candidate,new Dictionary<string,object>{{"type","hello"},{"deadline",deadline.Ticks}},writeGuard);Dictionary<string,object> ready=PrivatePipe.Read(candidate);if(Convert.ToString(ready["type"])!="ready"||!(ready["admin"] is bool)||!(bool)ready["admin"])throw new InvalidDataException();lock(guard){if(disposed||stop.WaitOne(0)||DateTime.UtcNow>=deadline){throw new OperationCanceledException();}pipe=candidate;child=candidateChild;alive=true;epoch=++generation;candidate=null;candidateChild=null;}lock(guard){current=pipe;}reader=new Thread(delegate(){ReadLoop(current,epoch);});reader.IsBackground=true;reader.Start();Thread watcher=new Thread(delegate(){while(Current(epoch)&&!stop.WaitOne(2000)&&DateTime.UtcNow<deadline){try{Send(new Dictionary<string,object>{{"type","ping"}},epoch);}catch(Exception){break;}}Shutdown(epoch);});watcher.IsBackground=true;watcher.Start();return"granted";}catch(System.ComponentModel.Win32Exception ex){return LaunchFailureStatus(ex.NativeErrorCode);}catch(OperationCanceledException){return"cancelled";}catch(Exception){return"failed";}finally{if(candidate!=null)candidate.Dispose();if(candidateChild!=null)candidateChild.Dispose();}}}
bool Current(int epoch){lock(guard)return alive&&!disposed&&generation==epoch;}
void Send(Dictionary<string,object>data,int epoch=-1){NamedPipeServerStream current;int owned;lock(guard){if(!alive||disposed||pipe==null||(epoch>=0&&generation!=epoch))throw new HelperLostException();current=pipe;owned=generation;}try{PrivatePipe.Write(current,data,writeGuard);}catch(Exception){Shutdown(owned);throw new HelperLostException();}}
/// <summary>
/// Any message other than one result matching the pending id, including a second result, counts as
/// a protocol error and shuts down this epoch. Archive results are filtered by ArchiveLogs and the
/// rest by Privacy.AdminResult.
/// </summary>
void ReadLoop(NamedPipeServerStream current,int epoch){try{while(Current(epoch)){Dictionary<string,object> data=PrivatePipe.Read(current);if(Convert.ToString(data["type"])!="result")throw new InvalidDataException();lock(guard){if(pendingId.Length==0||Convert.ToString(data["id"])!=pendingId||receipt!=null)throw new InvalidDataException();receipt=pendingArchive?ArchiveLogs.Filter((Dictionary<string,object>)data["result"],true):Privacy.AdminResult((Dictionary<string,object>)data["result"],true);received.Set();}}}catch(Exception){Shutdown(epoch);}}
public Dictionary<string,object> Execute(string id,string script,int timeout,ManualResetEvent cancel){return Dispatch(id,new Dictionary<string,object>{{"type","run"},{"id",id},{"script",script},{"timeout",timeout}},timeout,cancel,false);}
public Dictionary<string,object> ExecuteArchive(string id,Dictionary<string,object> args,int timeout,ManualResetEvent cancel){return ExecuteArchive(id,"read_log_archive",args,timeout,cancel);}
public Dictionary<string,object> ExecuteArchive(string id,string operation,Dictionary<string,object> args,int timeout,ManualResetEvent cancel){ArchiveLogs.Validate(operation,args);return Dispatch(id,new Dictionary<string,object>{{"type","run_archive"},{"id",id},{"operation",operation},{"args",args},{"timeout",timeout}},timeout,cancel,true);}
public void ClearArchives(bool content=true){try{if(Alive)Send(new Dictionary<string,object>{{"type","clear_archive"},{"content",content}});}catch{}}
/// <summary>
/// A second concurrent call throws InvalidOperationException because pendingId is still set.
/// received is reset here so an earlier signal cannot end this wait.
/// </summary>
Dictionary<string,object> Dispatch(string id,Dictionary<string,object>payload,int timeout,ManualResetEvent cancel,bool archive){lock(guard){if(!alive||disposed)throw new HelperLostException();if(pendingId.Length>0)throw new InvalidOperationException();pendingId=id;pendingArchive=archive;receipt=null;received.Reset();}
// If cancel is already set, a cancelled result is returned without contacting the helper. A loss
// before the send becomes an ordinary -1 result, but after the send it is rethrown because the
// outcome is unknown. Cancel is requested only once. With no receipt after timeout plus 15
// seconds, the helper is shut down. The finally block clears pendingId so the next request can
// run.
bool started=false;try{lock(writeGuard){if(cancel.WaitOne(0)){Dictionary<string,object>canceled=Privacy.Result(-1,"","",false);canceled["cancelled"]=true;return canceled;}started=true;Send(payload);}Stopwatch watch=Stopwatch.StartNew();bool requested=false;while(!received.WaitOne(100)){if(!Alive)throw new HelperLostException();if(cancel.WaitOne(0)&&!requested){Cancel();requested=true;}if(watch.Elapsed.TotalSeconds>timeout+15){Shutdown();throw new HelperLostException();}}lock(guard){if(receipt==null)throw new HelperLostException();return receipt;}}catch(HelperLostException){if(started)throw;return Privacy.Result(-1,"","Administrator access was lost before the task started.",false);}finally{lock(guard){pendingId="";receipt=null;}}}
/// <summary>
/// The send is queued on the thread pool so the caller does not wait on the pipe write. It carries
/// the current epoch, so it is dropped if the connection has changed.
/// </summary>
public void Cancel(){string id;int epoch;lock(guard){if(!alive||pendingId.Length==0)return;epoch=generation;id=pendingId;}ThreadPool.QueueUserWorkItem(delegate{try{Send(new Dictionary<string,object>{{"type","cancel"},{"id",id}},epoch);}catch(Exception){}});}
/// <summary>
/// An epoch of -1 closes whatever connection is current. A non-matching epoch returns without doing
/// anything. Setting received wakes a waiting Dispatch, which then finds the helper not alive or
/// the receipt null and throws HelperLostException.
/// </summary>
void Shutdown(int epoch=-1){NamedPipeServerStream current;Process process;lock(guard){if(epoch>=0&&generation!=epoch)return;alive=false;current=pipe;pipe=null;process=child;child=null;received.Set();}if(current!=null){try{current.Dispose();}catch{}}if(process!=null)process.Dispose();}
/// <summary>
/// disposed is set before shutting down so a concurrent Ensure refuses to publish a new connection.
/// </summary>
public void Dispose(){lock(guard)disposed=true;Shutdown();}}
}
