/*
 * Keeps a press-tracking test for one keyboard layout taken from the catalog's keyboards data.
 * Change loads a named layout, and Configure builds a custom one from the full layout. Each of
 * them resets Required, Rows and Seen together. Press then records required codes until all have
 * been seen. PhysicalCode turns a virtual-key code, a scan code and an extended flag into a
 * key-code name for Press to use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector {
    public sealed class KeyboardModel {
        public HashSet<string> Seen { get; } = new HashSet<string>();
        public string Layout { get; private set; }
        public HashSet<string> Required { get; private set; }
        public JArray Rows { get; private set; }
        private static readonly Dictionary<int, string> ScanCodes = new Dictionary<int, string> {
            { 0x52, "Numpad0" }, { 0x4F, "Numpad1" }, { 0x50, "Numpad2" }, { 0x51, "Numpad3" },
            { 0x4B, "Numpad4" }, { 0x4C, "Numpad5" }, { 0x4D, "Numpad6" }, { 0x47, "Numpad7" },
            { 0x48, "Numpad8" }, { 0x49, "Numpad9" }, { 0x53, "NumpadDecimal" }
        };
        private static readonly Dictionary<int, string> VirtualKeys = new Dictionary<int, string> {
            { 27, "Escape" }, { 192, "Backquote" }, { 189, "Minus" }, { 187, "Equal" }, { 8, "Backspace" },
            { 9, "Tab" }, { 219, "BracketLeft" }, { 221, "BracketRight" }, { 220, "Backslash" },
            { 20, "CapsLock" }, { 186, "Semicolon" }, { 222, "Quote" }, { 188, "Comma" }, { 190, "Period" },
            { 191, "Slash" }, { 91, "MetaLeft" }, { 92, "MetaRight" }, { 32, "Space" }, { 37, "ArrowLeft" },
            { 38, "ArrowUp" }, { 39, "ArrowRight" }, { 40, "ArrowDown" }, { 44, "PrintScreen" },
            { 145, "ScrollLock" }, { 19, "Pause" }, { 45, "Insert" }, { 36, "Home" }, { 33, "PageUp" },
            { 46, "Delete" }, { 35, "End" }, { 34, "PageDown" }, { 93, "ContextMenu" }, { 144, "NumLock" },
            { 111, "NumpadDivide" }, { 106, "NumpadMultiply" }, { 109, "NumpadSubtract" },
            { 107, "NumpadAdd" }, { 110, "NumpadDecimal" }
        };

        public KeyboardModel() => Change("laptop");
        public void Change(string layout) {
            Rows = (JArray)Catalog.Data["keyboards"][layout]; if (Rows == null) throw new ArgumentException("布局无效");
            Layout = layout;
            // Required gathers the code of every key in every row, and the set merges duplicates.
            Required = new HashSet<string>(Rows.SelectMany(x => x).Select(x => (string)x["code"]));
            // Clears Seen so that presses counted under the previous layout do not carry over.
            Seen.Clear();
        }
        public void Configure(IEnumerable<string> codes) {
            var wanted = new HashSet<string>(codes);
            var full = (JArray)Catalog.Data["keyboards"]["full"];
            var known = new HashSet<string>(full.SelectMany(x => x).Select(x => (string)x["code"]));
            // The check runs before any state changes, so a rejected selection leaves the current
            // layout untouched.
            if (wanted.Count == 0 || wanted.Any(x => !known.Contains(x))) throw new ArgumentException("请至少选择一个实际存在的按键");
            Required = wanted; Layout = "custom"; Seen.Clear();
            // Keeps the full layout's row and key order but drops rows left with no selected keys.
            Rows = new JArray(full.Select(row => new JArray(row.Where(k => wanted.Contains((string)k["code"])))).Where(row => row.Count > 0));
        }
        /// <summary>
        /// Ignores codes outside Required, and repeats count once because Seen is a set. Once every
        /// required key has been seen, this keeps returning true.
        /// </summary>
        public bool Press(string code) { if (Required.Contains(code)) Seen.Add(code); return Seen.Count == Required.Count; }
        public void Reset() => Seen.Clear();
        public static string PhysicalCode(int vk, int scan, bool extended) {
            // Both Shift keys share vk 16, so scan code 0x36 picks the right one. Ctrl, Alt and
            // Enter rely on the extended flag instead.
            if (vk == 16) return scan == 0x36 ? "ShiftRight" : "ShiftLeft";
            if (vk == 17) return extended ? "ControlRight" : "ControlLeft";
            if (vk == 18) return extended ? "AltRight" : "AltLeft";
            if (vk == 13) return extended ? "NumpadEnter" : "Enter";
            // A non-extended scan code in the table beats the vk. For example, scan 0x47 gives
            // Numpad7 whatever the vk is, while the same scan with extended set falls through, and
            // vk 36 gives Home.
            if (!extended && ScanCodes.TryGetValue(scan, out var known)) return known;
            // For letters and digits the vk equals the character code, so 65 gives KeyA and 49
            // gives Digit1.
            if (vk >= 65 && vk <= 90) return "Key" + (char)vk;
            if (vk >= 48 && vk <= 57) return "Digit" + (char)vk;
            // 112 gives F1 and 123 gives F12. Any unmapped vk returns an empty string.
            if (vk >= 112 && vk <= 123) return "F" + (vk - 111);
            return VirtualKeys.TryGetValue(vk, out var code) ? code : "";
        }
    }
}
