/*
 * Holds the inspection item ids with their localized titles and hints, and loads catalog data from
 * the one embedded resource whose name ends in catalog.json.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    public static class Catalog {
        public static readonly JObject Data;
        public static readonly string[] Ids = { "wifi", "bluetooth", "keyboard", "touchpad", "screen", "leftSpeaker", "rightSpeaker", "microphone", "camera" };
        /// <summary>
        /// Static initializers run in textual order, so Ids must stay above these, and index i of
        /// Titles and Hints belongs to Ids[i].
        /// </summary>
        public static readonly string[] Titles = Ids.Select(id => L10n.T("inspection." + id + ".title")).ToArray();
        public static readonly string[] Hints = Ids.Select(id => L10n.T("inspection." + id + ".windowsHint")).ToArray();
        static Catalog() {
            var assembly = typeof(Catalog).Assembly;
            // Single throws if no resource name matches or more than one does.
            using (var stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(x => x.EndsWith("catalog.json"))))
            using (var reader = new StreamReader(stream)) Data = JObject.Parse(reader.ReadToEnd());
        }
    }
}
