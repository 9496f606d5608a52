// Stand-in for the host's API (Resto.Front.Api V5): the host can't be had here. PluginContext stands in
// Resto.Front.Api, where every file of the plug-in reaches it, Number.cs (newer API) included.
using System;
using System.IO;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Exceptions;

namespace Resto.Front.Api {
    public static class PluginContext {
        // The host's own folder under ApplicationData exists while the host runs.
        internal static readonly string HostFolder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko")).FullName;
        public static readonly Logger Log = new Logger();
        public static readonly IOperationService Operations = new OperationService();
        public static readonly IntegrationService Integration = new IntegrationService();

        public static void Shutdown(string reason) {
            Log.Info("Plugin shutdown: " + reason);
        }
    }

    public sealed class Logger {
        public void Info(string message) { Console.WriteLine("INFO  " + message); }
        public void InfoFormat(string format, params object[] args) { Info(string.Format(format, args)); }
        public void Warn(string message) { Console.WriteLine("WARN  " + message); }
        public void WarnFormat(string format, params object[] args) { Warn(string.Format(format, args)); }
        public void Error(string message) { Console.WriteLine("ERROR " + message); }
    }

    public sealed class IntegrationService {
        public string GetDataStorageDirectoryPath() {
            return Directory.CreateDirectory(Path.Combine(PluginContext.HostFolder, "PluginData")).FullName;
        }
    }

    // Registering a payment system is where the host checks the plug-in's licence; none is granted here.
    internal sealed class OperationService : IOperationService {
        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem) {
            throw new LicenseRestrictionException(string.Format("No licence to register payment system '{0}'.", paymentSystem.PaymentSystemKey));
        }

        public IOrder TryGetOrderById(Guid orderId) {
            return null;
        }
    }
}
