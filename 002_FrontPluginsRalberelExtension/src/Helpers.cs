/*
 * Builds a customer copy card slip as printer markup from a payment result and prints it on the
 * receipt printer. EMV tags arrive as a bare XML fragment and are deserialized into EMVData; card
 * holder, EMV, TVR and auth code lines appear only when their data is present. Any exception, from
 * parsing to printing, is logged with the payment info as JSON and not rethrown, so a slip problem
 * never reaches the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using LormeDor.Devices.Ralberel;
using Resto.Front.Api;
using LormeDor.Front.Plugins.RalberelPayment.DTOs;
using LormeDor.Front.Plugins.RalberelPayment.Properties;

namespace LormeDor.Front.Plugins.RalberelPayment
{
    internal static class Helpers
    {
        public static void PrintCheque(RalberelPaymentInfo ralberelPaymentInfo)
        {
            try
            {
                EMVData eMVData = null;
                if (!String.IsNullOrEmpty(ralberelPaymentInfo.RawEmvData))
                {
                    // The raw fragment has no root element, so it is wrapped in EMVData tags
                    // before XmlSerializer reads it; malformed content throws and lands in the
                    // outer catch.
                    var emvData = ralberelPaymentInfo.RawEmvData.Insert(ralberelPaymentInfo.RawEmvData.Length, "</EMVData>").Insert(0, "<EMVData>");
                    PluginContext.Log.Info("RawEmvData: " + emvData);
                    XmlSerializer ser = new XmlSerializer(typeof(EMVData));
                    using (TextReader reader = new StringReader(emvData))
                    {
                        eMVData = (EMVData)ser.Deserialize(reader);
                    }
                }
                // Only "I" maps to Insert; any other value, including null or empty, prints as
                // Tap.
                var entryMode = ralberelPaymentInfo.RawEntryMode == "I" ? "Insert" : "Tap";
                var chequeXML = new XElement("doc");
                // The same emptyLine is added several times; LINQ to XML clones an element that
                // already has a parent, so each Add yields its own blank line.
                var emptyLine = new XElement("np");
                var info1 = new XElement("left", $"SAMPLE RETAIL STORES LLC");
                var info2 = new XElement("left", $"PO BOX 00000, Sample City");
                var info3 = new XElement("left", $"FOR INQUIRIES CALL 800 000 0000", new XAttribute("FontAttributes", "Bold"));
                var info4 = new XElement("left", $"https://www.shop.example/contact-us", new XAttribute("size", "small"));
                var info5 = new XElement("center", "* CUSTOMER COPY *", new XAttribute("size", "big"));
                var info6 = new XElement("left", $"PURCHASE-APPROVED", new XAttribute("size", "big"));
                // A null CardScheme throws here, so no slip is printed for such a result.
                var info7 = new XElement("left", $"{ralberelPaymentInfo.CardScheme.ToUpper()} {ralberelPaymentInfo.MaskedCardNumber}");
                var info8 = new XElement("left", $"EXP DATE **/**");
                var info9 = new XElement("left", $"EntryMode: {entryMode}");
                // Amount is parsed with the invariant culture as minor units and divided by 100,
                // e.g. "1250" prints as 12.5; a non-numeric amount throws and skips printing.
                var info10 = new XElement("left", $"AMOUNT AED                     {decimal.Parse(ralberelPaymentInfo.Amount, CultureInfo.InvariantCulture) / 100}", new XAttribute("FontAttributes", "Bold"));
                var info11 = new XElement("left", $"MID              : {ralberelPaymentInfo.MID}");
                var info12 = new XElement("left", $"TID              : {ralberelPaymentInfo.TID}");
                var info13 = new XElement("left", $"InvoiceNo        : {ralberelPaymentInfo.InvoceNumber}");
                // Uses the local clock at print time, not a time taken from the payment result.
                var info14 = new XElement("left", $"{DateTime.Now.ToString("dd/MM/yy        HH:mm:ss")}");
                var info15 = new XElement("center", $"THANK YOU");
                var info16 = new XElement("left", $"PLEASE KEEP THIS COPY FOR YOUR RECORD");
                chequeXML.Add(emptyLine);
                chequeXML.Add(info1);
                chequeXML.Add(info2);
                chequeXML.Add(info3);
                chequeXML.Add(info4);
                chequeXML.Add(info5);
                chequeXML.Add(emptyLine);
                chequeXML.Add(info6);
                chequeXML.Add(emptyLine);
                chequeXML.Add(info7);
                chequeXML.Add(info8);
                chequeXML.Add(info9);
                if (!String.IsNullOrEmpty(ralberelPaymentInfo.CardHolderName))
                {
                    var info17 = new XElement("left", $"Card holder " + ralberelPaymentInfo.CardHolderName);
                    chequeXML.Add(info17);
                }
                chequeXML.Add(emptyLine);
                chequeXML.Add(info10);
                chequeXML.Add(emptyLine);
                chequeXML.Add(emptyLine);
                chequeXML.Add(emptyLine);
                // EMV lines come before MID and TID, while TVR is placed between TID and
                // InvoiceNo.
                if (eMVData != null)
                {
                    var info18_1 = new XElement("left", $"AID              : {eMVData.AID}");
                    var info18_2 = new XElement("left", $"AC               : {eMVData.AC}");
                    var info18_3 = new XElement("left", $"CID              : {eMVData.CID}");
                    var info18_4 = new XElement("left", $"TSI              : {eMVData.TSI}");
                    chequeXML.Add(info18_1);
                    chequeXML.Add(info18_2);
                    chequeXML.Add(info18_3);
                    chequeXML.Add(info18_4);
                }
                chequeXML.Add(info11);
                chequeXML.Add(info12);
                if (eMVData != null)
                {
                    var info19 = new XElement("left", $"TVR              : {eMVData.TVR}");
                    chequeXML.Add(info19);
                }
                chequeXML.Add(info13);
                if (!String.IsNullOrEmpty(ralberelPaymentInfo.AuthCode))
                {
                    var info_auth = new XElement("left", $"AUTH: {ralberelPaymentInfo.AuthCode}");
                    chequeXML.Add(info_auth);
                }
                chequeXML.Add(info14);
                chequeXML.Add(info15);
                chequeXML.Add(info16);

                // A null printer is reported as a notification and a warning instead of an
                // exception.
                var printer = PluginContext.Operations.TryGetReceiptChequePrinter(false);

                if (printer != null)
                {
                    // The slip is printed NumberOfSlipPrints times from settings; with 0 the loop
                    // prints nothing but the success line is still logged.
                    for (int i = 0; i < Settings.Default.NumberOfSlipPrints; i++)
                    {
                        PluginContext.Operations.Print(printer, chequeXML);
                    }
                    PluginContext.Log.Info("Cheque successfully printed!");
                }
                else
                {
                    PluginContext.Operations.AddNotificationMessage("Cheque printing error, printer not found", "RalberelPayment plugin");
                    PluginContext.Log.Warn("Cheque printing error, printer not found");
                }
            }
            catch (Exception exc)
            {
                // The whole payment info, card fields included, is serialized into this log entry.
                PluginContext.Log.Error("Error printing check for payment info: " + JsonConvert.SerializeObject(ralberelPaymentInfo), exc);
            }
        }
    }
}
