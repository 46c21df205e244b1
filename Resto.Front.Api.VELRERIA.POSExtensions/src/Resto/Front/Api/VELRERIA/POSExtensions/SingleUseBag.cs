/*
 * Adds single-use bag products to qualifying orders through two front notifications: one fires
 * before the bill is printed and one before the payment screen opens. Both handlers run nearly the
 * same filter chain. A new order must fit the service type and section rules, come from an allowed
 * origin and hold no bag yet. The cashier is then asked for a quantity, and that many bags are
 * added through the operation service with retries. With the multi-brand setting on, the bag whose
 * root product group is named like the order's brand is chosen; otherwise the first listed bag is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    sealed class SingleUseBag : IDisposable
    {
        /// <summary>
        /// Holds both notification subscriptions so Dispose can end them together; until then each
        /// handler runs for every matching event.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// bagItems lists the bag products; when multi-brand is off only its first entry is ever
        /// added. orderSources lists the origin names accepted for orders that carry an OriginName.
        /// </summary>
        public SingleUseBag(List<IProduct> bagItems, List<string> orderSources)
        {
            subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(x =>{
                // Only orders whose status text is "New" are handled.
                if(x.order.Status.ToString() != "New")
                {
                    return;
                }
                // Orders of the DeliveryByClient service type are skipped. Other non-Common types
                // pass both branches below and go straight to the origin check.
                if (x.order.OrderType != null && x.order.OrderType.OrderServiceType.ToString() == "DeliveryByClient")
                {
                    return;
                }
                else if (x.order.OrderType == null && !x.order.Tables.First().RestaurantSection.Name.ToLower().Contains("away"))
                {
                    return;
                }
                /*if order type is common, but order was created not by using ""Away"" button*/
                else if (x.order.OrderType != null && x.order.OrderType.OrderServiceType.ToString() == "Common" && !x.order.Tables.First().RestaurantSection.Name.ToLower().Contains("away"))
                {
                    return;
                }
                // A null origin passes unchecked. A set origin must equal an entry of orderSources
                // exactly, case included, or the order is logged and skipped; origin "Kiosk"
                // against a list holding only "kiosk" is rejected.
                if (x.order.OriginName != null)
                {
                    bool allowToTrack = false;
                    foreach(var source in orderSources)
                    {
                        if (source == x.order.OriginName)
                        {
                            allowToTrack = true;
                            break;
                        }
                    }
                    if (!allowToTrack)
                    {
                        PluginContext.Log.Info($"Order Source \"{x.order.OriginName}\" is not allowed for SU Bag adding");
                        return;
                    }
                }
                // If a bag is already on the order, nothing is asked. Once a bag has been added
                // here, this check also keeps the payment-screen handler from prompting again.
                if (CheckingSingleUseBag(x.order, bagItems))
                {
                    return;
                }
                // A null popup result comes back as 228420. That value is turned into
                // OperationCanceledException, logged and rethrown out of the handler.
                var qty = AskingAboutSingleUseBag(x.viewManager);
                try
                {
                    if (qty == 228420)
                        throw new OperationCanceledException();
                }
                catch (OperationCanceledException exc)
                {
                    PluginContext.Log.Error("Some issue occured: \n " + exc.Message + " \n" + exc.StackTrace);
                    throw exc;
                }
                // A quantity of 0 leaves the order unchanged; the cashier will be asked again at
                // the next notification.
                if(qty != 0)
                    AddingSingleUseBag(x.order, x.operations, qty, bagItems);
            }));
            subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>
            {
                // Same filter chain as the bill handler, run when the payment screen is about to
                // open.
                if (x.order.Status.ToString() != "New")
                {
                    return;
                }
                // Here DeliveryByCourier orders are the ones skipped. DeliveryByClient orders are
                // not Common, so they go on to the origin check.
                if (x.order.OrderType != null && x.order.OrderType.OrderServiceType.ToString() == "DeliveryByCourier")
                {
                    return;
                }
                else if (x.order.OrderType == null && !x.order.Tables.First().RestaurantSection.Name.ToLower().Contains("away"))
                {
                    return;
                }
                else if (x.order.OrderType != null && x.order.OrderType.OrderServiceType.ToString() == "Common" && !x.order.Tables.First().RestaurantSection.Name.ToLower().Contains("away"))
                {
                    return;
                }
                if (x.order.OriginName != null)
                {
                    bool allowToTrack = false;
                    foreach (var source in orderSources)
                    {
                        if (source == x.order.OriginName)
                        {
                            allowToTrack = true;
                            break;
                        }
                    }
                    if (!allowToTrack)
                    {
                        PluginContext.Log.Info($"Order Source \"{x.order.OriginName}\" is not allowed for SU Bag adding");
                        return;
                    }
                }
                // A bag added at bill time is found here, so no second bag is offered.
                if (CheckingSingleUseBag(x.order, bagItems))
                {
                    return;
                }
                var qty = AskingAboutSingleUseBag(x.viewManager);
                try
                {
                    if (qty == 228420)
                        throw new OperationCanceledException();
                }
                catch (OperationCanceledException exc)
                {
                    PluginContext.Log.Error("Some issue occured: \n " + exc.Message + " \n" + exc.StackTrace);
                    throw exc;
                }
                if (qty != 0)
                    AddingSingleUseBag(x.order, x.operations, qty, bagItems);
            }));
        }

        /// <summary>
        /// Returns true as soon as any bag's Id matches the product of a non-deleted line. Lines
        /// that are not IOrderProductItem throw on the cast and are passed over by the empty catch.
        /// An empty bagItems list or an order with no product lines returns false.
        /// </summary>
        bool CheckingSingleUseBag(IOrder order, List<IProduct> bagItems)
        {
            foreach (var bag in bagItems)
            {
                foreach (var item in order.Items.Where(x => !x.Deleted))
                {
                    try
                    {
                        var productItem = (IOrderProductItem)item;
                        if (bag.Id == productItem.Product.Id)
                        {
                            return true;
                        }
                    }
                    catch (Exception) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Shows a quantity popup with one row from 0 to 99 in steps of 1 and returns its first
        /// value. A null result maps to 228420, which both handlers treat as cancellation.
        /// </summary>
        int AskingAboutSingleUseBag(IViewManager vm)
        {
            var data = new List<(string Name, int Step, int MinValue, int MaxValue)> { ("Single-use bag", 1, 0, 99) };
            var quantities = vm.ShowQuantityChangerPopup("How many single-use bags are you going to add to the order?", "Specify singe-use bags amount", 0, 99, data);
            if (quantities == null)
            {
                return 228420;
            }
            return quantities.First();
        }

        /// <summary>
        /// Adds qty bags for the order's first guest, trying up to Attempts times with an
        /// AttemptTimeoutInMilliseconds sleep between tries. Success sets i past Attempts, which
        /// ends the loop and skips the sleep. The error is logged and shown only after the last
        /// failed try. With Attempts = 3 and every call failing, the order is: try 1, sleep, try 2,
        /// sleep, try 3, report. With Attempts = 0 nothing is added.
        /// </summary>
        void AddingSingleUseBag(IOrder order, IOperationService os, int qty, List<IProduct> bagItems)
        {
            var i = 0;
            // Without multi-brand, bagItems.First() is the bag that gets added.
            if (!Properties.Settings.Default.SingleUseBagMultiBrand)
            {
                while (i < Properties.Settings.Default.Attempts)
                {
                    i++;
                    try
                    {
                        os.AddOrderProductItem(qty, bagItems.First(), order, order.Guests.First(), null,
                        os.GetDefaultCredentials());
                        i = Properties.Settings.Default.Attempts + 1;
                    }
                    catch (Exception e)
                    {
                        if (i == Properties.Settings.Default.Attempts)
                        {
                            PluginContext.Log.Error("Single-use bag adding Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                            PluginContext.Operations.AddErrorMessage("Lap.Extensions - " + e.Message, "LapPlugin");
                        }
                    }
                    if (i < Properties.Settings.Default.Attempts)
                    {
                        System.Threading.Thread.Sleep(Properties.Settings.Default.AttemptTimeoutInMilliseconds);
                    }
                }
            }
            else
            {
                LapFramework lf = new LapFramework();
                // The brand is taken from the order's first item; with no brand the method returns
                // and no bag is added.
                var brand = lf.GetFirstItemBrand(order);
                if (brand == null)
                {
                    return;
                }
                IProduct FinalBag = null;
                // Bags are checked in list order, and the first whose root group name equals the
                // brand name is chosen. A bag with no parent group ends the whole search with an
                // error, even if a later bag would have matched.
                foreach (var bag in bagItems)
                {
                    var bag_group = os.TryGetParentByProduct(bag);
                    if (bag_group != null)
                    {
                        var bag_parent_group = os.TryGetParentByProductGroup(bag_group);
                        IProductGroup root_parent_group;
                        if(bag_parent_group != null)
                        {
                            IProductGroup topParent = null;
                            // Climbs group parents until none is left, so topParent ends at the root
                            // group. For example, bag → "Bags" → "BrandX" yields "BrandX".
                            while (bag_parent_group != null)
                            {
                                topParent = bag_parent_group;
                                bag_parent_group = os.TryGetParentByProductGroup(topParent);
                            }
                            root_parent_group = topParent;
                        }
                        else
                        {
                            // A group with no parent is itself treated as the root group compared
                            // against the brand.
                            root_parent_group = bag_group;
                        }
                        if (root_parent_group.Name == brand.Name)
                        {
                            FinalBag = bag;
                            break;
                        }
                    }
                    else
                    {
                        PluginContext.Operations.AddErrorMessage(bag.Name + " is not belong to any brand. Write to support about that.", "LapPlugin");
                        PluginContext.Log.Error(bag.Name + " is not belong to any brand. All multi-brands must contain groups for each brand");
                        return;
                    }
                }
                // No bag matched the brand, so the cashier sees an error and the order is left
                // without a bag.
                if(FinalBag == null)
                {
                    PluginContext.Operations.AddErrorMessage("The bag is not found. Please write to support about that", "LapPlugin");
                    PluginContext.Log.Error($"FinalBag == null. Open order no.{order.Number}, find first item and check its brand. Then find a bag for this brand and check it also.");
                    return;
                }
                // Same retry loop as the single-brand branch, using the matched bag.
                while (i < Properties.Settings.Default.Attempts)
                {
                    i++;
                    try
                    {
                        os.AddOrderProductItem(qty, FinalBag, order, order.Guests.First(), null,
                        os.GetDefaultCredentials());
                        i = Properties.Settings.Default.Attempts + 1;
                    }
                    catch (Exception e)
                    {
                        if (i == Properties.Settings.Default.Attempts)
                        {
                            PluginContext.Log.Error("Single-use bag adding Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                            PluginContext.Operations.AddErrorMessage("Lap.Extensions - " + e.Message, "LapPlugin");
                        }
                    }
                    if (i < Properties.Settings.Default.Attempts)
                    {
                        System.Threading.Thread.Sleep(Properties.Settings.Default.AttemptTimeoutInMilliseconds);
                    }
                }
            }
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }

    }
}
