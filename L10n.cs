/*
 * Builds localized interface text and cleans a raw hardware snapshot into a fixed report.
 * UILocalizer chooses one locale catalog from a manifest, falls back to the default-locale catalog
 * for missing or mismatched messages, and fills named placeholders. L10n reads the manifest and
 * catalogs from embedded JSON resources once and shares the result. ReportNormalizer reads system,
 * BIOS, processor, memory, disk, graphics and battery records, skips filler values and removable
 * disks, and returns the report with a list of missing required fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    public sealed class UILocalizer
    {
        private readonly JObject baseline;
        private readonly JObject messages;
        private readonly CultureInfo culture;
        public string Locale { get; }
        public string Direction { get; }
        /// <summary>
        /// Maps placeholder-free baseline text back to its key, so Source can translate text
        /// already produced in the default language.
        /// </summary>
        private readonly Dictionary<string,string> aliases=new Dictionary<string,string>(StringComparer.Ordinal);
        /// <summary>
        /// The default locale's catalog must be in catalogs because it is indexed directly. A
        /// missing selected catalog falls back to the baseline.
        /// </summary>
        public UILocalizer(JObject manifest, IDictionary<string,JObject> catalogs, string requested=null)
        {
            string fallback=(string)manifest["defaultLocale"]??"zh-Hans";
            string[] supported=manifest["supportedLocales"]?.Values<string>().ToArray()??new[]{fallback};
            string normalized=(requested??(string)manifest["releaseLocale"]??fallback).Replace('_','-').ToLowerInvariant();
            // Matching ignores case after normalizing, so "ZH_hans" finds "zh-Hans". If nothing
            // matches, the manifest aliases table is tried with the normalized text, and then the
            // default.
            string selected=supported.FirstOrDefault(x=>x.ToLowerInvariant()==normalized)??(string)manifest["aliases"]?[normalized]??fallback;
            var baselineCatalog=catalogs[fallback];
            var selectedCatalog=catalogs.ContainsKey(selected)?catalogs[selected]:baselineCatalog;

            Locale=(string)selectedCatalog["locale"]??fallback;
            Direction=(string)selectedCatalog["direction"]??"ltr";
            culture=CultureInfo.GetCultureInfo((string)selectedCatalog["formatLocale"]??"zh-CN");
            baseline=(JObject)baselineCatalog["messages"];
            messages=(JObject)selectedCatalog["messages"];
            // Keys are visited in ordinal order and the first entry is kept, so when two keys
            // share one text the ordinally smallest key wins.
            foreach(JProperty p in baseline.Properties().OrderBy(x=>x.Name,StringComparer.Ordinal))
            {
                if(!Tokens.IsMatch((string)p.Value)&&!aliases.ContainsKey((string)p.Value))
                    aliases[(string)p.Value]=p.Name;
            }
        }
        /// <summary>
        /// For "{b} of {a} {a}" this gives "a|b", so two messages compare equal when they use the
        /// same set of names.
        /// </summary>
        static string Parameters(string value)
        {
            return String.Join("|",Tokens.Matches(value).Cast<Match>().Select(x=>x.Groups[1].Value).Distinct().OrderBy(x=>x,StringComparer.Ordinal));
        }
        public string Text(string key,IDictionary<string,object> arguments=null)
        {
            // A key absent from the baseline too yields the common unavailable message, or the
            // literal if that is absent as well.
            string fallback=(string)baseline[key]??(string)baseline["common.unavailable"]??"未提供";
            string message=(string)messages[key]??fallback;
            // A translation that is empty or uses different placeholders than the baseline is
            // replaced by the baseline, so it can neither drop nor invent arguments.
            if(String.IsNullOrEmpty(message)||Parameters(message)!=Parameters(fallback))message=fallback;
            // Arguments are formatted with the invariant culture, and a missing or null argument
            // becomes a dash. "Hi {name}" with name=5 gives "Hi 5".
            return Tokens.Replace(message,match=>arguments!=null&&arguments.TryGetValue(match.Groups[1].Value,out var value)&&value!=null?Convert.ToString(value,CultureInfo.InvariantCulture):"—");
        }
        /// <summary>
        /// Only a string equal to a placeholder-free baseline message is translated. Any other
        /// value, null included, is returned unchanged.
        /// </summary>
        public string Source(string value)
        {
            return value!=null&&aliases.TryGetValue(value,out string key)?Text(key):value;
        }
        /// <summary>
        /// Uses the short date and time pattern of the catalog's format culture, not the thread
        /// culture.
        /// </summary>
        public string Date(DateTimeOffset value)
        {
            return value.ToLocalTime().ToString("g",culture);
        }
        /// <summary>
        /// Names must start with a letter, so "{1}" and "{ a }" stay literal.
        /// </summary>
        private static readonly Regex Tokens=new Regex("\\{([A-Za-z][A-Za-z0-9_]*)\\}",RegexOptions.CultureInvariant);
    }
    public static class L10n
    {
        /// <summary>
        /// No locale is requested here, so the manifest release locale or the default applies.
        /// </summary>
        static UILocalizer Load()
        {
            var assembly=typeof(L10n).Assembly;
            JObject Read(string name)
            {
                using(var stream=new StreamReader(assembly.GetManifestResourceStream("PelnoVia.Localization."+name+".json")))
                    return JObject.Parse(stream.ReadToEnd());
            }
            var manifest=Read("manifest");
            var catalogs=new Dictionary<string,JObject>(StringComparer.Ordinal);
            foreach(string locale in manifest["supportedLocales"].Values<string>())catalogs[locale]=Read(locale);
            return new UILocalizer(manifest,catalogs);
        }
        /// <summary>
        /// Built on first use of the class. A missing resource or bad JSON surfaces as a type
        /// initialization exception.
        /// </summary>
        public static readonly UILocalizer Current=Load();
        /// <summary>
        /// Repeating an argument name throws from ToDictionary.
        /// </summary>
        public static string T(string key,params (string Name,object Value)[] arguments)
        {
            return Current.Text(key,arguments.ToDictionary(x=>x.Name,x=>x.Value,StringComparer.Ordinal));
        }
        public static string Source(string value){return Current.Source(value);}
    }

    public static class ReportNormalizer
    {
        static JToken Value(object value) => value==null?JValue.CreateNull():JToken.FromObject(value);
        /// <summary>
        /// Prints up to 16 decimals with no trailing zeros: 16.0 gives "16".
        /// </summary>
        static string Number(double value) => value.ToString("0.################",System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Rounds halves upward: 2.5 gives 3 and -2.5 gives -2.
        /// </summary>
        static double Round(double value) => Math.Floor(value+0.5);
        /// <summary>
        /// A single object becomes a one-element list, and null or JSON null becomes empty.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<JToken> List(JToken value) => value is JArray array ? (System.Collections.Generic.IEnumerable<JToken>)array : value==null||value.Type==JTokenType.Null ? Array.Empty<JToken>() : new[]{value};
        /// <summary>
        /// Non-string tokens give an empty string. Control characters become spaces before trimming
        /// and cutting to max.
        /// </summary>
        public static string Text(JToken token,int max=100)
        {
            if(token==null||token.Type!=JTokenType.String)return "";
            string value=System.Text.RegularExpressions.Regex.Replace((string)token,"[\\x00-\\x1f]"," ").Trim();
            return value.Substring(0,Math.Min(max,value.Length));
        }
        public static bool Meaningful(string value)
        {
            // Rejects whole values such as "N/A", "Default string", "To be filled by O.E.M.", all
            // zeros or all F's, ignoring case.
            return !String.IsNullOrEmpty(value)&&!System.Text.RegularExpressions.Regex.IsMatch(value,"^(unknown|none|n/?a|not applicable|not specified|default string|system (serial number|product name|version|manufacturer)|to be filled by o\\.?e\\.?m\\.?|invalid|0+|f+)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// The filler check trims spaces, but the pattern tests the untrimmed value: it must start
        /// with a letter or digit and be at most 80 characters long.
        /// </summary>
        public static bool ValidSerial(string value)
        {
            return value!=null&&Meaningful(value.Trim(' '))&&System.Text.RegularExpressions.Regex.IsMatch(value,"\\A[A-Za-z0-9][A-Za-z0-9._ /-]{0,79}\\z");
        }
        public static string Serial(JToken token)
        {
            string text=token!=null&&token.Type==JTokenType.String?((string)token).Trim(' '):null;
            return ValidSerial(text)?text:null;
        }
        /// <summary>
        /// Slashes become %2F so the stem cannot act as a path separator.
        /// </summary>
        public static string SerialFileStem(string serial)
        {
            if(!ValidSerial(serial))throw new ArgumentException("序列号无效");
            return "序列号-"+serial.Replace("/","%2F");
        }
        /// <summary>
        /// Returns null for booleans, unparsable or non-finite values, zero, negatives and exactly
        /// 4294967295.
        /// </summary>
        public static double? Positive(JToken token)
        {
            if(token==null||token.Type==JTokenType.Boolean||token.Type==JTokenType.Null)return null;
            if(!Double.TryParse(token.ToString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double value)||Double.IsNaN(value)||Double.IsInfinity(value)||value<=0||value==4294967295d)return null;
            return value;
        }
        /// <summary>
        /// Bytes in decimal units. 512110190592 gives "512 GB". 995e9 gives 99.5, which rounds to
        /// 100, then divides to "1 TB".
        /// </summary>
        internal static string DiskSize(double size)=>size<990000000000d ? Number(Round(size/1e9))+" GB" : Number(Round(size/1e10)/100d)+" TB";
        /// <summary>
        /// Only the first system, product and BIOS records are read. A missing record becomes an
        /// empty object, so its lookups fall through to the next source.
        /// </summary>
        public static JObject Normalize(JObject raw,DateTime? now=null)
        {
            JToken system=List(raw["system"]).FirstOrDefault() ?? new JObject();
            JToken product=List(raw["product"]).FirstOrDefault() ?? new JObject();
            JToken bios=List(raw["bios"]).FirstOrDefault() ?? new JObject();
            string serial=new[]{Serial(bios["SerialNumber"]),Serial(product["IdentifyingNumber"])}.FirstOrDefault(ValidSerial);
            string model=new[]{Text(system["Model"]),Text(product["Name"])}.FirstOrDefault(Meaningful);
            string family=new[]{Text(system["SystemFamily"]),Text(product["Version"])}.FirstOrDefault(Meaningful);
            string vendor=Meaningful(Text(system["Manufacturer"]))?Text(system["Manufacturer"],40):"";
            string sku=new[]{Text(List(raw["systemSku"]).FirstOrDefault()?["SystemSKUNumber"]),Text(system["SystemSKUNumber"])}.FirstOrDefault(Meaningful);
            string name=Text(String.Join(" ",new[]{vendor,family??model}.Where(x=>!String.IsNullOrEmpty(x))),80);
            if(name.Length==0)name="Windows 电脑";
            var cpus=List(raw["processors"]).ToArray(); var cores=cpus.Select(x=>Positive(x["NumberOfCores"])).ToArray();
            var memory=List(raw["memory"]).Select(x=>Positive(x["Capacity"])).ToArray();
            // Leaves out USB disks and those whose media type or model mentions removable,
            // virtual, VHD or disk image.
            var disks=List(raw["disks"]).Where(x=>!System.Text.RegularExpressions.Regex.IsMatch((string)x["InterfaceType"]??"","USB",System.Text.RegularExpressions.RegexOptions.IgnoreCase)&&!System.Text.RegularExpressions.Regex.IsMatch((string)x["PNPDeviceID"]??"","^USB",System.Text.RegularExpressions.RegexOptions.IgnoreCase)&&!System.Text.RegularExpressions.Regex.IsMatch((x["MediaType"])?.ToString()+" "+(x["Model"])?.ToString(),"removable|virtual|vhd|disk image",System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray();
            string[] graphics=List(raw["graphics"]).Select(x=>Text(x["Name"],160)).Where(x=>Meaningful(x)&&!System.Text.RegularExpressions.Regex.IsMatch(x,"Microsoft (Basic|Remote) Display|Microsoft (基本|远程)显示",System.Text.RegularExpressions.RegexOptions.IgnoreCase)).Distinct().ToArray();
            var batteries=List(raw["batteries"]).ToArray();
            // One battery lacking a positive design or full capacity nulls the health figure for
            // all.
            bool battery=batteries.Length>0&&batteries.All(x=>Positive(x["design"])!=null&&Positive(x["full"])!=null);
            string rawCycles=batteries.Length==1?batteries[0]["cycles"]?.ToString():null;
            double cycleValue;
            // Cycles are kept only for exactly one battery and only for a whole number from 0 to
            // 100000.
            bool validCycle=!String.IsNullOrEmpty(rawCycles)&&Double.TryParse(rawCycles,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out cycleValue)&&cycleValue>=0&&cycleValue<=100000&&cycleValue==Math.Floor(cycleValue);
            // Parses again so cycleValue is definitely assigned under C# rules. When validCycle is
            // true, both parses give the same number.
            Double.TryParse(rawCycles,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out cycleValue);
            string chip=Text(String.Join(" + ",cpus.Select(x=>Text(x["Name"])).Where(Meaningful).Distinct()));
            // Memory is bytes over 2^30 with two decimals, so two 8589934592-byte modules give "16
            // GB". Health is total full over total design, capped at 100, so 45000 of 50000 gives
            // "90%". Cores are summed only if each is whole and the total is at most 1024.
            var report=new JObject{{"schemaVersion",1},{"platform","windows"},{"serial",Value(serial)},{"model",Value(model)},{"name",name},{"modelName",Text(family??name)},{"manufacturer",Value(vendor.Length>0?vendor:null)},{"systemSku",Value(sku)},{"systemFamily",Value(family)},{"collectedAt",(now??DateTime.UtcNow).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")},{"years",new JArray()},{"inches",new JArray()},{"chip",Value(chip.Length==0?null:chip)},{"cpu",Value(cores.Length>0&&cores.All(x=>x!=null&&x==Math.Floor(x.Value))&&cores.Sum()<=1024?(int?)cores.Sum():null)},{"gpu",null},{"graphics",Value(graphics.Length>0?Text(String.Join(" + ",graphics),500):null)},{"videoMemory",null},{"memory",Value(memory.Length>0&&memory.All(x=>x!=null)?Number(Round(memory.Sum().Value/1073741824d*100)/100d)+" GB":null)},{"disk",Value(disks.Length>0&&disks.All(x=>Positive(x["Size"])!=null)?Text(String.Join(" + ",disks.Select(x=>DiskSize(Positive(x["Size"]).Value))),100):null)},{"batteryHealth",Value(battery?Number(Math.Min(100,Round(100*batteries.Sum(x=>Positive(x["full"]).Value)/batteries.Sum(x=>Positive(x["design"]).Value))))+"%":null)},{"cycles",Value(validCycle?(int?)cycleValue:null)},{"batteryCondition",null},{"exterior",null},{"market",null}};
            var required=new Dictionary<string,string>{{"serial","序列号"},{"model","型号"},{"chip","处理器"},{"cpu","CPU 核心数"},{"memory","内存"},{"disk","硬盘"},{"graphics","显卡"}};
            // A required field is missing when it is null or an empty string. Warnings keep the
            // first 30, each cut to 300 characters. Threads are summed only when every CPU reports
            // a positive count.
            return new JObject{{"report",report},{"missing",new JArray(required.Where(x=>report[x.Key]?.Type==JTokenType.Null||(string)report[x.Key]=="").Select(x=>x.Value))},{"warnings",new JArray(List(raw["warnings"]).Take(30).Select(x=>Text(x,300)))},{"adapters",new JArray(List(raw["adapters"]).Select(x=>x.DeepClone()))},{"threads",Value(cpus.Length>0&&cpus.All(x=>Positive(x["NumberOfLogicalProcessors"])!=null)?(double?)cpus.Sum(x=>Positive(x["NumberOfLogicalProcessors"]).Value):null)}};
        }
    }
}
