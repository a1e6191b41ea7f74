using System;
using System.Collections.Generic;
using System.Diagnostics;
using Veldetix.Core;

namespace Veldetix.Authoring;

/// <summary>Invokes a promoted tool by name. The tool is resolved through VeldetixContext.DispatchCache (loaded and
/// cached per tool); user approval is requested before anything runs, and execution happens on the Rhino UI thread
/// with a timeout, with every run logged.</summary>
public static class PromotedToolRunner
{
    public static Dictionary<string, object?> Run(string name)
    {
        var sw = Stopwatch.StartNew(); bool success = false; string? err = null; string? res = null;
        try
        {
            // Approval comes before the cache load, so a denied dispatch loads no assembly.
            VeldetixContext.Compiler!.RequestApproval("dispatch:" + name);   // user approval required

            var loaded = VeldetixContext.DispatchCache!.GetOrLoad(name);     // GetOrLoad throws the "not found" tool error for unknown names
            res = RhinoUi.Invoke(() => loaded.Invoker.Invoke(), RhinoUi.DefaultTimeoutMs)?.ToString();
            success = true;
            return new Dictionary<string, object?> { ["dispatched"] = true, ["name"] = name.ToUpperInvariant(), ["result"] = res };
        }
        catch (Exception ex) { err = ex.Message; throw; }
        finally { sw.Stop(); ToolExecutionLogStore.Append(name, success, sw.Elapsed.TotalMilliseconds, err); }
    }
}
