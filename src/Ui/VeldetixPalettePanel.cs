using System;
using System.Linq;
using Eto.Forms;
using Veldetix.Authoring;

namespace Veldetix.Ui {
    // Pannello palette (RobohinoPalette): un rigo per tool utente con Esegui, Metadata e Preferito.
    // Rhino lo crea alla prima apertura (costruttore senza parametri); si aggiorna a ogni cambio del registry.
    [System.Runtime.InteropServices.Guid("4a980bf3-f955-47e8-89ec-691054b994f7")]
    public class VeldetixPalettePanel : Panel {
        public static Guid PanelId => typeof(VeldetixPalettePanel).GUID;

        private readonly Action _changed;

        public VeldetixPalettePanel() {
            _changed = () => Application.Instance.AsyncInvoke(() => {
                if (!Rhino.UI.Panels.IsPanelVisible(PanelId)) { PromotionManager.OnRegistryChanged -= _changed; return; }
                Refresh();
            });
            PromotionManager.OnRegistryChanged += _changed;
            Refresh();
            // Hidden, it stops listening; shown again (Rhino reuses the instance), it listens and refreshes again.
            Shown += (s, e) => { PromotionManager.OnRegistryChanged -= _changed; PromotionManager.OnRegistryChanged += _changed; Refresh(); };
        }

        private void Refresh() {
            var layout = new DynamicLayout();
            var tools = PromotionManager.All.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            layout.AddRow(new Label { Text = tools.Count == 0 ? "Nessun tool utente." : "Tool utente (" + tools.Count + "):" });
            foreach (var m in tools) {
                string name = m.Name;
                var run = new Button { Text = "Esegui" };
                run.Click += (s, e) => {
                    try { PromotedToolRunner.Run(name); }
                    catch (Exception ex) { Rhino.RhinoApp.WriteLine("[Robohino] tool '" + name + "' fallito: " + ex.Message); }
                };
                var meta = new Button { Text = "Metadata" };
                meta.Click += (s, e) => EditMetadataDialog.ShowFor(name);
                var fav = new Button { Text = m.IsFavorite ? "Togli preferito" : "Preferito" };
                fav.Click += (s, e) => {
                    PromotionManager.SetFavorite(name, !(PromotionManager.Get(name)?.IsFavorite ?? false));
                    FavoritesNotice.ShowOnce(this);
                };
                layout.AddRow(new Label { Text = name + (m.IsPromoted ? " (skill)" : "") + (m.IsFavorite ? " *" : "") }, run, meta, fav);
            }
            Content = layout;
        }
    }
}
