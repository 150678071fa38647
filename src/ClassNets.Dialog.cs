/*
 * Runs the operator dialog that follows a failed sale meeting the force-offline condition: the
 * cashier confirms, then types an authorization code, and the amount is sent again with that code.
 * SetupTerminalResponse turns a dialog type into DialogOptions and a prompt string.
 * SendDialogRequest pushes that prompt to the display callback and starts the response timer.
 * HandleResponseOnRequestCommand advances ResponseRequestedOnCommand through 0 idle, 1 awaiting
 * yes/no and 2 awaiting the code. OnTimedEvent counts ticks and answers "CNL" by itself when no
 * reply comes, and SavedLastMessage keeps the failed result to report if no new payment is
 * started.
 */
using System;
using System.Runtime.CompilerServices;
using System.Timers;
using BBS.BAXI;

namespace PS_Terminal
{
    public partial class ClassNets
    {

        /// <summary>
        /// Selects how a sale result is read: BalanceInquiry reports an amount of 0, Deposit skips
        /// the signature check, and Isreversal lets customer receipt text stand in for a missing
        /// store receipt.
        /// </summary>
        private enum ResponseModeType
        {
            Normal,
            Isreversal,
            BalanceInquiry,
            Deposit
        }

        /// <summary>
        /// Parsed from the Protocol setting as an integer; RegisterTerminal uses it to choose a COM
        /// port, a socket listener port or a device string.
        /// </summary>
        private enum ProtocolMode
        {
            UseComInterface = 1,
            UseSocketListener = 2,
            UseDeviceSettings = 3
        }
       
        /// <summary>
        /// Order matters because the code compares with &lt; and &gt;=: NoConnection and
        /// RequestOpenTerminal count as closed, TerminalOpen as idle, and each later value as a
        /// request in flight that blocks new payments and clears PrintLines when set.
        /// </summary>
        private enum RunStatusType
        {
            NoConnection,
            RequestOpenTerminal,
            TerminalOpen,
            RequestAdminCommand,
            PayInProgress,
            RequestLastTransaction,
            RequestLastReciept
        }

     
        /// <summary>
        /// Failed sale result kept while the force-offline dialog runs;
        /// HandleResponseOnRequestCommand sends it when the dialog ends without a new payment being
        /// started.
        /// </summary>
        private PP_MessageStruct SavedLastMessage;
        /// <summary>
        /// Dialog step: 0 none, 1 waiting for the yes/no answer, 2 waiting for the authorization
        /// code text.
        /// </summary>
        private int ResponseRequestedOnCommand = 0;

        /// <summary>
        /// Keeps RunStatus at PayInProgress so that SendResponseOnDialogCommand and
        /// TryCancelMakePayment accept the cashier's answer while the dialog is open.
        /// </summary>
        private void RequestForceOfflineDanCard(LocalModeEventArgs args, PP_MessageStruct msgData)
        {
            SavedLastMessage = msgData;
            LogAsStatus("*** FORCE OFFLINE DANCARD ***" + args.StanAuth + msgData.ResponseMessage);
            ResponseRequestedOnCommand = 1;
            SendDialogRequest(args.CardIssuerName + " FORCE OFFLINE", 2);
            RunStatus = RunStatusType.PayInProgress;
        }

