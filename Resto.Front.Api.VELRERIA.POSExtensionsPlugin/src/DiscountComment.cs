/*
 * Asks for a comment when discounts are applied to an order and prints that comment on the bill.
 * The two-argument constructor runs on each discount change: it deletes the stored comment when no
 * discounts remain. Otherwise, if no comment is stored yet, it opens the keyboard through
 * TryEditCurrentOrder and saves the answer as order external data "Discount comment". The
 * parameterless constructor's subscriptions carry that text to the cheque: BeforeDoCheque reads it
 * into a field and CashChequePrinting prints and clears it, so they must fire in that order for
 * the text to appear.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Properties;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    // Entering discount comment during discount applying   
    internal sealed class DiscountComment : IDisposable
    {
        /// <summary>
        /// Filled by the CurrentUserChanged subscription and used only for log text; it is null
        /// until the first notification. Static, so the instances made per discount change read it.
        /// </summary>
        private static IUser currentUser;
        /// <summary>
        /// Set by BeforeDoCheque and consumed once by AddBillChequeExtensions; null or empty means
        /// nothing is printed.
        /// </summary>
        private string DiscountCommentString;
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public DiscountComment()
        {
            subscriptions.Add(PluginContext.Notifications.CurrentUserChanged
                                                         .Subscribe(user => currentUser = user));

            subscriptions.Add(PluginContext.Notifications.BeforeDoCheque
                .Subscribe(x => DiscountCommentString = x.Item3.TryGetOrderExternalDataByKey(x.Item1, "Discount comment")));

            subscriptions.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(AddBillChequeExtensions));
        }

        public DiscountComment(List<string> discountList, IOrder order)
        {
            string discountCommentString = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "Discount comment");
            // No discounts left: the stored comment is dropped and no dialog is shown.
            if (order.AppliedDiscounts.Count == 0)
            {
                if (discountCommentString != null)
                {
                    PluginContext.Operations.TryEditCurrentOrder(x => x.Item2.DeleteOrderExternalData("Discount comment", x.Item1, x.Item2.GetDefaultCredentials()));
                    PluginContext.Log.Info($"Discount comment has been deleted because all discounts were deleted from the order {order.Number} by {currentUser?.Name}.");
                }
                
                return;
            }
            // A stored comment means the dialog was already answered for this order, so it is not
            // shown again.
            if (discountCommentString == null)
                PluginContext.Operations.TryEditCurrentOrder(x => ShowInputDialog(x.Item1, x.Item2, x.Item3, discountList));
        }

        private void ShowInputDialog(IOrder order, IOperationService os, IViewManager vm, List<string> discountList)
        {
            Boolean showDialog;
            var orderStatus = order.Status;
            // Closed orders are detected by the status text and skipped.
            if (orderStatus.ToString() == "Closed")
                return;
            // With the setting on, the list names discounts that need no comment: the dialog shows
            // unless every applied discount is on it. With no list, any discount asks for a
            // comment.
            if (Settings.Default.EnableDiscountCommentForAllDiscounts)
            {
                if (order.AppliedDiscounts.Count == 0)
                    return;
                // For a single discount, a match on the list turns the dialog off; the outer break
                // ends the scan once a match is found.
                if (order.AppliedDiscounts.Count == 1)
                {
                    showDialog = true;
                    if (discountList != null)
                    {
                        foreach (IAppliedDiscountItem discount in order.AppliedDiscounts)
                        {
                            string orderDiscountName = discount.Discount.DiscountType.Name;
                            foreach (string configDiscountName in discountList)
                            {
                                // Names are matched case-insensitively by lowering both sides.
                                if (configDiscountName.ToLower() == orderDiscountName.ToLower())
                                {
                                    showDialog = false;
                                    break;
                                }
                            }
                            if (!showDialog)
                                break;
                        }
                    }
                }
                else
                {
                    // For several discounts, matches are counted and the dialog is skipped only
                    // when all of them match; two matches out of three still ask for a comment.
                    showDialog = true;
                    if (discountList != null)
                    {
                        int noCommentDiscountsCount = 0;
                        foreach (IAppliedDiscountItem discount in order.AppliedDiscounts)
                        {
                            string orderDiscountName = discount.Discount.DiscountType.Name;
                            foreach (string configDiscountName in discountList)
                            {
                                if (configDiscountName.ToLower() == orderDiscountName.ToLower())
                                {
                                    noCommentDiscountsCount++;
                                    break;
                                }
                            }
                        }
                        if (noCommentDiscountsCount == order.AppliedDiscounts.Count)
                            showDialog = false;
                    }
                }
            }
            else
            {
                // When the setting is off, the list holds the only discounts that need a comment,
                // and one match is enough; with no list, none does.
                showDialog = false;
                if (discountList == null)
                    return;
                foreach (IAppliedDiscountItem discount in order.AppliedDiscounts)
                {
                    string orderDiscountName = discount.Discount.DiscountType.Name;
                    foreach (string configDiscountName in discountList)
                    {
                        if (configDiscountName.ToLower() == orderDiscountName.ToLower())
                        {
                            showDialog = true;
                            break;
                        }
                    }
                    if (showDialog)
                        break;
                }
            }
            if (showDialog)
            {
                string inputData;
                try
                {
                    // The stored comment, if there is one, prefills the keyboard.
                    inputData = vm.ShowKeyboard("Enter discount info", os.TryGetOrderExternalDataByKey(order, "Discount comment"));
                }
                catch (NullReferenceException ex)
                {
                    PluginContext.Log.Error("Some issue occured: \n " + ex.Message + " \n" + ex.StackTrace);
                    PluginContext.Operations.AddWarningMessage("Lap.DiscountComment - " + ex.Message, "LapPlugin");
                    throw ex;
                }
                // Null means the user cancelled; OperationCanceledException is then thrown to the
                // edit callback's caller instead of a comment being saved.
                if (inputData == null)
                {
                    if (order != null)
                    {
                        PluginContext.Log.Info($"User {currentUser?.Name} cancelled entering discount comment for the order {order.Number}");
                    }
                    else
                        PluginContext.Log.Info("User " + currentUser?.Name + " cancelled entering discount comment for undefined order");

                    throw new OperationCanceledException();
                }
                os.AddOrderExternalData("Discount comment", inputData, true, order, os.GetDefaultCredentials());
            }
        }

        private CashCheque AddBillChequeExtensions(Guid orderId)
        {
            // Returning null adds nothing to the cheque.
            if (String.IsNullOrEmpty(DiscountCommentString))
                return null;
            CashCheque bill = new CashCheque()
            {
                AfterCheque = new XElement("left", "Discount comment: " + DiscountCommentString)
            };
            // Clearing the field makes the text print on one cheque only, until BeforeDoCheque
            // reads it again.
            DiscountCommentString = null;
            return bill;
        }

        public void Dispose() => subscriptions.Dispose();
    }
}
