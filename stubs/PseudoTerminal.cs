// Stand-in part: the serial line of the card terminal, a device that can't be had here. A
// pseudo-terminal whose slave end is linked under /dev/serial/by-id, the way a USB terminal appears.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Stubs
{
    public sealed class PseudoTerminal : IDisposable
    {
        public const string LinkFolder = "/dev/serial/by-id";

        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int nMaster, out int nSlave, byte[] aName, IntPtr pTermios, IntPtr pWindowSize);

        [DllImport("libc")]
        static extern int close(int nFd);

        readonly int m_nSlave;

        /// <summary>
        /// The slave end stays open here, so MPOS can open and close the port once per request.
        /// </summary>
        public PseudoTerminal(string strName)
        {
            byte[] aName = new byte[256];
            if (openpty(out int nMaster, out m_nSlave, aName, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed, errno " + Marshal.GetLastPInvokeError());
            Master = new FileStream(new SafeFileHandle((IntPtr)nMaster, true), FileAccess.ReadWrite, 1);
            SlavePath = Encoding.ASCII.GetString(aName, 0, Array.IndexOf(aName, (byte)0));
            LinkPath = Path.Combine(LinkFolder, "usb-PAX_" + strName + "-if00");
            Directory.CreateDirectory(LinkFolder);
            File.Delete(LinkPath);
            File.CreateSymbolicLink(LinkPath, SlavePath);
        }

        public FileStream Master { get; }
        public string SlavePath { get; }
        public string LinkPath { get; }

        /// <summary>
        /// Closing the slave end makes a read blocked on the master end fail once MPOS has closed the port.
        /// </summary>
        public void Dispose()
        {
            File.Delete(LinkPath);
            close(m_nSlave);
            Master.Dispose();
        }
    }
}
