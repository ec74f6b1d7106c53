/*
 * Runs each MPOS job once against StandIns, which exposes a session, the host certificates and a
 * printer, and checks the single event that Session.Next returns for that job. Jobs that relay to
 * the host call GetStatus first, because GetStatus stores the fingerprints and certificates on
 * disk. The last test shows that skipping GetStatus makes a purchase end in MISSING_CERTIFICATE.
 * Print needs no GetStatus. Reversal, Cancel and Complete name the SID of a purchase made first
 * through StandIns.Purchase.
 */
using System;
using System.IO;
using iPOSSlaveSimulator.Sources;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job, through MPOS against the terminal and host stand-ins.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StatusSavesFingerprintsAndDownloadsCertificates()
        {
            using StandIns oStandIns = new StandIns();

            Assert.Equal(MPOSStatus.MPOSStatusOK, oStandIns.GetStatus().Status);

            // GetStatus writes the payment certificate's fingerprint to PrimaryFingerprint.dat and
            // the update certificate's fingerprint to SecondaryFingerprint.dat, in the form
            // HostStandIns.Fingerprint produces, and the files are read from the working
            // directory.
            Assert.Equal(HostStandIns.Fingerprint(oStandIns.Hosts.PaymentCertificate), File.ReadAllText("PrimaryFingerprint.dat"));
            Assert.Equal(HostStandIns.Fingerprint(oStandIns.Hosts.UpdateCertificate), File.ReadAllText("SecondaryFingerprint.dat"));
            // The .crt files must hold each certificate's raw DER bytes exactly as RawData gives
            // them.
            Assert.Equal(oStandIns.Hosts.PaymentCertificate.RawData, File.ReadAllBytes("primary.crt"));
            Assert.Equal(oStandIns.Hosts.UpdateCertificate.RawData, File.ReadAllBytes("secondary.crt"));
        }

        [Fact]
        public void PurchaseIsAuthorizedByTheHost()
        {
            using StandIns oStandIns = new StandIns();
            // Status comes first so that the certificates the host relay needs are on disk before
            // the purchase.
            oStandIns.GetStatus();

            oStandIns.Session.Mpos.Purchase("P1", "12.50", Currency.Instance["EUR"], "REF1", 0);

            // Next hands back the event the job raised, and its SID must echo the P1 passed in.
            MPOSStatusEventArgs e = oStandIns.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            Assert.Equal("P1", e.Response.getContents()["SID"]);
            // The host's authorization code is checked only for shape: six uppercase hexadecimal
            // digits.
            Assert.Matches("^[0-9A-F]{6}$", e.Response.getContents()["AUTH_CODE"]);
        }

        [Fact]
        public void RefundIsAuthorizedByTheHost()
        {
            using StandIns oStandIns = new StandIns();
            oStandIns.GetStatus();

            // A null SID and a null reference are accepted, and the METHOD field of the reply
            // identifies the job instead.
            oStandIns.Session.Mpos.Refund(null, "3.00", Currency.Instance["USD"], null, 0);

            MPOSStatusEventArgs e = oStandIns.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            Assert.Equal("REFUND", e.Response.getContents()["METHOD"]);
            Assert.Matches("^[0-9A-F]{6}$", e.Response.getContents()["AUTH_CODE"]);
        }

        [Fact]
        public void ReversalOfAKnownTransactionAndOfAnUnknownOne()
        {
            using StandIns oStandIns = new StandIns();
            oStandIns.GetStatus();
            // Purchase on StandIns completes a purchase and returns its SID, which the reversal
            // then names.
            string strSID = oStandIns.Purchase();

            oStandIns.Session.Mpos.Reversal(null, strSID, "12.50", 978, UATProtocol.ReversalReason.ReversalReasonUserCancellation);
            Assert.Equal(MPOSStatus.MPOSStatusOK, oStandIns.Session.Next().Status);

            // A SID with no earlier purchase must come back as TransactionNotFound rather than OK.
            oStandIns.Session.Mpos.Reversal(null, "unknown", "12.50", 978, UATProtocol.ReversalReason.ReversalReasonUserCancellation);
            Assert.Equal(MPOSStatus.MPOSStatusTransactionNotFound, oStandIns.Session.Next().Status);
        }

        [Fact]
        public void CancelOfTheLastTransaction()
        {
            using StandIns oStandIns = new StandIns();
            oStandIns.GetStatus();
            string strSID = oStandIns.Purchase();

            // Cancel names the SID of the purchase just made, and METHOD in the reply confirms
            // which job answered.
            oStandIns.Session.Mpos.Cancel(null, strSID);

            MPOSStatusEventArgs e = oStandIns.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            Assert.Equal("CANCEL_TX", e.Response.getContents()["METHOD"]);
        }

        [Fact]
        public void CompleteOfTheLastTransaction()
        {
            using StandIns oStandIns = new StandIns();
            oStandIns.GetStatus();
            string strSID = oStandIns.Purchase();

            // Only the status and METHOD are checked for this completion with an e-mail receipt.
            oStandIns.Session.Mpos.Complete(null, strSID, UATProtocol.ReceiptType.ReceiptTypeEmail, "a@b.hr");

            MPOSStatusEventArgs e = oStandIns.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            Assert.Equal("COMPLETE_TX", e.Response.getContents()["METHOD"]);
        }

        [Fact]
        public void PrintArrivesDecodedAtTheTerminal()
        {
            using StandIns oStandIns = new StandIns();
            // The language set here chooses how the text is encoded on its way to the terminal.
            oStandIns.Session.Mpos.Language = UATProtocol.RequestLanguage.RequestLanguageCroatian;

            oStandIns.Session.Mpos.Print(null, "Hvala, čšž");

            Assert.Equal(MPOSStatus.MPOSStatusOK, oStandIns.Session.Next().Status);
            // The printer must get the same characters back, with a line break appended after the
            // text.
            Assert.Equal("Hvala, čšž" + Environment.NewLine, oStandIns.Printer.ToString());
        }

        [Fact]
        public void ActivateGoesThroughTheHost()
        {
            using StandIns oStandIns = new StandIns();
            oStandIns.GetStatus();

            oStandIns.Session.Mpos.Activate(null);

            MPOSStatusEventArgs e = oStandIns.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            Assert.Equal("ACTIVATE", e.Response.getContents()["METHOD"]);
        }

        [Fact]
        public void UpdateReportsTheVersionOfTheImage()
        {
            using StandIns oStandIns = new StandIns();
            oStandIns.GetStatus();

            oStandIns.Session.Mpos.Update(null);

            MPOSStatusEventArgs e = oStandIns.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            // CURRENT_VERSION must equal the version that HostStandIns gives its update image.
            Assert.Equal(HostStandIns.UpdateVersion, e.Response.getContents()["CURRENT_VERSION"]);
        }

        [Fact]
        public void DeactivateGoesThroughTheHost()
        {
            using StandIns oStandIns = new StandIns();
            oStandIns.GetStatus();

            oStandIns.Session.Mpos.Deactivate(null);

            MPOSStatusEventArgs e = oStandIns.Session.Next();
            Assert.Equal(MPOSStatus.MPOSStatusOK, e.Status);
            Assert.Equal("DEACTIVATE", e.Response.getContents()["METHOD"]);
        }

        [Fact]
        public void HostRelayWithoutDownloadedCertificateEndsInMissingCertificate()
        {
            using StandIns oStandIns = new StandIns();

            // GetStatus is not called here, so no certificate has been downloaded before the
            // purchase is relayed.
            oStandIns.Session.Mpos.Purchase(null, "12.50", 978, null, 0);

            MPOSStatusEventArgs e = oStandIns.Session.Next();
            // Only the error is checked; the status of this event is not asserted.
            Assert.True(e.Response.hasErrors());
            Assert.Equal("MISSING_CERTIFICATE", e.Response.getError());
        }
    }
}