        /// <summary>
        /// Resets the dialog state and returns the prompt text sent along with the display message.
        /// Type 0 gives no prompt, type 2 adds two options and ends in the Confirmation branch, and
        /// types above 3 ask for free text. Types 1 and 3, and negative types, add no options and
        /// return an empty prompt with NoResponseRequired.
        /// </summary>
        private string SetupTerminalResponse(int DialogType)
        {
            string sPromptInfo = "";
            // Clearing first keeps options from an earlier dialog out of this one.
            this.DialogOptions = DialogOptionsType.NoResponseRequired;
            MyDialogOptions.Clear();

            if (DialogType == 0)  // Continue with no parameter
            {
                // Default setting is okay
                return sPromptInfo;
            }

            if (DialogType == 2) // Need confirmation
            {
                AddSelectionOption("0", "No");
                AddSelectionOption("1", "Yes");
            }
            else if (DialogType > 3)
            {
                // FreeTextRequired
                sPromptInfo = "ENTER";
                this.DialogOptions = DialogOptionsType.ResponseTextEntry;
                return sPromptInfo;
            }

            if (MyDialogOptions.Count == 0)  // Nothing needed 
            {
                // Default setting is okay
                return sPromptInfo;
            }

            if (MyDialogOptions.Count == 1)
            {
                // Single response not needed ;
                ClassTerminalResponse single = MyDialogOptions[0];
                sPromptInfo = single.Prompt;
                this.DialogOptions = DialogOptionsType.ResponseOneParameter;
                return sPromptInfo;
            }

            // Type 2 ends here as ResponseConfirmation; the two options stay in the list, but only
            // "Confirmation" goes out as the prompt.
            if (DialogType == 2) 
            {
                // Response "0" = "No" , "1"= "Yes"
                sPromptInfo = "Confirmation";
                this.DialogOptions = DialogOptionsType.ResponseConfirmation;
                return sPromptInfo;
            }


            for (int i = 0; i < MyDialogOptions.Count; i++)
            {
                ClassTerminalResponse opt = MyDialogOptions[i];
                sPromptInfo = sPromptInfo + opt.Prompt + "=" + opt.KeyValue + ";";
            }
            this.DialogOptions = DialogOptionsType.ResponseSelectOption;
            return sPromptInfo;
        }



        /// <summary>
        /// Sends the title with the prompt through the two-argument LogAsDisplayInfo, then starts
        /// the response timer. An exception is only logged, and the timer is then not started.
        /// </summary>
        private void SendDialogRequest(string PaymentTitle, int DialogType)
        {
            try
            {

                // The two-argument LogAsDisplayInfo does not update LastDisplayMessage, so it
                // stays empty while the dialog is shown.
                LastDisplayMessage = string.Empty;


                string sPromptInfo = SetupTerminalResponse(DialogType);

                LogAsDisplayInfo(PaymentTitle , sPromptInfo);

                this.InCommingRequest = true;


            }
            catch (Exception e)
            {

                LogAsInfo("### HandleDialogRequest Exception " + e.Message);
            }
        }


        /// <summary>
        /// Tick counter shared by InCommingRequest and OnTimedEvent: 1 is the first short wait, 2
        /// to 4 are reminder ticks, and 5 cancels the dialog.
        /// </summary>
        private int LoopNr
        {
            get;
            set;
        }
        

        /// <summary>
        /// true starts the response timer with LoopNr 1 and its first tick 2 seconds away, and
        /// false stops it. The timer is created only once and then reused. Setting it waits for a
        /// tick that is running.
        /// </summary>
        private bool InCommingRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {                
                if (value)
                {
                    LoopNr = 1;

                    if (timer == null)
                    {
                        timer = new System.Timers.Timer(2000);
                        timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                    }
                    // Reset on each start because OnTimedEvent lengthens the interval to 15000
                    // after the first tick.
                    timer.Interval = 2000;
                    timer.Enabled = true;

                }
                else
                {

                    if (timer != null)
                    {
                        timer.Enabled = false;
                        LoopNr = 2;
                    }
                }
            }
        }
        
       

        /// <summary>
        /// Takes the cashier's answer, or "CNL" from the timer or a cancel, stops the timer and
        /// moves the dialog on. At step 1 an answer starting "1" asks for a free-text code (type
        /// 4). At step 2 anything not starting "CNL" sends the forced payment. Every other case,
        /// and a failed send, ends the dialog, returns to TerminalOpen and reports the saved failed
        /// result.
        /// </summary>
        private void HandleResponseOnRequestCommand(string sInComminResponse)
        {
            LogAsStatus("********** HandleResponseOnRequestCommand");

            string txt = "";
            // A null answer becomes empty text: at step 1 that ends the dialog, and at step 2 it
            // sends the payment with no authorization code.
            if (sInComminResponse != null)
            {
                txt=sInComminResponse.Trim();
            }
            // Stopping the timer first makes a pending tick return early, so it cannot send a
            // second "CNL" after this answer.
            InCommingRequest = false;  

           if (ResponseRequestedOnCommand == 1)
            {
                // Only the first character counts: "1" or "10" confirms, and "0" or any other text
                // declines.
                if (txt.StartsWith("1", StringComparison.CurrentCultureIgnoreCase))
                {
                    ResponseRequestedOnCommand = 2;
                    SendDialogRequest(" Authorization kode", 4);
                    RunStatus = RunStatusType.PayInProgress;
                    return;
                }
                

            }
            else if (ResponseRequestedOnCommand == 2)
            {
                // The step is cleared before sending, so a failed send falls through to the end
                // with the dialog already closed.
                if (!txt.StartsWith("CNL", StringComparison.CurrentCultureIgnoreCase))
                {
                    ResponseRequestedOnCommand = 0;
                    if (SendForcedMakePayment(txt))
                    {
                        RunStatus = RunStatusType.PayInProgress;
                        return;    // Only retur if things in play
                    }
                }

            }
            ResponseRequestedOnCommand = 0;
            RunStatus = RunStatusType.TerminalOpen;
            // The saved failed result goes out only now, since HandleSaleResponse returned without
            // sending it when it opened the dialog.
            SendResponseMessage(SavedLastMessage.ResponseMessage, SavedLastMessage);
        }

