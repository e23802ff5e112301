/*
 * Switches the standard streams to UTF-8 without a byte order mark, writes exceptions to standard
 * error as one-line JSON, and turns such a line back into readable text.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    public static class HelperConsole
    {
        public static void Initialize()
        {
            // AutoFlush makes each written line reach a reader of the stream at once.
            var standardOutput = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false), 4096) { AutoFlush = true };
            var standardError = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false), 4096) { AutoFlush = true };
            Console.SetOut(standardOutput);
            Console.SetError(standardError);
        }

        public static void WriteError(string mode, Exception error)
        {
            // One compact JSON line per error, so ErrorText can read it back; HResult prints as
            // eight hex digits, so -2147467259 gives 0x80004005, and nativeError is set only for
            // Win32Exception.
            Console.Error.WriteLine(new JObject {
                ["mode"] = mode,
                ["errorType"] = error.GetType().FullName,
                ["hresult"] = "0x" + error.HResult.ToString("X8"),
                ["nativeError"] = error is System.ComponentModel.Win32Exception win32 ? win32.NativeErrorCode : (int?)null,
                ["message"] = error.Message
            }.ToString(Formatting.None));
        }

        public static string ErrorText(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return "检测进程未返回错误详情";
            try {
                var error = JObject.Parse(line);
                // Only objects with both errorType and message are formatted; any other line,
                // including text that is not JSON, falls through to the raw line capped at 1000
                // characters.
                if (error["errorType"] != null && error["message"] != null) return (string)error["message"] + " [" + (string)error["errorType"] + " / " + (string)error["hresult"] + "]";
            } catch (JsonException) { }
            return line.Substring(0, Math.Min(1000, line.Length));
        }
    }
}
