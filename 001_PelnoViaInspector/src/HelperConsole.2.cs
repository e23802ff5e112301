using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector {
    public static class HelperConsole {
        public static void Initialize() {
            // UTF-8 without a byte-order mark keeps a BOM out of the first JSON line a reader
            // parses.
            var encoding = new UTF8Encoding(false);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), encoding, 4096) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), encoding, 4096) { AutoFlush = true });
        }

        /// <summary>
        /// Writes one compact JSON line to stderr, in the form that ErrorText parses.
        /// </summary>
        public static void WriteError(string mode, Exception error) {
            Console.Error.WriteLine(new JObject {
                ["mode"] = mode,
                ["errorType"] = error.GetType().FullName,
                ["hresult"] = "0x" + error.HResult.ToString("X8"),
                ["nativeError"] = (error as System.ComponentModel.Win32Exception)?.NativeErrorCode,
                ["message"] = error.Message
            }.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static string ErrorText(string line) {
            if (string.IsNullOrWhiteSpace(line)) return "检测进程未返回错误详情";
            try {
                var value = JObject.Parse(line);
                // Only lines carrying both errorType and message are formatted; any other JSON
                // falls through to the raw text.
                if (value["errorType"] != null && value["message"] != null)
                    return (string)value["message"] + " [" + (string)value["errorType"] + " / " + (string)value["hresult"] + "]";
            } catch (JsonException) { }
            // Non-JSON text is returned as is, cut to 1000 characters.
            return line.Substring(0, Math.Min(1000, line.Length));
        }
    }
}
