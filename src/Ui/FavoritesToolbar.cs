using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Veldetix.Authoring;

namespace Veldetix.Ui {
    // Toolbar "Favorites" (tab Veldetix): Rhino legge il file .rui solo all'avvio, quindi
    // CaptureLiveSet registra cio' che la toolbar di questa sessione mostra e Rebuild riscrive
    // il file per il prossimo avvio (un bottone per tool preferito: _RobohinoRunTool NAME).
    public static class FavoritesToolbar {
        public static string RuiPath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "McNeel", "Rhinoceros", "8.0", "UI", "Plug-ins", "Veldetix.rui");

        // Tool che la toolbar della sessione corrente mostra (letti a load).
        public static IReadOnlyList<string> LiveSet { get; private set; } = new List<string>();

        public static void CaptureLiveSet() {
            var names = new List<string>();
            try {
                if (File.Exists(RuiPath)) {
                    foreach (var b in XDocument.Load(RuiPath).Descendants("button")) {
                        names.Add((string)b.Attribute("name"));
                    }
                }
            } catch (System.Exception ex) {
                Rhino.RhinoApp.WriteLine("[Robohino] favorites: rui illeggibile (" + ex.Message + ")");
            }
            LiveSet = names;
            Rhino.RhinoApp.WriteLine("[Robohino] favorites: toolbar con " + names.Count + " tool" + (names.Count > 0 ? " (" + string.Join(", ", names) + ")" : ""));
        }

        public static void Rebuild() {
            var favs = PromotionManager.All.Where(m => m.IsFavorite).Select(m => m.Name)
                .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
            var doc = new XDocument(new XElement("RhinoUI",
                new XElement("toolbar", new XAttribute("name", "Favorites"), new XAttribute("tab", "Veldetix"),
                    favs.Select(n => new XElement("button", new XAttribute("name", n),
                        new XElement("macro", "_RobohinoRunTool " + n))))));
            Directory.CreateDirectory(Path.GetDirectoryName(RuiPath));
            doc.Save(RuiPath);
        }
    }
}
