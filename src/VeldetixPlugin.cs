using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Veldetix.Authoring;
using Veldetix.Core;
using Veldetix.Gh;
using Veldetix.Onboarding;
using Veldetix.Perception;
using Veldetix.Transport;
using Veldetix.Ui;

namespace Veldetix {
    // Veldetix Core plugin. Instantiated by Rhino at plugin load.
    public sealed class VeldetixPlugin : PlugIn {
        private BridgeServer _server;

        public static VeldetixPlugin Instance { get; private set; }

        public VeldetixPlugin() {
            Instance = this;
        }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        // ---- Registered user-plugin preferences ----
        // Values persist in the plugin settings (Settings.GetBool/SetBool).

        // Read a bool preference, defaulting to `def` when never set.
        public static bool GetFlag(string key, bool def) {
            return Instance?.Settings.GetBool(key, def) ?? def;
        }

        // Persist a bool preference so it outlives the session.
        public static void SetFlag(string key, bool val) {
            Instance?.Settings.SetBool(key, val);
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage) {
            try {
                VeldetixContext.InitErrorCatalog();
                VeldetixContext.ToolRegistry = new ToolRegistry();
                VeldetixContext.Map = new MentalMap();

                Veldetix.Perception.PerceptionBootstrap.Install();

                RhinoUi.InstallUnhandledGuard();

                RhinoUi.Warmup();

                // Reload durable user tools into the live registry.
                VeldetixContext.Compiler = new RoslynCompiler();
                // Promoted-tool dispatch cache, owned by the plugin context.
                VeldetixContext.DispatchCache =
                    new ToolDispatchCache(VeldetixContext.ToolRegistry, VeldetixContext.Compiler);
                int recovered = AuthoringBootstrap.Recover();
                if (recovered > 0) RhinoApp.WriteLine($"[Robohino] {recovered} user-tool ricaricati a boot");

                // Sync command aliases for the user tools.
                ToolAliasSync.Install();

                // Alias "Robohino": aggiunto ad ogni boot se non ancora presente.
                try {
                    if (!Rhino.ApplicationSettings.CommandAliasList.IsAlias("Robohino")) {
                        Rhino.ApplicationSettings.CommandAliasList.Add("Robohino", "! _RobohinoPalette");
                    }
                } catch {
                    // non bloccare il load.
                }

                _server = new BridgeServer();
                _server.Start();
                VeldetixContext.ServerPort = _server.Port;

                // Native panel.
                System.Drawing.Icon panelIcon = null;
                try { panelIcon = Veldetix.Ui.VeldetixIcon.Icon(); } catch { /* non-compromettente */ }
                Rhino.UI.Panels.RegisterPanel(this, typeof(Veldetix.Ui.VeldetixPalettePanel),
                    "Robohino", panelIcon);
                FavoritesToolbar.CaptureLiveSet();
                FavoritesToolbar.Rebuild();
                InstallGhBootAutoIngest();
                Onboarding.Onboarding.Install();

                RhinoApp.WriteLine($"[Robohino] loaded - bridge su 127.0.0.1:{_server.Port} (0-MCP, toolCount=0)");
                return LoadReturnCode.Success;
            } catch (System.Exception ex) {
                errorMessage = "[Robohino] OnLoad failed: " + ex.GetType().Name + ": " + ex.Message;
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        // Registers a Rhino.RhinoApp.Idle handler that waits until Grasshopper
        // is actually loaded, then detaches itself (runs once per session),
        // ingests the GH user objects and starts the user-object poller.
        // If Grasshopper never loads, the handler never does any work.
        private static void InstallGhBootAutoIngest() {
            System.EventHandler onIdle = null;
            onIdle = (s, e) => {
                try {
                    if (!GhInProcess.IsGrasshopperLoaded()) return;
                    Rhino.RhinoApp.Idle -= onIdle;
                    GhIngestVerb.Ingest(false);
                    GhUserObjectPoller.Start();
                } catch { /* non-bloccante; l'agente puo' ingerire on-demand */ }
            };
            Rhino.RhinoApp.Idle += onIdle;
        }

        protected override void OnShutdown() {
            try { GhUserObjectPoller.Stop(); } catch { }
            try { FavoritesToolbar.Rebuild(); } catch { }
            try { _server?.Stop(); } catch { }
        }
    }
}
