/*
 * Runs card payments and returns through a terminal library over a serial port, as a payment
 * system the host calls. Pay and Return each open the port, call the library with the sum in
 * hundredths, and close the port in a finally block. Return skips opening and closing when it is
 * given an RRN, because Pay calls it that way with the port already open. Each approved operation
 * writes an order ID and the digits of the terminal's RRN to Journal. Pay reads that record first
 * and, when it names the same order, reverses the earlier payment before charging again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using Resto.Front.Api.LorraNo;

using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Attributes;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.UI;

using Settings = Resto.Front.Api.LorraNo.Properties.Settings;


namespace Resto.Front.Api.EvreLixBankPlugin {
    public sealed class EvreLixBankPaymentProcessorDeposit : MarshalByRefObject, IExternalPaymentProcessor, IDisposable {
        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the host's proxy to this object
        /// stays valid while the plug-in is loaded.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        private const string paymentSystemKey = "EvreLixBank";

        public string PaymentSystemKey { get { return paymentSystemKey; } }

        private const string paymentSystemName = "EvreLixBank";

        public string PaymentSystemName { get { return paymentSystemName; } }


        /// <summary>
        /// Both hooks are empty: no data is collected before Pay, and nothing runs after the
        /// payment item is added.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar) {}
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar) {
        }

        /// <summary>
        /// Returns null without a lookup when no order ID is given; otherwise it returns whatever
        /// TryGetOrderById gives.
        /// </summary>
        private static IOrder GetOrderSafe(Guid? orderId) {
            return orderId != null ? PluginContext.Operations.TryGetOrderById(orderId.Value) : null;
        }

        public void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar) {
            OpenPort();

            // A record that carries this order's ID is written only after an approved Pay for it.
            // That payment is cancelled by its RRN before paying again, so the order is not
            // charged twice.
            TransactionStatus lastStatus = Journal.GetLastStatus();
            string rrn = null;
            if (lastStatus != null) { 
                if (orderId != null && lastStatus.OrderID == orderId.ToString()) {
                    PluginContext.Log.Info("Cancelling transaction!");
                    try {
                        Return(null, sum, lastStatus.RRN);
                        PluginContext.Log.Info("Success");
                        // This overwrites the record that Return just wrote. The empty order ID
                        // stops the next Pay for this order from cancelling again, and the stored
                        // RRN gets a trailing 1.
                        Journal.SetStatus("", lastStatus.RRN + "1");
                    } catch (Exception er) {
                        PluginContext.Log.Info(er.ToString());
                        // The port is closed here because this throw happens outside the try whose
                        // finally block closes it.
                        ClosePort();
                        throw new PaymentActionFailedException(er.Message);
                    }
                }
            }

            try {
            
                // Up to three attempts are made. A result of -1 waits 5 s and retries, so -1 on
                // the third attempt falls through to the error path; any other non-zero result
                // fails at once.
                for (int iter = 0; iter < 3; iter++) {
                    PluginContext.Log.InfoFormat("Pay for sum {0}", sum);
                    string ca;
                    // The sum goes to the terminal in hundredths, truncated toward zero: 150.75
                    // becomes 15075, and 12.345 becomes 1234.
                    int res = EvreLixBankMethods.Pay((int)(sum * 100), out rrn, out ca);
                    PluginContext.Log.InfoFormat("Result: {0} rrn:{1}, ca:{2}", res, rrn, ca);
                    if (res == -1) {
                        Thread.Sleep(5000);
                        if (iter < 2) continue;
                    }
                    if (res == 0) {
                        var rollbackData = new PayData();
                        rollbackData.rrn = rrn;
                        rollbackData.ca = ca;

                        // Only the digit characters of the RRN go to the journal, so "A12-34"
                        // gives "1234"; the rollback data keeps the RRN as received.
                        int digit = 0;
                        string rrnDigits = "";
                        for (int i = 0; i < rrn.Length; i++) {
                            if (Int32.TryParse(rrn[i].ToString(), out digit)) {
                                rrnDigits += (rrn[i].ToString());
                            }
                        }
                            context.SetRollbackData(rollbackData);
                            // With no order, orderId.ToString() is empty, so this record cannot
                            // match a later Pay.
                            Journal.SetStatus(orderId.ToString(), rrnDigits);
                            PluginContext.Log.Info("Success");

                        break;
                    }
                    var strErr = EvreLixBankMethods.ErrStr(res);
                    PluginContext.Log.InfoFormat("Error string: {0}", strErr);
                    PluginContext.Log.Info(strErr);

                    // Thrown inside the try, this passes through the first catch unchanged, and
                    // the finally block still closes the port.
                    throw new PaymentActionFailedException(strErr);

                }
            } catch (PaymentActionFailedException) {
                throw;
            } catch (Exception ex) {
                // A payment that the terminal approved before the failure is reversed.
                if (!String.IsNullOrEmpty(rrn)) {
                    // rrn is non-empty only once the terminal has approved, so a later exception
                    // reverses that payment while the port is still open.
                    Return(null, sum, rrn);
                }
                PluginContext.Log.Error(ex.ToString());
                // The cashier sees a fixed no-connection message followed by the exception text.
                throw new PaymentActionFailedException("Нет связи с сервером.\r\n" + ex.Message);
            } finally {
                
                PluginContext.Log.Info("Payment completed");
                ClosePort();
                PluginContext.Log.Info("Port closed");
            }
        }

        /// <summary>
        /// Errors from closing are logged and not rethrown, so they never replace an exception
        /// already leaving a finally block.
        /// </summary>
        private void ClosePort() {
            try {
                PluginContext.Log.Info("Closing port");
                EvreLixBankMethods.Close();
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// A non-zero result becomes a PaymentActionFailedException with the library's error text.
        /// Any other exception is only logged, and the caller carries on.
        /// </summary>
        private void OpenPort() {
            try {
                int res = EvreLixBankMethods.Open(Settings.Default.Port);
                if (res == 0) {
                    PluginContext.Log.Info("Com port open OK");
                } else {
                    var strErr = EvreLixBankMethods.ErrStr(res);
                    PluginContext.Log.InfoFormat("Error string: {0}", strErr);
                    PluginContext.Log.Info(strErr);
                    throw new PaymentActionFailedException(strErr);
                }
            } catch (PaymentActionFailedException) {
                throw;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());                
            }

        }

        /// <summary>
        /// An emergency cancel is handled as a normal return from the rollback data that Pay
        /// stored.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar) {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context, progressBar);            
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar) {
            Return(context, sum);
        }

        /// <summary>
        /// Rollback data from the context wins when present, and RRN is used only when there is
        /// none, paired with an empty ca. Without an RRN, this method opens and closes the port
        /// itself; with one, it leaves the port to the caller.
        /// </summary>
        public void Return(IPaymentDataContext context, decimal sum, string RRN = null) {

            if (RRN == null)
                OpenPort();
            try {

                string rrn; string ca;
                PayData rollbackData = context != null ? context.GetRollbackData<PayData>() : null;
                if (rollbackData == null && RRN != null) {
                    rollbackData = new PayData() { rrn = RRN, ca = "" };
                }

                PluginContext.Log.InfoFormat("Return for sum {0}. RRN={1}", sum, rollbackData.rrn);

                // The library's Cancel entry point is used. On success, the returned RRN is read
                // back from the buffer that carried the input.
                var res = EvreLixBankMethods.Cancel((int)(sum * 100), rollbackData.rrn, rollbackData.ca, out rrn, out ca);
                PluginContext.Log.InfoFormat("Result: {0} rrn:{1}, ca:{2}", res, rrn, ca);
                if (res == 0) { 
                    PluginContext.Log.Info("Success");
                    int digit = 0;
                    string rrnDigits = "";
                    for (int i = 0; i < rrn.Length; i++) {
                        if (Int32.TryParse(rrn[i].ToString(), out digit)) {
                            rrnDigits += (rrn[i].ToString());
                        }
                    }
                    // The empty order ID means no later Pay finds a pending payment to reverse.
                    Journal.SetStatus("", rrnDigits);
                } else {
                    var strErr = EvreLixBankMethods.ErrStr(res);
                    PluginContext.Log.InfoFormat("Error string: {0}", strErr);
                    PluginContext.Log.Info(strErr);
                    throw new PaymentActionFailedException(strErr);
                }
            } catch (PaymentActionFailedException) {
                throw;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            } finally {
                if (RRN == null) { 
                    ClosePort();
                }
                PluginContext.Log.Info("Port closed");
            }
        }


        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>
        /// Subscriptions are disposed in reverse order of being added.
        /// </summary>
        public void Dispose() {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }        

        /// <summary>
        /// Always returns false, and no editing is done here.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar) {
            return false;
        }
    }
}
