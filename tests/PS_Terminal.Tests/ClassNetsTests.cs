/*
 * Drives ClassNets through IClassPPTerminal as a point-of-sale host would and checks the return
 * codes, the replies and the last messages. Most tests build a TerminalHost whose constructor
 * arguments pick the card, the offline state or the bank host address, open it, then call the
 * terminal and read the replies that come back. JobTests take one operation each: open, close, the
 * sale kinds, declines, force-offline dialogs, cancel, stop, settlement and the last-transaction
 * check. RuleTests cover settings parsing, protocol choice, open failures, rounding and refusals.
 * The codes seen here are 1 for accepted, -1 for not open, -2 for busy, idle or a bad parameter,
 * -3 for an unknown command or no callback, and -5 for a bad COM name.
 */
using PS_Terminal;
using Xunit;

namespace PS_Terminal.Tests
{
    public class JobTests
    {
        [Fact]
        public void OpenReportsTheTerminalOpen()
        {
            using var host = new TerminalHost();
            Assert.Equal(1, host.Open());
            var reply = host.Reply();
            Assert.Equal(1, reply.ResponseStatus);
            Assert.NotEmpty(reply.ResponseReference);
            Assert.Equal(reply.ResponseReference + " TerminalOpen", reply.ResponseMessage);
            // With the default bank host, command 888 answers 0; HostModeIsTestForTheTestHost gets
            // 1 for another address.
            Assert.Equal(0, host.Terminal.ExecuteCommand(888));

            // A fresh ClassNets with no callback registered and a callback pointer of 0 is refused
            // with -3.
            Assert.Equal(-3, new ClassNets().RegisterTerminal("COM3", 9600, 0, ""));

            using var reopened = new TerminalHost();
            Assert.Equal(1, reopened.Open());
            // Stopping while the open is still pending leaves the terminal free, so a second Open
            // is accepted again.
            Assert.Equal(1, reopened.Terminal.TryStopOngoingProcessAtTimeOut());
            Assert.Equal(1, reopened.Open());
            Assert.Equal(reply.ResponseMessage, reopened.Reply().ResponseMessage);
        }

        [Fact]
        public void CloseRefusesLaterPayments()
        {
            using var host = new TerminalHost().Opened();
            Assert.Equal(1, host.Terminal.CloseTerminal());
            Assert.Equal(-1, host.Pay(10));
        }

        [Fact]
        public void SaleWithVatAndCashback()
        {
            using var host = new TerminalHost().Opened();
            var reply = host.Paid(100.00, vat: 25.00, cashback: 20.00);
            Assert.Equal(120.00, reply.ResponseAmount);
            Assert.Contains("PURCHASE+CASHBACK\nAMOUNT   120.00\nPURCHASE 100.00\nVAT      25.00\n", reply.ResponseCustReceiptTxt);
            Assert.Equal("", reply.ResponseStoreReceiptTxt);
            Assert.False(reply.ResponseConfirmSignature);
        }

        [Fact]
        public void SaleVerifiedBySignatureAsksToConfirmItAndSplitsTheReceipts()
        {
            using var host = new TerminalHost(card: "MasterCard;4;1").Opened();
            var reply = host.Paid(40);
            Assert.True(reply.ResponseConfirmSignature);
            Assert.Equal("Underskrift godkendt?", reply.ResponseMessage);
            Assert.DoesNotContain("SIGNATURE:", reply.ResponseCustReceiptTxt);
            Assert.StartsWith(reply.ResponseCustReceiptTxt.TrimEnd(), reply.ResponseStoreReceiptTxt);
            Assert.Contains("SIGNATURE:", reply.ResponseStoreReceiptTxt);

            using var refusing = new TerminalHost(card: "MasterCard;4;1");
            // The Verify Signature=0 setting turns off the confirmation request even for a
            // signature card.
            Assert.Equal(1, refusing.Open(settings: "Verify Signature=0"));
            refusing.Reply();
            Assert.False(refusing.Paid(40).ResponseConfirmSignature);
        }

        [Fact]
        public void RefundSendsThePositiveAmount()
        {
            using var host = new TerminalHost(card: "MasterCard;4;1").Opened();
            // A negative amount becomes a type 49 refund of the positive value, 2550 hundredths.
            // Even with a signature card, no confirmation is asked.
            var reply = host.Paid(-25.50);
            Assert.Equal(25.50, reply.ResponseAmount);
            Assert.StartsWith("REFUND\nAMOUNT   25.50\n", reply.ResponseCustReceiptTxt);
            Assert.False(reply.ResponseConfirmSignature);
        }

