/*
 * Subscribes to delivery order change notifications and, for each delivery still being prepared,
 * applies the enabled brand and charge edits through one edit session that is submitted with
 * default credentials. The handler captures the two product lists from the constructor and hands
 * them to the charge-and-comment step on every event. A failed attempt is retried up to the
 * configured attempt count, with a fixed pause between attempts. Disposing ends the subscription.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Exceptions;
using static Resto.Front.Api.VELRERIA.POSExtensions.Properties.Settings;

namespace Resto.Front.Api.VELRERIA.POSExtensions.Subscriptions
{
    /// <summary>
    /// Tags active delivery orders with brand comments, external numbers and charges whenever a
    /// delivery changes.
    /// </summary>
    sealed class DeliveryOrderChanged : IDisposable
    {
        /// <summary>
        /// Holds the notification subscription so that Dispose can end it; the handler keeps firing
        /// until then.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// The two lists are captured by reference and read at each event; only
        /// DeliverectChargeAndComment receives them.
        /// </summary>
        public DeliveryOrderChanged(List<IProduct> deliverectDeliveryCharges, List<IProduct> deliverectComments)
        {
            subscriptions.Add(PluginContext.Notifications.DeliveryOrderChanged.Subscribe(deliveryOrder =>
            {
                // Cancelled, closed, delivered and on-way deliveries are left untouched.
                if (deliveryOrder.Entity.DeliveryStatus == DeliveryStatus.Cancelled ||
                    deliveryOrder.Entity.DeliveryStatus == DeliveryStatus.Closed ||
                    deliveryOrder.Entity.DeliveryStatus == DeliveryStatus.Delivered ||
                    deliveryOrder.Entity.DeliveryStatus == DeliveryStatus.OnWay)
                {
                    return;
                }
                
                // The order is looked up once by the delivery's id, before the retry loop, and the
                // same object is reused on every attempt; a null result means the event is
                // ignored.
                var order = PluginContext.Operations.TryGetOrderById(deliveryOrder.Entity.Id);

                if (order != null)
                {
                    // Attempts are counted from 1; with Attempts at zero or less the loop body
                    // never runs and nothing is edited.
                    int cycle = 0;
                    // Rebuilds the session on every attempt so a failed submit is not replayed
                    // with stale changes.
                    while (cycle < Properties.Settings.Default.Attempts)
                    {
                        cycle++;
                        try
                        {
                            // All enabled steps write into this one session, so their edits go out
                            // together in a single SubmitChanges.
                            IEditSession session = PluginContext.Operations.CreateEditSession();

                            if (Default.EnableDeliveryBrandsInComment)
                            {
                                // The instance is not kept; only its work against the session
                                // passed in matters.
                                new DeliveryBrandsInComment(order, session);
                            }
                            if (Default.EnableDeliveryBrandsInExtNum)
                            {
                                new DeliveryBrandsInExtNum(order, session);
                            }
                            if (Default.EnableDeliverectChargeAndCommentForMultiBrands)
                            {
                                new DeliverectChargeAndComment(order, session, deliverectDeliveryCharges, deliverectComments);
                            }

                            // With no changes there is nothing to retry, so the loop exits at
                            // once.
                            if (session.HasChanges)
                            {
                                // If this throws, cycle keeps its current value and the catch
                                // below decides whether to log.
                                PluginContext.Operations.SubmitChanges(session, PluginContext.Operations.GetDefaultCredentials());
                                // Moving past Attempts exits the loop and skips the sleep below.
                                cycle = Properties.Settings.Default.Attempts + 1;
                            }
                            else
                            {
                                break;
                            }
                        }
                        catch(Exception ex)
                        {
                            // Only the last failed attempt is logged. With Attempts 3, failures on
                            // attempts 1 and 2 are silent and each is followed by a sleep. A
                            // failure on attempt 3 is logged, and the loop then ends without
                            // sleeping.
                            if(cycle == Properties.Settings.Default.Attempts)
                            {
                                PluginContext.Log.Error($"DeliveryOrderChanged #{order.Number} has been failed: \n {ex.Message}");
                            }
                        }
                        if (cycle < Properties.Settings.Default.Attempts)
                        {
                            // Sleeps on this notification thread between attempts, delaying later
                            // delivery events.
                            System.Threading.Thread.Sleep(Properties.Settings.Default.AttemptTimeoutInMilliseconds);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Disposing the composite unsubscribes the handler from delivery change notifications.
        /// </summary>
        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
