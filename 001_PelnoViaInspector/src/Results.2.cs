using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector {
    public sealed class Results {
        private readonly Dictionary<string, InspectionResult> values = new Dictionary<string, InspectionResult>();
        /// <summary>
        /// Each check starts as "pending" with its catalog hint; these defaults are shared and
        /// never replaced.
        /// </summary>
        private readonly Dictionary<string, InspectionResult> defaults = Catalog.Ids.Select((id, i) => new { id, result = new InspectionResult { State = "pending", Detail = Catalog.Hints[i] } }).ToDictionary(x => x.id, x => x.result);

        public event Action<string> Changed;

        /// <summary>
        /// Unknown ids throw rather than returning a default result.
        /// </summary>
        public InspectionResult Get(string id) { InspectionResult value; if (values.TryGetValue(id, out value)) return value; if (!defaults.TryGetValue(id, out value)) throw new ArgumentException("无效检测项目"); return value; }
        public void Set(string id, string state, string detail, bool canConfirm = false) {
            // A manual confirmation is never overwritten by an automatic result; a "passed" state
            // always allows confirmation.
            var old = Get(id); if (old.Manual) return; canConfirm |= state == "passed";
            // Unchanged results raise no Changed event.
            if (old.State == state && old.Detail == detail && old.CanConfirm == canConfirm) return;
            values[id] = new InspectionResult { State = state, Detail = detail, CanConfirm = canConfirm }; Changed?.Invoke(id);
        }
        /// <summary>
        /// Removing first lets Get fall back to the default, which is never manual, so Begin always
        /// applies even after a manual confirmation.
        /// </summary>
        public void Begin(string id) { values.Remove(id); Set(id, "running", "正在检测…"); }
        public void Reset(string id) { values.Remove(id); Changed?.Invoke(id); }
        public bool Confirm(string id, bool passed) {
            // A pass can be confirmed only when the current result allows it; a failure can always
            // be confirmed.
            if (passed && !Get(id).CanConfirm) return false;
            values[id] = new InspectionResult { State = passed ? "passed" : "failed", Detail = passed ? "人工确认正常" : "人工确认异常", CanConfirm = true, Manual = true };
            Changed?.Invoke(id); return true;
        }
        /// <summary>
        /// Only checks that have a stored result appear; pending defaults are left out.
        /// </summary>
        public JObject Snapshot() { var value = new JObject(); foreach (var item in values) value[item.Key] = new JObject { ["state"] = item.Value.State, ["detail"] = item.Value.Detail, ["manual"] = item.Value.Manual }; return value; }
    }
}
