using System;
using System.Runtime.InteropServices;

namespace PS_Terminal
{
    /// <summary>
    /// The interface the point-of-sale host calls. Every result reaches the host through the
    /// registered callback.
    /// </summary>
    [Guid("3263BB16-36C2-45BF-8E71-173A22E30B03")]
    [ComVisible(true)]
    public interface IClassPPTerminal
    {
        int GetVersionNumber();
        string GetLastMessage(CBKMessageType iMessageType);
        int AddRecieptRow(string cReceiptReference, double cAmountToPay, double cQuantity, int cVaruGrupp, double cVATpercent, string cArticleGroup, string cVarukod, string cArticleText, string cArticleNo, string cBarcode, string cValidationKey, double cDiscountValue, int cDiscountQuantity);
        int RegisterTerminal(string sComInterFace, int iComParam, int callbackPointer, string sAdditionalSettings);
        int ExecuteCommand(int iCommand);
        int ExecuteCommandWithParam(int iCommand, string extraparameter);
        int RegisterCommandCallBack(NativeResponseCallback CommandCallBack);
        int RegisterNativeCallBack(int callbackPointer);
        int SendResponseOnDialogCommand(string sCommand);
        int StartMakePayment(double Amount, double Vat, double Cashback, string Currency, int CurrencyCode, string ReceiptReference, string Cashier, int IsReversal, string Account);
        int TryCancelMakePayment();
        int TryStopOngoingProcessAtTimeOut();
        int MakeSettle(string Account);
        int CloseTerminal();
    }

    /// <summary>
    /// The COM source interface of ClassNets. ClassNets raises no COM events.
    /// </summary>
    [Guid("9335C204-A085-44F4-A919-D13D7716A01C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IClassPPTerminalEvents
    {
    }

    /// <summary>
    /// The host's callback. responseCommand points to a PP_ResponseCommand of the given size.
    /// </summary>
    public delegate int NativeResponseCallback(int command, IntPtr responseCommand, int size);
}
