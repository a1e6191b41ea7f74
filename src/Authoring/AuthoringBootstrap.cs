/*
 * Recompiles each stored user tool from its saved source, saves the new bytes in the tool registry
 * and registers the tool with PromotionManager as working or not. Errors are logged for each tool
 * and skipped, so one bad tool does not stop the rest.
 */
using System;
using System.Linq;
using Veldetix.Core;

namespace Veldetix.Authoring;

public static class AuthoringBootstrap
{
    /// <summary>After a plugin restart: recompile user tools from their stored sources. Returns recovered count.</summary>
    public static int Recover()
    {
        int count = 0;
        foreach (var tool in ToolRegistryStore.ListAll())
        {
            try
            {
                var src = ToolRegistryStore.GetSource(tool.Name);
                // A tool with no stored source is only logged. It is neither registered nor
                // counted.
                if (src is null) { Rhino.RhinoApp.WriteLine($"[Robohino] orphan tool (no source): {tool.Name}"); continue; }
                var r = VeldetixContext.Compiler!.Compile(src, tool.Name);
                if (r.Success)
                {
                    VeldetixContext.ToolRegistry!.Save(tool.Name, r.Bytes!);
                    PromotionManager.Register(tool, true);
                    count++;
                }
                else
                {
                    // A tool that fails to compile is still registered, flagged false, so it stays
                    // known but is not counted.
                    PromotionManager.Register(tool, false);
                    Rhino.RhinoApp.WriteLine($"[Robohino] tool non ricompila: {tool.Name}");
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"[Robohino] recovery fallita per {tool.Name}: {ex.Message}");
            }
        }
        // Only successful recompiles are counted.
        return count;
    }
}
