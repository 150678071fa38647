/*
 * Wraps a BAXI payment terminal control behind a COM-visible interface for a host that supplies a
 * native callback. RegisterTerminal parses settings and opens the control. Each request command
 * (payment, cancel, settle, last transaction) sets RunStatus and starts a BAXI call that returns
 * at once; the outcome arrives later in Baxi_OnLocalMode or Baxi_OnLastFinancialResult, which
 * route by RunStatus to a handler that builds a PP_MessageStruct and sends it through the
 * callback. Print text collects in PrintLines, which is cleared when RunStatus moves past
 * TerminalOpen and split into customer and store receipts when a result arrives. Log lines and
 * display text also go through that callback, so nothing is reported before one is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using BBS.BAXI;
using System.Timers;


namespace PS_Terminal
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1F36020C-FF96-4672-92FE-28AA55E72679")]
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(IClassPPTerminalEvents))]
    public partial class ClassNets : IClassPPTerminal, IDisposable
    {

        #region Parameters
        /// <summary>
        /// Setting keys that ParseSettingRow matches exactly, including case; "Verify Signature"
        /// contains a space.
        /// </summary>
        private const string cLogPath = "LogPath";

        private const string cOperID = "OperID";
        private const string cTellusID = "TellusID";
        private const string cDeviceString = "DeviceString";
        private const string cVerifySignature = "Verify Signature";
        private const string cProtocol = "Protocol";
        private const string cIPPort = "Port";
        /// <summary>
        /// Numeric keys replace the signature prompt (1001) and the two store receipt footer lines
        /// (1002, 1003); keys 1004 to 1006 are written as literals in ParseSettingRow.
        /// </summary>
        private const string cIsSignatureCorrect = "1001";
        private const string cStoreReciept = "1002";
        private const string cSaveReciept = "1003";

        public const int CBKLogToDisplay = 1;
        public const int CBKResponseOneParameter = 5;


        /// <summary>
        /// Created on first use by InCommingRequest and reused for each dialog response timeout.
        /// </summary>
        private System.Timers.Timer timer = null;
        /// <summary>
        /// Replaced by NewBaxiInstance on each RegisterTerminal; null after Dispose, and after a
        /// socket listener close.
        /// </summary>
        private BBS.BAXI.BaxiCtrl BAXI = null;
        /// <summary>
        /// Set when the terminal opens, from the host address, and read by ExecuteCommand 888.
        /// </summary>
        private bool IsInTESTMODE = false;
        /// <summary>
        /// Operator ID sent with each BAXI command. It is overwritten by the OperID setting, by a
        /// 4-character Account, or by the 998 parameter, and the new value is kept for later calls.
        /// </summary>
        private string m_OperID = "0000";
        private string m_LogPath = "";
        private string m_TellusID = "PCK0001";
        /// <summary>
        /// Reset to COM by each SetupAdditionalSettings before the Protocol setting is read.
        /// </summary>
        private ProtocolMode m_Protocol = ProtocolMode.UseComInterface;
        private string m_DeviceString = "";
        /// <summary>
        /// Only logged; in socket listener mode the port actually used comes from iComParam.
        /// </summary>
        private int m_IPPort = 0;
        /// <summary>
        /// When true, a positive sale result that needs a signature asks the host to confirm it.
        /// </summary>
        private bool m_VerifySignature = true;
        private ResponseModeType m_ResponseMode = ResponseModeType.Normal;
        /// <summary>
        /// Amount of the running payment in currency units. A positive value enables the signature
        /// and force-offline checks, and SendForcedMakePayment negates it after resending.
        /// </summary>
        private double AmountToPay;
        /// <summary>
        /// Text found between two PPNAB markers in TLD data; StartMakePayment compares it with the
        /// caller's ReceiptReference to detect a reprint.
        /// </summary>
        private string LastRecieptReference = "";
        /// <summary>
        /// Holds the last-transaction and last-receipt results; its DiscountResponse field carries
        /// the transaction ID that the 998 request expects.
        /// </summary>
        private PP_MessageStruct msgDataLastPaymentTransaction = new PP_MessageStruct();

        private NativeResponseCallback m_CommandCallBack = null;
        private List<ClassTerminalResponse> m_MyDialogOptions = null;

        /// <summary>
        /// Starts closed, with an error text ready for GetLastMessage before any open.
        /// </summary>
        private RunStatusType m_RunStatus = RunStatusType.NoConnection;
        private string m_ErrorMessage = "Not connected";
        private string m_LastResponseMessage = "";
        /// <summary>
        /// Terminal type read when the terminal opens; ExecuteCommandWithParam refuses 998 for two
        /// of these types.
        /// </summary>
        private string ActiveTermType = "";
        /// <summary>
        /// Lines from OnPrintText, with a "####" marker after each print event; ExtractPrinterText
        /// splits them at those markers.
        /// </summary>
        private List<string> PrintLines = new List<string>();

        
        // Parameter for response
        private string res_IsSignatureCorrect = "Underskrift godkendt?";
        private string res_StoreReciept = "BUTIKK EXSEMPLAR";
        private string res_SaveReciept = "Behold kopi";
        private string res1004_RejectedReason = "Rejected - Reason";
        private string res1005_FAIL = "*** FAIL *** \t Error:";
        private string res1006_FAILOpen = "*** FAIL To Open Terminal *** \tError:";


        // Parameters for cmd handling
        private int settleOperId = 9999;
        /// <summary>
        /// Receipt text gathered across the accounts of a multi settle and sent with the final
        /// settle response.
        /// </summary>
        private string settle_ResponseCustReceiptTxt = "";
        private string settle_ResponseStoreReceiptTxt = "";

        #endregion




        #region Dispos
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path releases anything: the timer and the BAXI control are disposed and
        /// the callback is dropped. The finalizer path does nothing.
        /// </summary>
        protected virtual void Dispose(bool isItSafeToAlsoFreeManagedResources)
        {
            if (isItSafeToAlsoFreeManagedResources)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    GC.SuppressFinalize(timer);
                    timer = null;
                }

                if (BAXI != null)
                {
                    BAXI.Dispose();
                    GC.SuppressFinalize(BAXI);
                    BAXI = null;
                }

                m_CommandCallBack = null;
            }

        }

        ~ClassNets()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the control by dropping the reference, forcing a collection of the generation
        /// it was in and waiting for pending finalizers; Dispose is not called on it. BAXI must be
        /// non-null on entry, which CloseTerminal checks.
        /// </summary>
        private void KillBaxi()
        {
            
            int targetGeneration = GC.GetGeneration(BAXI);
            BAXI = null;
            GC.Collect(targetGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();

        }


        #endregion

        #region Interface


        #region Manual Payment registration

        /// <summary>
        /// Not supported: sets an error text and returns -1.
        /// </summary>
        public int AddRecieptRow(string cReceiptReference, double cAmountToPay, double cQuantity, int cVaruGrupp, double cVATpercent, string cArticleGroup, string cVarukod, string cArticleText, string cArticleNo, string cBarcode, string cValidationKey, double cDiscountValue, int cDiscountQuantity)
        {
            ErrorMessage = "Method not supported";
            return -1;
        }



        public int GetVersionNumber()
        {
            return 3;
        }

        /// <summary>
        /// LogToDisplay returns the last text given to the single-argument LogAsDisplayInfo, with
        /// line breaks turned into spaces; any other type returns the error text.
        /// </summary>
        public string GetLastMessage(CBKMessageType iMessageType)
        {
            if (iMessageType == CBKMessageType.LogToDisplay)
            {
                return LastDisplayMessage;
            }
            else return m_ErrorMessage;
        }
        #endregion
        #region One Step Commands

        /// <summary>
        /// Closes any open terminal, registers the callback, applies the settings and opens a fresh
        /// BAXI control. Returns -3 without a callback, -5 when BAXI refuses Open, -2 on an
        /// exception, and 1 when the open request was accepted. The actual outcome comes later
        /// through OnLocalMode in HandleOpenTerminalResponse.
        /// </summary>
        public int RegisterTerminal(string sComInterFace, int iComParam, int callbackPointer, string sAdditionalSettings)
        {
            ErrorMessage = "";
            // CloseTerminal disposes this object, which also clears the callback. With
            // callbackPointer 0 and a terminal already open, the earlier registered callback is
            // therefore gone and the call returns -3.
            if (RunStatus >= RunStatusType.TerminalOpen)
            {
                CloseTerminal();
            }
            if (callbackPointer != 0)
            {
                RegisterNativeCallBack(callbackPointer);
            }

            if (m_CommandCallBack == null)
            {
                ErrorMessage = "*** Callback not registered ***";
                LogAsWarning(ErrorMessage);
                return -3;
            }
           
            // Applied before the port is worked out, since m_Protocol comes from these settings.
            SetupAdditionalSettings(sAdditionalSettings);

            int comNumber = 0;
            int baudNumber = iComParam;
            // Port selection: with a null interface or in socket listener mode the number is
            // iComParam. Text containing "COM" is parsed after its first three characters ("COM3"
            // gives 3, and "COMX" fails, logs and gives 0). In device settings mode the number is
            // 0. The COM check runs first, so "COM" text wins even in device settings mode, where
            // the port is set to 0 anyway.
            if (sComInterFace == null || m_Protocol == ProtocolMode.UseSocketListener)
            {
                comNumber = iComParam;
            }           
            else if (sComInterFace.Contains("COM"))
            {
                if (!int.TryParse(sComInterFace.Substring(3), out comNumber))
                {
                    ErrorMessage = "*** FAIL TO Convert to Comport *** " + sComInterFace.Substring(3);
                    LogAsWarning(ErrorMessage);
                    comNumber = 0;
                    LogAsInfo("RegisterTerminal with DeviceString Baudrate " + iComParam.ToString());
                }
            }
            else if (m_Protocol == ProtocolMode.UseDeviceSettings)
            {
                comNumber = 0;
                if (m_DeviceString != sComInterFace)
                {
                    LogAsInfo("Missmatch DeviceString" + sComInterFace + " <>" + m_DeviceString + "<");
                }
            }
            

           
            try
            {
               
                NewBaxiInstance();
                BAXI.LogFilePrefix = "BAXInet_";

                BAXI.LogFilePath = m_LogPath;  // Is set in AdditionalParameter
                
                BAXI.UseExtendedLocalMode = 1;
                BAXI.VendorInfoExtended = "NAB;PP;1.0.9;" + m_TellusID + ";";
                BAXI.EnableStoreBox = 0;
                
                // Socket listener mode uses comNumber (iComParam) as the listening port. An
                // out-of-range Protocol value, such as 7, falls to COM1 at 9600 and still tries to
                // open.
                switch (m_Protocol)
                {
                    case ProtocolMode.UseComInterface:
                        BAXI.ComPort = comNumber;
                        BAXI.BaudRate = baudNumber;
                        LogAsInfo(string.Format("RegisterTerminal {0} COM{1} Baudrate {2}", m_Protocol.ToString(), BAXI.ComPort, BAXI.BaudRate));
                        break;


                    case ProtocolMode.UseSocketListener:
                        BAXI.SocketListener = 1;
                        BAXI.SocketListenerPort = comNumber;
                        LogAsInfo(string.Format("RegisterTerminal {0} Port{1} ({2})", m_Protocol.ToString(), BAXI.SocketListenerPort, m_IPPort));
                        break;


                    case ProtocolMode.UseDeviceSettings:
                        BAXI.DeviceString = m_DeviceString;
                        BAXI.ComPort = 0;
                        BAXI.BaudRate = baudNumber;
                        LogAsInfo(string.Format("RegisterTerminal {0} DeviceString{1} Baudrate {2}", m_Protocol.ToString(), BAXI.DeviceString, BAXI.BaudRate));
                        break;


                    default:
                        BAXI.ComPort = 1;
                        BAXI.BaudRate = 9600;
                        ErrorMessage = "*** UNKNOWN Protocol *** " + m_Protocol.ToString();
                        LogAsWarning(ErrorMessage);
                        LogAsInfo(string.Format("RegisterTerminal {0} COM{1} Baudrate {2}", m_Protocol.ToString(), BAXI.ComPort, BAXI.BaudRate));
                        break;
                }
        
                // Set before Open because Baxi_OnLocalMode routes the open result by RunStatus.
                RunStatus = RunStatusType.RequestOpenTerminal;
                LogAsDisplayInfo(RunStatus.ToString(), "");
                if (FailToExecuteBaxiCMD(BAXI.Open(), "OPEN Terminal"))
                {
                    RunStatus = RunStatusType.NoConnection;
                    return -5;
                }
               

             }
            catch (Exception e)
            {
                RunStatus = RunStatusType.NoConnection;
                ErrorMessage = "*** FAIL TO OPEN *** Exception Register Terminal " + e.Message;
                LogAsWarning(ErrorMessage);
                return -2;
            }
            // If the open result has already arrived and changed RunStatus, no wait text is shown.
            if (RunStatus == RunStatusType.RequestOpenTerminal)
            {
                LogAsDisplayInfo("Wait For Register Terminal Response", "");
            }

            return 1;
        }

        /// <summary>
        /// Command 888 checks the host mode: -1 means the terminal is closed, 1 means test host, 0
        /// means production host. Command 998 requests the last financial result using the fixed
        /// operator "0001", and returns -2 while another request is in flight. Any other command
        /// returns -3.
        /// </summary>
        public int ExecuteCommand(int iCommand)
        {
            if (iCommand == 888)
            {
                if (!IsTerminalOpen)
                {
                    return -1;
                }
                else
                {
                    if (IsInTESTMODE)
                    {
                        return 1;
                    }

                    return 0;
                }
            }
            else if (iCommand == 998)
            {
                if (!IsTerminalOpen)
                {
                    return -1;
                }
                // Only allowed from idle. RunStatus is set before the call so the result event
                // reaches the last-transaction handlers.
                if (RunStatus != RunStatusType.TerminalOpen)
                {
                    ErrorMessage = "FAIL " + RunStatus.ToString();
                    return -2;
                }
                RunStatus = RunStatusType.RequestLastTransaction;
                
                // A refused call returns 0, not a negative code, after restoring TerminalOpen.
                if (FailToExecuteBaxiCMD(BAXI.Administration(new AdministrationArgs(12605, "0001")), "LAST TRANSACTION"))
                {
                    RunStatus = RunStatusType.TerminalOpen;
                    return 0;
                }

                return 1;
            }

            ErrorMessage = "COMMAND NOT " + iCommand.ToString() + " SUPPORTED";
            return -3;
        }



        /// <summary>
        /// The parameter for 998 must be "OperID#TxnID", with exactly one '#'. Anything else
        /// returns -2, as does a request while another is in flight. The operator ID is stored and
        /// kept for all later commands.
        /// </summary>
        public int ExecuteCommandWithParam(int iCommand, string extraparameter)
        {
            if (iCommand == 998)
            {
                // Override normal LastTransaction since a request for last reciept order is wanted
                if (!IsTerminalOpen)
                {
                    return -1;
                }
                if (RunStatus != RunStatusType.TerminalOpen)
                {
                    ErrorMessage = "FAIL " + RunStatus.ToString();
                    return -2;
                }

                // Detach parameters: OperID, transactionN
                string sTxnID = "";
                // Split on '#': "0001#123456" gives operator 0001 and transaction 123456, while
                // "0001" or "a#b#c" is rejected.
                string[] words = extraparameter.Split(new Char[] { '#' });
                if (words.Count() == 2)
                {
                    m_OperID = words[0];
                    sTxnID = words[1];
                }
                else
                {
                    ErrorMessage = "*** PARAMETER ERROR *** " + extraparameter + " ";
                    LogAsWarning(ErrorMessage);
                    return -2;
                }

                LogAsInfo(string.Format("CHECK LAST TRANSACTION operator: {0} Ref:{1}", operID, sTxnID));
                // Cleared so that only a reference from this request's TLD data can match.
                LastRecieptReference = "";
                // HandleLastTransactionResponse compares this expected ID with the reference found
                // in TLD data and reports status 2 when they differ.
                msgDataLastPaymentTransaction.DiscountResponse = sTxnID;
                // For these two terminal types the method returns 0 with no request sent, although
                // m_OperID has already been changed.
                if ((ActiveTermType == "5027") || (ActiveTermType=="3721"))
                {
                    LogAsInfo(string.Format("TERMINAL TYPE NOT SUPPORTED {0} ", ActiveTermType));
                    return 0;
                }
                RunStatus = RunStatusType.RequestLastTransaction;
                if (FailToExecuteBaxiCMD(BAXI.Administration(new AdministrationArgs(12605, operID)), "LAST TRANSACTION"))
                {
                    RunStatus = RunStatusType.TerminalOpen;
                    return 0;
                }

                return 1;
            }
            
            // Any other command falls back to ExecuteCommand, and the parameter is ignored.
            return this.ExecuteCommand(iCommand);

        }


        #endregion
        #region CallBack

        /// <summary>
        /// Returns 1 when a delegate was stored, and 0 when null was given, which also clears the
        /// previous callback.
        /// </summary>
        public int RegisterCommandCallBack(NativeResponseCallback CommandCallBack)
        {
            m_CommandCallBack = CommandCallBack;
            if (m_CommandCallBack != null)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
       
        /// <summary>
        /// Wraps a native function pointer, given as a 32-bit int, in a NativeResponseCallback
        /// delegate; 0 clears the callback. Returns 1 when a callback is set afterwards.
        /// </summary>
        public int RegisterNativeCallBack(int callbackPointer)
        {
            if (callbackPointer != 0)
            {
                IntPtr callbackFunptr = (IntPtr)callbackPointer;
                // Marshal callbackfunkion 
                m_CommandCallBack = (NativeResponseCallback)Marshal.GetDelegateForFunctionPointer(callbackFunptr, typeof(NativeResponseCallback));
            }
            else
            {
                m_CommandCallBack = null;
            }

            if (m_CommandCallBack != null)
            {
                return 1;
            }
            else
            {
                return 0;
            }

        }

        #endregion
        #region Request driven Commands
        /// <summary>
        /// Passes the cashier's dialog answer to HandleResponseOnRequestCommand and is allowed only
        /// in PayInProgress. During an ordinary payment with no dialog open the step is 0, so the
        /// call ends at TerminalOpen and sends SavedLastMessage again. An exception returns -4 and
        /// resets to TerminalOpen.
        /// </summary>
        public int SendResponseOnDialogCommand(string sCommand)
        {
            // SEND DIALOG RESPONSE

            if (!IsTerminalOpen)
            {
                return -1;
            }
            if (RunStatus != RunStatusType.PayInProgress)
            {
                ErrorMessage = "FAIL NOT " + RunStatus.ToString();
                return -2;
            }

            try
            {
                LogAsInfo("ANSWER ON COMMAND '" + sCommand + "'");
                HandleResponseOnRequestCommand(sCommand);                

            }
            catch (Exception e)
            {
                RunStatus = RunStatusType.TerminalOpen;
                ErrorMessage = "*** FAIL TO Send DialogResponse *** Exception: " + e.Message;
                LogAsInfo(ErrorMessage);
                return -4;
            }

            return 1;
        }

        /// <summary>
        /// Starts a card transaction for Amount in currency units and returns 1 once BAXI accepts
        /// it; the result arrives through OnLocalMode in HandleSaleResponse. IsReversal chooses the
        /// kind: 1 reversal, 2 (or an amount of 0) balance inquiry, 3 deposit. Otherwise a positive
        /// amount is a payment with optional VAT and cashback, and a negative one is sent as its
        /// absolute value with its own Type1. Returns -1 when closed, -2 when busy, -3 without a
        /// callback, -6 when refused and -4 on an exception.
        /// </summary>
        public int StartMakePayment(double Amount, double Vat, double Cashback, string Currency, int CurrencyCode, string ReceiptReference, string Cashier, int IsReversal, string Account)
        {

            if (!IsTerminalOpen)
            {
                return -1;
            }
            
            // Is a new payment allowed ?
            if (RunStatus > RunStatusType.TerminalOpen)
            {
                ErrorMessage = "FAIL " + RunStatus.ToString();
                return -2;
            }
           
            if (m_CommandCallBack == null)
            {
                ErrorMessage = "Callback not registered";
                return -3;
            }


            // START SALE
            ResponseModeIsReversal = false;
            // Reprint: when the caller repeats the reference that both the TLD data and the last
            // result hold, only the last receipt is requested. If BAXI refuses that request, the
            // code goes on to start a new payment with the same reference.
            if ((ReceiptReference == LastRecieptReference) && (msgDataLastPaymentTransaction.ResponseMessage == ReceiptReference))
            {
                // Only request last reciept to reprint reciept
                if (Account != null && Account.Length == 4)
                {
                    m_OperID = Account;
                }
                RunStatus = RunStatusType.RequestLastReciept;
                if (!FailToExecuteBaxiCMD(BAXI.Administration(new AdministrationArgs(12604, operID)), "LAST RECIEPT")) 
                {
                    return 1;
                }
                
                RunStatus = RunStatusType.TerminalOpen;
            }
           
            try
            {
                // Setup payment

                AmountToPay = Amount;

                TransferAmountArgs args = new TransferAmountArgs();
                if (Account != null && Account.Length == 4)
                {
                    m_OperID = Account;
                }
                
                args.OperID = operID;
                args.Type1 = 48;
                args.Amount1 = 0;
                args.Type2 = 48;
                args.Amount2 = 0;
                args.Type3 = 48;
                args.Amount3 = 0;
                args.HostData = "";
                args.ArticleDetails = "";
                args.PaymentConditionCode = "";
                args.AuthCode = "";

                // Wraps the reference in PPNAB markers, so Baxi_OnTLDReceived can later cut it out
                // between the same markers: "A17" becomes "PPNABA17PPNAB".
                args.HostData = "PPNAB" + ReceiptReference + "PPNAB";  // DISCOUNT INTEFACE HANDLING 
                
                // Any value other than 1 sets Normal here; the branches below then switch to
                // BalanceInquiry or Deposit.
                ResponseModeIsReversal = (IsReversal == 1);
                if (ResponseModeIsReversal)
                {
                    LogAsStatus("*** Reversal of the last transaction ***");
                    args.Type1 = 50;
                    args.Amount1 = ConvertToBamboraInt(Amount);
                }
                else if ((IsReversal == 2) || IsSameAmount(Amount, 0))
                {
                    ResponseMode = ResponseModeType.BalanceInquiry;
                    AmountToPay = Amount;
                    LogAsStatus("Balance inquiry");
                    args.Type1 = 54;
                    args.Amount1 = ConvertToBamboraInt(0);
                }
                else if (IsReversal == 3)
                {
                    ResponseMode = ResponseModeType.Deposit;
                    LogAsStatus("Deposit");
                    args.Type1 = 56;
                    args.Amount1 = ConvertToBamboraInt(Amount);
                }
                else if (Amount > 0)
                {
                    args.Type1 = 48;
                    args.Amount1 = ConvertToBamboraInt(Amount);
                    if (Vat != 0)
                    {
                        args.Type3 = 50;
                        args.Amount3 = ConvertToBamboraInt(Vat);
                    }

                    if (Cashback != 0)
                    {
                        args.Type2 = 48;
                        args.Amount2 = args.Amount1;
                        args.Type1 = 51;
                        args.Amount1 += ConvertToBamboraInt(Cashback);
                    }

                }
                else  // Negative amount
                {
                    // A negative amount such as -25.50 is sent as 2550.
                    args.Type1 = 49;
                    args.Amount1 = -1 * ConvertToBamboraInt(Amount);
                }

                // Set before the call so the result event finds PayInProgress; setting it also
                // clears PrintLines from earlier requests.
                RunStatus = RunStatusType.PayInProgress;
                if (FailToExecuteBaxiCMD(BAXI.TransferAmount(args), "Transfer Amount"))
                {
                    RunStatus = RunStatusType.TerminalOpen;
                    return -6;
                }
                
            }
            catch (Exception e)
            {
                RunStatus = RunStatusType.TerminalOpen;
                ErrorMessage = string.Format("*** FAIL TO Make Payment Mode {0} *** ",ResponseMode) +"Exception: " + e.Message;
                LogAsInfo(ErrorMessage);
                return -4;
            }

            return 1;
        }

        private string BuildExternalReference(string ReceiptReference)
        {
            string externalrefstring = string.Empty;
            if (ReceiptReference.Length < 7)
            {
                string blanks = new string(' ', 6 - ReceiptReference.Length);
                externalrefstring = blanks + ReceiptReference;
            }
            else
            {
                externalrefstring = ReceiptReference.Substring(ReceiptReference.Length - 6, 6);
            }

            return externalrefstring;
        }

        /// <summary>
        /// Cancels the running payment. While the force-offline dialog is open it ends the dialog
        /// locally, as if "CNL" had been answered, and the saved result is sent. Otherwise a cancel
        /// administration command is sent and RunStatus stays PayInProgress, so the next
        /// OnLocalMode event is still read as the sale result. Returns 0 when BAXI refuses and -10
        /// on an exception.
        /// </summary>
        public int TryCancelMakePayment()
        {

            if (!IsTerminalOpen)
            {
                return -1;
            }

            if (RunStatus != RunStatusType.PayInProgress)
            {
                ErrorMessage = "FAIL NOT " + RunStatus.ToString();
                return -2;
            }


            // CANCEL PAYMENT

            try
            {
                if (ResponseRequestedOnCommand != 0)
                {
                    HandleResponseOnRequestCommand("CNL");
                    return 1;
                }

                // This may require a dialog response
                if (FailToExecuteBaxiCMD(BAXI.Administration(new AdministrationArgs(12594, operID)), "CANCEL"))
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                LogAsInfo("*** FAIL CancelRequest " + e.Message);

                return -10;
            }

            return 1;
        }

        /// <summary>
        /// Forces the state back without waiting for an event: a pending open becomes NoConnection,
        /// and a running request becomes TerminalOpen with a cancel sent whose result is ignored. A
        /// late result event then finds TerminalOpen and is only logged as unknown. Returns -1 only
        /// when not connected.
        /// </summary>
        public int TryStopOngoingProcessAtTimeOut()
        {
            LogAsInfo("*** Stop Ongoing Process "+ RunStatus.ToString());
            if (RunStatus == RunStatusType.NoConnection)
            {
                return -1;             
            } 
            else if (RunStatus == RunStatusType.RequestOpenTerminal)
            {
                RunStatus = RunStatusType.NoConnection;
            }
            else if (RunStatus > RunStatusType.TerminalOpen)
            {
                RunStatus = RunStatusType.TerminalOpen;
                // CANCEL PAYMENT
                try
                {               
                    BAXI.Administration(new AdministrationArgs(12594, operID));
                }
                catch ( Exception e)
                {       
                    LogAsInfo("*** FAIL CancelRequest " + e.Message);
                }
            }

            return 1;
        }


        #endregion
        /// <summary>
        /// Account "9999" starts a multi settle over accounts from 0001 upward. Otherwise a
        /// 4-character Account becomes the operator, and the settle runs in two phases: a print
        /// buffer clear first, whose result in HandleSettleResponse sends the real settle. Returns
        /// 1 when the first command is accepted, -3 when it is refused and -4 on an exception.
        /// </summary>
        public int MakeSettle(string Account)
        {

            if (!IsTerminalOpen)
            {
                return -1;
            }

            if (RunStatus != RunStatusType.TerminalOpen)
            {
                ErrorMessage = "FAIL " + RunStatus.ToString()+" IN PROCESS";
                return -2;
            }




            // START SETTLE

            try
            {
                if ((Account != null) && (Account == "9999"))
                {
                    if (StartMultiSettleRequest())
                    {
                        return 1;
                    }

                    return -3;
                }

                if (Account != null && Account.Length == 4)
                {
                    m_OperID = Account;
                }
                
                // Command Clear printbuffer required before settlement

                LogAsInfo("Execute clear printbuffer");
                // -1 marks the clear phase for HandleSettleResponse and must be set before the
                // command so the result is routed there.
                this.settleOperId = -1;
                int cmdCode = 12593;       
                RunStatus = RunStatusType.RequestAdminCommand;
                if (FailToExecuteBaxiCMD(BAXI.Administration(new AdministrationArgs(cmdCode, operID)), "Clear PrintBuffer"))
                {
                    RunStatus = RunStatusType.TerminalOpen;
                    return -3;
                }
            }
            catch (Exception e)
            {
                RunStatus = RunStatusType.TerminalOpen;
                ErrorMessage = "*** FAIL TO Make Settle *** Exception: " + e.Message;
                LogAsInfo(ErrorMessage);
                return -4;
            }

            return 1;
        }


        #endregion

        #region BAXI interface
        /// <summary>
        /// Creates a new control and connects all event handlers, after disposing a control left
        /// by an open that failed or is still pending. The OnLocalMode and OnLastFinancialResult
        /// handlers decide what a reply means by looking at RunStatus.
        /// </summary>
        private void NewBaxiInstance()
        {
            if (BAXI != null)
            {
                BAXI.Dispose();
            }
            BAXI = new BBS.BAXI.BaxiCtrl();


            BAXI.OnDisplayText += new BBS.BAXI.DisplayTextEventHandler(Baxi_OnDisplayText);
            BAXI.OnPrintText += new PrintTextEventHandler(Baxi_OnPrinterText);
            BAXI.OnLocalMode += new LocalModeEventHandler(Baxi_OnLocalMode);
            BAXI.OnLastFinancialResult += new LastFinancialResultEventHandler(Baxi_OnLastFinancialResult);
            BAXI.OnError += new BaxiErrorEventHandler(Baxi_OnError);
            BAXI.OnTLDReceived += new TLDReceivedHandler(Baxi_OnTLDReceived);
            BAXI.OnTerminalReady += new TerminalReadyEventHandler(Baxi_OnTerminalReady);
            GC.Collect();
        }


        /// <summary>
        /// Closes the control if the terminal is open, marks NoConnection and then disposes the
        /// whole object, so the timer, control and callback are gone afterwards and a later
        /// RegisterTerminal needs a callback again. Always returns 1, even when Close throws.
        /// </summary>
        public int CloseTerminal()
        {
            if (RunStatus >= RunStatusType.TerminalOpen && BAXI!=null)
            {
                try
                {
                    LogAsInfo("CLOSE BAXI");
                    BAXI.Close();
                }
                catch (Exception e)
                {

                    LogAsInfo("*** FAIL CLOSE BAXI " + e.Message);
                }
            }
            LogAsInfo("Terminal Closed");
            RunStatus = RunStatusType.NoConnection;
            try
            {
                if (BAXI != null)
                {
                    // In socket listener mode the control is released through KillBaxi and not
                    // through Dispose.
                    if (m_Protocol == ProtocolMode.UseSocketListener)
                    {
                        KillBaxi();
                        BAXI = null;
                    }
                    LogAsInfo("BAXI Is Now Closed");
                }
            }
            catch (Exception e)
            {
                LogAsWarning("CloseTerminal \n " + e.Message);
            }

            Dispose();
            return 1;
        }

        /// <summary>
        /// BAXI methods return 0 when they refuse a request. This turns 0 into true and records the
        /// reject info and code in ErrorMessage; any other value counts as accepted.
        /// </summary>
        private bool FailToExecuteBaxiCMD(int baxiresult, string cmdinfo)
        {
            if (baxiresult == 0)
            {
                ErrorMessage = string.Format("*** FAIL TO Execute {0} *** {1} ({2})", cmdinfo, BAXI.MethodRejectInfo, BAXI.MethodRejectCode);
                LogAsWarning(ErrorMessage);
            }
            return baxiresult == 0;
        }

        #endregion

        #region Private Commands functions
        /// <summary>
        /// Parses "key=value" pairs separated by ';', ',' or tab, for example
        /// "Protocol=2;Port=6001;OperID=0042". Pairs without exactly one '=' are skipped, so a
        /// value cannot contain '=', ';' or ','. Protocol and DeviceString are reset on each call,
        /// but other settings keep earlier values when they are missing.
        /// </summary>
        private void SetupAdditionalSettings(string sAdditionalSettings)
        {
            m_Protocol=ProtocolMode.UseComInterface;
            m_DeviceString = "";

            string[] Parameters = sAdditionalSettings.Split(new[] { ';', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string txt in Parameters)
            {
                string[] key_value = txt.Split(new Char[] { '=' });
                if (key_value.Count() == 2)
                {
                    ParseSettingRow(key_value[0], key_value[1]);
                }
            }

            // LogPath stays empty only when it was never set; it then falls back to a Logs folder
            // under the current directory.
            if (m_LogPath == "")
            {
                m_LogPath = System.IO.Directory.GetCurrentDirectory() + "\\Logs";
            }


            string settingMessage = string.Format("--- Assembly Version {0} ", typeof(ClassNets).Assembly.GetName().Version);
            settingMessage += string.Format("\n--- {0} Version {1} ", typeof(BaxiCtrl).Assembly.GetName().Name, typeof(BaxiCtrl).Assembly.GetName().Version);
            settingMessage += "\nSettings \n";
            settingMessage += string.Format("  {0}: {1} \n", cProtocol, m_Protocol.ToString());
            settingMessage += string.Format("  {0}: {1} \n", cLogPath, m_LogPath);
            settingMessage += string.Format("  {0}: {1} \n", cOperID, m_OperID);
            settingMessage += string.Format("  {0}: {1} \n", cTellusID, m_TellusID);
            settingMessage += string.Format("  {0}: {1} \n", cIPPort, m_IPPort.ToString());
            settingMessage += string.Format("  {0}: {1} \n", cDeviceString, m_DeviceString);
            settingMessage += string.Format("  {0}: {1} \n", cVerifySignature, m_VerifySignature.ToString());
            settingMessage += string.Format("  {0}: {1} \n", cIsSignatureCorrect, res_IsSignatureCorrect);
            settingMessage += string.Format("  {0}: {1} \n", cStoreReciept, res_StoreReciept);
            settingMessage += string.Format("  {0}: {1} \n", cSaveReciept, res_SaveReciept);
            settingMessage += string.Format("  1004: {0} \n", res1004_RejectedReason);
            settingMessage += string.Format("  1005: {0} \n", res1005_FAIL);
            settingMessage += string.Format("  1006: {0} \n", res1006_FAILOpen);

            LogAsStatus(settingMessage);

        }


        /// <summary>
        /// Empty values are ignored, so the current setting is kept. Non-numeric Protocol, Verify
        /// Signature and Port values fall back to 1, 1 and 6001. Verify Signature is true only for
        /// 1, so "0" or "2" turns it off.
        /// </summary>
        private void ParseSettingRow(string key, string value)
        {
           
            if (key.CompareTo(cLogPath) == 0 && value.Length > 0)
            {
                m_LogPath = value;
            }
            else if (key.CompareTo(cTellusID) == 0 && value.Length > 0)
            {
                m_TellusID = value;
            }
            else if (key.CompareTo(cIsSignatureCorrect) == 0 && value.Length > 0)
            {
                res_IsSignatureCorrect = value;
            }
            else if (key.CompareTo("1004") == 0 && value.Length > 0)
            {
                res1004_RejectedReason = value;
            }
            else if (key.CompareTo("1005") == 0 && value.Length > 0)
            {
                res1005_FAIL = value;
            }
            else if (key.CompareTo("1006") == 0 && value.Length > 0)
            {
                res1006_FAILOpen = value;
            }
            else if (key.CompareTo(cStoreReciept) == 0 && value.Length > 0)
            {
                res_StoreReciept = value;
            }
            else if (key.CompareTo(cSaveReciept) == 0 && value.Length > 0)
            {
                res_SaveReciept = value;
            }
            else if (key.CompareTo(cOperID) == 0 && value.Length > 0)
            {
                m_OperID = value;
            }
            else if (key.CompareTo(cProtocol) == 0 && value.Length > 0)
            {
                int iProtocol = 1;
                if (!int.TryParse(value, out iProtocol))
                {
                    iProtocol = 1;
                }

                // Any integer is cast, and values other than 1 to 3 reach the default branch of
                // RegisterTerminal.
                m_Protocol = (ProtocolMode)iProtocol;
            }
            else if (key.CompareTo(cVerifySignature) == 0 && value.Length > 0)
            {
                int iVerifySignature = 1;
                if (!int.TryParse(value, out iVerifySignature))
                {
                    iVerifySignature = 1;
                }

                m_VerifySignature = iVerifySignature == 1;
            }
            else if (key.CompareTo(cIPPort) == 0 && value.Length > 0)
            {
                int iPort = 6001;
                if (!int.TryParse(value, out iPort))
                {
                    iPort = 6001;
                }

                m_IPPort = iPort;
            }
            else if (key.CompareTo(cDeviceString) == 0 && value.Length > 0)
            {
                m_DeviceString = value;
            }
           
        }

        #endregion







        #region Responses

        /// <summary>
        /// Setting true selects Isreversal; setting false selects Normal, which also discards
        /// BalanceInquiry or Deposit.
        /// </summary>
        public bool ResponseModeIsReversal
        {
            get
            {
                return (ResponseMode == ResponseModeType.Isreversal);
            }

            set
            {
                if (value)
                {
                    ResponseMode = ResponseModeType.Isreversal;
                }
                else
                {
                    ResponseMode = ResponseModeType.Normal;
                }
            }
        }

        private ResponseModeType ResponseMode
        {
            get
            {
                return m_ResponseMode;
            }

            set
            {
                m_ResponseMode = value;
            }
        }
        /// <summary>
        /// Converts currency units to rounded hundredths, e.g. 12.34 to 1234; Math.Round rounds
        /// halves to even, so 0.125 gives 12.
        /// </summary>
        private int ConvertToBamboraInt(double Amount)
        {
            return (int)Math.Round(100 * Amount);
        }
        private static bool IsSameAmount(double Amount1, double Amount2)
        {
            double dif = Math.Abs(Amount1 - Amount2);

            return (dif <= 0.001);
        }
        private void Baxi_OnTerminalReady(object sender, TerminalReadyEventArgs args)
        {
            LogAsInfo("Event Baxi_OnTerminalReady ");
            if (BAXI.TerminalReady == 1)
            {
                LogAsInfo("Terminal Ready ");
            }

        }
        /// <summary>
        /// Only records and logs the error; RunStatus is left unchanged.
        /// </summary>
        private void Baxi_OnError(object sender, BaxiErrorEventArgs args)
        {
            ErrorMessage = "BAXI Error : " + args.ErrorCode + " " + args.ErrorString;
            LogAsWarning(ErrorMessage);
        }
        /// <summary>
        /// The single-argument LogAsDisplayInfo also updates LastDisplayMessage.
        /// </summary>
        private void Baxi_OnDisplayText(object sender, DisplayTextEventArgs e)
        {            
            LogAsDisplayInfo(e.DisplayText);
        }
       


        private void Baxi_OnPrinterText(object sender, PrintTextEventArgs args)
        {
            AddPrintInfo(args.PrintText);
        }

        /// <summary>
        /// Only a last-transaction request uses this result; in any other state it is logged and
        /// dropped.
        /// </summary>
        private void Baxi_OnLastFinancialResult(object sender, LastFinancialResultEventArgs args)
        {
            switch (RunStatus)
            {
                case RunStatusType.RequestLastTransaction:
                    LogAsInfo(string.Format("LastFinancial Response: {0} Result {1}", RunStatus, args.Result));
                    HandleLastTransactionResponse(args);
                    break;

                default:
                    LogAsWarning(string.Format(" Unknown LastFinancialResult response: {0} Result {1}", RunStatus, args.Result));
                    break;
            }
        }

        /// <summary>
        /// Decodes the TLD bytes as ASCII and keeps the text between the first two PPNAB markers,
        /// so "...PPNABA17PPNAB..." gives "A17". Without a second marker, or with nothing between
        /// the two, the old value stays.
        /// </summary>
        private void Baxi_OnTLDReceived(object sender, TLDReceivedArgs args)
        {
            // Encode bamboradata to string
            string cardreport = Encoding.ASCII.GetString(args.TldData);
            LogAsInfo(string.Format("OnTLDReceived: Type {0} \n{1}", args.TldType, cardreport));

            // Extract last reciept reference
            
            if (cardreport.Contains("PPNAB"))
            {
                int iref0 = cardreport.IndexOf("PPNAB") + 5;
                int iref1 = cardreport.IndexOf("PPNAB", iref0);
                if (iref1 > iref0)
                {
                    LastRecieptReference = cardreport.Substring(iref0, iref1 - iref0);
                }
            }


        }


        /// <summary>
        /// Routes a local mode result by RunStatus, which each request method sets just before
        /// calling BAXI. Last-transaction and last-receipt results return the state to TerminalOpen
        /// here; the other handlers set the state themselves.
        /// </summary>
        private void Baxi_OnLocalMode(object sender, LocalModeEventArgs args)
        {
            switch (RunStatus)
            {

                case RunStatusType.RequestOpenTerminal:
                    HandleOpenTerminalResponse(args);
                    break;


                case RunStatusType.RequestAdminCommand:
                    HandleSettleResponse(args);
                    break;


                case RunStatusType.PayInProgress:
                    HandleSaleResponse(args);
                    break;

                case RunStatusType.RequestLastTransaction:
                    LogAsInfo(string.Format("LastTransaction Localmode Response: {0} Result {1}", RunStatus, args.Result));
                    HandleLastTransactionResponseLocalMode(args);
                    RunStatus = RunStatusType.TerminalOpen;
                    break;
                case RunStatusType.RequestLastReciept:
                    LogAsInfo(string.Format("RequestLastReciept Response: {0} Result {1}", RunStatus, args.Result));
                    HandleLastRecieptResponse(args);
                    RunStatus = RunStatusType.TerminalOpen;
                    break;

                default:
                    LogAsWarning(string.Format(" Unknown Localmode response: {0} Result {1}", RunStatus, args.Result));
                    break;
            }
        }

        /// <summary>
        /// Answers a reprint request: results 0 and 1 report success with LastRecieptReference as
        /// the message, 2 reports a rejection text and any other result a failure text. The
        /// receipts come from the print text gathered since the request.
        /// </summary>
        private void HandleLastRecieptResponse(LocalModeEventArgs args)
        {
            
            try
            {
                // {1001}     // Underskrift godkendt?
                // {1002}     // BUTIKK EXSEMPLAR
                // {1003}     // Behold kopi

                msgDataLastPaymentTransaction.ResponseStatus = 0;
                msgDataLastPaymentTransaction.ResponseMessage = "";
                

                switch (args.Result)
                {

                    case 0:
                    case 1:
                        msgDataLastPaymentTransaction.ResponseStatus = 1;
                        msgDataLastPaymentTransaction.ResponseMessage = LastRecieptReference;
                        break;
                    case 2:
                        ErrorMessage = string.Format("{0} {1} ({2})", res1004_RejectedReason, args.RejectionSource, args.RejectionReason);
                        msgDataLastPaymentTransaction.ResponseStatus = 0;
                        msgDataLastPaymentTransaction.ResponseMessage = ErrorMessage;
                        break;

                    default:
                        ErrorMessage = string.Format("{0} {1} ({2}) {3}", res1005_FAIL, args.Result, args.RejectionSource, args.RejectionReason);
                        msgDataLastPaymentTransaction.ResponseStatus = 0;
                        msgDataLastPaymentTransaction.ResponseMessage = ErrorMessage;
                        break;
                }
                ExtractPrinterText(out msgDataLastPaymentTransaction.ResponseCustReceiptTxt, out msgDataLastPaymentTransaction.ResponseStoreReceiptTxt);
                SendResponseMessage(msgDataLastPaymentTransaction.ResponseMessage, msgDataLastPaymentTransaction);

                RunStatus = RunStatusType.TerminalOpen;

            }
            catch (Exception e)
            {
                LogAsInfo("### HandleLastRecieptResponse Exception " + e.Message);
            }
        }

    
        /// <summary>
        /// Builds the last-transaction answer from OnLastFinancialResult data. On success the
        /// status becomes 2 when the TLD reference differs from the expected transaction ID, and
        /// the amount and the signature, balance and reversal rules of a sale are applied using the
        /// mode and AmountToPay left by the last payment. On failure an empty reference is replaced
        /// by the timestamp.
        /// </summary>
        private void HandleLastTransactionResponse(LastFinancialResultEventArgs args)
        {
            try
            {
                // {1001}     // Underskrift godkendt?
                // {1002}     // BUTIKK EXSEMPLAR
                // {1003}     // Behold kopi

                msgDataLastPaymentTransaction.ResponseStatus = 0;
                msgDataLastPaymentTransaction.ResponseMessage = "";


                switch (args.Result)
                {

                    case 0:
                    case 1:
                        msgDataLastPaymentTransaction.ResponseStatus = 1;
                        msgDataLastPaymentTransaction.ResponseMessage = LastRecieptReference;
                        break;
                    case 2:
                        ErrorMessage = string.Format("{0} {1} ({2})", res1004_RejectedReason, args.RejectionSource, args.RejectionReason);
                        msgDataLastPaymentTransaction.ResponseStatus = 0;
                        msgDataLastPaymentTransaction.ResponseMessage = ErrorMessage;
                        break;

                    default:
                        ErrorMessage = string.Format("{0} {1} ({2}) {3}", res1005_FAIL, args.Result, args.RejectionSource, args.RejectionReason);
                        msgDataLastPaymentTransaction.ResponseStatus = 0;
                        msgDataLastPaymentTransaction.ResponseMessage = ErrorMessage;
                        break;
                }

                // Receipts are blanked here, so for a reversal the store receipt becomes just the
                // two footer lines.
                msgDataLastPaymentTransaction.ResponseCustReceiptTxt = "";
                msgDataLastPaymentTransaction.ResponseStoreReceiptTxt= "";
                msgDataLastPaymentTransaction.ResponseAID = args.AID;
                msgDataLastPaymentTransaction.ResponseReference  = args.StanAuth;
                msgDataLastPaymentTransaction.ResponseCardType = args.CardIssuerName;


               if (msgDataLastPaymentTransaction.ResponseStatus == 1)
                {
                    // Check on reference 
                    if (msgDataLastPaymentTransaction.DiscountResponse != LastRecieptReference)
                    {
                        msgDataLastPaymentTransaction.ResponseStatus = 2;
                    }

                    
                    
                    // TotalAmount is in hundredths: 12345 gives 123.45.
                    msgDataLastPaymentTransaction.ResponseAmount = (args.TotalAmount / 100d);
                    if (ResponseMode == ResponseModeType.BalanceInquiry)
                    {
                        // This is  a balance inquiry
                        msgDataLastPaymentTransaction.ResponseAmount = 0;
                    }
                    else if (ResponseMode != ResponseModeType.Deposit)
                    {
                        if (AmountToPay > 0 && args.VerificationMethod == 1)  // Signature is required
                        {
                            if (m_VerifySignature)
                            {
                                // SAS Inerface can handle verification
                                msgDataLastPaymentTransaction.ResponseConfirmSignature = true;
                                msgDataLastPaymentTransaction.ResponseMessage = res_IsSignatureCorrect;  // PRESCRIBED WORDS
                            }
                        }

                    }

                    if (ResponseModeIsReversal && msgDataLastPaymentTransaction.ResponseStoreReceiptTxt.Length < 3)
                    {
                        msgDataLastPaymentTransaction.ResponseStoreReceiptTxt= msgDataLastPaymentTransaction.ResponseCustReceiptTxt;
                        msgDataLastPaymentTransaction.ResponseStoreReceiptTxt += res_StoreReciept + "\n" + res_SaveReciept;
                    }
                }
                else
                {
                    if (msgDataLastPaymentTransaction.ResponseReference.Length == 0)
                    {
                        msgDataLastPaymentTransaction.ResponseReference  = args.Timestamp;
                    }
                }


                SendResponseMessage(msgDataLastPaymentTransaction.ResponseMessage, msgDataLastPaymentTransaction);
                // Left at RequestLastTransaction; the RequestLastTransaction case of
                // Baxi_OnLocalMode is what returns the state to TerminalOpen.
                RunStatus = RunStatusType.RequestLastTransaction;
            }
            catch (Exception e)
            {
                LogAsInfo("### HandleLastTransactionResponse Exception " + e.Message);
            }
        }

        /// <summary>
        /// On any result other than 0 or 1 it reports a rejection and clears both the stored
        /// reference and the expected transaction ID, so old values are not compared by a later
        /// request.
        /// </summary>
        private void HandleLastTransactionResponseLocalMode(LocalModeEventArgs args)
        {
            try
            {
                // Only respond in case of fail, catch success full response in LastFinancialResult()
              
                switch (args.Result)
                {

                    case 0:
                    case 1:
                        break;

                    default:
                        ErrorMessage = string.Format("{0} {1} ({2})", res1004_RejectedReason, args.RejectionSource, args.RejectionReason);
                        LogAsInfo(string.Format("Last Transaction Response {0} ",ErrorMessage));
                        msgDataLastPaymentTransaction.ResponseStatus = 0;
                        msgDataLastPaymentTransaction.ResponseMessage = ErrorMessage;
                        LastRecieptReference = "";
                        msgDataLastPaymentTransaction.DiscountResponse = "";
                        SendResponseMessage(msgDataLastPaymentTransaction.ResponseMessage, msgDataLastPaymentTransaction);
                       
                        break;
                }

                RunStatus = RunStatusType.TerminalOpen;

            }
            catch (Exception e)
            {
                LogAsInfo("### HandleLastTransactionResponseLocalMode Exception " + e.Message);
            }
        }


       





        /// <summary>
        /// Packs the command code, the text as a BSTR, an optional data pointer and the dialog
        /// options into a PP_ResponseCommand in unmanaged memory, then calls the host. Everything
        /// is freed right after the call, so the host must copy what it keeps. DialogOptions and
        /// its size are filled only when sResponseOptions is non-empty.
        /// </summary>
        private void SendCommandCallBack(CBKMessageType cmd, string strParam, IntPtr intDataPtr, int DataSize, string sResponseOptions)
        {
            if (m_CommandCallBack != null)
            {
                int iCmd = (int)cmd;
                PP_ResponseCommand structCmd = new PP_ResponseCommand();
                structCmd.ResponseCommand = iCmd;
                // SizeResponseString counts characters, not bytes.
                structCmd.PtrResponseString = Marshal.StringToBSTR(strParam);
                structCmd.SizeResponseString = strParam.Length;
                structCmd.PtrMessageStruct = intDataPtr;
                structCmd.SizeMessageStruct = DataSize;

                structCmd.PtrDialogOptionsParameterString = Marshal.StringToBSTR(sResponseOptions);
                if (sResponseOptions.Length > 0)
                {
                    structCmd.DialogOptions = DialogOptions;
                    structCmd.SizeDialogOptionsParameter = sResponseOptions.Length;
                }


                int cmdSize = Marshal.SizeOf(structCmd);


                IntPtr cmdPtr = Marshal.AllocHGlobal(cmdSize);
                try
                {
                   

                    Marshal.StructureToPtr(structCmd, cmdPtr, true);

                    // Callback to PS.
                    int iCbkRepeat = 0;
                    
                    // A negative result is retried once, and the second result is not checked.
                    int iResult = m_CommandCallBack(iCmd, cmdPtr, cmdSize);
                    if (iResult < 0)
                    {
                        if (iCbkRepeat < 5)
                        {
                            iCbkRepeat++;
                            iResult = m_CommandCallBack(iCmd, cmdPtr, cmdSize);
                        }

                    }
                    if (iCbkRepeat >= 5)
                    {
                        iCbkRepeat = 0;
                    }
                    
                }
                finally
                {

                    Marshal.FreeBSTR(structCmd.PtrResponseString);
                    Marshal.FreeBSTR(structCmd.PtrDialogOptionsParameterString);
                    Marshal.FreeHGlobal(cmdPtr);
                }



            }
        }

        private void SendCommandCallBack(CBKMessageType cmd, string strParam, IntPtr intDataPtr, int DataSize)
        {
            SendCommandCallBack(cmd, strParam, intDataPtr, DataSize, "");
        }
        /// <summary>
        /// Each log level goes through the callback as its own command code, with no data block.
        /// </summary>
        private void LogAsInfo(string s, CBKMessageType cmd)
        {
            SendCommandCallBack(cmd, s, IntPtr.Zero, 0);
        }

        private void LogAsInfo(string s)
        {

            LogAsInfo(s, CBKMessageType.LogAsInfo);

        }

        private void LogAsWarning(string s)
        {
            LogAsInfo(s, CBKMessageType.LogAsWarning);

        }

        private void LogAsStatus(string s)
        {
            LogAsInfo(s, CBKMessageType.LogAsStatus);

        }


        private void LogToStatusRow(string s)
        {

            LogAsInfo(s, CBKMessageType.LogToStatusRow);

        }

        /// <summary>
        /// This form carries dialog options and leaves LastDisplayMessage unchanged.
        /// </summary>
        private void LogAsDisplayInfo(string s, string sResponseOption)
        {
            SendCommandCallBack(CBKMessageType.LogToDisplay, s, IntPtr.Zero, 0, sResponseOption);
        }
        private void LogAsDisplayInfo(string s)
        {
            // Line breaks become spaces for GetLastMessage: "PIN\nOK" is stored as "PIN OK".
            LastDisplayMessage = s.Replace("\n", " ").Replace("\r", " ");
            LogAsDisplayInfo(s,"");
        }

        /// <summary>
        /// Copies msgData into unmanaged memory that lives only for the callback, so the host must
        /// read it before returning.
        /// </summary>
        private void SendResponseMessage(string s, PP_MessageStruct msgData)
        {
            if (m_CommandCallBack != null)
            {
                int iDataSize = Marshal.SizeOf(msgData);

                IntPtr cmdPtr = Marshal.AllocHGlobal(iDataSize);

                try
                {
                    Marshal.StructureToPtr(msgData, cmdPtr, true);
                    // Callback to PS.
                    SendCommandCallBack(CBKMessageType.ResponseOnCommand, s, cmdPtr, iDataSize);
                }
                finally
                {

                    // Release memory when out of context
                    Marshal.FreeHGlobal(cmdPtr);
                }



            }
        }
        /// <summary>
        /// Set by SetupTerminalResponse and sent by SendCommandCallBack along with the option
        /// string.
        /// </summary>
        private DialogOptionsType DialogOptions
        { get; set ; }

        private List<ClassTerminalResponse> MyDialogOptions
        {
            get
            {
                if (m_MyDialogOptions == null)
                {
                    m_MyDialogOptions = new List<ClassTerminalResponse>();
                }
                return m_MyDialogOptions;
            }
        }
        
        private void AddSelectionOption(string sKey, string sValue)
        {
            ClassTerminalResponse newCommand = new ClassTerminalResponse();

            newCommand.Prompt = sValue;
            newCommand.KeyValue = sKey;
            MyDialogOptions.Add(newCommand);
        }



        #endregion

        private string operID
        {
            get
            {
                return m_OperID;
            }
        }

        /// <summary>
        /// Each set to a status above TerminalOpen clears PrintLines, even when the value is
        /// unchanged, so receipts hold only print text from the current request.
        /// </summary>
        private RunStatusType RunStatus
        {
            get
            {
                return m_RunStatus;
            }
            set
            {
                m_RunStatus = value;
                if (m_RunStatus > RunStatusType.TerminalOpen)
                {
                    //#### End One Reciept
                    PrintLines.Clear();
                    

                }
            }
        }
        /// <summary>
        /// When closed, the getter also sets ErrorMessage, so checks of this property change what
        /// GetLastMessage returns.
        /// </summary>
        private bool IsTerminalOpen
        {
            get
            {
                if (RunStatus >= RunStatusType.TerminalOpen)
                {
                    return true;
                }
                else
                {
                    ErrorMessage = "Terminal Is Not Open";
                    return false;
                }
            }
        }
        private string ErrorMessage
        {
            get
            {
                return m_ErrorMessage;
            }
            set
            {                                 
                m_ErrorMessage = value;
            }
        }

        public string LastDisplayMessage
        {
            get;
            set;
        }

       

        private string LastResponseMessage
        {
            get
            {
                return m_LastResponseMessage;
            }
            set
            {
                m_LastResponseMessage = value;
            }
        }
        
        private string ErrorParameterResultAsText(int? iResult)
        {
            if (iResult == null || iResult == 0)
            {
                return "(null)";
            }

            switch (iResult)
            {
                case 218:
                    return "218 – terminal busy";

                case 204:
                    return "204 – settlement required";

                case 101:
                    return "101 – service not responding";

                default:
                    return iResult.ToString();

            }

        }
        /// <summary>
        /// Only result 1 counts as opened, while the other handlers also accept 0. It sets
        /// TerminalOpen, reports the terminal ID and software version, logs the control's settings,
        /// stores the terminal type and sets the test mode flag. Any other result reports the
        /// failure, including the current ErrorMessage, and returns to NoConnection.
        /// </summary>
        private void HandleOpenTerminalResponse(LocalModeEventArgs args)
        {

            PP_MessageStruct msgData = new PP_MessageStruct();
            msgData.ResponseMessage = "";

            switch (args.Result)
            {
                case 1:
                    RunStatus = RunStatusType.TerminalOpen;
                    msgData.ResponseStatus = 1;
                    msgData.ResponseMessage = BAXI.TerminalID + " " + RunStatus.ToString();
                    msgData.ResponseReference = BAXI.TerminalID;
                    msgData.ResponseAID = BAXI.TerminalSwVersion;

                    string logtext = "Connection         = " + BAXI.ToString() + "\n";
                    logtext += "TerminalId         = " + BAXI.TerminalID+ "\n";
                    logtext += "Version            = " + BAXI.Version + "\n";
                    logtext += "VendorInfoExtended =" + BAXI.VendorInfoExtended.ToString() + "\n";     
                    logtext += "SW Version         =" + BAXI.TerminalSwVersion + "\n";
                    logtext += "TermType=          =" + BAXI.TermType + "\n";
                    ActiveTermType = BAXI.TermType;
                    logtext += "LogFilePath        =" + BAXI.LogFilePath + "\n";
                    logtext += "LogFilePrefix      =" + BAXI.LogFilePrefix.ToString() + "\n";
                    logtext += "TraceLevel         =" + BAXI.TraceLevel.ToString() + "\n";
                    logtext += "LogAutoDeleteDays  =" + BAXI.LogAutoDeleteDays.ToString() + "\n";
                    logtext += "SerialDriver       =" + BAXI.SerialDriver.ToString() + "\n";
                    logtext += "ComPort            =" + BAXI.ComPort.ToString() + "\n";
                    logtext += "BaudRate           =" + BAXI.BaudRate.ToString() + "\n";
                    logtext += "DeviceString       =" + BAXI.DeviceString + "\n";
                    logtext += "SocketListener     =" + BAXI.SocketListener.ToString() + "\n";
                    logtext += "SocketListenerPort =" + BAXI.SocketListenerPort.ToString() + "\n";
                    logtext += "SocketListenerAddress =" + BAXI.SocketListenerAddress + "\n";
                    logtext += "HostPort           =" + BAXI.HostPort.ToString() + "\n";
                    logtext += "HostIpAddress      =" + BAXI.HostIpAddress + "\n";
                    logtext += "MsgRouterOn        =" + BAXI.MsgRouterOn.ToString() + "\n";
                    logtext += "MsgRouterIpAddress =" + BAXI.MsgRouterIpAddress.ToString() + "\n";
                    logtext += "MsgRouterPort      =" + BAXI.MsgRouterPort.ToString() + "\n";
                    logtext += "CutterSupport      =" + BAXI.CutterSupport.ToString() + "\n";
                    logtext += "PrinterWidth       =" + BAXI.PrinterWidth.ToString() + "\n";
                    logtext += "DisplayWidth       =" + BAXI.DisplayWidth.ToString() + "\n";
                    logtext += "PowerCycleCheck    =" + BAXI.PowerCycleCheck.ToString() + "\n";
                    logtext += "TidSupervision     =" + BAXI.TidSupervision.ToString() + "\n";
                    logtext += "AutoGetCustomerInfo=" + BAXI.AutoGetCustomerInfo.ToString() + "\n";
                    logtext += "TerminalReady      =" + BAXI.TerminalReady.ToString() + "\n";
                    logtext += "IndicateEotTrans   =" + BAXI.IndicateEotTransaction.ToString() + "\n";
                    logtext += "UseExtendedLocalMode=" + BAXI.UseExtendedLocalMode.ToString() + "\n";
                    logtext += "UseDisplayTextID   =" + BAXI.UseDisplayTextID.ToString() + "\n";
                    logtext += "EnableStoreBox     =" + BAXI.EnableStoreBox.ToString() + "\n";
                    logtext += "UseSplitDisplayText=" + BAXI.UseSplitDisplayText.ToString() + "\n";
                    logtext += "Use2KBuffer        =" + BAXI.Use2KBuffer.ToString() + "\n";


                    logtext += string.Format("   terminalID: {0}\n", args.TerminalID);
                    logtext += string.Format("   responseCode: {0}\n", args.ResponseCode);
                    LogAsStatus(logtext);

                    // Test mode is set when the host address contains one fixed address;
                    // ExecuteCommand 888 reports this flag.
                    IsInTESTMODE = BAXI.HostIpAddress.Contains("91.102.24.111");
                    if (IsInTESTMODE)
                    {
                        LogAsWarning("**** TERMINAL HOST IN TEST MODE **** "+BAXI.HostIpAddress);
                    }
                   

                    SendResponseMessage(msgData.ResponseMessage, msgData);
                    break;

                default:
                    msgData.ResponseStatus = 0;
                    msgData.ResponseMessage = string.Format("{0} {1} ({2}) {3} - {4}", res1006_FAILOpen, args.Result, args.RejectionSource, args.RejectionReason, ErrorMessage);
                    SendResponseMessage(msgData.ResponseMessage, msgData);
                    RunStatus = RunStatusType.NoConnection;
                    break;
            }
        }


        private string OUT_TransactionResultAsText(int? iTransResult)
        {
            if (iTransResult == 0)
            {
                return "Approved";
            }
            if (iTransResult == 1)
            {
                return "Declined";
            }
            if (iTransResult == 2)
            {
                return "Cancelled";
            }

            return "";
        }


        /// <summary>
        /// Maps the result to a status and message (0 and 1 mean OK, 2 a rejection and others a
        /// failure), then splits PrintLines into customer and store receipts.
        /// </summary>
        private PP_MessageStruct InitNewResponseMessage(LocalModeEventArgs args )
        {
            PP_MessageStruct msgData = new PP_MessageStruct();
            msgData.ResponseMessage = "";
            
            switch(args.Result)
            {

                case 0:
                case 1:
                    msgData.ResponseStatus = 1;
                    msgData.ResponseMessage = "OK";
                    break;

                case 2:
                    ErrorMessage = string.Format("{0} {1} ({2})", res1004_RejectedReason, args.RejectionSource, args.RejectionReason);
                    msgData.ResponseStatus = 0;
                    msgData.ResponseMessage = ErrorMessage;
                    break;

                default:
                    ErrorMessage = string.Format("{0} {1} ({2}) {3}", res1005_FAIL, args.Result, args.RejectionSource, args.RejectionReason);
                    msgData.ResponseStatus = 0;
                    msgData.ResponseMessage = ErrorMessage;
                    break;
            }
            ExtractPrinterText(out msgData.ResponseCustReceiptTxt, out msgData.ResponseStoreReceiptTxt);          

            return msgData;

        }

        /// <summary>
        /// Each print event adds its lines split on CR and LF, then a "####" marker line with the
        /// text length: "A\r\nB" adds "A", "", "B" and the marker. Empty text adds nothing, not
        /// even a marker.
        /// </summary>
        private void AddPrintInfo(string message)
        {
            if (message.Length == 0) return;
            string[] lines = message.Split(new[] { '\r', '\n' });
            for (int i = 0; i < lines.Count(); i++)
            {
                PrintLines.Add(lines[i]);
            }
            PrintLines.Add(string.Format("#### End One Reciept Size: {0}", message.Length));

        }

        /// <summary>
        /// Lines before the first marker form the first receipt and all lines after it form the
        /// second; later markers only reset rowsToKeep. Form-feed lines and lines containing
        /// "--RIV" in any case are dropped. For print events "X", "Y" and "Z" the results are "X\n"
        /// and "Y\nZ\n".
        /// </summary>
        private void ExtractPrinterText(out string sKvitto1, out string sKvitto2)
        {
            int state = 1;
            sKvitto1 = "";
            sKvitto2 = "";
            int rowsToKeep = 999 ;
            foreach (string row in PrintLines)
            {

                // Counting # start new reciept
                if (row.StartsWith("####", StringComparison.CurrentCultureIgnoreCase))
                {
                    state++;
                    rowsToKeep = 999;
                    continue;
                }
                
                else if (row.StartsWith("\f"))   // Control char Formfeed (NewReciept)
                {
                    // Printer ready for new reciept;
                    continue;
                }

               
                else if (row.ToUpper().Contains("--RIV"))
                {
                    // Ignore the last row
                    continue;
                }

                if (state == 1)  // Pick from first reciept
                {
                    // After a "RETUR" line, only that line and the next two are kept from the
                    // first receipt. rowsToKeep is reset at the next marker.
                    if (row.ToUpper().Contains("RETUR"))
                    {
                        rowsToKeep = 2;  // RETURAVTALE skrive ut 2 ggr
                    }
                    if (rowsToKeep >= 0)
                    {
                        sKvitto1 += row + "\n";
                        rowsToKeep--;
                    }

                }
                else
                {
                    sKvitto2 += row + "\n";
                }
                

            }
        }

        /// <summary>
        /// Turns a sale result into the host response. On success the amount comes from TotalAmount
        /// in hundredths and a balance inquiry reports 0. A positive non-deposit sale with
        /// VerificationMethod 1 asks the host to confirm the signature when that is enabled. A
        /// reversal without store text gets the customer text plus the footer lines. On failure an
        /// empty reference becomes the timestamp.
        /// </summary>
        private void HandleSaleResponse(LocalModeEventArgs args)
        {
            try
            {
                // Set first so that an exception below still leaves the terminal usable, and
                // before RequestForceOfflineDanCard, which sets PayInProgress again.
                RunStatus = RunStatusType.TerminalOpen;
                PP_MessageStruct msgData = InitNewResponseMessage(args);
                msgData.ResponseAID = args.AID;
                msgData.ResponseReference = args.StanAuth;
                msgData.ResponseCardType = args.CardIssuerName;

                if (msgData.ResponseStatus == 1)
                {
                    msgData.ResponseAmount = (args.TotalAmount / 100d);

                    if (ResponseMode == ResponseModeType.BalanceInquiry)
                    {
                        // This is  a balance inquiry
                        msgData.ResponseAmount = 0;
                    }
                    else if (ResponseMode != ResponseModeType.Deposit)
                    {

                        if (AmountToPay > 0 && args.VerificationMethod == 1)  // Signature is required
                        {
                            if (m_VerifySignature)
                            {
                                // SAS Inerface can handle verification

                                msgData.ResponseConfirmSignature = true;
                                msgData.ResponseMessage = res_IsSignatureCorrect;  // PRESCRIBED WORDS
                            }
                        }

                    }

                    // Store text shorter than 3 characters, such as a lone newline, counts as
                    // missing.
                    if (ResponseModeIsReversal && msgData.ResponseStoreReceiptTxt.Length < 3)
                    {
                        msgData.ResponseStoreReceiptTxt = msgData.ResponseCustReceiptTxt;
                        msgData.ResponseStoreReceiptTxt += res_StoreReciept + "\n" + res_SaveReciept;
                    }

                }
                else
                {
                    if (msgData.ResponseReference.Length == 0)
                    {
                        msgData.ResponseReference = args.Timestamp;
                    }
                    // A positive sale with IssuerId 50 and response code Z3 starts the
                    // force-offline dialog, and the response is sent later by
                    // HandleResponseOnRequestCommand.
                    if ((AmountToPay > 0) && (args.IssuerId == 50) && (args.ResponseCode == "Z3"))
                    {
                        // FORCE OFFLINE
                        RequestForceOfflineDanCard(args, msgData);
                        return; // Response to Application not Done, waiting for terminal response ~20 sec 
                    }
                }

                SendResponseMessage(msgData.ResponseMessage, msgData);
            }
            catch (Exception e)
            {
                LogAsInfo("### HandleSaleResponse Exception " + e.Message);
            }
        }


        /// <summary>
        /// Formats settleOperId as four digits with leading zeros: 1 gives "0001" and 12 gives
        /// "0012".
        /// </summary>
        private string SettleAccountOperId()
        {
            return settleOperId.ToString().PadLeft(4).Replace(" ","0");
        }


        /// <summary>
        /// Drives the settle sequence from the admin result, keyed by settleOperId. After the print
        /// buffer clear, whose own result code is not checked, it sends the real settle and waits
        /// for that result. In a multi settle each result adds that account's receipts and starts
        /// the next account, until a rejection ends the loop as success. A normal settle rejected
        /// while the operator is "9999" switches to a multi settle.
        /// </summary>
        private void HandleSettleResponse(LocalModeEventArgs args)
        {
            try
            {

                int iResult = args.Result;

                if (settleOperId <= 0)
                {
                    LogAsInfo("END clear printbuffer - Start Settle");
                    settleOperId = 9999;
                    if (SendSettleCommand() == 1) // Normal (single) Settle Request
                    {
                        return;
                    }
                    iResult = 4;  // Fail To SendSettleCommand
                }
                else if (settleOperId != 9999)  // Multi settle in progress
                {
                    if (iResult == 2)
                    {
                        // The rejected account adds no receipts, and the text gathered from
                        // earlier accounts is sent as an OK result.
                        settleOperId = 9999;  // MULTISETTLE REQUEST REJECTED 
                        iResult = 1;
                        
                    }
                    else
                    {
                        string sKvitto1 = "";
                        string sKvitto2 = "";
                        ExtractPrinterText(out sKvitto1, out sKvitto2);
                        string accountOperId = SettleAccountOperId();
                        if (sKvitto1.Length>0)
                        {
                            settle_ResponseCustReceiptTxt += string.Format("\n---- Account: {0} \n{1} ",accountOperId,  sKvitto1);
                        }
                        if (sKvitto2.Length>0)
                        {
                            settle_ResponseStoreReceiptTxt += string.Format("\n Account: {0} \n{1} ", accountOperId, sKvitto2);
                        }

                        // Next Account
                        settleOperId ++;
                        accountOperId = SettleAccountOperId();
                        if (RUN_MultiSettleRequest(accountOperId) == 1) //Next Settle Request
                        {
                            return;
                        }
                        iResult = 4;  // Fail To Send MultiSettle Request
                    }
                }
                else if (iResult == 2 && operID == "9999")
                {
                    if (StartMultiSettleRequest())
                    {
                        return;
                    }
                    iResult = 4;  // Fail To Send MultiSettle Request
                }
                else
                {                           
                    // A single settle takes its receipts straight from PrintLines, replacing any
                    // multi settle text.
                    ExtractPrinterText(out settle_ResponseCustReceiptTxt, out settle_ResponseStoreReceiptTxt);
                }

                
                PP_MessageStruct msgData = new PP_MessageStruct();
                msgData.ResponseMessage = "";
               

                switch (iResult)
                {

                    case 0:
                    case 1:
                        msgData.ResponseStatus = 1;
                        msgData.ResponseMessage = "OK";
                        break;

                    // Result 4 is set only by this method when a send fails, and it reports the
                    // ErrorMessage already recorded by that send.
                    case 4:   // Fail to send settle request
                        msgData.ResponseStatus = 0;
                        msgData.ResponseMessage = ErrorMessage;
                        break;

                    case 2:  // Other account operId already settled
                        ErrorMessage = string.Format("{0} {1} ({2})", res1004_RejectedReason, args.RejectionSource, args.RejectionReason);
                        msgData.ResponseStatus = 0;
                        msgData.ResponseMessage = ErrorMessage;
                        break;

                    default:
                        ErrorMessage = string.Format("{0} {1} ({2}) {3}", res1005_FAIL, iResult, args.RejectionSource, args.RejectionReason);
                        msgData.ResponseStatus = 0;
                        msgData.ResponseMessage = ErrorMessage;
                        break;
                }

                RunStatus = RunStatusType.TerminalOpen;

                
                msgData.ResponseCustReceiptTxt = settle_ResponseCustReceiptTxt;
                msgData.ResponseStoreReceiptTxt = settle_ResponseStoreReceiptTxt;

                SendResponseMessage(msgData.ResponseMessage, msgData);
            }
            catch (Exception e)
            {
                // Exceptions only set ErrorMessage; no response is sent and RunStatus stays as it
                // was at that point.
                ErrorMessage = "### HandleSettleResponse Exception " + e.Message;
            }

        }

        /// <summary>
        /// Clears the gathered receipt text and sends the settle for account 0001; returns true
        /// when BAXI accepts it.
        /// </summary>
        private bool StartMultiSettleRequest()
        {
            const int ACCOUNT_FIRST = 1;
            this.settleOperId = ACCOUNT_FIRST;
            this.settle_ResponseCustReceiptTxt = "";
            this.settle_ResponseStoreReceiptTxt = "";
            return (RUN_MultiSettleRequest(this.SettleAccountOperId()) == 1);
        }

        /// <summary>
        /// Sends the settle for the current operator and, if it is refused, retries once after a
        /// 5-second wait. The wait blocks the calling thread, which is the thread raising the
        /// result event when HandleSettleResponse calls this. Returns 1 when accepted, -3 when both
        /// tries are refused and -4 on an exception; settleOperId 9999 marks a normal settle.
        /// </summary>
        public int SendSettleCommand()
        {
            try
            {
                this.settleOperId = 9999;
                RunStatus = RunStatusType.RequestAdminCommand;
                int retrycount = 1;
                int cmdCode = 12592;
                bool failtoexecute = FailToExecuteBaxiCMD(BAXI.Administration(new AdministrationArgs(cmdCode, operID)), string.Format("Make Settle {0}", operID));

                if (failtoexecute && (retrycount <= 3))
                {
                    retrycount++;
                    System.Threading.Thread.Sleep(5000);
                    failtoexecute = FailToExecuteBaxiCMD(BAXI.Administration(new AdministrationArgs(cmdCode, operID)), string.Format("Make Settle Retry ({0})", retrycount));
                }
                
                if (failtoexecute)
                {
                    RunStatus = RunStatusType.TerminalOpen;
                    return -3;
                }
            }
            catch (Exception e)
            {
                RunStatus = RunStatusType.TerminalOpen;
                ErrorMessage = "*** FAIL TO Make Settle *** Exception: " + e.Message;
                LogAsInfo(ErrorMessage);
                return -4;
            }

            return 1;
        }

        /// <summary>
        /// Sends the settle with the account as operator ID and keeps RequestAdminCommand, so the
        /// result returns to HandleSettleResponse. On refusal it sets a fixed error text and
        /// returns -3.
        /// </summary>
        private int RUN_MultiSettleRequest(string  accountOperId)
        {
            try
            {   
                RunStatus = RunStatusType.RequestAdminCommand;
                int cmdCode = 12592;
                if (FailToExecuteBaxiCMD(BAXI.Administration(new AdministrationArgs(cmdCode, accountOperId)), string.Format("Make Multi Settle {0}" ,accountOperId)))
                {
                    RunStatus = RunStatusType.TerminalOpen;
                    ErrorMessage = "*** FAIL SEND RECONCILIATION (Settle) *** ";
                    return -3;
                }
            }
            catch (Exception e)
            {
                RunStatus = RunStatusType.TerminalOpen;
                ErrorMessage = "*** FAIL TO Make Settle *** Exception: " + e.Message;
                LogAsInfo(ErrorMessage);
                return -4;
            }

            return 1;
        }





   
    }
}
