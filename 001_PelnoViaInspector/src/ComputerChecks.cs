using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector {
    public sealed class InspectionResult { public string State { get; set; } public string Detail { get; set; } public bool CanConfirm { get; set; } public bool Manual { get; set; } }
    public static class Catalog {
        public static readonly string[] Ids = { "wifi", "bluetooth", "keyboard", "touchpad", "screen", "leftSpeaker", "rightSpeaker", "microphone", "camera" };
        /// <summary>
        /// Titles and Hints are built in the same order as Ids, so index i of each refers to the
        /// same check.
        /// </summary>
        public static readonly string[] Titles = Ids.Select(id => L10n.T("inspection." + id + ".title")).ToArray();
        public static readonly string[] Hints = Ids.Select(id => L10n.T("inspection." + id + ".windowsHint")).ToArray();
        public static readonly JObject Data;

        static Catalog() {
            var assembly = typeof(Catalog).Assembly;
            // Single throws if no resource, or more than one, ends with catalog.json, which makes
            // the static constructor fail.
            var name = assembly.GetManifestResourceNames().Single(x => x.EndsWith("catalog.json"));
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream)) Data = JObject.Parse(reader.ReadToEnd());
        }
    }
}