        [Fact]
        public void ReversalMakesTheStoreCopyFromTheCustomerReceipt()
        {
            using var host = new TerminalHost().Opened();
            var reply = host.Paid(10, isReversal: 1);
            Assert.StartsWith("REVERSAL\nAMOUNT   10.00\n", reply.ResponseCustReceiptTxt);
            Assert.Equal(reply.ResponseCustReceiptTxt + "BUTIKK EXSEMPLAR\nBehold kopi", reply.ResponseStoreReceiptTxt);
        }

        [Fact]
        public void BalanceInquirySendsNoAmount()
        {
            using var host = new TerminalHost().Opened();
            // Both isReversal 2 and an amount of 0 turn the payment into a balance inquiry that
            // carries 0 whatever the amount given.
            foreach (var (amount, isReversal) in new[] { (50.0, 2), (0.0, 0) })
            {
                var reply = host.Paid(amount, isReversal: isReversal);
                Assert.Equal(0, reply.ResponseAmount);
                Assert.StartsWith("BALANCE INQUIRY\nAMOUNT   0.00\n", reply.ResponseCustReceiptTxt);
            }
        }

        [Fact]
        public void Deposit()
        {
            using var host = new TerminalHost(card: "MasterCard;4;1").Opened();
            // With isReversal 3 the payment is sent as a deposit; a signature card asks no
            // confirmation here either.
            var reply = host.Paid(50, isReversal: 3);
            Assert.Equal(50, reply.ResponseAmount);
            Assert.False(reply.ResponseConfirmSignature);
            Assert.StartsWith("DEPOSIT\n", reply.ResponseCustReceiptTxt);
        }

        [Fact]
        public void DeclinedPaymentReportsTheRejection()
        {
            using var host = new TerminalHost(offline: true).Opened();
            Assert.Equal(1, host.Pay(10));
            var reply = host.Reply();
            Assert.Equal(0, reply.ResponseStatus);
            Assert.Equal("Rejected - Reason HOST (Bank host not reachable)", reply.ResponseMessage);
            Assert.NotEmpty(reply.ResponseReference);
            Assert.Equal("Rejected - Reason HOST (Bank host not reachable)", host.Terminal.GetLastMessage(CBKMessageType.LogAsInfo));
        }

        [Fact]
        public void ForceOfflineAnsweredYesSendsTheAuthorisationCode()
        {
            using var host = new TerminalHost(card: "Dankort;50;0", offline: true).Opened();
            Assert.Equal(1, host.Pay(99.99));
            Assert.Equal("Dankort FORCE OFFLINE", host.Dialog(DialogOptionsType.ResponseConfirmation).Text);
            Assert.Equal(1, host.Terminal.SendResponseOnDialogCommand("1"));
            host.Dialog(DialogOptionsType.ResponseTextEntry);
            Assert.Equal(1, host.Terminal.SendResponseOnDialogCommand("123456"));
            var reply = host.Reply();
            Assert.Equal(1, reply.ResponseStatus);
            Assert.Equal(99.99, reply.ResponseAmount);
            Assert.StartsWith("FORCED OFFLINE\nAMOUNT   99.99\nAUTH     123456\n", reply.ResponseCustReceiptTxt);
        }

        [Fact]
        public void ForceOfflineAnsweredNoSendsTheSavedDecline()
        {
            using var host = new TerminalHost(card: "Dankort;50;0", offline: true).Opened();
            Assert.Equal(1, host.Pay(30));
            host.Dialog(DialogOptionsType.ResponseConfirmation);
            Assert.Equal(1, host.Terminal.SendResponseOnDialogCommand("0"));
            var reply = host.Reply();
            Assert.Equal(0, reply.ResponseStatus);
            Assert.Equal("Rejected - Reason HOST (Bank host not reachable)", reply.ResponseMessage);
            Assert.Equal(1, host.Pay(30));
        }

        [Fact]
        public void CancelEndsThePaymentUnapproved()
        {
            using var host = new TerminalHost().Opened();
            Assert.Equal(1, host.Pay(10));
            Assert.Equal(1, host.Terminal.TryCancelMakePayment());
            var reply = host.Reply();
            Assert.Equal(0, reply.ResponseStatus);
            Assert.Contains("Cancelled", reply.ResponseMessage);
        }

        [Fact]
        public void StopAtTimeOutLetsANewPaymentStart()
        {
            using var host = new TerminalHost().Opened();
            Assert.Equal(1, host.Pay(10));
            // The stop is followed by an "Unknown Localmode response" message, after which a new
            // payment completes normally.
            Assert.Equal(1, host.Terminal.TryStopOngoingProcessAtTimeOut());
            host.Next("Unknown Localmode response");
            host.Paid(20);
        }

