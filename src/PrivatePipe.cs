using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
namespace DebugDevice{
/// <summary>
/// The parent-helper channel: each message is a JSON object in UTF-8 behind a 4-byte length. A
/// serialized message holds at most 2,097,152 characters (the serializer's default limit), so no
/// message takes more than MaxMessage bytes.
/// </summary>
static class PrivatePipe{const int MaxMessage=8*1024*1024;
[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeClientProcessId(IntPtr pipe,out uint processId);
[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint processId);
[DllImport("libc",SetLastError=true)]static extern int getsockopt(int socket,int level,int option,byte[] value,ref int length);
public static NamedPipeServerStream Create(string name){return new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);}
/// <summary>
/// Throws unless the process at the other end is processId: the connected client on the server end,
/// the pipe's creator on the client end. Off Windows the pipe is a Unix socket and SO_PEERCRED
/// (level 1, option 17) gives the peer's pid, uid and gid.
/// </summary>
public static void Verify(PipeStream pipe,int processId,bool client){IntPtr handle=pipe.SafePipeHandle.DangerousGetHandle();int peer;if(Environment.OSVersion.Platform==PlatformID.Win32NT){uint id;if(!(client?GetNamedPipeServerProcessId(handle,out id):GetNamedPipeClientProcessId(handle,out id)))throw new InvalidDataException();peer=(int)id;}else{byte[] credentials=new byte[12];int length=credentials.Length;if(getsockopt(handle.ToInt32(),1,17,credentials,ref length)!=0||length!=12)throw new InvalidDataException();peer=BitConverter.ToInt32(credentials,0);}if(peer!=processId)throw new InvalidDataException();}
public static void Write(PipeStream pipe,Dictionary<string,object> message,object guard){byte[] body=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(message));byte[] frame=new byte[4+body.Length];BitConverter.GetBytes(body.Length).CopyTo(frame,0);body.CopyTo(frame,4);lock(guard){pipe.Write(frame,0,frame.Length);pipe.Flush();}}
public static Dictionary<string,object> Read(PipeStream pipe){int length=BitConverter.ToInt32(Bytes(pipe,4),0);if(length<2||length>MaxMessage)throw new InvalidDataException();Dictionary<string,object> message=new JavaScriptSerializer{MaxJsonLength=MaxMessage}.Deserialize<Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(Bytes(pipe,length)));if(message==null)throw new InvalidDataException();return message;}
static byte[] Bytes(PipeStream pipe,int count){byte[] bytes=new byte[count];int offset=0;while(offset<count){int n=pipe.Read(bytes,offset,count-offset);if(n==0)throw new EndOfStreamException();offset+=n;}return bytes;}}
}
