// The host's _Grasshopper command: starts the Grasshopper stand-in (its assembly loads when Open first touches its
// types, never before) and opens a small definition as a user would: a number slider "Radius" wired into the
// Circle component (plane set to World XY), its output collected by a circle parameter named "Circle".
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.Commands;

namespace RhinoHost;

public sealed class GrasshopperCommand : Command
{
    public override string EnglishName => "Grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Open();
        return Result.Success;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Open()
    {
        if (Grasshopper.Instances.ActiveCanvas.Document != null) { RhinoApp.WriteLine("Grasshopper: definition already open"); return; }
        var def = new Grasshopper.Kernel.GH_Document();
        var slider = new Grasshopper.Kernel.Special.GH_NumberSlider { Name = "Number Slider", NickName = "Radius", Minimum = 0, Maximum = 100 };
        slider.SetSliderValue(1);
        var circle = (Grasshopper.Kernel.GH_Component)Grasshopper.Instances.ComponentServer.ObjectProxies
            .First(p => p.Desc.Name == "Circle").CreateInstance();
        circle.CreateAttributes();
        circle.Params.Input[0].SetPersistentData(Rhino.Geometry.Plane.WorldXY);
        circle.Params.Input[1].AddSource(slider);
        var output = new Grasshopper.Kernel.Parameters.Param_Circle { Name = "Circle", NickName = "Circle" };
        output.AddSource(circle.Params.Output[0]);
        def.AddObject(slider, false, 0);
        def.AddObject(circle, false, 1);
        def.AddObject(output, false, 2);
        def.NewSolution(false);
        Grasshopper.Instances.DocumentServer.AddDocument(def);
        Grasshopper.Instances.ActiveCanvas.Document = def;
        RhinoApp.WriteLine("Grasshopper: definition open (slider 'Radius' -> Circle -> 'Circle')");
    }
}