        [Fact]
        public void SettlementReportsTheOperatorsTransactions()
        {
            using var host = new TerminalHost().Opened();
            host.Paid(10);
            host.Paid(20);
            Assert.Equal(1, host.Terminal.MakeSettle("0001"));
            var reply = host.Reply();
            Assert.Equal(1, reply.ResponseStatus);
            Assert.Equal("OK", reply.ResponseMessage);
            Assert.StartsWith("SETTLEMENT\nOPER 0001\n", reply.ResponseCustReceiptTxt);

            Assert.Equal(1, host.Terminal.MakeSettle("0001"));
            var again = host.Reply();
            Assert.Equal(0, again.ResponseStatus);
            Assert.StartsWith("Rejected - Reason", again.ResponseMessage);
        }

        [Fact]
        public void MultiSettlementCollectsEachAccount()
        {
            using var host = new TerminalHost().Opened();
            host.Paid(10, account: "0001");
            host.Paid(20, account: "0002");
            // Settling account 9999 settles every account that has sales and joins their receipts,
            // each under a "---- Account:" header line.
            Assert.Equal(1, host.Terminal.MakeSettle("9999"));
            var reply = host.Reply();
            Assert.Equal(1, reply.ResponseStatus);
            Assert.Contains("---- Account: 0001 \nSETTLEMENT\nOPER 0001\n", reply.ResponseCustReceiptTxt);
            Assert.Contains("---- Account: 0002 \nSETTLEMENT\nOPER 0002\n", reply.ResponseCustReceiptTxt);
        }

        [Fact]
        public void LastTransactionComparesTheReference()
        {
            using var host = new TerminalHost().Opened();
            var sale = host.Paid(15, "R1");
            // The parameter is account#reference. With R1, the last sale's reference, the reply
            // has status 1, message R1 and the sale's ResponseReference. With R2 it has status 2,
            // and a parameter without '#' is refused at once with -2.
            Assert.Equal(1, host.Terminal.ExecuteCommandWithParam(998, "0001#R1"));
            var reply = host.Reply();
            Assert.Equal(1, reply.ResponseStatus);
            Assert.Equal("R1", reply.ResponseMessage);
            Assert.Equal(sale.ResponseReference, reply.ResponseReference);

            Assert.Equal(1, host.Terminal.ExecuteCommandWithParam(998, "0001#R2"));
            Assert.Equal(2, host.Reply().ResponseStatus);
            Assert.Equal(-2, host.Terminal.ExecuteCommandWithParam(998, "bad"));
        }

        [Fact]
        public void SameReferenceAfterTheCheckReprintsWithoutCharging()
        {
            using var host = new TerminalHost().Opened();
            var sale = host.Paid(15, "R1");
            Assert.Equal(1, host.Terminal.ExecuteCommandWithParam(998, "0001#R1"));
            host.Reply();

            Assert.Equal(1, host.Pay(15, "R1"));
            var reprint = host.Reply();
            Assert.Equal(1, reprint.ResponseStatus);
            Assert.Equal("R1", reprint.ResponseMessage);
            Assert.Equal(sale.ResponseCustReceiptTxt, reprint.ResponseCustReceiptTxt);
        }

        [Fact]
        public void HostModeIsTestForTheTestHost()
        {
            using var host = new TerminalHost(host: "91.102.24.111").Opened();
            // The bank host set to this address makes command 888 answer 1; after CloseTerminal
            // the same call gives -1.
            Assert.Equal(1, host.Terminal.ExecuteCommand(888));
            host.Terminal.CloseTerminal();
            Assert.Equal(-1, host.Terminal.ExecuteCommand(888));
        }

        [Fact]
        public void UnsupportedCallsLeaveTheirReason()
        {
            var terminal = new ClassNets();
            // GetLastMessage keeps one text per message type, so the not-open reason is read under
            // LogAsInfo and the unsupported-method reason under LogAsWarning.
            Assert.Equal(-1, terminal.MakeSettle("0001"));
            Assert.Equal("Terminal Is Not Open", terminal.GetLastMessage(CBKMessageType.LogAsInfo));
            Assert.Equal(-1, terminal.AddRecieptRow("R1", 1, 1, 1, 25, "", "", "", "", "", "", 0, 0));
            Assert.Equal("Method not supported", terminal.GetLastMessage(CBKMessageType.LogAsWarning));
            Assert.Equal(-3, terminal.ExecuteCommand(123));
        }
    }

