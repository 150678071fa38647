// Stand-in for the vendor's BBS.BAXI terminal library and the card terminal behind it. No registry
// serves the library and the terminal is a device, so this control acts as one: it answers each
// request from its own thread after the card is read, and computes every answer from what it was
// sent. Its settings, read when a request is handled:
//   BAXI_CARD    "name;issuerId;verificationMethod" of the card presented (unset: VISA, issuer 3, PIN);
//                read on open too, a value of another form raises OnError and fails the request
//   BAXI_OFFLINE "1" when the bank host can't be reached
//   BAXI_HOST    the address reported as HostIpAddress (unset: 127.0.0.1); it never connects anywhere
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace BBS.BAXI
{
    public class BaxiCtrl : IDisposable
    {
        private const int CardReadMilliseconds = 500;

        // The terminal's own memory, kept across connections as the device keeps it.
        private static readonly object Device = new object();
        private static int stan;
        private static LocalModeEventArgs lastResult;
        private static string lastHostData = "";
        private static List<string> lastReceipts = new List<string>();
        private static readonly Dictionary<string, List<int>> unsettled = new Dictionary<string, List<int>>();

        private bool isOpen;
        private CancellationTokenSource inFlight;

        public string LogFilePrefix { get; set; } = "";
        public string LogFilePath { get; set; } = "";
        public int UseExtendedLocalMode { get; set; }
        public string VendorInfoExtended { get; set; } = "";
        public int EnableStoreBox { get; set; }
        public int ComPort { get; set; }
        public int BaudRate { get; set; }
        public int SocketListener { get; set; }
        public int SocketListenerPort { get; set; }
        public string SocketListenerAddress { get; set; } = "";
        public string DeviceString { get; set; } = "";
        public string TerminalID { get; private set; } = "";
        public string Version { get; } = typeof(BaxiCtrl).Assembly.GetName().Version.ToString();
        public string TerminalSwVersion { get; private set; } = "";
        public string TermType { get; private set; } = "";
        public int TraceLevel { get; set; }
        public int LogAutoDeleteDays { get; set; }
        public int SerialDriver { get; set; }
        public int HostPort { get; set; }
        public string HostIpAddress { get; private set; } = "";
        public int MsgRouterOn { get; set; }
        public string MsgRouterIpAddress { get; set; } = "";
        public int MsgRouterPort { get; set; }
        public int CutterSupport { get; set; }
        public int PrinterWidth { get; set; }
        public int DisplayWidth { get; set; }
        public int PowerCycleCheck { get; set; }
        public int TidSupervision { get; set; }
        public int AutoGetCustomerInfo { get; set; }
        public int TerminalReady { get; private set; }
        public int IndicateEotTransaction { get; set; }
        public int UseDisplayTextID { get; set; }
        public int UseSplitDisplayText { get; set; }
        public int Use2KBuffer { get; set; }
        public string MethodRejectInfo { get; private set; } = "";
        public int MethodRejectCode { get; private set; }

        public event DisplayTextEventHandler OnDisplayText;
        public event PrintTextEventHandler OnPrintText;
        public event LocalModeEventHandler OnLocalMode;
        public event LastFinancialResultEventHandler OnLastFinancialResult;
        public event BaxiErrorEventHandler OnError;
        public event TLDReceivedHandler OnTLDReceived;
        public event TerminalReadyEventHandler OnTerminalReady;

        /// <summary>
        /// Connects to the terminal on the COM port, the socket-listener port or the device string.
        /// </summary>
        public int Open()
        {
            if (ComPort <= 0 && (SocketListener != 1 || SocketListenerPort <= 0) && DeviceString == "")
            {
                return Reject(3, "No port or device given");
            }
            isOpen = true;
            return Run(() =>
            {
                if (Card() == null)
                {
                    return;
                }
                TerminalID = "70000001";
                HostIpAddress = Setting("BAXI_HOST", "127.0.0.1");
                TerminalReady = 1;
                Finish();
                OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = 1, TerminalID = TerminalID });
                OnTerminalReady?.Invoke(this, new TerminalReadyEventArgs());
            });
        }

        public int Close()
        {
            lock (this)
            {
                isOpen = false;
                TerminalReady = 0;
                inFlight?.Cancel();
                inFlight = null;
            }
            return 1;
        }

        public void Dispose()
        {
            Close();
        }

        public int TransferAmount(TransferAmountArgs args)
        {
            return Run(() => Transfer(args));
        }

        public int Administration(AdministrationArgs args)
        {
            if (args.AdmCode != 12594)
            {
                return Run(() => Administer(args));
            }
            lock (this)
            {
                if (!isOpen || inFlight == null)
                {
                    return Reject(4, "No transaction in progress");
                }
                inFlight.Cancel();
            }
            return 1;
        }

        private int Reject(int code, string info)
        {
            MethodRejectCode = code;
            MethodRejectInfo = info;
            return 0;
        }

        /// <summary>
        /// Accepts one request at a time and answers it from the terminal's own thread once the card
        /// is read. A cancelled request ends with Result 2; a closed connection drops its answer.
        /// </summary>
        private int Run(Action answer)
        {
            CancellationTokenSource request;
            lock (this)
            {
                if (!isOpen)
                {
                    return Reject(1, "Terminal not open");
                }
                if (inFlight != null)
                {
                    return Reject(2, "Busy with another request");
                }
                request = inFlight = new CancellationTokenSource();
            }
            new Thread(() =>
            {
                bool cancelled = request.Token.WaitHandle.WaitOne(CardReadMilliseconds);
                lock (this)
                {
                    if (inFlight != request)
                    {
                        return;
                    }
                }
                if (!cancelled)
                {
                    answer();
                    return;
                }
                Refuse("Cancelled by operator");
            }) { IsBackground = true }.Start();
            return 1;
        }

        /// <summary>
        /// Ends the request in flight, so that a handler of its last event may send the next one.
        /// </summary>
        private void Finish()
        {
            lock (this)
            {
                inFlight = null;
            }
        }

        /// <summary>
        /// Ends the request in flight with Result 2, rejected by the terminal itself.
        /// </summary>
        private void Refuse(string reason)
        {
            Finish();
            OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = 2, RejectionSource = "TERMINAL", RejectionReason = reason, Timestamp = Now() });
        }

        private void Transfer(TransferAmountArgs args)
        {
            string[] card = Card();
            if (card == null)
            {
                return;
            }
            int issuerId = int.Parse(card[1], CultureInfo.InvariantCulture);
            var result = new LocalModeEventArgs
            {
                CardIssuerName = card[0],
                IssuerId = issuerId,
                AID = "A00000" + issuerId.ToString("D4", CultureInfo.InvariantCulture) + "1010",
                VerificationMethod = int.Parse(card[2], CultureInfo.InvariantCulture),
                Timestamp = Now()
            };
            var receipts = new List<string>();
            bool forced = args.Type1 == 64 && args.AuthCode != "";
            if (Setting("BAXI_OFFLINE", "") == "1" && !forced)
            {
                result.Result = 2;
                result.ResponseCode = "Z3";
                result.RejectionSource = "HOST";
                result.RejectionReason = "Bank host not reachable";
                OnDisplayText?.Invoke(this, new DisplayTextEventArgs { DisplayText = "DECLINED" });
            }
            else
            {
                result.Result = 1;
                result.ResponseCode = "00";
                result.TotalAmount = args.Amount1;
                lock (Device)
                {
                    result.StanAuth = (++stan).ToString("D6", CultureInfo.InvariantCulture);
                    if (!unsettled.ContainsKey(args.OperID))
                    {
                        unsettled[args.OperID] = new List<int>();
                    }
                    unsettled[args.OperID].Add(args.Type1 == 49 || args.Type1 == 50 ? -args.Amount1 : args.Amount1);
                }
                string receipt = Receipt(args, result);
                receipts.Add(receipt);
                if (result.VerificationMethod == 1)
                {
                    receipts.Add(receipt + "MERCHANT COPY\nSIGNATURE:\n\n________________________\n");
                }
                OnDisplayText?.Invoke(this, new DisplayTextEventArgs { DisplayText = "APPROVED" });
                receipts.ForEach(Print);
                OnTLDReceived?.Invoke(this, new TLDReceivedArgs { TldType = "HostData", TldData = Encoding.ASCII.GetBytes(args.HostData) });
            }
            lock (Device)
            {
                lastResult = result;
                lastHostData = args.HostData;
                lastReceipts = receipts;
            }
            Finish();
            OnLocalMode?.Invoke(this, result);
        }

        private void Administer(AdministrationArgs args)
        {
            LocalModeEventArgs last;
            List<string> receipts;
            List<int> amounts = null;
            lock (Device)
            {
                last = lastResult;
                receipts = lastReceipts;
                if (args.AdmCode == 12592 && unsettled.TryGetValue(args.OperID, out amounts))
                {
                    unsettled.Remove(args.OperID);
                }
            }
            bool done = true;
            switch (args.AdmCode)
            {
                case 12592:
                    done = amounts != null;
                    if (done)
                    {
                        Print(string.Format("SETTLEMENT\nOPER {0}\nCOUNT {1}\nTOTAL {2}\n{3}\n", args.OperID, amounts.Count, Money(amounts.Sum()), Now()));
                    }
                    break;

                case 12604:
                    done = last != null;
                    if (done)
                    {
                        receipts.ForEach(Print);
                    }
                    break;

                case 12605:
                    done = last != null;
                    if (done)
                    {
                        OnTLDReceived?.Invoke(this, new TLDReceivedArgs { TldType = "HostData", TldData = Encoding.ASCII.GetBytes(lastHostData) });
                        OnLastFinancialResult?.Invoke(this, last);
                    }
                    break;
            }
            if (!done)
            {
                Refuse("Nothing to " + (args.AdmCode == 12592 ? "settle" : "report"));
                return;
            }
            Finish();
            OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = 1, Timestamp = Now() });
        }

        /// <summary>
        /// The card presented, from BAXI_CARD. A value of another form is the library's own error:
        /// it raises OnError and ends the request with Result 2, and null is returned.
        /// </summary>
        private string[] Card()
        {
            string value = Setting("BAXI_CARD", "VISA;3;0");
            string[] card = value.Split(';');
            if (card.Length == 3 && card.Skip(1).All(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            {
                return card;
            }
            OnError?.Invoke(this, new BaxiErrorEventArgs { ErrorCode = 1, ErrorString = "BAXI_CARD \"" + value + "\" is not name;issuerId;verificationMethod" });
            Refuse("Card setting can't be read");
            return null;
        }

        private void Print(string text)
        {
            OnPrintText?.Invoke(this, new PrintTextEventArgs { PrintText = text });
        }

        private static string Receipt(TransferAmountArgs args, LocalModeEventArgs result)
        {
            var names = new Dictionary<int, string> { { 48, "PURCHASE" }, { 49, "REFUND" }, { 50, "REVERSAL" }, { 51, "PURCHASE+CASHBACK" }, { 54, "BALANCE INQUIRY" }, { 56, "DEPOSIT" }, { 64, "FORCED OFFLINE" } };
            var receipt = new StringBuilder();
            receipt.Append(names.TryGetValue(args.Type1, out string name) ? name : "TYPE " + args.Type1).Append('\n');
            receipt.Append("AMOUNT   ").Append(Money(args.Amount1)).Append('\n');
            if (args.Amount2 != 0)
            {
                receipt.Append("PURCHASE ").Append(Money(args.Amount2)).Append('\n');
            }
            if (args.Amount3 != 0)
            {
                receipt.Append("VAT      ").Append(Money(args.Amount3)).Append('\n');
            }
            if (args.AuthCode != "")
            {
                receipt.Append("AUTH     ").Append(args.AuthCode).Append('\n');
            }
            receipt.Append("OPER ").Append(args.OperID).Append('\n');
            receipt.Append("CARD ").Append(result.CardIssuerName).Append(' ').Append(result.AID).Append('\n');
            receipt.Append("STAN ").Append(result.StanAuth).Append('\n');
            receipt.Append(result.VerificationMethod == 1 ? "SIGNATURE VERIFIED" : "PIN VERIFIED").Append('\n');
            return receipt.ToString();
        }

        private static string Money(int hundredths)
        {
            return (hundredths / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Now()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        private static string Setting(string name, string unset)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? unset : value;
        }
    }
}
