/*
 * When the payment screen is about to open, adds the discount comment to delivery orders if the
 * DiscountCommentForDeliveryOrders setting is on. The edit goes into a new session that is
 * submitted only if it holds changes. Any failure is logged together with the exception and
 * swallowed.
 */
using System;
using System.Reactive.Disposables;
using static Resto.Front.Api.VELRERIA.POSExtensions.Properties.Settings;

namespace Resto.Front.Api.VELRERIA.POSExtensions.Subscriptions
{
    sealed class NavigatingToPaymentScreen: IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public NavigatingToPaymentScreen(DiscountComment discountCommentFeature)
        {
            subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>
            {
                try
                {
                    var session = x.operations.CreateEditSession();

                    if (Default.DiscountCommentForDeliveryOrders)
                    {
                        discountCommentFeature.AddDiscountCommentForDeliveryOrder(x.viewManager, x.operations, x.order, session);
                    }
                    // The submit is skipped when the discount feature changed nothing.
                    if (session.HasChanges)
                    {
                        x.operations.SubmitChanges(session, x.operations.GetDefaultCredentials());
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"NavigatingToPaymentScreen order #{x.order.Number} has been failed", ex);
                }
            }));
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
