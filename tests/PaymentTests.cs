using System;
using System.IO;
using Resto.Front.Api.EvreLixBankPlugin;
using Resto.Front.Api.LorraNo;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Exceptions;
using Xunit;

namespace EvreLixBankPlugin.Tests {
    // The processor as the host calls it once it has registered it, against the stand-in terminal on COM1.
    public class PaymentTests {
        /// <summary>
        /// Field initializers run before the constructor body, so the processor is built before
        /// Isolate redirects ApplicationData.
        /// </summary>
        private readonly EvreLixBankPaymentProcessorDeposit processor = new EvreLixBankPaymentProcessorDeposit();

        public PaymentTests() {
            TestHost.Isolate();
        }

        /// <summary>
        /// Only the sum, order id and context vary: the payment type is Guid.Empty, each call gets
        /// a new transaction id, and the host objects are null. The returned context carries the
        /// rollback data that Return later hands back.
        /// </summary>
        private PaymentDataContext Pay(decimal sum, Guid? orderId) {
            var context = new PaymentDataContext();
            processor.Pay(sum, orderId, Guid.Empty, Guid.NewGuid(), null, null, null, null, context, null);
            return context;
        }

        /// <summary>
        /// The sum is fixed at 10, which every payment these tests later return also used, and no
        /// order id is passed.
        /// </summary>
        private void Return(PaymentDataContext context, bool emergency) {
            if (emergency)
                processor.EmergencyCancelPayment(10m, null, Guid.Empty, Guid.NewGuid(), null, null, null, null, context, null);
            else
                processor.ReturnPayment(10m, null, Guid.Empty, Guid.NewGuid(), null, null, null, null, context, null);
        }

        [Fact]
        public void PayKeepsRollbackDataAndJournalsTheOrder() {
            var orderId = Guid.NewGuid();
            var payData = Pay(12.34m, orderId).GetRollbackData<PayData>();

            // The rrn is expected to be exactly twelve digits, and the journal keeps the order id
            // as Guid text together with that same rrn.
            Assert.Matches("^[0-9]{12}$", payData.rrn);
            Assert.NotEmpty(payData.ca);
            var status = Journal.GetLastStatus();
            Assert.Equal(orderId.ToString(), status.OrderID);
            Assert.Equal(payData.rrn, status.RRN);
        }

        [Fact]
        public void PayingTheSameOrderAgainCancelsTheFirstPayment() {
            var orderId = Guid.NewGuid();
            var first = Pay(10m, orderId);
            var second = Pay(10m, orderId);

            // Paying an order a second time cancels its first payment, so returning the first
            // fails with this text while the second still returns.
            Assert.Equal("Transaction not found or already reversed", Assert.Throws<PaymentActionFailedException>(() => Return(first, false)).Message);
            Return(second, false);

            // Payments with no order cancel nothing, not even after a return.
            var noOrder = Pay(10m, null);
            Pay(10m, null);
            Return(noOrder, false);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReturnAndEmergencyCancelReverseThePaymentOnce(bool emergency) {
            var context = Pay(10m, Guid.NewGuid());

            Return(context, emergency);

            // After a reversal the journal's last status has an empty OrderID, and a second
            // attempt on the same context fails in both paths.
            Assert.Equal("", Journal.GetLastStatus().OrderID);
            Assert.Equal("Transaction not found or already reversed", Assert.Throws<PaymentActionFailedException>(() => Return(context, emergency)).Message);
        }

        [Fact]
        public void FailedPaymentsEndInTheirErrorTextsAndClosePort() {
            Assert.Equal("Declined", Assert.Throws<PaymentActionFailedException>(() => Pay(0m, Guid.NewGuid())).Message);
            // A failure before the terminal approves reverses nothing; one after it reverses this payment, not another order's.
            var other = Pay(10m, Guid.NewGuid());
            Assert.StartsWith("Нет связи с сервером.\r\n", Assert.Throws<PaymentActionFailedException>(() => Pay(decimal.MaxValue, Guid.NewGuid())).Message);
            Assert.StartsWith("Нет связи с сервером.\r\n", Assert.Throws<PaymentActionFailedException>(() =>
                processor.Pay(10m, Guid.NewGuid(), Guid.Empty, Guid.NewGuid(), null, null, null, null, null, null)).Message);
            // After these failures the last journal status has an empty OrderID, and returning
            // other still succeeds, so only the failed payment was reversed.
            Assert.Equal("", Journal.GetLastStatus().OrderID);
            Return(other, false);
            string rrn, ca;
            // With no Open first, the library's Pay gives -1, which shows that the failed payments
            // left the port closed.
            Assert.Equal(-1, EvreLixBankMethods.Pay(100, out rrn, out ca));
        }

        [Fact]
        public void PaymentWithTheTerminalOnAnotherPortFailsAtOnce() {
            // The terminal is expected on COM1, so naming COM7 must fail before any payment
            // reaches the library, and the log must lack its 'Pay for sum' line. The finally
            // removes the variable again for the other tests.
            Environment.SetEnvironmentVariable("PAYCEB_PORT", "COM7");
            try {
                var log = TestHost.Log(() =>
                    Assert.Equal("The terminal is not on this port", Assert.Throws<PaymentActionFailedException>(() => Pay(10m, Guid.NewGuid())).Message));
                Assert.DoesNotContain("Pay for sum", log);
            } finally {
                Environment.SetEnvironmentVariable("PAYCEB_PORT", null);
            }
        }

        [Fact]
        public void PaymentAndReturnStandWhenTheJournalCannotBeWritten() {
            // A folder with the journal file's name makes every write to that file fail, yet pay
            // and return must still work and the second return must still fail. Directory.Delete
            // without recursion needs the folder to stay empty.
            var journal = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/iiko/Resto.Front.Api.EvreLixBank.TransactionStatus.xml";
            File.Delete(journal);
            Directory.CreateDirectory(journal);
            try {
                var context = Pay(10m, Guid.NewGuid());
                Return(context, false);
                Assert.Equal("Transaction not found or already reversed", Assert.Throws<PaymentActionFailedException>(() => Return(context, false)).Message);
            } finally {
                Directory.Delete(journal);
            }
        }

        [Fact]
        public void TerminalRefundReachesTheLibrary() {
            string rrn, ca, rrnOut, caOut;
            // Calls the terminal library directly, without the processor: after Open on COM1, a
            // payment's rrn and ca refund it once and the refund echoes the rrn, while a second
            // refund fails with an empty rrn. Close runs even when an assert fails.
            EvreLixBankMethods.SetParams("C:", 2, 0, 120);
            Assert.Equal(0, EvreLixBankMethods.Open("COM1"));
            try {
                Assert.Equal(0, EvreLixBankMethods.Pay(500, out rrn, out ca));
                Assert.Equal(0, EvreLixBankMethods.Return(500, rrn, ca, out rrnOut, out caOut));
                Assert.Equal(rrn, rrnOut);
                Assert.NotEqual(0, EvreLixBankMethods.Return(500, rrn, ca, out rrnOut, out caOut));
                Assert.Equal("", rrnOut);
            } finally {
                EvreLixBankMethods.Close();
            }
        }
    }
}
