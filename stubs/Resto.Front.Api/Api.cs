// Stand-in for the POS front's plugin API (Resto.Front.Api): the entry points a plugin is handed by the host.
using System;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using System.Collections.Generic;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public static class PluginContext
    {
        private static Action shutdown;

        public static ILog Log { get; private set; }
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }

        /// <summary>Asks the host to stop and dispose the plugin.</summary>
        public static void Shutdown() => shutdown();

        internal static void Set(ILog log, IOperationService operations, INotificationService notifications, Action onShutdown)
        {
            Log = log;
            Operations = operations;
            Notifications = notifications;
            shutdown = onShutdown;
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface INotificationService
    {
        IObservable<IUser> CurrentUserChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> BeforeOrderBill { get; }
        IObservable<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> BeforeDoCheque { get; }
        ICashChequePrinting CashChequePrinting { get; }
    }

    /// <summary>Lets a plugin add its own text to a cash cheque being printed for an order.</summary>
    public interface ICashChequePrinting
    {
        IDisposable Subscribe(Func<Guid, CashCheque> handler);
    }

    public interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IMarketingSource> GetMarketingSources();
        IReadOnlyList<IProduct> GetActiveProducts();
        IProductGroup TryGetParentByProduct(IProduct product);
        IProductGroup TryGetParentByProductGroup(IProductGroup productGroup);
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeClosed);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string source, TimeSpan? timeout = null);
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> edit);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);
        ICredentials GetDefaultCredentials();
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module the host checks before it starts the plugin.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    /// <summary>
    /// Only WithMembers is declared here; in JetBrains.Annotations the enum also has Default,
    /// Itself, Members and WithInheritors, and WithMembers is Itself | Members, which is 3.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags { WithMembers = 3 }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
        /// <summary>
        /// The flags are discarded here, while the JetBrains.Annotations attribute keeps them in
        /// its TargetFlags property.
        /// </summary>
        public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags) { }
    }
}
