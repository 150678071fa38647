// Stand-in for the vendor's BBS.BAXI terminal library and the card terminal behind it: the arguments
// of its requests.
namespace BBS.BAXI
{
    /// <summary>
    /// Type1 48 purchase, 49 refund, 50 reversal, 51 purchase with cashback (Amount2 the purchase
    /// part), 54 balance inquiry, 56 deposit, 64 forced offline. Type3 50 carries the VAT. Amounts
    /// are in hundredths.
    /// </summary>
    public class TransferAmountArgs
    {
        public string OperID { get; set; } = "";
        public int Type1 { get; set; }
        public int Amount1 { get; set; }
        public int Type2 { get; set; }
        public int Amount2 { get; set; }
        public int Type3 { get; set; }
        public int Amount3 { get; set; }
        public string HostData { get; set; } = "";
        public string ArticleDetails { get; set; } = "";
        public string PaymentConditionCode { get; set; } = "";
        public string AuthCode { get; set; } = "";
    }

    /// <summary>
    /// 12592 settle the operator, 12593 clear the print buffer, 12594 cancel, 12604 reprint the
    /// last transaction, 12605 last financial result.
    /// </summary>
    public class AdministrationArgs
    {
        public AdministrationArgs(int adminCode, string operId)
        {
            AdmCode = adminCode;
            OperID = operId;
        }

        public int AdmCode { get; }
        public string OperID { get; }
    }
}
