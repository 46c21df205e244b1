/*
 * Adds discount comments to dine-in orders as they change, but only while the order edit screen is
 * shown and EnableDiscountComment is on. The last screen from ScreenChanged is kept in a field and
 * read by the OrderChanged handler. Which screen counts therefore depends on the screen
 * notifications that have arrived so far. Errors are logged by message and swallowed.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.UI;
using static Resto.Front.Api.VELRERIA.POSExtensions.Properties.Settings;

namespace Resto.Front.Api.VELRERIA.POSExtensions.Subscriptions
{
    sealed class OrderChanged: IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        /// <summary>
        /// Null until the first ScreenChanged event; order changes before that never get a comment.
        /// </summary>
        private IScreen currentScreen;

        public OrderChanged(DiscountComment discountCommentFeature)
        {
            subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(screen =>
            {
                currentScreen = screen;
            }));
            subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(orderEntity =>
            {
                var order = orderEntity.Entity;
                // Any non-null order type other than Common counts as delivery; orders with no
                // type count as dine-in.
                var isDelivery = order.OrderType != null && order.OrderType.OrderServiceType != OrderServiceTypes.Common;

                try
                {
                    // Для доставок добавление комментария к скидке происходит в методе DiscountComment.AddDiscountCommentForDeliveryOrder
                    if (!isDelivery && (currentScreen is IOrderEditScreen) && Default.EnableDiscountComment)
                    {
                        discountCommentFeature.AddDiscountCommentForDineInOrder(order);
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"OrderChanged #{order.Number} has been failed: \n {ex.Message}");
                }
            }));
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
