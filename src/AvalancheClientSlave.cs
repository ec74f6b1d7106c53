/*
 * Sends framed request packets to a payment host over TLS and reads back one length-prefixed
 * reply, and maps simulator status codes to transaction statuses. It also holds a small
 * currency-code table and a helper that raises status events. IPAYHostCommunication.Request opens
 * a fresh TCP connection for each call, picks a client certificate by fingerprint, authenticates,
 * then writes and reads through the Write and Read helpers. RequestUpdate reuses a stream the
 * caller has already authenticated. Both read a fixed-size header first, then the body whose
 * length the header gives, and return null on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using iPOSSlaveSimulator.Log;

namespace iPOSSlaveSimulator.Sources
{
  /// <summary>
  /// Singleton mapping between three-letter currency codes and their ISO 4217 numeric codes, built
  /// once when the type is first used.
  /// </summary>
  public sealed class Currency
  {    
    /// <summary>
    /// Forward and reverse maps are filled separately in the constructor, so an added currency must
    /// go into both or the two indexers disagree.
    /// </summary>
    private Dictionary<string, int> m_oCurrencies;
    private Dictionary<int, string > m_oCurrenciesInversed;

    public static Currency Instance { get { return _instance; } }
    public Dictionary<string, int> Currencies { get { return m_oCurrencies; } }
    public Dictionary<int, string> CurrenciesI { get { return m_oCurrenciesInversed; } }
    /// <summary>
    /// Lookup uses the default case-sensitive comparer and returns 0 for an unknown code instead of
    /// throwing: "USD" gives 840, "usd" gives 0.
    /// </summary>
    public int this[string key]
    {
      get { if (m_oCurrencies.ContainsKey(key))
              return m_oCurrencies[key];
            else
              return 0;
    }
    }
    /// <summary>
    /// Reverse lookup returns an empty string for an unknown number, e.g. 975 gives "BGN" and 999
    /// gives "".
    /// </summary>
    public string this[int key]
    {
      get
      {
        if (m_oCurrenciesInversed.ContainsKey(key))
          return m_oCurrenciesInversed[key];
        else
          return string.Empty;
      }
    }

    /// <summary>
    /// Private, so the static readonly field below is the only instance.
    /// </summary>
    private Currency()
    {
      m_oCurrencies = new Dictionary<string, int>();
      m_oCurrenciesInversed = new Dictionary<int, string>();
      m_oCurrencies.Add("EUR", 978); m_oCurrencies.Add("USD", 840); m_oCurrencies.Add("BGN", 975);

      m_oCurrenciesInversed.Add(978, "EUR"); m_oCurrenciesInversed.Add(840, "USD"); m_oCurrenciesInversed.Add(975, "BGN");
    }

    static readonly Currency _instance = new Currency();
  }

  public class IPAYHostCommunication
  {
    /// <summary>
    /// Static, so the certificate name chosen by one Request call stays set for later calls; it is
    /// overwritten only when a fingerprint matches.
    /// </summary>
    private static string strCertificateName = string.Empty;

    /// <summary>
    /// Declared inside the class, this enum hides System.Net.Sockets.SocketError for all code in
    /// this class.
    /// </summary>
    private enum SocketError
    {
      TimedOut = 10060,
      IOPending = 997,
      NoBufferSpaceAvailable = 10055,
      WouldBlock = 10035
    }

    /// <summary>
    /// Returns the whole reply packet, header included, or null when input is invalid, the
    /// fingerprint is missing, authentication fails, the send is short or the reply is incomplete.
    /// A FileNotFoundException is the only exception passed back to the caller; all others are
    /// logged and turned into null.
    /// </summary>
    public static byte[] Request(string strHostAddress, int nHostPort, byte[] data, byte[] CertificateFingerprint)
    {
      if (string.IsNullOrEmpty(strHostAddress))
      {
        LogString.DebugInst.Add("Invalid Host Address.");
        return null;
      }

      if (data == null || data.Length == 0)
      {
        LogString.DebugInst.Add("Nothing to send.");
        return null;
      }

      if (nHostPort < 0)
      {
        LogString.DebugInst.Add("Invalid Host Port.");
        return null;
      }

      // Holds only the header; its first two bytes carry the body length.
      byte[] lenBuffer = new byte[UATProtocol.PACKET_HEADER_SIZE];
      byte[] resp = null;
      int n = 0;

      try
      {
        // Requires a literal IP address: a host name makes Parse throw, which the outer catch logs
        // before returning null. IPEndPoint likewise throws for a port above 65535.
        IPAddress ipAddress = IPAddress.Parse(strHostAddress);
        IPEndPoint ipLocalEndPoint = new IPEndPoint(ipAddress, nHostPort);
        MPOSGetCertificate sslfinger = new MPOSGetCertificate();
        
        // The using block disposes the client on every exit path, including the early returns
        // inside.
        using (var clientSocket = new TcpClient(strHostAddress, nHostPort))
          {
            try
            {
              LogString.DebugInst.Add("Socket connected to " + strHostAddress + ":" + nHostPort);

              // Whether the server certificate is accepted is decided entirely by the
              // ValidateServerCertificate callback.
              SslStream sslStream = new SslStream(clientSocket.GetStream(), false,
                              new RemoteCertificateValidationCallback(sslfinger.ValidateServerCertificate), null);

              // The certificate name must be settled before AuthenticateAsClient, because it
              // selects the client certificates offered in the handshake.
              if (CertificateFingerprint != null)
              {
                LogString.DebugInst.Add("Using SSL...");
                bool bPrimary = true;
                // The primary fingerprint is tried first and the secondary only if it does not
                // match; if neither matches, strCertificateName keeps its earlier value.
                byte[] host_fingerprint = sslfinger.ReadFingerprints(bPrimary);
                if (sslfinger.equals(host_fingerprint, CertificateFingerprint))
                {
                  strCertificateName = sslfinger.GetCertificateName(bPrimary);
                }
                else
                {
                  bPrimary = false;
                  host_fingerprint = sslfinger.ReadFingerprints(bPrimary);
                  if (sslfinger.equals(host_fingerprint, CertificateFingerprint))
                    strCertificateName = sslfinger.GetCertificateName(bPrimary);
                }
              }
              else
              {
                LogString.DebugInst.Add("No fingerprint found.");
                return null;
              }
              try
              {
                // TLS 1.2 or 1.3 only, with certificate revocation checking turned off.
                sslStream.AuthenticateAsClient(strHostAddress,
                    sslfinger.GetX509CertificateCollection(strCertificateName),
                    SslProtocols.Tls12 | SslProtocols.Tls13, false);
              }
              catch (AuthenticationException e)
              {
                LogString.DebugInst.Add("Exception: " + e.Message);

                if (e.InnerException != null)
                  LogString.DebugInst.Add("Inner exception: " + e.InnerException.Message);

                LogString.DebugInst.Add("Authentication failed - closing the connection.");

                // Closes both the stream and the client before returning, since this early exit
                // skips the normal reply handling.
                clientSocket.GetStream().Close();
                clientSocket.Close();
                sslStream.Close();

                return null;
              }

              // Write returns either the full length or 0, so the comparison below only fails when
              // every retry within its time limit threw.
              n = Write(sslStream, data, 0, data.Length);
              LogString.DebugInst.Add(String.Format("Send {0} out of {1}", n, data.Length));
              if (n != data.Length)
              {
                LogString.DebugInst.Add("Host Bad Packet");
                return null;
              }
              // The header is taken from a single Read, so a first read that returns fewer bytes
              // than the header size counts as a bad header and the method returns null.
              n = sslStream.Read(lenBuffer, 0, UATProtocol.PACKET_HEADER_SIZE);
              if (n == UATProtocol.PACKET_HEADER_SIZE)
              {
                // The first two header bytes are read big-endian and the header size is added
                // back: with bytes 0x01 0x2C and a header size of 2, totalLen is 300 + 2 = 302.
                int totalLen = ((lenBuffer[0] << 8) | lenBuffer[1]) + UATProtocol.PACKET_HEADER_SIZE;
                LogString.DebugInst.Add("Host Packet lenght " + totalLen.ToString());
                resp = new byte[totalLen];
                // The header is copied to the front of resp, so the body read starts at offset n,
                // which equals the header size here.
                Array.Copy(lenBuffer, resp, UATProtocol.PACKET_HEADER_SIZE);

                // read data for processing
                n += Read(sslStream, resp, n, totalLen - n);
                // A short body means Read stopped on its timeout or an exception, and the partial
                // buffer is wiped before it is discarded.
                if (n != totalLen)
                {
                  LogString.DebugInst.Add("Host Bad Packet");
                  Array.Clear(resp, 0, resp.Length);
                  resp = null;
                }
              }
              else
              {
                LogString.DebugInst.Add("Host Bad Packet Header");
              }
            }
            catch (Exception e) when (!(e is System.IO.FileNotFoundException))
            {
              // Clears any partly filled reply so the caller gets null, never a truncated packet.
              LogString.DebugInst.Add(String.Format("Exception : {0}", e.ToString()));
              if (resp != null)
              {
                Array.Clear(resp, 0, resp.Length);
                resp = null;
              }
            }
            finally
            {
              // Runs on every exit from the inner block, including the early returns; any error
              // while closing is swallowed after being logged.
              try
              {
                clientSocket.GetStream().Close();
                clientSocket.Close();
              }
              catch
              {
                LogString.DebugInst.Add("err");
              }
            }
          }
        }
      catch (Exception e)
      {
        LogString.DebugInst.Add("Communication with host fail");
        LogString.DebugInst.Add(String.Format("Exception : {0}", e.ToString()));
        // Only FileNotFoundException is rethrown; the inner exception filter lets it pass straight
        // to this outer handler.
        if (e is System.IO.FileNotFoundException)
          throw e;
      }
      return resp;
    }

    /// <summary>
    /// Sends and receives over a stream the caller has already authenticated, and never closes it,
    /// so the caller keeps ownership. With bSendOnly the method returns null even after a
    /// successful send, so null means failure only when a reply is expected.
    /// </summary>
    public static byte[] RequestUpdate(byte[] data, SslStream sslStream, bool bSendOnly)
    {
      byte[] lenBuffer = new byte[UATProtocol.PACKET_HEADER_SIZE];
      byte[] resp = null;
      int n = 0;

      try
      {
        n = Write(sslStream, data, 0, data.Length);
        LogString.DebugInst.Add(String.Format("Send {0} out of {1}", n, data.Length));
        if (n != data.Length)
        {
          LogString.DebugInst.Add("Host Bad Packet");
          return null;
        }

        if (bSendOnly) return resp;

        // Reply framing and failure handling match Request: the header comes from one read, the
        // body from the looping Read helper.
        n = sslStream.Read(lenBuffer, 0, UATProtocol.PACKET_HEADER_SIZE);
        if (n == UATProtocol.PACKET_HEADER_SIZE)
        {
          int totalLen = ((lenBuffer[0] << 8) | lenBuffer[1]) + UATProtocol.PACKET_HEADER_SIZE;
          LogString.DebugInst.Add("Host Packet lenght " + totalLen.ToString());
          resp = new byte[totalLen];
          Array.Copy(lenBuffer, resp, UATProtocol.PACKET_HEADER_SIZE);

          // read data for processing
          n += Read(sslStream, resp, n, totalLen - n);
          if (n != totalLen)
          {
            LogString.DebugInst.Add("Host Bad Packet");
            Array.Clear(resp, 0, resp.Length);
            resp = null;
          }
        }
        else
        {
          LogString.DebugInst.Add("Host Bad Packet Header");
        }
      }
      catch (Exception e)
      {
        LogString.DebugInst.Add(String.Format("Exception : {0}", e.ToString()));
        if (resp != null)
        {
          Array.Clear(resp, 0, resp.Length);
          resp = null;
        }
      }
      return resp;
    }


    /// <summary>
    /// Loops until size bytes have been read into buffer at offset, an exception occurs, or about
    /// 40 seconds have passed. It returns the count read so far, which callers compare against size
    /// to detect a short reply.
    /// </summary>
    public static int Read(SslStream sslStream, byte[] buffer, int offset, int size)
    {
      // Holds the start time in milliseconds, not an end time; the loop measures elapsed time by
      // subtracting it from the current tick count.
      int end = Environment.TickCount;
      int n = 0;
      do
      {
        if (Environment.TickCount - end > 40000)
        {
          LogString.DebugInst.Add("Receive from host timout reached");
          break;
        }
        try
        {
          // Each pass asks only for the bytes still missing and writes them after those already
          // received.
          n += sslStream.Read(buffer, offset + n, size - n);
        }
        catch (Exception e)
        {
          LogString.DebugInst.Add("Receiving data from host has failed");
          LogString.DebugInst.Add(String.Format("Exception : {0}", e.ToString()));
          break;
        }
      } while (n < size);

      return n;
    }

    /// <summary>
    /// Retries the whole write after each exception until it succeeds or about 20 seconds have
    /// passed. It returns size on success and 0 on timeout, never a partial count.
    /// </summary>
    public static int Write(SslStream sslStream, byte[] buffer, int offset, int size)
    {
      int end = Environment.TickCount;
      int n = 0;

      while (true)
      {
        if (Environment.TickCount - end > 20000)
        {
          LogString.DebugInst.Add("Send to host timout reached");
          break;
        }
        try
        {
          // Every retry sends the full range again from offset.
          sslStream.Write(buffer, offset, size);
          return size;
        }
        catch
        {
          LogString.DebugInst.Add("Sending data to host has failed.");
        }
      }
      return n;
    }
  }

  /// <summary>
  /// Raises status events and checks whether a method name and serial port are acceptable before a
  /// method starts.
  /// </summary>
  public class NottifyStuff
  {
    public event EventHandler<MPOSStatusEventArgs> MPOSStatusEvent;

    /*
    * @brief Generates MPOSStatusEvent with required and available arguments.
    */
    public virtual void OnMPOSStatusChanged(MPOSStatusEventArgs e)
    {
      // Copying the delegate to a local first means a subscriber removed between the null check
      // and the call cannot cause a null invocation.
      EventHandler<MPOSStatusEventArgs> handler = MPOSStatusEvent;

      // Event will be null if there are no subscribers
      if (handler != null)
      {
        handler(this, e); // Use the () operator to raise the event.
      }
    }

    /*
    * @brief Generates MPOSStatusEvent with required and available arguments.
    * @param oStatus - Event status that shall be sent in the event arguments.
    */
    public virtual void OnMPOSStatusChanged(UATProtocol.MPOSStatus oStatus)
    {
      // The cast carries the enum's numeric value across unchanged, so the two MPOSStatus enums
      // must keep matching numbers for each status.
      OnMPOSStatusChanged(new MPOSStatusEventArgs((MPOSStatus)oStatus));
    }

    /*
    ** @brief Checks if MPOS Slave is ready to accept a method and start its execution.
    */
    protected virtual bool CheckStateReady(string strMethod, string strSerialPort)
    {
      // Ready means the method name is supported and a serial port name has been given; nothing
      // else about the port is checked.
      if (!IsValidMethod(strMethod))
        return false;
      if (string.IsNullOrEmpty(strSerialPort))
        return false;
      return true;
    }

    /*
    ** @brief Verifies the input method string. (should be one of the Authorize methods)
    ** @retval Returns TRUE if the method is supported by the MPOS SW
    */
    private bool IsValidMethod(String strMethod)
    {
      if (string.IsNullOrEmpty(strMethod))
        return false;

      // Exact, case-sensitive match against twelve method names, so "purchase" is rejected.
      if ((strMethod == "PURCHASE")
         || (strMethod == "REVERSAL")
         || (strMethod == "REFUND")
         || (strMethod == "COMPLETE_TX")
         || (strMethod == "CANCEL_TX")
         || (strMethod == "GET_STATUS")
         || (strMethod == "PRINT_EXT")
         || (strMethod == "ACTIVATE")
         || (strMethod == "UPDATE")
         || (strMethod == "REPRINT_RECEIPT")
         || (strMethod == "DEACTIVATE")
         || (strMethod == "GET_CERTIFICATE")
        ) return true;
      return false;
    }

    /*
     * @brief Translates the error codes which are used by simulator in mpos dll status codes.
     * @param status Status of simulation.
     * returns TransactionStatus transaction status object.
    */
    public static TransactionStatus TranslateStatus(UATProtocol.MPOSStatus oStatus)
    {
      // Several simulator codes fold into one transaction status: OK, fallback to magstripe,
      // invalid PIN and OK-with-info all become Continue.
      TransactionStatus status = TransactionStatus.TransactionStatusUnknown;

      switch (oStatus)
      {
        case UATProtocol.MPOSStatus.MPOSStatusOK:
        case UATProtocol.MPOSStatus.MPOSStatusFallbackToMagstripe:
        case UATProtocol.MPOSStatus.MPOSStatusInvalidPIN:
        case UATProtocol.MPOSStatus.MPOSStatusOKWithInfo:
          status = TransactionStatus.TransactionStatusContinue;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusTerminalBusy:
          status = TransactionStatus.TransactionStatusBusy;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusSyntaxError:
        case UATProtocol.MPOSStatus.MPOSStatusInvalidReversalAmount:
          status = TransactionStatus.TransactionStatusDataNotCorrect;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusNotSupportedParam:
        case UATProtocol.MPOSStatus.MPOSStatusNotSupportedMethod:
        case UATProtocol.MPOSStatus.MPOSStatusNoCardFound:
        case UATProtocol.MPOSStatus.MPOSStatusNotSupportedCard:
        case UATProtocol.MPOSStatus.MPOSStatusCardChipError:
        case UATProtocol.MPOSStatus.MPOSStatusInternalError:
        case UATProtocol.MPOSStatus.MPOSStatusLastTransactionNotCompleted:
          status = TransactionStatus.TransactionStatusAbort;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusHOSTReceiveError:
        case UATProtocol.MPOSStatus.MPOSStatusConnectionError:
        case UATProtocol.MPOSStatus.MPOSStatusSSLError:
          status = TransactionStatus.TransactionStatusHostCommunicationFail;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusMaxPINCountExceeded:
          status = TransactionStatus.TransactionStatusCardBlocked;
          break;
        // Leaves the status at its initial Unknown value rather than assigning a new one.
        case UATProtocol.MPOSStatus.MPOSStatusPINCheckOnline:
          break;
        case UATProtocol.MPOSStatus.MPOSStatusUserCancel:
          status = TransactionStatus.TransactionStatusUserCancel;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusTransactionNotFound:
        case UATProtocol.MPOSStatus.MPOSStatusReversalNotFound:
          status = TransactionStatus.TransactionStatusNotFound;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusIncorrectLogoIndex:
          status = TransactionStatus.PrinterStatusIncorrectLogoIndex;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusIncorrectPrintData:
          status = TransactionStatus.PrinterStatusIncorrectPrintData;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusNoPaper:
          status = TransactionStatus.PrinterStatusNoPaper;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusNoPrinterAvailable:
          status = TransactionStatus.PrinterStatusNoPrinterAvailable;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusActivationRequired:
          status = TransactionStatus.ActivationRequired;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusActivationNotRequired:
          status = TransactionStatus.ActivationNotRequired;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusActivationUnsuccessful:
          status = TransactionStatus.ActivationUnsuccessful;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusUpdateNotFound:
          status = TransactionStatus.UpdateNotFound;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusUpdateRequired:
          status = TransactionStatus.UpdateRequired;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusUpdateUnsuccessful:
          status = TransactionStatus.UpdateUnsuccessful;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusUpdateDoNotWaitHost:
          status = TransactionStatus.UpdateDoNotWaitHost;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusUpdateWaitHost:
          status = TransactionStatus.UpdateWaitHost;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusUpdateOptional:
          status = TransactionStatus.UpdateOptional;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusDeactivationUnsuccessful:
          status = TransactionStatus.DeactivationUnsuccessful;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusDeactivationNotFinished:
          status = TransactionStatus.DeactivationNotFinished;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusWrongCode:
          status = TransactionStatus.WrongCode;
          break;
        case UATProtocol.MPOSStatus.MPOSStatusFingerprintNotFound:
          status = TransactionStatus.FingerprintNotFound;
          break;
        // Any status not listed above is treated as an abort and logged, so adding an MPOSStatus
        // value without a case here makes it abort.
        default:
          status = TransactionStatus.TransactionStatusAbort;
          LogString.DebugInst.Add(string.Format("Unknown status {0}", oStatus));
          break;
      }
      return status;
    }
  }

}
