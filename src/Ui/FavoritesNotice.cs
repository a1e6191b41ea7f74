/*
 * Shows the restart notice as a modal dialog unless a persisted preference flag is set. The flag
 * is read on entry and written only from the OK handler when the box is ticked.
 */
using Eto.Drawing;
using Eto.Forms;

namespace Veldetix.Ui {
    // Modal notice informing that Favorites changes apply at the next
    // Rhino restart. The "don't show again" checkbox suppresses it for good
    // (persisted preference).
    public static class FavoritesNotice {
        private const string SuppressKey = "fav_restart_notice_off";

        public static void ShowOnce(Control parent) {
            // Returns before building any UI; the default of false keeps the notice showing until
            // it is suppressed.
            if (VeldetixPlugin.GetFlag(SuppressKey, false)) return;

            Dialog dlg = new Dialog {
                Title = "Robohino - Favorites",
                Padding = new Padding(16),
                MinimumSize = new Size(380, 170),
            };

            var msg = new Label {
                Text = "Favoriti aggiornati.\n\n" +
                    "La barra Favorites (tab Veldetix) si aggiorna al PROSSIMO " +
                    "riavvio di Rhino: Rhino non permette di modificare i " +
                    "bottoni di una toolbar mentre e' in esecuzione.",
                Wrap = WrapMode.Word,
            };

            var chk = new CheckBox { Text = "Non mostrare piu' questo messaggio" };

            var ok = new Button { Text = "OK" };
            ok.Click += (s, e) => {
                // Checked is a nullable bool, so only an explicit true suppresses the notice.
                if (chk.Checked == true) VeldetixPlugin.SetFlag(SuppressKey, true);
                dlg.Close();
            };

            var layout = new DynamicLayout { DefaultSpacing = new Size(8, 12) };
            layout.Add(msg);
            layout.Add(chk);
            layout.AddRow(null, ok);

            dlg.Content = layout;
            dlg.DefaultButton = ok;
            // Escape also triggers OK, so the checkbox takes effect there too.
            dlg.AbortButton = ok;

            // Without a parent, the dialog is shown modally with no owner.
            if (parent != null) {
                dlg.ShowModal(parent);
            } else {
                dlg.ShowModal();
            }
        }
    }
}
