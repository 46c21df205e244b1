/*
 * Asks the user for a free-text comment on each payment of an open order whose type is in the
 * given list, and stores it as order external data. Matching payments are collected by
 * LapFramework.FillMatchingPayments. Each payment's key is "Comment " plus a display name from
 * GetPaymentTypeDisplayName, and that key is used for both reading and writing. The existing value
 * pre-fills the on-screen keyboard. Non-empty input is written through the supplied edit session.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    internal sealed class PaymentTypeComment
    {
        public static void ShowInputDialog(
            IOrder order,
            IOperationService os,
            IViewManager vm,
            List<string?> paymentList,
            IEditSession ses,
            IUser? currentUser
        )
        {
            // The status enum is compared by its name, so only an order whose status prints as
            // "Closed" is skipped.
            if (order.Status.ToString() == "Closed")
                return;

            // One dictionary lives across the whole loop and is passed to every display-name call,
            // so anything it records carries over between payments of this order.
            var paymentTypeNameCounters = new Dictionary<string, int>();

            var payments = new List<IPaymentItem>();
            LapFramework.FillMatchingPayments(order, paymentList, payments);
            if (payments.Count == 0)
                return;

            var orderIdentifier = order is { }
                ? $"the order no.{order.Number}"
                : "undefined order";
            foreach (var payment in payments)
            {
                var paymentTypeDisplayName = LapFramework.GetPaymentTypeDisplayName(payment, paymentTypeNameCounters);
                var caption = $"Comment for {payment.Type.Name} - {payment.Sum}";
                // Reads the same key written below, so reopening the dialog shows the comment
                // entered last time.
                var existingComment = os.TryGetOrderExternalDataByKey(
                    order,
                    "Comment " + paymentTypeDisplayName
                );
                var newComment = vm.ShowKeyboard(
                    caption,
                    existingComment,
                    true,
                    int.MaxValue,
                    false,
                    false
                );
                // Empty input counts as cancel; the stored comment is left untouched rather than
                // cleared.
                if (string.IsNullOrEmpty(newComment))
                    PluginContext.Log.Info(
                        "User "
                            + currentUser?.Name
                            + " cancelled entering comment for "
                            + orderIdentifier
                    );
                else
                {
                    ses.AddOrderExternalData(
                        "Comment " + paymentTypeDisplayName,
                        newComment,
                        true,
                        order
                    );
                    PluginContext.Log.Info(
                        "User "
                            + currentUser?.Name
                            + " entered comment \""
                            + newComment
                            + "\" in "
                            + orderIdentifier
                    );
                }
            }
        }
    }
}
