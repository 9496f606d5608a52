/*
 * Keeps a counter in a JSON file in the plugin's data storage directory and hands out successive
 * numbers. GetNextNumber reads the stored value through GetNumber, adds one, saves it through
 * SetNumber and returns it. If the save throws, it tries to write 1 and returns 1.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Resto.Front.Api.EvreLixBankPlugin
{
    public static class Number
    {
        public static string StoragePath => Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "number.json");
        private static void SetNumber(int number)
        {
            // The StreamWriter replaces the file's contents, so the file holds only the latest
            // value.
            using (var writer = new StreamWriter(StoragePath))
            {
                writer.WriteLine(JsonConvert.SerializeObject(new ChequeNumber { number = number }, Formatting.Indented));
            }
        }

        public static int GetNextNumber()
        {
            try
            {
                var curNumber = GetNumber();
                // A stored 5 gives 6, and a missing or unreadable file counts as 1, which gives 2.
                var newNumber = (curNumber?.number ?? 1) + 1;
                SetNumber(newNumber);
                return newNumber;
            }
            catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
                SetNumber(1);
                return 1;
            }
        }

        private static ChequeNumber GetNumber()
        {
            try
            {
                // Both a missing file and a read or parse error return null.
                if (File.Exists(StoragePath))
                {
                    using (var reader = new StreamReader(StoragePath))
                    {
                        return JsonConvert.DeserializeObject<ChequeNumber>(reader.ReadToEnd());
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }
    }

    public class ChequeNumber
    {
        public int number { get; set; }
    }
}
