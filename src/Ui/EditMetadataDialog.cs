/*
 * Shows a modal Eto editor for one user tool, pre-filled from its current manifest, and applies
 * nothing until Save is clicked. Icon choices from the two icon buttons are only recorded in local
 * variables; the Save handler then writes metadata and partition through ToolRegistryStore,
 * switches tier through PromotionManager, writes or deletes the icon file, reloads and
 * re-registers the manifest, and rebuilds the Favorites toolbar. Every step after the rename is
 * keyed on the effective name. There is no rollback, so steps already done before an exception
 * stay applied while the dialog remains open.
 */
using Eto.Drawing;
using Eto.Forms;
using Veldetix.Authoring;

namespace Veldetix.Ui {
    // Dialog metadata (nome, description user, agent description, tier,
    // partizione, icona) for a user tool. A name change goes through one
    // PromotionManager.Rename call before the other changes are saved; a
    // failed Rename stops the Save.
    public static class EditMetadataDialog {
        /// <summary>
        /// Extensions offered by the picker's filter; Save decodes whichever file was chosen
        /// through Eto's Bitmap.
        /// </summary>
        private static readonly string[] IconExt =
            new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".ico" };

        /// <summary>
        /// Blocks until the dialog closes; `name` is the original tool name and is the key for the
        /// snapshot, the initial icon check and the rename comparison.
        /// </summary>
        public static void ShowFor(string name) {
            // ---- Stato corrente (snapshot, per il confronto e per il Rename) ----
            ToolManifest existing = PromotionManager.Get(name);

            // ---- Campo NOME tool ----
            var nameBox = new TextBox { Text = name };

            var desc = new TextArea {
                Text = existing?.Description ?? "",
                Height = 60,
            };
            var agent = new TextArea {
                Text = existing?.AgentDescription ?? "",
                Height = 60,
            };
            var partition = new TextBox {
                Text = existing?.Partition ?? "",
            };
            var tier = new DropDown();
            tier.Items.Add("playground");
            tier.Items.Add("skill");
            // Index 0 is playground and 1 is skill; Save treats index 1 as "promote", so the order
            // of the Items.Add calls must stay in step with it.
            tier.SelectedIndex = (existing?.IsPromoted ?? false) ? 1 : 0;

            var dlg = new Dialog {
                Title = "Robohino - metadata: " + name,
                Padding = new Padding(10),
                Resizable = true,
                MinimumSize = new Size(380, 380),
            };

            // ---- Selezione icona (commit al click Save) ----
            string pickedIconPath = null;   // null fino a browse/remove
            // The two icon buttons each reset the other's state, so Save sees at most one pending
            // icon action; with neither set, the icon file is left untouched.
            bool removeIcon = false;

            // Only picks the starting label text, checked under the original name.
            bool hasNow = ToolRegistryStore.GetIconPath(name) != null;
            var iconStatus = new Label {
                Text = hasNow ? "icona: caricata" : "icona: (placeholder)",
            };

            var loadIcon = new Button { Text = "Carica immagine..." };
            loadIcon.Click += (s, e) => {
                var ofd = new OpenFileDialog {
                    Title = "Scegli icona",
                    MultiSelect = false,
                };
                ofd.Filters.Add(new FileFilter("Immagini", IconExt));
                if (ofd.ShowDialog(dlg) == DialogResult.Ok &&
                    !string.IsNullOrEmpty(ofd.FileName)) {
                    // Only the path is kept here; the image is decoded on Save, and a failure
                    // there surfaces through the Save error message.
                    pickedIconPath = ofd.FileName;
                    removeIcon = false;
                    iconStatus.Text = "icona: " + System.IO.Path.GetFileName(ofd.FileName);
                }
            };

            var removeIconBtn = new Button { Text = "Rimuovi icona" };
            removeIconBtn.Click += (s, e) => {
                pickedIconPath = null;
                removeIcon = true;
                iconStatus.Text = "icona: (placeholder)";
            };

            var layout = new DynamicLayout {
                DefaultSpacing = new Size(4, 6),
            };
            layout.AddRow(new Label {
                Text = "Nome tool (rinomina -> icona si adatta):",
                Font = SystemFonts.Bold(),
            });
            layout.Add(nameBox);
            layout.AddRow(new Label { Text = "User description:" });
            layout.Add(desc);
            layout.AddRow(new Label { Text = "Agent description (cio' che legge l'AI):" });
            layout.Add(agent);
            layout.AddRow(new Label { Text = "Tier (playground = utente, skill = AI):" });
            layout.Add(tier);
            layout.AddRow(new Label { Text = "Partizione (gruppo; vuoto = nessuna):" });
            layout.Add(partition);
            layout.AddRow(new Label { Text = "Icona (immagine, opzionale):" });
            layout.AddRow(iconStatus);
            layout.BeginVertical();
            // The trailing null cell takes the spare width, keeping the two buttons at their
            // natural size.
            layout.AddRow(loadIcon, removeIconBtn, null);
            layout.EndVertical();

            var saveBtn = new Button { Text = "Save" };
            var cancelBtn = new Button { Text = "Cancel" };

            saveBtn.Click += (s, e) => {
                try {
                    // ---- Nome: Rename (se cambiato) ----
                    // Fallimento = stop. Se l'utente lascia lo stesso nome
                    // (case-insensitive) nessun rename.
                    string effective = name;
                    // Trimmed before comparing, so "  Foo " against "foo" counts as unchanged and
                    // no Rename runs; a case-only change is therefore not applied and the tool
                    // keeps its old name.
                    string newName = (nameBox.Text ?? "").Trim();
                    if (!string.Equals(newName, name, System.StringComparison.OrdinalIgnoreCase)) {
                        string msg;
                        if (!PromotionManager.Rename(name, newName, out msg)) {
                            MessageBox.Show(dlg, "Rinomina fallita: " + msg,
                                "Robohino", MessageBoxType.Error);
                            return;
                        }
                        effective = newName;
                    }

                    // From here on every write uses `effective`, which is the new name only if
                    // Rename succeeded.
                    ToolRegistryStore.UpdateMetadata(
                        effective, desc.Text, agent.Text);
                    ToolRegistryStore.SetPartition(effective, partition.Text);

                    bool wantSkill = tier.SelectedIndex == 1;
                    // The promotion state is re-read live after the rename rather than taken from
                    // the snapshot, and Promote or Demote runs only when it differs from the
                    // selected tier.
                    bool isSkill = PromotionManager.Get(effective)?.IsPromoted ?? false;
                    if (wantSkill != isSkill) {
                        if (wantSkill) PromotionManager.Promote(effective);
                        else PromotionManager.Demote(effective);
                    }

                    // ---- Icona (salva su disco) ----
                    string cur = ToolRegistryStore.IconPath(effective);
                    // `cur` is the icon path for the effective name, so a picked image is written
                    // under the renamed tool.
                    if (removeIcon) {
                        if (System.IO.File.Exists(cur)) {
                            System.IO.File.Delete(cur);
                        }
                    }
                    else if (pickedIconPath != null) {
                        // Both bitmaps are disposed; the result is always saved as PNG whatever
                        // the source format was.
                        using (var src = new Eto.Drawing.Bitmap(pickedIconPath))
                        using (var dst = Downscale(src, 256)) {
                            dst.Save(cur, Eto.Drawing.ImageFormat.Png);
                        }
                    }

                    // Re-emit manifest.
                    ToolManifest m = ToolRegistryStore.LoadManifest(effective);
                    if (m != null) {
                        // Re-registers the reloaded manifest, passing whether the tool is
                        // currently registered.
                        PromotionManager.Register(m, PromotionManager.IsRegistered(effective));
                    }

                    // Reached only when every step succeeded; on an exception the catch below
                    // leaves the dialog open.
                    Ui.FavoritesToolbar.Rebuild();
                    dlg.Close();
                }
                catch (System.Exception ex) {
                    MessageBox.Show(dlg, "Salvataggio fallito: " + ex.Message,
                        "Robohino", MessageBoxType.Error);
                }
            };
            cancelBtn.Click += (s, e) => dlg.Close();

            layout.AddRow(new TableLayout {
                Rows = { new TableRow(null, cancelBtn, saveBtn) },
            });

            dlg.Content = layout;
            // Enter activates Save and Escape activates Cancel.
            dlg.DefaultButton = saveBtn;
            dlg.AbortButton = cancelBtn;

            dlg.ShowModal();
        }

