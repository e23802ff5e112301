/*
 * Tracks each inspection item's result and falls back to a pending default that carries the item's
 * hint. Changed is raised with the id whenever a stored result is replaced or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    public sealed class InspectionResult
    {
        public string State { get; set; }
        public string Detail { get; set; }
        public bool CanConfirm { get; set; }
        public bool Manual { get; set; }
    }

    public sealed class Results {
        public event Action<string> Changed;
        private readonly Dictionary<string, InspectionResult> values = new Dictionary<string, InspectionResult>();
        private readonly Dictionary<string, InspectionResult> defaults = Catalog.Ids.Select((id, i) => new { id, result = new InspectionResult { State = "pending", Detail = Catalog.Hints[i] } }).ToDictionary(x => x.id, x => x.result);
        public InspectionResult Get(string id) { InspectionResult value; if (values.TryGetValue(id, out value)) return value; if (!defaults.TryGetValue(id, out value)) throw new ArgumentException("无效检测项目"); return value; }
        /// <summary>
        /// A manual result blocks automatic updates until Begin or Reset removes it. A passed state
        /// is always confirmable, and an unchanged result raises no event.
        /// </summary>
        public void Set(string id, string state, string detail, bool canConfirm = false) { var old = Get(id); if (old.Manual) return; canConfirm |= state == "passed"; if (old.State == state && old.Detail == detail && old.CanConfirm == canConfirm) return; values[id] = new InspectionResult { State = state, Detail = detail, CanConfirm = canConfirm }; Changed?.Invoke(id); }
        /// <summary>
        /// Removing first clears any manual result, so Set is not blocked.
        /// </summary>
        public void Begin(string id) { values.Remove(id); Set(id, "running", "正在检测…", false); }
        public void Reset(string id) { values.Remove(id); Changed?.Invoke(id); }
        /// <summary>
        /// Passing needs CanConfirm, while failing is always accepted; the Manual flag then locks
        /// the result.
        /// </summary>
        public bool Confirm(string id, bool passed) { if (passed && !Get(id).CanConfirm) return false; values[id] = new InspectionResult { State = passed ? "passed" : "failed", Detail = passed ? "人工确认正常" : "人工确认异常", CanConfirm = true, Manual = true }; Changed?.Invoke(id); return true; }
        public static bool IsConcluded(string state) => state == "passed" || state == "failed";
        public bool AllConcluded => Catalog.Ids.All(id => IsConcluded(Get(id).State));
        /// <summary>
        /// Only stored results are included, so items still at their default are left out.
        /// </summary>
        public JObject Snapshot() { var data = new JObject(); foreach (var pair in values) data[pair.Key] = new JObject { ["state"] = pair.Value.State, ["detail"] = pair.Value.Detail, ["manual"] = pair.Value.Manual }; return data; }
    }
}
