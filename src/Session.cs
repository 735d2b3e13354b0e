using System.Security.Principal;
namespace DebugDevice{
/// <summary>
/// Whether this process runs with an elevated token: the current Windows identity in the
/// Administrator role (root under Mono).
/// </summary>
static class Session{public static bool IsAdmin(){using(WindowsIdentity identity=WindowsIdentity.GetCurrent())return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);}}
}
