/*
 * Prompts for a tool name, trims it and passes it to PromotedToolRunner.Run. A cancelled prompt or
 * empty name ends without running, and any exception becomes a logged Failure.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Veldetix.Authoring;
using System;

namespace Veldetix.Commands;

/// <summary>Command-line helper: run a promoted tool by name.</summary>
public sealed class VeldetixRunToolCommand : Rhino.Commands.Command
{
    public VeldetixRunToolCommand() => Instance = this;
    public static VeldetixRunToolCommand Instance { get; private set; } = null!;
    public override string EnglishName => "RobohinoRunTool";
    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Pick the tool by name, then run it via PromotedToolRunner.
        string name = "";
        var rc = RhinoGet.GetString("Veldetix tool name", true, ref name);
        // Cancel or any other non-success result is returned to Rhino unchanged.
        if (rc != Rhino.Commands.Result.Success)
            return rc;
        // Input of only spaces, e.g. "  ", trims to empty and yields Nothing.
        name = (name ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return Rhino.Commands.Result.Nothing;
        try
        {
            PromotedToolRunner.Run(name);
            return Rhino.Commands.Result.Success;
        }
        catch (Exception ex)
        {
            // The exception is logged and turned into Failure instead of reaching Rhino.
            RhinoApp.WriteLine("[Robohino] tool '" + name + "' fallito: " + ex.Message);
            return Rhino.Commands.Result.Failure;
        }
    }
}