    public class RuleTests
    {
        [Fact]
        public void SettingsAreSplitOnEachSeparatorAndRowsWithoutOneEqualsAreSkipped()
        {
            using var host = new TerminalHost();
            // Rows are split on ',', tab and ';'. "Protocol" has no '=' and "1002=x=y" has two, so
            // both are skipped: Protocol keeps UseComInterface and 1002 keeps its default text.
            // OperID 0042 then serves as the operator for a payment without an account, and
            // TellusID appears in VendorInfoExtended.
            Assert.Equal(1, host.Open(settings: "OperID=0042,TellusID=PCK0042\tProtocol;1002=x=y;1003=Keep"));
            var settings = host.Next(m => m.Type == CBKMessageType.LogAsStatus).Text;
            Assert.Contains("OperID: 0042 \n  TellusID: PCK0042 \n", settings);
            Assert.Contains("Protocol: UseComInterface", settings);
            Assert.Contains("1002: BUTIKK EXSEMPLAR \n  1003: Keep \n", settings);
            host.Reply();
            Assert.Contains("OPER 0042\n", host.Paid(10, account: null).ResponseCustReceiptTxt);
            Assert.Contains("VendorInfoExtended =NAB;PP;1.0.9;PCK0042;", host.Log);
        }

        [Theory]
        [InlineData("", 6001, "Protocol=2", "RegisterTerminal UseSocketListener Port6001 ")]
        [InlineData("usb0", 115200, "Protocol=3;DeviceString=/dev/ttyACM0", "RegisterTerminal UseDeviceSettings DeviceString/dev/ttyACM0 Baudrate 115200")]
        [InlineData("COM3", 19200, "Protocol=7", "RegisterTerminal 7 COM1 Baudrate 9600")]
        public void ProtocolChoosesHowTheTerminalIsReached(string port, int param, string settings, string opened)
        {
            using var host = new TerminalHost();
            Assert.Equal(1, host.Open(port, param, settings));
            host.Next(opened);
            Assert.Equal(1, host.Reply().ResponseStatus);
        }

        [Fact]
        public void UnparseableComNameOpensNoPort()
        {
            using var host = new TerminalHost();
            // After "COM", only digits are accepted; "X" gives -5 and a message naming the rest of
            // the string, and the terminal stays closed.
            Assert.Equal(-5, host.Open("COMX"));
            host.Next("*** FAIL TO Convert to Comport *** X");
            Assert.Equal(-1, host.Pay(10));
        }

        [Fact]
        public void TerminalErrorFailsTheOpen()
        {
            using var host = new TerminalHost(card: "VISA");
            Assert.Equal(1, host.Open());
            string error = host.Next("BAXI Error :").Text;
            var reply = host.Reply();
            Assert.Equal(0, reply.ResponseStatus);
            Assert.StartsWith("*** FAIL To Open Terminal *** \tError: 2 (TERMINAL)", reply.ResponseMessage);
            Assert.EndsWith(" - " + error, reply.ResponseMessage);
            Assert.Equal(-1, host.Pay(10));
        }

        [Fact]
        public void AmountsAreRoundedToHundredths()
        {
            using var host = new TerminalHost().Opened();
            Assert.StartsWith("PURCHASE\nAMOUNT   19.99\n", host.Paid(19.99).ResponseCustReceiptTxt);
        }

        [Fact]
        public void CallsAreRefusedWhileClosedOrWhileAPaymentIsInFlight()
        {
            var closed = new ClassNets();
            Assert.Equal(-1, closed.ExecuteCommand(998));
            Assert.Equal(-1, closed.ExecuteCommandWithParam(998, "0001#R1"));
            Assert.Equal(-1, closed.TryCancelMakePayment());
            Assert.Equal(-1, closed.SendResponseOnDialogCommand("1"));
            Assert.Equal(-1, closed.TryStopOngoingProcessAtTimeOut());

            using var host = new TerminalHost().Opened();
            // While open but idle, there is nothing to cancel and no dialog to answer, so both get
            // -2. During a payment, a second payment and a settlement get -2 as well.
            Assert.Equal(-2, host.Terminal.TryCancelMakePayment());
            Assert.Equal(-2, host.Terminal.SendResponseOnDialogCommand("1"));
            Assert.Equal(1, host.Pay(10));
            Assert.Equal(-2, host.Pay(10));
            Assert.Equal(-2, host.Terminal.MakeSettle("0001"));
            Assert.Equal(1, host.Reply().ResponseStatus);
        }
    }
}
