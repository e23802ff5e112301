/*
 * Tests the rule and layout code without windows: the Results store and its Changed event, the
 * keyboard model and its physical key codes, the localizer's locale matching and fallback, the
 * layout arithmetic, and the helper error line. Keys is built here by trying every combination of
 * virtual key, scan code and extended flag, and MainFormTests also uses it to type real key
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelnoVia.Inspector.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ManualResultLocksUntilBeginOrReset()
        {
            var results = new Results();
            var changes = new List<string>();
            results.Changed += changes.Add;
            // A pass cannot be confirmed before the camera result is confirmable, but a failure
            // can. After that manual failure, an automatic pass is ignored until Begin.
            Assert.False(results.Confirm("camera", true));
            Assert.True(results.Confirm("camera", false));
            results.Set("camera", "passed", "自动");
            Assert.Equal("failed", results.Get("camera").State);
            // Begin lifts the lock and marks the item running, and the next automatic pass sets
            // CanConfirm.
            results.Begin("camera");
            Assert.Equal("running", results.Get("camera").State);
            results.Set("camera", "passed", "自动");
            Assert.True(results.Get("camera").CanConfirm);
            results.Set("camera", "passed", "自动");
            // Six calls ran before this check but only three raised Changed, so at least three of
            // them notify nothing.
            Assert.Equal(new[] { "camera", "camera", "camera" }, changes);
            results.Reset("camera");
            // Reset restores the detail to the catalog hint at the item's index in Catalog.Ids.
            Assert.Equal(Catalog.Hints[Array.IndexOf(Catalog.Ids, "camera")], results.Get("camera").Detail);
            // An unknown id throws instead of returning an empty result.
            Assert.Throws<ArgumentException>(() => results.Get("floppy"));
        }

        [Fact]
        public void SnapshotHoldsOnlyStoredResults()
        {
            var results = new Results();
            results.Confirm("wifi", false);
            var snapshot = results.Snapshot();
            // Only the confirmed item appears in the snapshot, flagged as manual. Untouched items
            // are left out, and one result is not enough for AllConcluded.
            Assert.Equal(new[] { "wifi" }, snapshot.Properties().Select(x => x.Name));
            Assert.True((bool)snapshot["wifi"]["manual"]);
            Assert.False(results.AllConcluded);
        }

        /// <summary>
        /// Maps each physical key code to a (virtual key, scan code, extended) triple that produces
        /// it.
        /// </summary>
        internal static readonly Dictionary<string, (int vk, int scan, bool extended)> Keys = BuildKeys();
        static Dictionary<string, (int, int, bool)> BuildKeys()
        {
            // 2 × 256 × 128 = 65,536 combinations are tried. An empty code means no key.
            // ContainsKey keeps the first triple found, so non-extended triples win over extended
            // ones.
            var keys = new Dictionary<string, (int, int, bool)>();
            foreach (var extended in new[] { false, true })
                for (int vk = 0; vk < 256; vk++)
                    for (int scan = 0; scan < 128; scan++)
                    {
                        var code = KeyboardModel.PhysicalCode(vk, scan, extended);
                        if (code != "" && !keys.ContainsKey(code)) keys[code] = (vk, scan, extended);
                    }
            return keys;
        }

        [Theory]
        [InlineData("laptop")]
        [InlineData("standard")]
        [InlineData("full")]
        public void EveryCatalogKeyCanBeTyped(string layout)
        {
            var model = new KeyboardModel();
            model.Change(layout);
            // Every required key of each layout must be reachable through Keys and must also
            // appear in the full layout of the catalog data.
            Assert.All(model.Required, code => Assert.True(Keys.ContainsKey(code), code));
            Assert.Subset(new HashSet<string>(((JArray)Catalog.Data["keyboards"]["full"]).SelectMany(x => x).Select(x => (string)x["code"])), model.Required);
        }

        /// <summary>
        /// The rows tell apart keys that share a virtual key. 16 splits into left and right Shift
        /// by scan code. 36 with scan 0x47 is Numpad7 without the extended flag and Home with it.
        /// 255 with scan 0 has no code.
        /// </summary>
        [Theory]
        [InlineData(16, 0x36, false, "ShiftRight")]
        [InlineData(16, 0x2A, false, "ShiftLeft")]
        [InlineData(17, 0x1D, true, "ControlRight")]
        [InlineData(13, 0x1C, true, "NumpadEnter")]
        [InlineData(36, 0x47, false, "Numpad7")]
        [InlineData(36, 0x47, true, "Home")]
        [InlineData(65, 0x1E, false, "KeyA")]
        [InlineData(123, 0x58, false, "F12")]
        [InlineData(255, 0, false, "")]
        public void PhysicalCodeTellsKeysApart(int vk, int scan, bool extended, string code)
        {
            Assert.Equal(code, KeyboardModel.PhysicalCode(vk, scan, extended));
        }

        [Fact]
        public void CustomLayoutKeepsFullOrderAndRefusesUnknownKeys()
        {
            var model = new KeyboardModel();
            // Unknown layouts, empty lists and unknown codes each throw ArgumentException.
            Assert.Throws<ArgumentException>(() => model.Change("dvorak"));
            Assert.Throws<ArgumentException>(() => model.Configure(new string[0]));
            Assert.Throws<ArgumentException>(() => model.Configure(new[] { "KeyA", "Fn" }));
            // Duplicates collapse, and the order follows the full layout rather than the input:
            // four codes go in and three keys come out.
            model.Configure(new[] { "Numpad0", "KeyA", "Escape", "KeyA" });
            Assert.Equal(new[] { "Escape", "KeyA", "Numpad0" }, model.Rows.SelectMany(x => x).Select(x => (string)x["code"]));
            // KeyB is not required and returns false. Press returns true only for the press that
            // completes the set, here Numpad0 after KeyA and Escape.
            Assert.False(model.Press("KeyB"));
            Assert.False(model.Press("KeyA"));
            Assert.False(model.Press("Escape"));
            Assert.True(model.Press("Numpad0"));
            model.Reset();
            Assert.Empty(model.Seen);
        }

        /// <summary>
        /// Builds a localizer from inline data: a Chinese default, English with an en-us alias, and
        /// one key that exists only in the Chinese catalog.
        /// </summary>
        static UILocalizer Localizer(string requested)
        {
            var manifest = JObject.Parse("{defaultLocale:'zh-Hans',supportedLocales:['zh-Hans','en'],aliases:{'en-us':'en'}}");
            var catalogs = new Dictionary<string, JObject> {
                ["zh-Hans"] = JObject.Parse("{locale:'zh-Hans',messages:{'a.count':'共 {count} 项','a.plain':'重置','a.only':'仅中文'}}"),
                ["en"] = JObject.Parse("{locale:'en',formatLocale:'en-US',messages:{'a.count':'{total} items','a.plain':'Reset'}}")
            };
            return new UILocalizer(manifest, catalogs, requested);
        }

        /// <summary>
        /// EN must match by case, and en_US must reach en, with en-us listed as its alias. fr has
        /// no match and falls back to the default locale.
        /// </summary>
        [Theory]
        [InlineData("EN", "en")]
        [InlineData("en_US", "en")]
        [InlineData("fr", "zh-Hans")]
        public void LocaleIsMatchedByCaseAliasOrDefault(string requested, string locale)
        {
            Assert.Equal(locale, Localizer(requested).Locale);
        }

        [Fact]
        public void TranslationsFallBackWhenPlaceholdersDiffer()
        {
            var english = Localizer("en");
            // The English text for a.count uses {total} instead of {count}, so the Chinese text is
            // used, and a missing value renders as —.
            Assert.Equal("共 3 项", english.Text("a.count", new Dictionary<string, object> { ["count"] = 3 }));
            Assert.Equal("共 — 项", english.Text("a.count"));
            // A key with no English entry falls back to the default catalog.
            Assert.Equal("仅中文", english.Text("a.only"));
            // Source maps a Chinese source string to the current locale through the key they
            // share. Unknown text comes back unchanged.
            Assert.Equal("Reset", english.Source("重置"));
            Assert.Equal("未知", english.Source("未知"));
        }

        [Fact]
        public void KeyboardUnitGrowsUntilEveryLabelFits()
        {
            // Two rows are laid out at 400 wide and 96 dpi: one with keys of 1 and 2 units whose
            // labels need 80 and 10 pixels, and one that is empty.
            var boxes = InspectionLayout.Keyboard(new[] { new[] { 1.0, 2.0 }, new double[0] }, new[] { new[] { 80, 10 }, new int[0] }, 400, 96);
            Assert.Equal(2, boxes.Length);
            // The unit grows to 98 pixels, so the 2-unit key is 196 = 2 × 98 wide. The second box
            // starts at a 12-pixel margin plus 98 plus a 6-pixel gap, and the empty row yields an
            // empty box array.
            Assert.Equal(98, boxes[0][0].Width);
            Assert.Equal(196, boxes[0][1].Width);
            Assert.Equal(12 + 98 + 6, boxes[0][1].X);
            Assert.Empty(boxes[1]);
        }

        /// <summary>
        /// The same 900 pixels give 3 columns at 96 dpi but 1 at 192 dpi, so the column count
        /// depends on dpi. Narrow widths stay at 1 and very wide ones stop at 3.
        /// </summary>
        [Theory]
        [InlineData(100, 96, 1)]
        [InlineData(900, 96, 3)]
        [InlineData(900, 192, 1)]
        [InlineData(5000, 96, 3)]
        public void OverviewColumnsStayBetweenOneAndThree(int width, int dpi, int columns)
        {
            Assert.Equal(columns, InspectionLayout.OverviewColumns(width, dpi));
        }

        [Fact]
        public void LayoutsFollowTheirWorkedExamples()
        {
            var overview = InspectionLayout.Overview(1000, 96, 9);
            Assert.Equal((420, 564, 3, 182, 68, 220, 8), overview);
            // The preview is 568 × 319, close to 16:9 (568 × 9 / 16 = 319.5), and the returned
            // height equals the preview height.
            var stress = InspectionLayout.Stress(1000, 700, 96, false);
            Assert.Equal(new[] { 35, 0, 568, 319 }, new[] { stress.Preview.X, stress.Preview.Y, stress.Preview.Width, stress.Preview.Height });
            Assert.Equal(319, stress.Height);
            Assert.Empty(InspectionLayout.Keyboard(new[] { new[] { 1.0, 1.0 } }, 3, 40, 96));
        }

        [Fact]
        public void HelperErrorLineReadsBackAsText()
        {
            var error = new System.IO.StringWriter();
            var previous = Console.Error;
            Console.SetError(error);
            // The error line goes to a StringWriter, and the finally restores the real standard
            // error even if WriteError throws.
            try { HelperConsole.WriteError("--cameras", new System.ComponentModel.Win32Exception(5, "拒绝访问")); }
            finally { Console.SetError(previous); }
            var line = error.ToString().Trim();
            // The Win32Exception's native code 5 is written as nativeError, while its HResult is
            // 0x80004005, E_FAIL.
            Assert.Equal(5, (int)JObject.Parse(line)["nativeError"]);
            Assert.Equal("拒绝访问 [System.ComponentModel.Win32Exception / 0x80004005]", HelperConsole.ErrorText(line));
            // Blank input yields the fallback text, JSON holding only a message comes back as
            // written, and long text is cut to 1000 characters.
            Assert.Equal("检测进程未返回错误详情", HelperConsole.ErrorText(" "));
            Assert.Equal("{\"message\":\"x\"}", HelperConsole.ErrorText("{\"message\":\"x\"}"));
            Assert.Equal(1000, HelperConsole.ErrorText(new string('x', 1500)).Length);
        }
    }
}