        // Scala il lato maggiore a maxSide mantenendo le proporzioni (NO upscaling).
        private static Eto.Drawing.Bitmap Downscale(Eto.Drawing.Bitmap src, int maxSide) {
            int w = src.Width, h = src.Height;
            int m = System.Math.Max(w, h);
            // Images that already fit are not enlarged; a clone is returned so the caller can
            // dispose source and result independently.
            if (m <= maxSide) return (Eto.Drawing.Bitmap)src.Clone();
            // Example: 1024x512 with maxSide 256 gives s = 0.25, so the result is 256x128.
            float s = (float)maxSide / m;
            // The floor of 1 matters for extreme ratios: 3000x2 gives 2 * 0.0853 = 0.17, which
            // truncates to 0 and is raised to 1.
            int nw = System.Math.Max(1, (int)(w * s));
            int nh = System.Math.Max(1, (int)(h * s));
            Eto.Drawing.Bitmap dst =
                new Eto.Drawing.Bitmap(nw, nh, Eto.Drawing.PixelFormat.Format32bppRgba);
            using (var g = new Eto.Drawing.Graphics(dst)) {
                g.ImageInterpolation = Eto.Drawing.ImageInterpolation.High;
                g.DrawImage(src, 0, 0, nw, nh);
            }
            return dst;
        }
    }
}
