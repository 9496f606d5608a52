using System;
using System.IO;

namespace EvreLixBankPlugin.Tests {
    public static class TestHost {
        private static readonly string applicationData = Path.Combine(Path.GetTempPath(), "evrelixbank-tests-" + Guid.NewGuid().ToString("N"));

        // Points ApplicationData, where the journal and the plug-in's data folder live, at a fresh folder for
        // the run; called before the stand-in's PluginContext makes the host's folder there.
        public static void Isolate() {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", applicationData);
        }

        public static string Log(Action action) {
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try {
                action();
            } finally {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }
}
