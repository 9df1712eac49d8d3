/*
 * Holds the fields of an approved payment or last-transaction reply. RalberelDevice fills it from
 * the reply dictionary and returns it serialized as JSON, setting MREFValue only for payments.
 */
namespace LormeDor.Devices.Ralberel
{
    public class RalberelPaymentInfo
    {
        public string MaskedCardNumber { get; set; }
        public string InvoceNumber { get; set; }
        public string CardScheme { get; set; }
        public string ReceiptDataCustomer { get; set; }
        public string RawEmvData { get; set; }
        public string Amount { get; set; }
        public string AuthCode { get; set; }
        public string MID { get; set; }
        public string TID { get; set; }
        public string RawEntryMode { get; set; }
        public string CardHolderName { get; set; }
        public string MREFValue { get; set; }
    }
}
