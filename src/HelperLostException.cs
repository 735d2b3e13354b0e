using System;
namespace DebugDevice{
/// <summary>
/// The elevated helper is gone, so the result of a request that reached it stays unknown.
/// </summary>
sealed class HelperLostException:Exception{}
}
