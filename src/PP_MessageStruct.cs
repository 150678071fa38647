/*
 * Declares what reaches the host in each callback. The message kinds and dialog kinds are numbered
 * enums, ClassTerminalResponse pairs a prompt with its key value, and there are two sequential
 * structs. The callback's pointer reaches PP_ResponseCommand first, and PP_MessageStruct only
 * through its PtrMessageStruct.
 */
using System;
using System.Runtime.InteropServices;

namespace PS_Terminal
{
    public enum CBKMessageType
    {
        /// <summary>
        /// Numbering starts at 1, so LogAsInfo is 2 and ResponseOnCommand is 6, and a
        /// ResponseCommand of 0 names no member.
        /// </summary>
        LogToDisplay = 1,
        LogAsInfo,
        LogAsWarning,
        LogAsStatus,
        LogToStatusRow,
        ResponseOnCommand
    }

    public enum DialogOptionsType
    {
        NoResponseRequired,
        ResponseTextEntry,
        /// <summary>
        /// The numbering jumps here, so ResponseConfirmation is 6 and ResponseSelectOption is 7,
        /// and values 2 to 4 have no name.
        /// </summary>
        ResponseOneParameter = 5,
        ResponseConfirmation,
        ResponseSelectOption
    }

    public class ClassTerminalResponse
    {
        public string Prompt { get; set; }
        public string KeyValue { get; set; }
    }

    /// <summary>
    /// The block each callback points to. The strings are BSTRs that are freed when the callback
    /// returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PP_ResponseCommand
    {
        public int ResponseCommand;
        public IntPtr PtrResponseString;
        public int SizeResponseString;
        public IntPtr PtrMessageStruct;
        public int SizeMessageStruct;
        public IntPtr PtrDialogOptionsParameterString;
        /// <summary>
        /// An enum field is laid out as its underlying int, so the host reads this as a 4-byte
        /// integer.
        /// </summary>
        public DialogOptionsType DialogOptions;
        public int SizeDialogOptionsParameter;
    }

    /// <summary>
    /// The result of a command. The strings are held inline, so that the copy in unmanaged memory
    /// owns no pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PP_MessageStruct
    {
        public int ResponseStatus;
        /// <summary>
        /// ByValTStr with CharSet.Unicode reserves SizeConst UTF-16 characters inline and keeps the
        /// last one for the terminator, so a longer message is cut to 1023 characters; the receipts
        /// are cut to 8191 in the same way.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string ResponseMessage;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8192)]
        public string ResponseCustReceiptTxt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8192)]
        public string ResponseStoreReceiptTxt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ResponseAID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ResponseReference;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ResponseCardType;
        public double ResponseAmount;
        /// <summary>
        /// Without MarshalAs, a bool field in a marshalled struct is a 4-byte Win32 BOOL.
        /// </summary>
        public bool ResponseConfirmSignature;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DiscountResponse;
    }
}
