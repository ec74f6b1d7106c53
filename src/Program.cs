/*
 * Reads console commands one per line, turns each into one MPOS request and waits up to a minute
 * for the status event that answers it before reading the next line. The port comes from the first
 * argument or a /dev/serial/by-id entry, and the language from the second. The event handler
 * prints the answer, keeps it in a variable the loop reads, and signals an AutoResetEvent. An
 * answer that carries PRIMARY_FINGERPRINT also holds the loop until the certificate files are
 * written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using iPOSSlaveSimulator.Sources;

namespace PC_API_Console
{
    /// <summary>
    /// Console front end: one MPOS, one typed command a line, each answered by its status event.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Printed whenever RunCommand rejects a line, which happens for an unknown first word or
        /// too few words; no request is sent then.
        /// </summary>
        const string strUsage = "commands: status | purchase <amount> <currency> [reference] | refund <amount> <currency> [reference]"
            + " | reversal <original SID> <amount> | cancel <original SID> | complete <original SID> <paper|email|sms> <credential>"
            + " | print <text> | activate | update | deactivate | quit";

        /// <summary>
        /// A USB terminal shows up under /dev/serial/by-id with its maker's name in the entry's name.
        /// </summary>
        public static string GetPAXPort()
        {
            const string strFolder = "/dev/serial/by-id";
            // Gives null when the folder is absent (no USB serial device present, or not Linux);
            // Main then falls back to the fixed name.
            if (!Directory.Exists(strFolder))
                return null;
            // Entries are sorted by full path, so with several matches the pick does not depend on
            // listing order; the match is case-sensitive, so "usb-PAX_X-if00" matches and
            // "usb-pax_X" does not.
            return Directory.GetFileSystemEntries(strFolder).OrderBy(s => s).FirstOrDefault(s => Path.GetFileName(s).Contains("PAX"));
        }

        public static void Main(string[] args)
        {
            MPOS oMPOS = new MPOS();
            // With no port found the name stays non-empty, so MPOS looks for the terminal again at each request.
            oMPOS.SerialPort = args.Length > 0 ? args[0] : (GetPAXPort() ?? "PAX");
            if (args.Length > 1)
                oMPOS.Language = ToLanguage(args[1]);

            AutoResetEvent oAnswered = new AutoResetEvent(false);
            // Written by the event handler and read by the loop only after WaitOne has returned
            // for that command.
            MPOSStatusEventArgs oLast = null;
            oMPOS.MPOSStatusEvent += (sender, e) => { PrintStatus(e); oLast = e; oAnswered.Set(); };

            string strLine;
            // A null from ReadLine (end of input) ends the program just as "quit" does.
            while ((strLine = Console.ReadLine()) != null && strLine.Trim() != "quit")
            {
                // Taken before the request is sent, so certificate files left by an earlier
                // command are older than this and don't count as written by this one.
                DateTime oStart = DateTime.UtcNow;
                if (strLine.Trim() == "")
                    continue;
                // When RunCommand returns false nothing was sent, so the loop doesn't wait for an
                // event.
                if (!RunCommand(oMPOS, strLine.Trim()))
                    Console.WriteLine(strUsage);
                else if (!oAnswered.WaitOne(60000))
                    Console.WriteLine("No answer.");
                else if (oLast.Response != null && oLast.Response["PRIMARY_FINGERPRINT"] != null)
                    WaitForCertificates(oStart);
            }
        }

        /// <summary>
        /// The status event comes before MPOS downloads the host certificates on the same port, so
        /// the next command waits (bounded) until both are written.
        /// </summary>
        static void WaitForCertificates(DateTime oSince)
        {
            // At most 300 tries of 100 ms, about 30 s; it stops early once both files exist with a
            // write time at or after oSince, and after the last try it gives up without a message.
            for (int i = 0; i < 300 && !new[] { "primary.crt", "secondary.crt" }.All(s => File.Exists(s) && File.GetLastWriteTimeUtc(s) >= oSince); i++)
                Thread.Sleep(100);
        }

        static bool RunCommand(MPOS oMPOS, string strLine)
        {
            // Empty entries are dropped, so repeated spaces make no empty words; aWords[0] exists
            // because Main skips blank lines.
            string[] aWords = strLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (aWords[0])
            {
                case "status":
                    oMPOS.GetStatus();
                    return true;
                case "purchase" when aWords.Length > 2:
                    // The amount goes on as the typed text, the currency word is looked up in
                    // Currency.Instance, and a missing reference is passed as null.
                    oMPOS.Purchase(null, aWords[1], Currency.Instance[aWords[2]], aWords.Length > 3 ? aWords[3] : null, 0);
                    return true;
                case "refund" when aWords.Length > 2:
                    oMPOS.Refund(null, aWords[1], Currency.Instance[aWords[2]], aWords.Length > 3 ? aWords[3] : null, 0);
                    return true;
                case "reversal" when aWords.Length > 2:
                    oMPOS.Reversal(null, aWords[1], aWords[2], 0, UATProtocol.ReversalReason.ReversalReasonUserCancellation);
                    return true;
                case "cancel" when aWords.Length > 1:
                    oMPOS.Cancel(null, aWords[1]);
                    return true;
                // The receipt type is checked in the guard, so a word other than paper, email or
                // sms falls to default and prints the usage.
                case "complete" when aWords.Length > 3 && ToReceiptType(aWords[2]) != UATProtocol.ReceiptType.ReceiptTypeUnknown:
                    oMPOS.Complete(null, aWords[1], ToReceiptType(aWords[2]), aWords[3]);
                    return true;
                case "print" when aWords.Length > 1:
                    // Everything after the first space is sent, inner spaces included: "print
                    // Hello world" prints "Hello world".
                    oMPOS.Print(null, strLine.Substring(strLine.IndexOf(' ') + 1));
                    return true;
                case "activate":
                    oMPOS.Activate(null);
                    return true;
                case "update":
                    oMPOS.Update(null);
                    return true;
                case "deactivate":
                    oMPOS.Deactivate(null);
                    return true;
                default:
                    return false;
            }
        }

        static void PrintStatus(MPOSStatusEventArgs e)
        {
            Console.WriteLine(e.Status);
            if (e.Response == null)
                return;
            // The error line comes before the fields, and the fields are printed even when there
            // is an error.
            if (e.Response.hasErrors())
                Console.WriteLine("error: " + e.Response.getError());
            foreach (var kvp in e.Response.getContents())
                Console.WriteLine(kvp.Key + "=" + kvp.Value);
        }

        /// <summary>
        /// Matching is case-sensitive: "hr" or any other code gives RequestLanguageUnknown.
        /// </summary>
        static UATProtocol.RequestLanguage ToLanguage(string strLang)
        {
            switch (strLang)
            {
                case "HR": return UATProtocol.RequestLanguage.RequestLanguageCroatian;
                case "EN": return UATProtocol.RequestLanguage.RequestLanguageEnglish;
                case "BG": return UATProtocol.RequestLanguage.RequestLanguageBulgarian;
                default: return UATProtocol.RequestLanguage.RequestLanguageUnknown;
            }
        }

        static UATProtocol.ReceiptType ToReceiptType(string strType)
        {
            switch (strType)
            {
                case "paper": return UATProtocol.ReceiptType.ReceiptTypePaper;
                case "email": return UATProtocol.ReceiptType.ReceiptTypeEmail;
                case "sms": return UATProtocol.ReceiptType.ReceiptTypeSMS;
                default: return UATProtocol.ReceiptType.ReceiptTypeUnknown;
            }
        }
    }
}
