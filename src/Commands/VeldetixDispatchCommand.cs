/*
 * Defines the Rhino command "RobohinoDispatch", which only prints a pointer to the HTTP /api/dsl
 * route and reports success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Geometry;
using System.Text.Json;

namespace Veldetix.Commands;

/// <summary>Command-line entry for the dispatcher; primary use is via the HTTP bridge.</summary>
public sealed class VeldetixDispatchCommand : Rhino.Commands.Command
{
    /// <summary>
    /// Rhino constructs the command, and the constructor publishes it as Instance, so Instance
    /// stays null until then.
    /// </summary>
    public VeldetixDispatchCommand() => Instance = this;
    public static VeldetixDispatchCommand Instance { get; private set; } = null!;
    public override string EnglishName => "RobohinoDispatch";
    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        RhinoApp.WriteLine("[Robohino] dispatcher attivo. Usa il bridge HTTP /api/dsl per i tool.");
        return Rhino.Commands.Result.Success;
    }
}
