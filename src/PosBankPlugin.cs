using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Resto.Front.Api.LorraNo;
using Resto.Front.Api.LorraNo.Properties;

using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Attributes;
using Resto.Front.Api.V5.Exceptions;

namespace Resto.Front.Api.EvreLixBankPlugin {
    [PluginLicenseModuleId(21018008)]
    public class EvreLixBankPlugin : IFrontPlugin, IDisposable {
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        // Set only when this plug-in started the UI dispatcher, so only then does Dispose shut it down.
        private static bool ownsUiDispatcher;
        public void Dispose() {

            if (ownsUiDispatcher)
                ShutdownUiDispatcher();

            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }
        public EvreLixBankPlugin() {
            var paymentProcessor = new EvreLixBankPaymentProcessorDeposit();

            PluginContext.Log.Info("LuckyTicketPlugin Payment Type Initialization started.");

            try {
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));

                PluginContext.Log.InfoFormat("Params: {0}, {1}, {2}, {3}", Settings.Default.PathLog, Settings.Default.LogLevel, Settings.Default.ShowDialog, Settings.Default.timeout);
                
                EvreLixBankMethods.SetParams(Settings.Default.PathLog, Settings.Default.LogLevel, Settings.Default.ShowDialog, Settings.Default.timeout);
            } catch (LicenseRestrictionException ex) {
                PluginContext.Log.Warn(ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            } catch (PaymentSystemRegistrationException ex) {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}", paymentProcessor.PaymentSystemKey, paymentProcessor.PaymentSystemName, ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }
            InitializeUiDispatcher();

            subscriptions.Push(paymentProcessor);
        }

        private static void InitializeUiDispatcher() {
            if (Application.Current != null)
                return;
            using (var uiThreadStartedSignal = new ManualResetEvent(false)) {
                var uiThread = new Thread(() => {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) => {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }
        private static void ShutdownUiDispatcher() {
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }
    }
}

namespace Resto.Front.Api.LorraNo {
    public static class EvreLixBankMethods {

        [DllImport("payCEB.dll")]
        public static extern int Open(string nameport);
        [DllImport("payCEB.dll")]
        public static extern void Close();

        [DllImport("payCEB.dll")]
        private static extern int Pay(int sum, IntPtr rrn, IntPtr ca);

        [DllImport("payCEB.dll")]
        private static extern void ErrStr(int errcode, IntPtr errstr);

        [DllImport("payCEB.dll")]
        public static extern void SetParams(string pathlog, int loglevel, int showdialog, int timeout);

        [DllImport("payCEB.dll")]
        private static extern int Return(int sum, IntPtr rrn, IntPtr ca);

        [DllImport("payCEB.dll")]
        private static extern int Cancel(int sum, IntPtr rrn, IntPtr ca);

        public static int Pay(int sum, out string rrn, out string ca) {
            IntPtr ptrForRRN = Marshal.AllocHGlobal(100);
            IntPtr ptrForCA = Marshal.AllocHGlobal(100);
            try {
                var res = Pay(sum, ptrForRRN, ptrForCA);
                if (res == 0) {
                    rrn = Marshal.PtrToStringAnsi(ptrForRRN);
                    ca = Marshal.PtrToStringAnsi(ptrForCA);
                    return res;
                } else {
                    rrn = ""; ca = "";
                    return res;
                }
            } finally {
                Marshal.FreeHGlobal(ptrForRRN);
                Marshal.FreeHGlobal(ptrForCA);
            }
        }
        public static string ErrStr(int errcode) {
            var ptrErrStr = Marshal.AllocHGlobal(100);
            try {
                ErrStr(errcode, ptrErrStr);
                return Marshal.PtrToStringAnsi(ptrErrStr);
            } finally {
                Marshal.FreeHGlobal(ptrErrStr);
            }
        }
        public static int Return(int sum, string rrn_in, string ca_in, out string rrn_out, out string ca_out) {
            var ptrForRRN = Marshal.StringToHGlobalAnsi(rrn_in);
            var ptrForCA = Marshal.StringToHGlobalAnsi(ca_in);
            try {
                var res = Return(sum, ptrForRRN, ptrForCA);
                if (res == 0) {
                    rrn_out = Marshal.PtrToStringAnsi(ptrForRRN);
                    ca_out = Marshal.PtrToStringAnsi(ptrForCA);
                    return res;
                } else {
                    rrn_out = ""; ca_out = "";
                    return res;
                }
            } finally {
                Marshal.FreeHGlobal(ptrForRRN);
                Marshal.FreeHGlobal(ptrForCA);
            }
        }

        public static int Cancel (int sum, string rrn_in, string ca_in, out string rrn_out, out string ca_out) {
            var ptrForRRN = Marshal.StringToHGlobalAnsi(rrn_in);
            var ptrForCA = Marshal.StringToHGlobalAnsi(ca_in);
            try {
                var res = Cancel(sum, ptrForRRN, ptrForCA);
                if (res == 0) {
                    rrn_out = Marshal.PtrToStringAnsi(ptrForRRN);
                    ca_out = Marshal.PtrToStringAnsi(ptrForCA);
                    return res;
                } else {
                    rrn_out = ""; ca_out = "";
                    return res;
                }
            } finally {
                Marshal.FreeHGlobal(ptrForRRN);
                Marshal.FreeHGlobal(ptrForCA);
            }
        }

    }
}

namespace Resto.Front.Api.LorraNo.Properties {
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.7.0.0")]
    internal sealed class Settings : ApplicationSettingsBase {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        [DebuggerNonUserCode, DefaultSettingValue("COM1"), UserScopedSetting]
        public string Port {
            get {
                return (string)this["Port"];
            }
            set {
                this["Port"] = value;
            }
        }
        [DebuggerNonUserCode, UserScopedSetting, DefaultSettingValue("C:")]
        public string PathLog {
            get {
                return (string)this["PathLog"];
            }
            set {
                this["PathLog"] = value;
            }
        }
        [DebuggerNonUserCode, DefaultSettingValue("2"), UserScopedSetting]
        public int LogLevel {
            get {
                return (int)this["LogLevel"];
            }
            set {
                this["LogLevel"] = value;
            }
        }
        [DebuggerNonUserCode, UserScopedSetting, DefaultSettingValue("0")]
        public int ShowDialog {
            get {
                return (int)this["ShowDialog"];
            }
            set {
                this["ShowDialog"] = value;
            }
        }
        [DebuggerNonUserCode, UserScopedSetting, DefaultSettingValue("120")]
        public int timeout {
            get {
                return (int)this["timeout"];
            }
            set {
                this["timeout"] = value;
            }
        }
        [DefaultSettingValue("2000"), UserScopedSetting, DebuggerNonUserCode]
        public int Delay {
            get {
                return (int)this["Delay"];
            }
            set {
                this["Delay"] = value;
            }
        }
    }
}
