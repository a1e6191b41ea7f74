/*
 * Toggles the palette panel identified by VeldetixPalettePanel.PanelId: closes it if visible,
 * otherwise opens it, then logs the new state.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Veldetix.Ui;

namespace Veldetix.Commands;

/// <summary>Toggle the Veldetix tool palette panel.</summary>
public sealed class VeldetixPaletteCommand : Rhino.Commands.Command
{
    public VeldetixPaletteCommand() => Instance = this;
    public static VeldetixPaletteCommand Instance { get; private set; } = null!;
    public override string EnglishName => "RobohinoPalette";
    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var id = VeldetixPalettePanel.PanelId;
        bool open = Panels.IsPanelVisible(id);
        if (open) Panels.ClosePanel(id);
        else Panels.OpenPanel(id);
        // "open" holds the state before the toggle, so "chiusa" is printed exactly when the panel
        // was just closed.
        RhinoApp.WriteLine("[Robohino] palette " + (open ? "chiusa" : "aperta"));
        return Rhino.Commands.Result.Success;
    }
}
