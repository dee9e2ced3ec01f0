using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using WebSocketSharp;

namespace SelmeRel
{
    /// <summary>
    /// Helpers for the WebSocket log lines: websocket-sharp's own log goes to Trace, and times,
    /// close events and JSON texts are written on one line each.
    /// </summary>
    public static class WebSocketDiagnostics
    {
        static readonly Regex whitespaceRun = new Regex(@"\s*[\r\n]+\s*");

        /// <summary>
        /// Sends the logger's lines to Trace, prefixed with source, at the level that
        /// configs["webSocketLogLevel"] names.
        /// </summary>
        public static void AttachTraceLogger(Logger log, string source)
        {
            LogLevel level;
            string configured = (string)Program.configs?["webSocketLogLevel"];
            if (configured == null || !Enum.TryParse(configured, true, out level))
                level = Program.DefaultWebSocketLogLevel;
            log.Level = level;
            log.Output = (data, file) => Trace.WriteLine(Timestamp() + " " + source + " " + Collapse(data.ToString()));
        }

        public static string Timestamp()
        {
            return DateTime.Now.ToString("HH:mm:ss.fff");
        }

        public static string Describe(CloseEventArgs e)
        {
            if (e == null)
                return "code=? reason= wasClean=?";
            return string.Format("code={0} reason={1} wasClean={2}", e.Code, e.Reason, e.WasClean);
        }

        public static string FormatInstant(DateTime instant)
        {
            return instant.ToString("dd/MM/yyyy HH:mm:ss.fff");
        }

        public static string Collapse(string text)
        {
            return text == null ? string.Empty : whitespaceRun.Replace(text, " ");
        }
    }
}
