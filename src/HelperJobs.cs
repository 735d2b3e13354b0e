using System.Collections.Generic;
namespace DebugDevice{
/// <summary>
/// The helper's record of request ids. An id is spent once it has been started or cancelled, so a
/// run that arrives after its cancel, or a repeated id, is refused.
/// </summary>
sealed class HelperJobs{readonly object guard=new object();readonly HashSet<string> spent=new HashSet<string>();
public bool TryStart(string id){lock(guard)return spent.Add(id);}
public void Cancel(string id){lock(guard)spent.Add(id);}}
}
