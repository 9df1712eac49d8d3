/*
 * Builds XML command messages for a device, frames them as byte packets, and unpacks reply packets
 * back into values. The command builders each return an unformatted EFTData element whose children
 * hold the command type and, depending on the overload, amount, invoice and reference values.
 * ConstructPacket wraps that text as UTF-8 between STX and ETX bytes and appends an XOR check
 * byte; ParsePacket checks that byte and strips the framing. DecomposeReplyXml turns reply XML
 * bytes into a dictionary keyed by element name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace LormeDor.Devices.Ralberel
{
    internal static class Helper
    {
        private static readonly byte[] STX = new byte[] { 0x02 };
        private static readonly byte[] ETX = new byte[] { 0x03 };

        public static string CreateCommandXml(string cmd)
        {
            var xml = new XElement("EFTData");
            xml.Add(new XElement("CommandType", cmd));

            return xml.ToString(SaveOptions.DisableFormatting);
        }

        public static string CreateCommandXml(string cmd, string operationNumber)
        {
            var xml = new XElement("EFTData");
            xml.Add(new XElement("CommandType", cmd));

            // MREFValue is left out entirely when the reference is null or empty, rather than sent
            // as an empty element.
            if (!string.IsNullOrEmpty(operationNumber))
            {
                xml.Add(new XElement("MREFValue", operationNumber));
            }

            return xml.ToString(SaveOptions.DisableFormatting);
        }

        public static string CreateTransactionCommandXml(string cmd, string amount, string operationNumber)
        {
            var xml = new XElement("EFTData");
            xml.Add(new XElement("CommandType", cmd));
            xml.Add(new XElement("Amount", amount));
            xml.Add(new XElement("MREFValue", operationNumber));

            return xml.ToString(SaveOptions.DisableFormatting);
        }

        public static string CreateVoidCommandXml(string cmd, string amount, string operationNumber, string invoiceNumber)
        {
            var xml = new XElement("EFTData");
            xml.Add(new XElement("CommandType", cmd));
            xml.Add(new XElement("Amount", amount));
            xml.Add(new XElement("InvoiceNo", invoiceNumber));
            xml.Add(new XElement("MREFValue", operationNumber));

            return xml.ToString(SaveOptions.DisableFormatting);
        }

        public static byte[] ConstructPacket(string xml)
        {
            IEnumerable<byte> data = new byte[] { };
            data = data.Concat(STX);

            var xmlBytes = System.Text.Encoding.UTF8.GetBytes(xml);
            data = data.Concat(xmlBytes);

            data = data.Concat(ETX);

            // The seed 0x02 cancels the leading STX byte, so the check byte is the XOR of the XML
            // bytes and ETX; for the XML "A" (0x41) it is 0x02^0x02^0x41^0x03 = 0x42.
            byte crc = 0x02;
            foreach (var b in data)
            {
                crc ^= b;
            }

            data = data.Concat(new byte[] { crc });

            return data.ToArray();
        }

        public static byte[] ParsePacket(byte[] packet)
        {
            // XORing every byte, including the trailing check byte, with the same seed gives zero
            // for any packet ConstructPacket built, so a nonzero result means the bytes changed.
            byte crc = 0x02;
            foreach (var b in packet)
            {
                crc ^= b;
            }

            if (crc != 0)
            {
                throw new Exception("Invalid CRC");
            }

            // Drops the first byte (STX) and the last two (ETX and check byte), so an n-byte
            // packet yields n-3 payload bytes.
            return packet.Skip(1).Take(packet.Length - 3).ToArray();
        }

        public static Dictionary<string, string> DecomposeReplyXml(byte[] data)
        {
            Dictionary<string, string> response = new Dictionary<string, string>();

            // decode bytes into a string
            string xml = Encoding.UTF8.GetString(data);

            // clean up weird data frames
            if (xml.Contains("<<"))
            {
                xml = xml.Replace("<<", "");
            }

            if (xml.Contains(">>"))
            {
                xml = xml.Replace(">>", "");
            }

            // Throws if the cleaned text is not well-formed XML.
            var parsedXml = XElement.Parse(xml);

            if (parsedXml.Name.ToString() != "EFTData")
            {
                throw new Exception("Missing EFTData tag");
            }

            var elements = parsedXml.Elements();

            foreach (var e in elements)
            {
                if (e.Name == "EMVData")
                {
                    var emvData = "";
                    foreach (var x in e.Elements())
                    {
                        // EMVData children are flattened into one string of name/text tag pairs,
                        // so attributes and any nested markup inside a child reduce to its text.
                        emvData += string.Format("<{0}>{1}</{0}>", x.Name, x.Value);
                    }

                    response.Add(e.Name.ToString(), emvData);
                }
                else
                {
                    // Dictionary.Add throws if the reply repeats an element name at this level.
                    response.Add(e.Name.ToString(), e.Value);
                }
            }

            return response;
        }
    }
}
