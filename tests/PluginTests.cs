using System.IO;
using Resto.Front.Api.EvreLixBankPlugin;
using Xunit;

namespace EvreLixBankPlugin.Tests {
    public class PluginTests {
        public PluginTests() {
            TestHost.Isolate();
        }

        [Fact]
        public void StartEndsInTheLicenceWarningAndShutdown() {
            Resto.Front.Api.EvreLixBankPlugin.EvreLixBankPlugin plugin = null;
            var log = TestHost.Log(() => plugin = new Resto.Front.Api.EvreLixBankPlugin.EvreLixBankPlugin());

            Assert.Contains("WARN  No licence", log);
            Assert.EndsWith("Plugin shutdown: Not inited", log.TrimEnd());
            Assert.DoesNotContain("Params:", log);
            // Unloading after the failed start leaves the UI dispatcher, which the plug-in never started, alone.
            plugin.Dispose();
        }

        [Fact]
        public void ChequeNumbersCountUpFromTwoAndAnUnreadableFileCountsAsOne() {
            // With no file the counter starts at 2; text that is not a number counts as 1, so the
            // next number is 2 again.
            File.Delete(Number.StoragePath);
            Assert.Equal(2, Number.GetNextNumber());
            Assert.Equal(3, Number.GetNextNumber());

            File.WriteAllText(Number.StoragePath, "not a number");
            Assert.Equal(2, Number.GetNextNumber());
        }
    }
}
