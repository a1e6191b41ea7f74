namespace Veldetix.Ui {
    // Icona del plugin (pannello, wizard): la risorsa embedded veldetix.ico.
    public static class VeldetixIcon {
        public static System.Drawing.Icon Icon() {
            using (var s = typeof(VeldetixIcon).Assembly.GetManifestResourceStream("Veldetix.Resources.veldetix.ico")) {
                if (s == null) throw new System.InvalidOperationException("risorsa icona assente");
                return new System.Drawing.Icon(s);
            }
        }
    }
}
