// Starts the stand-ins for the card terminal and the payment/update host (see TerminalStandIn.cs
// and HostStandIns.cs) until it gets SIGINT or SIGTERM. Run it as root: it links the terminal
// under /dev/serial/by-id.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        /// <summary>
        /// Options: --address (127.0.0.1), --payment-port and --update-port (free ports when not given).
        /// </summary>
        public static void Main(string[] args)
        {
            string strAddress = Option(args, "--address") ?? "127.0.0.1";
            int nPaymentPort = int.Parse(Option(args, "--payment-port") ?? "0");
            int nUpdatePort = int.Parse(Option(args, "--update-port") ?? "0");

            using HostStandIns oHosts = new HostStandIns(strAddress, nPaymentPort, nUpdatePort);
            using TerminalStandIn oTerminal = new TerminalStandIn(oHosts, Console.Out);
            Console.WriteLine("terminal: " + oTerminal.LinkPath + " -> " + oTerminal.SlavePath);
            Console.WriteLine("payment host: " + strAddress + ":" + oHosts.PaymentPort + ", update host: " + strAddress + ":" + oHosts.UpdatePort);

            ManualResetEvent oStop = new ManualResetEvent(false);
            using PosixSignalRegistration oInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; oStop.Set(); });
            using PosixSignalRegistration oTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; oStop.Set(); });
            oStop.WaitOne();
        }

        static string Option(string[] args, string strName)
        {
            int nIndex = Array.IndexOf(args, strName);
            return nIndex >= 0 && nIndex + 1 < args.Length ? args[nIndex + 1] : null;
        }
    }
}
