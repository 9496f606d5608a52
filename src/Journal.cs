/*
 * Keeps the last terminal transaction as one XML record of order ID and RRN in a fixed file under
 * the user's application data folder, so it survives a restart. Each write replaces the record,
 * and Pay reads it to find a payment that needs reversing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Resto.Front.Api.V5;

namespace Resto.Front.Api.EvreLixBankPlugin {
    public static class Journal {

        /// <summary>
        /// Overwrites the file. Errors, such as a missing iiko folder, are logged, not thrown, so a
        /// payment or return that the terminal has made stands.
        /// </summary>
        public static void SetStatus(string OrderID, string RRN) {

            try {
                using (var sw = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/iiko/Resto.Front.Api.EvreLixBank.TransactionStatus.xml")) {
                    XmlSerializer xml = new XmlSerializer(typeof(TransactionStatus));
                    xml.Serialize(sw, new TransactionStatus() { OrderID = OrderID, RRN = RRN });
                }
            } catch (Exception er) { PluginContext.Log.Error(er.ToString()); }
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read or parsed, which Pay treats as
        /// nothing to reverse.
        /// </summary>
        public static TransactionStatus GetLastStatus() {

            try {
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/iiko/Resto.Front.Api.EvreLixBank.TransactionStatus.xml")) {
                    using (var sr = new StreamReader(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/iiko/Resto.Front.Api.EvreLixBank.TransactionStatus.xml")) {
                        XmlSerializer xml = new XmlSerializer(typeof(TransactionStatus));
                        return xml.Deserialize(sr) as TransactionStatus;
                    }
                } else 
                    return null;
            } catch (Exception er){ PluginContext.Log.Error(er.ToString()); return null; }

        }
    }


    /// <summary>
    /// Public setters and the implicit parameterless constructor let XmlSerializer write and read
    /// this record.
    /// </summary>
    public class TransactionStatus {
        public string OrderID { set; get; }
        public string RRN { set; get; }

    }
}
