// The host's part: a short program that plays Rhino and nothing more. It creates the active document, loads
// Veldetix.dll through the stand-in's PlugIn.LoadPlugIn on its main thread (Rhino's UI thread), then runs the loop:
// InvokeOnUiThread queue, Idle, each stdin line through RhinoApp.RunScript. End of input shuts the plug-in down.
using Rhino;
using Rhino.PlugIns;

namespace RhinoHost;

public static class Host
{
    /// <summary>Creates the document and loads the plug-in on the calling thread, which becomes the UI thread.</summary>
    public static bool Load()
    {
        Rhino.Commands.Command.Register(new GrasshopperCommand());
        // Rhino's data folders exist on an installed machine (on Linux: XDG_CONFIG_HOME and XDG_DATA_HOME).
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
        var dll = Path.Combine(AppContext.BaseDirectory, "Veldetix.dll");
        return PlugIn.LoadPlugIn(dll, out _) == LoadPlugInResult.Success;
    }

    public static int Main()
    {
        if (!Load()) return 1;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) RhinoApp.SendKeystrokes(line, true);
            RhinoApp.SendKeystrokes(null, false);
        }) { IsBackground = true }.Start();
        while (!RhinoApp.InputClosed)
        {
            RhinoApp.Wait();
            Thread.Sleep(5);
        }
        RhinoApp.Exit();
        return 0;
    }
}
