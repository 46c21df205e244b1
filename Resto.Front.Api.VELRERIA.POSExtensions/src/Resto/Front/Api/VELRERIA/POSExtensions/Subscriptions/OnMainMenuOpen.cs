/*
 * Watches screen changes and, each time the additional-operations screen opens, walks the delivery
 * orders returned by the API and applies the enabled brand and charge edits to each order still in
 * progress. Every qualifying order gets its own edit session, submitted with default credentials,
 * and its own attempt counter, with a configured pause between failed attempts. All work, sleeps
 * included, runs inside the screen-change handler, so each order whose submits keep failing holds
 * it for up to (Attempts − 1) × the timeout. The product lists from the constructor are passed
 * through to the charge-and-comment step.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Editors;
using static Resto.Front.Api.VELRERIA.POSExtensions.Properties.Settings;

namespace Resto.Front.Api.VELRERIA.POSExtensions.Subscriptions
{
    /// <summary>
    /// Opening the additional-operations screen re-applies delivery tagging to every active
    /// delivery order, catching up on any the change event missed.
    /// </summary>
    sealed class OnMainMenuOpen: IDisposable
    {
        /// <summary>
        /// Keeps the screen subscription alive until Dispose.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// Both lists are captured by reference by the handler and passed unchanged to
        /// DeliverectChargeAndComment for every qualifying order.
        /// </summary>
        public OnMainMenuOpen(List<IProduct> deliverectDeliveryCharges, List<IProduct> deliverectComments)
        {
            subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(screen =>
            {
                // Any other screen is ignored, so the sweep runs only on entering this screen and
                // repeats on every visit.
                if (screen is IAdditionalOperationsScreen)
                {
                    // false is passed to GetDeliveryOrders. Closed, cancelled, delivered and
                    // on-way orders are still filtered out below.
                    var deliveryOrders = PluginContext.Operations.GetDeliveryOrders(false);

                    foreach (var order in deliveryOrders)
                    {
                        if (order.DeliveryStatus != DeliveryStatus.Cancelled &&
                            order.DeliveryStatus != DeliveryStatus.Closed &&
                            order.DeliveryStatus != DeliveryStatus.Delivered &&
                            order.DeliveryStatus != DeliveryStatus.OnWay)
                        {
                            // Same retry scheme as DeliveryOrderChanged, counted separately per
                            // order. A failure on one order does not stop the rest.
                            int i = 0;
                            while (i < Properties.Settings.Default.Attempts)
                            {
                                i++;
                                try
                                {
                                    // A fresh session per attempt and per order, so edits for one
                                    // order never travel with another's submit.
                                    IEditSession editSession = PluginContext.Operations.CreateEditSession();
                                    if (Default.EnableDeliveryBrandsInComment)
                                    {
                                        // The instance is discarded; its effect reaches the order
                                        // only through editSession.
                                        new DeliveryBrandsInComment(order, editSession);
                                    }
                                    if (Default.EnableDeliveryBrandsInExtNum)
                                    {
                                        new DeliveryBrandsInExtNum(order, editSession);
                                    }
                                    if (Default.EnableDeliverectChargeAndCommentForMultiBrands)
                                    {
                                        new DeliverectChargeAndComment(order, editSession, deliverectDeliveryCharges, deliverectComments);
                                    }

                                    // With nothing to change, the break moves straight on to the
                                    // next order without sleeping or retrying.
                                    if (editSession.HasChanges)
                                    {
                                        PluginContext.Operations.SubmitChanges(editSession, PluginContext.Operations.GetDefaultCredentials());
                                        // Setting i past Attempts makes the sleep check below
                                        // false and ends this order's loop.
                                        i = Properties.Settings.Default.Attempts + 1;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Only the final failed attempt is logged.
                                    if (i == Properties.Settings.Default.Attempts)
                                    {
                                        PluginContext.Log.Error($"ScreenChanged #{order.Number} has been failed: \n {ex.Message}");
                                    }
                                }
                                // The sleep happens only when another attempt follows. With
                                // Attempts 1 there is never a pause, and a failure is logged at
                                // once.
                                if (i < Properties.Settings.Default.Attempts)
                                {
                                    System.Threading.Thread.Sleep(Properties.Settings.Default.AttemptTimeoutInMilliseconds);
                                }
                            }
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Unsubscribes from screen changes; later visits to the screen trigger no sweep.
        /// </summary>
        public void Dispose()
        {
            subscriptions.Dispose();
        }

    }
}