        /// <summary>
        /// Sends the stored AmountToPay again as a transfer with Type1 64 and the given
        /// authorization code. Returns false when BAXI refuses the call or an exception occurs, and
        /// true when the transfer was accepted.
        /// </summary>
        public bool SendForcedMakePayment(string authcode)
        {
            try
            {

                LogAsStatus("********** SEND Force Offline");
                LogAsDisplayInfo("WAITING");

                TransferAmountArgs args = new TransferAmountArgs();                
                args.OperID = operID;
                args.Type1 = 64;
                
                // The amount is sent in hundredths, with the fraction dropped by the int cast:
                // 12.349 becomes 1234.
                args.Amount1 = (int)(100 * AmountToPay);
                args.Type2 = 48;
                args.Amount2 = 0;
                args.Type3 = 48;
                args.Amount3 = 0;
                args.HostData = "";
                args.ArticleDetails = "";
                args.PaymentConditionCode = "";
                args.AuthCode = "";


                // With an empty or null code the transfer goes out with AuthCode left as "".
                if (authcode != null && authcode.Length > 0)
                {
                    LogAsStatus("********** AuthCode "+ authcode);
                    args.AuthCode = authcode;
                }


                if (FailToExecuteBaxiCMD(BAXI.TransferAmount(args), "Force Offline"))
                {                
                    return false;
                }

                // Negating after a successful send makes a later HandleSaleResponse see
                // AmountToPay <= 0, so neither the signature request nor a second force-offline
                // dialog is triggered.
                AmountToPay = -1 * AmountToPay;
            }
            catch (Exception e)
            {
                ErrorMessage = "*** FAIL TO Force Offline Payment *** Exception: " + e.Message;
                LogAsWarning(ErrorMessage);
                return false;
            }

            return true;
        }


        private int SendCommandOnTimer
        {
            set
            {

                if (value > 0)
                {
                    LoopNr = value;
                    if (timer == null)
                    {
                        timer = new System.Timers.Timer(2000);
                        timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                    }
                    timer.Enabled = true;

                }
                else
                {

                    if (timer != null)
                    {
                        timer.Enabled = false;
                        LoopNr = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Synchronized takes the instance lock, the same one the InCommingRequest setter takes.
        /// Timeline from a start at LoopNr 1: the tick at 2 s sets 15 s and LoopNr 2. The ticks at
        /// 17, 32 and 47 s log a reminder and count up to 5, and the tick at 62 s cancels with
        /// "CNL". LoopNr 10 resets to 2 and leaves the timer stopped, and any other value above 5
        /// resets to 2 and keeps ticking.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // A tick that comes after the timer was stopped does nothing.
            if (!timer.Enabled)
            {
                return;
            }
            // Disabling here and re-enabling at the end restarts the countdown from the full
            // interval once the work is done.
            timer.Enabled = false;
            if (LoopNr == 1)
            {
                timer.Interval = 15000;
                LoopNr = 2;
            }

            else if (LoopNr < 5)
            {
                //Log only
                LogToStatusRow("*** RESPONSE WANTED ***");
                LoopNr += 1;
            }

            else
            {
                if (LoopNr == 5)
                {
                    // HandleResponseOnRequestCommand stops the timer itself, so there is no
                    // restart after it.
                    HandleResponseOnRequestCommand("CNL");
                    return;
                }
                else if (LoopNr == 10)
                {
                    LoopNr = 2;
                    return;
                }
                else
                {
                    LoopNr = 2;
                }
            }

            timer.Enabled = true;
        }

    }

}
