// Stand-in for the BIS base library (BisBase.Core): the logger and the tracers write one line each to the console;
// Crytographer is a stand-in cipher: the filter files here are Base64 of their XML.
using System;
using System.Text;

namespace BisBase.Core
{
    public class BisLogger
    {
        public static readonly BisLogger Instance = new BisLogger();

        public void WriteNormal(string format, params object[] args)
        {
            Write("Normal", format, args);
        }

        public void WriteWarning(string format, params object[] args)
        {
            Write("Warning", format, args);
        }

        public void WriteError(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        internal static void Write(string level, string format, object[] args)
        {
            Console.WriteLine("{0} | {1}", level, args.Length > 0 ? string.Format(format, args) : format);
        }
    }

    public class AlarmMessagesTracer
    {
        public static readonly AlarmMessagesTracer Instance = new AlarmMessagesTracer();

        public void WriteRemoteAMProcessing(string localId, string computer, string remoteId, string source, string text, string args)
        {
            BisLogger.Write("AM", "{0} | {1}: {2} {3}", new object[] { computer, source, text, args });
        }

        public void WriteRemoteAMCallback(string computer, string localId, string remoteId, string source, string method, string args)
        {
            BisLogger.Write("AM", "{0} | {1}: {2} {3}", new object[] { computer, source, method, args });
        }

        public static string AddArg(string args, string name, object value)
        {
            return (string.IsNullOrEmpty(args) ? "" : args + ", ") + name + "=" + value;
        }
    }

    public class WcfTracer
    {
        public static readonly WcfTracer Instance = new WcfTracer();

        public void TraceOutputWithComputer(string computer, string format, params object[] args)
        {
            BisLogger.Write("WCF out", computer + " | " + format, args);
        }

        public void TraceInputWithComputer(string computer, string format, params object[] args)
        {
            BisLogger.Write("WCF in", computer + " | " + format, args);
        }
    }

    public class Crytographer
    {
        public string Decrypt(string encrypted)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
        }
    }
}
