/*
 * Prompts for a comment on each payment of an open order whose type name matches a configured
 * list, and stores each answer as order external data. LapFramework selects the matching payments
 * case-insensitively and builds a numbered key per type. Two "Card" payments are stored under
 * "Comment Card" and "Comment Card 2".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    internal sealed class PaymentTypeComment
    {
        public static void ShowInputDialog(IOrder order, IOperationService os, IViewManager vm, List<string> paymentList, IEditSession ses, IUser currentUser)
        {
            // Closed orders are left untouched.
            if (order.Status == OrderStatus.Closed)
            {
                return;
            }
            List<IPaymentItem> matchingPayments = new List<IPaymentItem>();
            Dictionary<string, int> paymentTypeNameCounters = new Dictionary<string, int>();
            LapFramework.FillMatchingPayments(order, paymentList, matchingPayments);

            if (matchingPayments.Count == 0)
            {
                return;
            }

            var undefineOrderIdentifier = "undefined order";
            var orderIdentifier = order != null ? $"the order no.{order.Number}" : undefineOrderIdentifier;

            foreach (var payment in matchingPayments)
            {
                // The counter dictionary is local to this call, so numbering restarts each time
                // and follows the order of order.Payments.
                var paymentTypeDisplayName = LapFramework.GetPaymentTypeDisplayName(payment, paymentTypeNameCounters);
                var message = String.Format("Comment for {0} - {1}", payment.Type.Name, payment.Sum);
                // Any stored comment prefills the keyboard, so entering text again edits it.
                var oldComment = os.TryGetOrderExternalDataByKey(order, "Comment " + paymentTypeDisplayName);

                var result = vm.ShowKeyboard(message, oldComment, true, Int32.MaxValue, false, false, null, null);
                // Cancelling or leaving the input empty keeps the previously stored comment and
                // moves on to the next payment.
                if (string.IsNullOrEmpty(result))
                {
                    PluginContext.Log.Info("User " + currentUser?.Name + " cancelled entering comment for " + orderIdentifier);
                    continue;
                }
                ses.AddOrderExternalData("Comment " + paymentTypeDisplayName, result, true, order);
                PluginContext.Log.Info("User " + currentUser?.Name + " entered comment \"" + result + "\" in " + orderIdentifier);
            }
        }
    }
}
