using System.Collections.Generic;
using System.Threading;
namespace DebugDevice{
/// <summary>
/// Diagnostics run with the user's own rights, each a PowerShell script that prints
/// {"checks":[{"check":NAME,"passed":BOOL},...]} using .NET calls that Windows PowerShell 5.1 and
/// pwsh 7 both have. disk_space passes a ready fixed drive with at least a tenth free; network
/// passes when an interface other than loopback is up.
/// </summary>
static class Diagnostics{public static readonly string[] Operations={"disk_space","network"};
static readonly Dictionary<string,string> Scripts=new Dictionary<string,string>{
{"disk_space","$checks=@(foreach($drive in [System.IO.DriveInfo]::GetDrives()){if($drive.IsReady -and $drive.DriveType -eq 'Fixed'){@{check='disk_space '+$drive.Name;passed=($drive.AvailableFreeSpace*10 -ge $drive.TotalSize)}}})\nConvertTo-Json @{checks=$checks} -Compress -Depth 3"},
{"network","$up=@([System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces()|Where-Object{$_.OperationalStatus -eq 'Up' -and $_.NetworkInterfaceType -ne 'Loopback'}).Count -gt 0\nConvertTo-Json @{checks=@(@{check='network';passed=$up})} -Compress -Depth 3"}};
/// <summary>
/// An unknown operation gives exit code -1 without starting PowerShell; no diagnostic takes
/// arguments.
/// </summary>
public static Dictionary<string,object> Run(string operation,Dictionary<string,object> args,ManualResetEvent cancel){string script;if(!Scripts.TryGetValue(operation,out script))return Privacy.Result(-1,"","",false);return new Command(script,30,cancel).Run();}}
}
