// Stand-in for the POS front's plugin API (Resto.Front.Api): edits, dialogs and the exceptions a plugin sees.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors
{
    /// <summary>Records changes to orders; IOperationService.SubmitChanges applies them in order.</summary>
    public interface IEditSession
    {
        bool HasChanges { get; }
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
        void DeleteOrderExternalData(string key, IOrder order);
        void ChangeOrderExternalNumber(string externalNumber, IOrder order);
        void ChangeDeliveryComment(string comment, IDeliveryOrder order);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items);
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, OrderItemCourse course = default, decimal? price = null);
        void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItemStub item);
        void RenameOrderGuest(Guid guestId, string name, IOrder order);
        void SetOrderType(IOrderType orderType, IOrder order);
    }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType) { RemovalType = removalType; }

        internal IRemovalType RemovalType { get; }

        public static WriteoffOptions Auto(IRemovalType removalType) => new WriteoffOptions(removalType);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>An item added in an edit session; it becomes an order item when the session is submitted.</summary>
    public interface IOrderProductItemStub { }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>Single edits that run one edit session and submit it with the given credentials.</summary>
    public static class OperationServiceExtensions
    {
        public static void AddOrderExternalData(this IOperationService os, string key, string value, bool isPublic, IOrder order, ICredentials credentials) =>
            Submit(os, credentials, session => session.AddOrderExternalData(key, value, isPublic, order));

        public static void DeleteOrderExternalData(this IOperationService os, string key, IOrder order, ICredentials credentials) =>
            Submit(os, credentials, session => session.DeleteOrderExternalData(key, order));

        public static void AddOrderProductItem(this IOperationService os, decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, ICredentials credentials) =>
            Submit(os, credentials, session => session.AddOrderProductItem(amount, product, order, guest, size));

        public static void RenameOrderGuest(this IOperationService os, Guid guestId, string name, IOrder order, ICredentials credentials) =>
            Submit(os, credentials, session => session.RenameOrderGuest(guestId, name, order));

        public static void SetOrderType(this IOperationService os, IOrderType orderType, IOrder order, ICredentials credentials) =>
            Submit(os, credentials, session => session.SetOrderType(orderType, order));

        private static void Submit(IOperationService os, ICredentials credentials, Action<IEditSession> edit)
        {
            var session = os.CreateEditSession();
            edit(session);
            os.SubmitChanges(session, credentials);
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class AuthenticationException : Exception { }
}

namespace Resto.Front.Api.UI
{
    public enum ButtonWidth { Normal, ExtraLarge }

    public interface IViewManager
    {
        string ShowKeyboard(string title, string initialText = "", bool isMultiline = false, int maxLength = int.MaxValue, bool capitalize = false, bool isPassword = false, string placeholder = null, string hint = null);
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = ButtonWidth.Normal, string hint = null);
        bool ShowYesNoPopup(string title, string message, string yesText = null, string noText = null);
        void ShowOkPopup(string title, string message, string okText = null);
        void ShowErrorPopup(string message, string title = null);
        IReadOnlyList<int> ShowQuantityChangerPopup(string title, string message, int minTotal, int maxTotal, IReadOnlyList<(string Name, int Step, int MinValue, int MaxValue)> items);
        InputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardSlider);
        InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
    }
}

namespace Resto.Front.Api.Data.View
{
    /// <summary>What an input dialog returned; null when it was cancelled.</summary>
    public abstract class InputDialogResult { }

    public sealed class StringInputDialogResult : InputDialogResult
    {
        public StringInputDialogResult(string result) { Result = result; }
        public string Result { get; }
    }

    public sealed class CardInputDialogResult : InputDialogResult
    {
        public CardInputDialogResult(string track2) { Track2 = track2; }
        public string Track2 { get; }
    }

    public enum NumericInputMode { None, OnlyNumbers }

    public sealed class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
    }
}
