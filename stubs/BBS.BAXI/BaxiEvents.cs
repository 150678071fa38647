// Stand-in for the vendor's BBS.BAXI terminal library and the card terminal behind it: the events
// the control raises, with only the members that PS_Terminal reads.
using System;

namespace BBS.BAXI
{
    public delegate void DisplayTextEventHandler(object sender, DisplayTextEventArgs e);
    public delegate void PrintTextEventHandler(object sender, PrintTextEventArgs e);
    public delegate void LocalModeEventHandler(object sender, LocalModeEventArgs e);
    public delegate void LastFinancialResultEventHandler(object sender, LastFinancialResultEventArgs e);
    public delegate void BaxiErrorEventHandler(object sender, BaxiErrorEventArgs e);
    public delegate void TLDReceivedHandler(object sender, TLDReceivedArgs e);
    public delegate void TerminalReadyEventHandler(object sender, TerminalReadyEventArgs e);

    public class DisplayTextEventArgs : EventArgs
    {
        public string DisplayText { get; set; } = "";
    }

    public class PrintTextEventArgs : EventArgs
    {
        public string PrintText { get; set; } = "";
    }

    public class BaxiErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorString { get; set; } = "";
    }

    public class TLDReceivedArgs : EventArgs
    {
        public string TldType { get; set; } = "";
        public byte[] TldData { get; set; } = new byte[0];
    }

    public class TerminalReadyEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The outcome of a transaction. Result 1 is approved, 2 is rejected or cancelled.
    /// VerificationMethod 0 is PIN, 1 is signature. TotalAmount is in hundredths.
    /// </summary>
    public class LastFinancialResultEventArgs : EventArgs
    {
        public int Result { get; set; }
        public string RejectionSource { get; set; } = "";
        public string RejectionReason { get; set; } = "";
        public string StanAuth { get; set; } = "";
        public string CardIssuerName { get; set; } = "";
        public string AID { get; set; } = "";
        public int TotalAmount { get; set; }
        public int VerificationMethod { get; set; }
        public string Timestamp { get; set; } = "";
    }

    /// <summary>
    /// The reply that ends every request.
    /// </summary>
    public class LocalModeEventArgs : LastFinancialResultEventArgs
    {
        public int IssuerId { get; set; }
        public string ResponseCode { get; set; } = "";
        public string TerminalID { get; set; } = "";
    }
}
