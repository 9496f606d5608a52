// Stand-in for the host's API (Resto.Front.Api V5): the host can't be had here. The types the plug-in
// names, with the members that the plug-in or the host calls; parameter types that nothing calls into are empty.
using System;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5 {
    public interface IFrontPlugin : IDisposable { }

    public interface IOperationService {
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem);
        IOrder TryGetOrderById(Guid orderId);
    }

    public interface IExternalPaymentProcessor {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
    }

    public interface IPaymentDataContext {
        void SetRollbackData<T>(T data) where T : class;
        T GetRollbackData<T>() where T : class;
    }

    // The host's class for a payment's context: it keeps the rollback data that Pay sets for Return.
    public sealed class PaymentDataContext : IPaymentDataContext {
        private object rollbackData;
        public void SetRollbackData<T>(T data) where T : class { rollbackData = data; }
        public T GetRollbackData<T>() where T : class { return rollbackData as T; }
    }

    public interface IReceiptPrinter { }
}

namespace Resto.Front.Api.V5.Attributes {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute {
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Resto.Front.Api.V5.Exceptions {
    public class PaymentActionFailedException : Exception {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class LicenseRestrictionException : Exception {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.V5.Data.Orders { public interface IOrder { } }
namespace Resto.Front.Api.V5.Data.Payments { public interface IPaymentItem { } }
namespace Resto.Front.Api.V5.Data.Organization { public interface IPointOfSale { } }
namespace Resto.Front.Api.V5.Data.Security { public interface IUser { } }
namespace Resto.Front.Api.V5.UI {
    public interface IViewManager { }
    public interface IProgressBar { }
}
