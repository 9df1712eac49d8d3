/*
 * Carries five EMV card values as plain settable strings, with no checks or conversion.
 */
namespace LormeDor.Front.Plugins.RalberelPayment.DTOs
{
    public class EMVData
    {
        public string AID { get; set; }
        public string AC { get; set; }
        public string CID { get; set; }
        public string TSI { get; set; }
        public string TVR { get; set; }
    }
}
