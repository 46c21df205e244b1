/*
 * Collects a free-text comment for discounted orders, keeps it in the order's external data under
 * "Discount comment", and prints it after the bill cheque. Dine-in orders are edited through
 * TryEditCurrentOrder, while delivery orders write into the caller's edit session. Both paths drop
 * a stored comment when no discounts remain, and call ShowInputDialog only when discounts exist
 * and no comment is stored yet. Printing relies on two notifications sharing
 * discountCommentString: BeforeDoCheque fills it and the CashChequePrinting handler consumes it,
 * so the first must fire before the second for anything to print.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.VELRERIA.POSExtensions.Properties;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    /// <summary>
    /// Asks staff for a comment when discounts are applied, and prints it under the bill cheque.
    /// </summary>
    internal sealed class DiscountComment: IDisposable
    {
        /// <summary>
        /// Holds the three notification subscriptions made in the constructor; Dispose ends all of
        /// them.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        /// <summary>
        /// Last user reported by CurrentUserChanged. It is used only in log messages.
        /// </summary>
        private IUser currentUser;
        /// <summary>
        /// Discount names, compared case-insensitively. With the all-discounts setting on they are
        /// discounts that need no comment; otherwise they are the only ones that do.
        /// </summary>
        private readonly List<string> discountList;
        /// <summary>
        /// Set from the order's external data on each BeforeDoCheque and cleared by
        /// AddBillChequeExtensions after one use.
        /// </summary>
        private string discountCommentString;

        /// <summary>
        /// The list reference is stored as given and may be null; the public methods return early
        /// when it is null and the all-discounts setting is off.
        /// </summary>
        public DiscountComment(List<string> discountList)
        {
            this.discountList = discountList;

            subscriptions.Add(PluginContext.Notifications.CurrentUserChanged.Subscribe(user => {currentUser = user;}));
            // The comment is captured before the cheque, and the printing callback uses it and
            // then clears it.
            subscriptions.Add(PluginContext.Notifications.BeforeDoCheque.Subscribe(x => { discountCommentString = x.operations.TryGetOrderExternalDataByKey(x.order, "Discount comment"); }));
            subscriptions.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(AddBillChequeExtensions));
        }

        /// <summary>
        /// Runs its edits inside TryEditCurrentOrder, so changes go through the current order's
        /// editing rather than a caller's session. An order that already has a stored comment is
        /// not prompted again.
        /// </summary>
        public void AddDiscountCommentForDineInOrder(IOrder order)
        {
            // With no list and the all-discounts setting off, nothing can need a comment.
            if (discountList == null && !Settings.Default.EnableDiscountCommentForAllDiscounts)
            {
                return;
            }
            
            // The checks below test for null, so any stored value, even an empty one, counts as an
            // existing comment.
            string discountComment = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "Discount comment");
            
            // Removing every discount also removes its stored comment.
            if (order.AppliedDiscounts.Count == 0)
            {
                if (discountComment != null)
                {
                    // The deletion is submitted with the default credentials, not with the current
                    // user's.
                    PluginContext.Operations.TryEditCurrentOrder((x) => x.os.DeleteOrderExternalData("Discount comment", x.order, x.os.GetDefaultCredentials()));
                    // currentUser is null until CurrentUserChanged fires, and the log then names no
                    // user.
                    PluginContext.Log.Info($"Discount comment has been deleted because all discounts were deleted from the order {order.Number} by {currentUser?.Name}.");
                }
            }
            else if (discountComment == null)
            {
                // The dialog runs inside the edit callback, using the order, operations and view
                // manager passed to it; an empty result stores nothing.
                PluginContext.Operations.TryEditCurrentOrder((x) =>
                {
                    string discountCom = ShowInputDialog(x.order, x.os, x.vm, discountList);
                    if (!string.IsNullOrEmpty(discountCom))
                    {
                        x.os.AddOrderExternalData("Discount comment", discountCom, true, x.order, x.os.GetDefaultCredentials());
                    }
                });
            }
        }

        /// <summary>
        /// Same flow as the dine-in method, but changes are written into ses and are applied only
        /// when the caller submits that session.
        /// </summary>
        public void AddDiscountCommentForDeliveryOrder(IViewManager vm, IOperationService os, IOrder order, IEditSession ses)
        {
            // The null-conditional gives null when the order has no order type, and that case is
            // skipped below.
            var orderServiceType = order.OrderType?.OrderServiceType;
            // Courier delivery orders, and orders without a service type, are skipped.
            if (!orderServiceType.HasValue || orderServiceType.Value == OrderServiceTypes.DeliveryByCourier)
            {
                return;
            }

            if (discountList == null && !Settings.Default.EnableDiscountCommentForAllDiscounts)
            {
                return;
            }

            string discountComment = os.TryGetOrderExternalDataByKey(order, "Discount comment");

            if (order.AppliedDiscounts.Count == 0)
            {
                if (discountComment != null)
                {
                    ses.DeleteOrderExternalData("Discount comment", order);
                    PluginContext.Log.Info($"Discount comment has been deleted because all discounts were deleted from the order {order.Number} by {currentUser?.Name}.");
                }
            }
            else if (discountComment == null)
            {
                // An empty return means either no discount needs a comment or the order is closed.
                string discountCom = ShowInputDialog(order, os, vm, discountList);
                if (!string.IsNullOrEmpty(discountCom))
                {
                    ses.AddOrderExternalData("Discount comment", discountCom, true, order);
                }
            }
        }

        /// <summary>
        /// Decides whether the applied discounts need a comment, then prompts until text is
        /// entered. It returns string.Empty when no prompt is needed; the parameter discountList
        /// hides the field of the same name.
        /// </summary>
        private string ShowInputDialog(IOrder order, IOperationService os, IViewManager vm, List<string> discountList)
        {
            var ok = false;
            string result = null;

            // Closed orders are never prompted.
            if (order.Status == OrderStatus.Closed)
            {
                return string.Empty;
            }

            // In this mode every discount needs a comment unless discountList names it.
            if (Settings.Default.EnableDiscountCommentForAllDiscounts)
            {
                if (order.AppliedDiscounts.Count == 0)
                {
                    return string.Empty;
                }
                else if (order.AppliedDiscounts.Count == 1)
                {
                    // With one discount, a prompt is needed unless its name is in the list.
                    // Example: applied "Staff" with list ["staff"] matches after ToLower, so ok
                    // becomes false and no prompt appears.
                    ok = true;
                    if (discountList != null)
                    {
                        foreach(IAppliedDiscountItem discountItem in order.AppliedDiscounts)
                        {
                            string noCommentDiscountName = discountItem.Discount.DiscountType.Name;
                            foreach (string noCommentDiscount in discountList)
                            {
                                if (noCommentDiscount.ToLower() == noCommentDiscountName.ToLower())
                                {
                                    ok = false;
                                    break;
                                }
                            }
                            if (!ok) { break; }
                        }                    
                    }
                }
                else
                {
                    // With several discounts, a comment is skipped only if every applied discount
                    // is in the list.
                    ok = true;
                    // Example: applied "Staff" and "Promo" with list ["staff"] gives a count of 1,
                    // not 2, so ok stays true and the user is prompted.
                    if (discountList != null)
                    {
                        int noCommentDiscountsCount = 0;
                        foreach (IAppliedDiscountItem discountItem in order.AppliedDiscounts)
                        {
                            string noCommentDiscountName = discountItem.Discount.DiscountType.Name;
                            foreach (string noCommentDiscount in discountList)
                            {
                                if (noCommentDiscount.ToLower() == noCommentDiscountName.ToLower())
                                {
                                    noCommentDiscountsCount++;   
                                    break;
                                }
                            }
                        }
                        if (noCommentDiscountsCount == order.AppliedDiscounts.Count)
                        {
                            ok = false;
                        }
                    }
                }
            }
            else
            {
                // Here discountList must be non-null; the callers' early return makes sure of
                // that.
                ok = false;
                // In list mode a single listed discount among those applied is enough to need a
                // comment.
                foreach (IAppliedDiscountItem discountItem in order.AppliedDiscounts)
                {
                    string discountName = discountItem.Discount.DiscountType.Name;
                    foreach (string key in discountList)
                    {
                        if (key.ToLower() == discountName.ToLower())
                        {
                            ok = true;
                            break;
                        }
                    }
                    if (ok) { break; }
                }
            }

            if (ok)
            {
                // Loops until text is entered. When a comment is not mandatory, cancelling throws
                // OperationCanceledException, which ends the calling operation.
                while (string.IsNullOrEmpty(result))
                {
                    try
                    {
                        // The keyboard is prefilled with any stored comment, and int.MaxValue is
                        // passed as the last argument.
                        result = vm.ShowKeyboard("Enter discount info", os.TryGetOrderExternalDataByKey(order, "Discount comment"), false, int.MaxValue);
                    }
                    catch (NullReferenceException ex)
                    {
                        PluginContext.Log.Error("Some issue occured: \n " + ex.Message + " \n" + ex.StackTrace);
                        PluginContext.Operations.AddWarningMessage("Lap.DiscountComment - " + ex.Message, "POSExtensions");
                        // "throw ex" resets the stack trace; the trace is logged just above.
                        throw ex;
                    }
                    if (string.IsNullOrEmpty(result))
                    {
                        if (order != null)
                        {
                            PluginContext.Log.Info($"User {currentUser?.Name} cancelled entering discount comment for the order {order.Number}");
                        }
                        else
                        {
                            PluginContext.Log.Info($"User {currentUser?.Name} cancelled entering discount comment for undefined order");
                        }

                        // With mandatory comments on, cancelling shows a popup and the loop asks
                        // again, so the method only returns once text is entered.
                        if (!Settings.Default.MandatoryDiscountComment)
                        {
                            throw new OperationCanceledException();
                        }
                        else
                        {
                            vm.ShowOkPopup("Comment Required", "A discount comment must be entered before proceeding.");
                        }
                    }
                    else
                    {
                        if (order != null)
                        {
                            PluginContext.Log.Info($"User {currentUser?.Name} entered discount comment \"{result}\" for the order {order.Number}");
                        }
                        else
                        {
                            PluginContext.Log.Info($"User {currentUser?.Name} entered something for the order undefined order. Hm...");
                        }
                    }
                }
                
                // Reached only after the loop, so result is non-empty here.
                return result;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null when there is nothing to add, so the cheque prints unchanged. The comment
        /// is cleared so it prints only once.
        /// </summary>
        private CashCheque AddBillChequeExtensions(Guid orderId)
        {
            // Null or empty skips the cheque addition.
            if (string.IsNullOrEmpty(discountCommentString))
            {
                return null;
            }

            var chequeText = new CashCheque();
            // The comment goes in a "left" element placed after the cheque body.
            chequeText.AfterCheque = new XElement("left", "Discount comment: " + discountCommentString);

            // The orderId argument is not checked, so the text belongs to whichever order last
            // raised BeforeDoCheque; clearing it stops a later cheque from reusing it.
            discountCommentString = null;

            return chequeText;
        }

        /// <summary>
        /// Ends all three subscriptions; the public methods then still run, but the cheque text is
        /// no longer captured or printed.
        /// </summary>
        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
