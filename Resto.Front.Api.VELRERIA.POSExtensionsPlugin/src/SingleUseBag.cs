using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Properties;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    /// <summary>
    /// Offers to add single-use bags when a bill is printed or when the payment screen opens, and
    /// only while the order is New.
    /// </summary>
    internal sealed class SingleUseBag : IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        public SingleUseBag(List<IProduct> bagItems, List<string> orderSources)
        {
            subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(x =>
            {
                // Only New orders are handled, so the prompt cannot appear again once an order has
                // moved on.
                if (x.Item1.Status.ToString() != "New")
                {
                    return;
                }

                //Код ниже сделан только для доставочников, т.к. те НЕ МОГУТ подтверждать открытый заказ.
                //Сделано для/ того, чтобы бэг добавлялся тогда, когда доставочник выходит на экран оплаты,
                //т.е. таблица еще не удалена, заказ еще открыт и пакет может быть добавлен
                //Рест почему-то в этот момент не дает добавить доп пункт, хотя другие сценарии это позволяют

                if (x.Item1.OrderType != null)
                {
                    // The bill handler skips DeliveryByClient orders, while the payment-screen
                    // handler skips DeliveryByCourier orders, so each of the two delivery kinds is
                    // asked in only one of the two events.
                    if (x.Item1.OrderType.OrderServiceType.ToString() == "DeliveryByClient")
                    {
                        // If DELCO by client then we SKIP because bag will be not added
                        return;
                    }
                    if (x.Item1.OrderType.OrderServiceType.ToString() == "Common")
                    {
                        // If Common/Fast order based on the away tables then we SKIP because bag will be not added
                        if (x.Item1.Tables.First().RestaurantSection.Name.ToLower().Contains("away") == false)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    if (x.Item1.Tables.First().RestaurantSection.Name.ToLower().Contains("away") == false)
                    {
                        // If DELCO by client then we SKIP because bag will be not added
                        // because there are no OrderServiceType at all
                        return;
                    }
                }

                // Выполняем проверку только тех заказов, которые в конфиге trackedOrderSources
                if (x.Item1.OriginName != null)
                {
                    bool allowToTrack = false;

                    foreach (var source in orderSources)
                    {
                        if (source == x.Item1.OriginName)
                        {
                            allowToTrack = true;
                            break;
                        }
                    }

                    if (allowToTrack == false)
                    {
                        PluginContext.Log.Info("Order Source \"" + x.Item1.OriginName + "\" is not allowed for SU Bag adding");
                        return;
                    }
                }

                // When a non-deleted bag item is already in the order, no prompt is shown, so
                // repeated events do not add the bag twice.
                if (CheckingSingleUseBag(x.Item1, bagItems))
                {
                    return;
                }

                int singleUseBagAmount = AskingAboutSingleUseBag(x.Item4);

                // Cancel clicking
                try
                {
                    // This value is the sentinel returned for a closed dialog; the exception is
                    // logged and then thrown again, which cancels the operation that raised the
                    // event.
                    if (singleUseBagAmount == 228420)
                    {
                        throw new OperationCanceledException();
                    }
                }
                catch (OperationCanceledException e)
                {
                    PluginContext.Log.Error("Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                    throw e;
                }

                // If menu item FOR SU BAG is in the config but back dialog value is 0, then skip
                if (singleUseBagAmount != 0)
                {
                    AddingSingleUseBag(x.Item1, x.Item3, singleUseBagAmount, bagItems);
                }
            }));

            subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>
            {
                if (x.Item1.Status.ToString() != "New")
                {
                    return;
                }

                //Код ниже сделан только для доставочников, т.к. те НЕ МОГУТ подтверждать открытый заказ.
                //Сделано для/ того, чтобы бэг добавлялся тогда, когда доставочник выходит на экран оплаты,
                //т.е. таблица еще не удалена, заказ еще открыт и пакет может быть добавлен
                //Рест почему-то в этот момент не дает добавить доп пункт, хотя другие сценарии это позволяют

                if (x.Item1.OrderType != null)
                {
                    if (x.Item1.OrderType.OrderServiceType.ToString() == "DeliveryByCourier")
                    {
                        // If DELCO by courier then we SKIP because bag will be not added
                        return;
                    }
                    if (x.Item1.OrderType.OrderServiceType.ToString() == "Common")
                    {
                        // If Common/Fast order based on the away tables then we SKIP because bag will be not added
                        if (x.Item1.Tables.First().RestaurantSection.Name.ToLower().Contains("away") == false)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    if (x.Item1.Tables.First().RestaurantSection.Name.ToLower().Contains("away") == false)
                    {
                        // If DELCO by client then we SKIP because bag will be not added
                        // because there are no OrderServiceType at all
                        return;
                    }
                }

                // Выполняем проверку только тех заказов, которые в конфиге trackedOrderSources
                if (x.Item1.OriginName != null)
                {
                    bool allowToTrack = false;

                    foreach (var source in orderSources)
                    {
                        if (source == x.Item1.OriginName)
                        {
                            allowToTrack = true;
                            break;
                        }
                    }

                    if (allowToTrack == false)
                    {
                        PluginContext.Log.Info("Order Source \"" + x.Item1.OriginName + "\" is not allowed for SU Bag adding");
                        return;
                    }
                }

                if (CheckingSingleUseBag(x.Item1, bagItems))
                {
                    return;
                }

                int singleUseBagAmount = AskingAboutSingleUseBag(x.Item4);

                // Cancel clicking
                try
                {
                    if (singleUseBagAmount == 228420)
                    {
                        throw new OperationCanceledException();
                    }
                }
                catch (OperationCanceledException e)
                {
                    PluginContext.Log.Error("Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                    throw e;
                }

                // If menu item FOR SU BAG is in the config but back dialog value is 0, then skip
                if (singleUseBagAmount != 0)
                {
                    AddingSingleUseBag(x.Item1, x.Item3, singleUseBagAmount, bagItems);
                }
            }));
        }

        /// <summary>
        /// Returns true if any non-deleted order item is one of the bag products. Items that are
        /// not product items make the cast throw, and that exception is ignored.
        /// </summary>
        private bool CheckingSingleUseBag(IOrder order, List<IProduct> bagItems)
        {
            foreach (var bag in bagItems)
            {
                foreach (var item in order.Items.Where(x => !x.Deleted))
                {
                    try
                    {
                        IOrderProductItem? productItem = (IOrderProductItem?)item;

                        if (bag.Id == productItem.Product.Id)
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return false;
        }

        private int AskingAboutSingleUseBag(IViewManager vm)
        {
            // A single row with a default of 1 and a range of 0 to 99.
            var @params = new List<ValueTuple<string, int, int, int>>
            {
                new ValueTuple<string, int, int, int>("Single-use bag", 1, 0, 99),
            };
            var quantities = vm.ShowQuantityChangerPopup("How many single-use bags are you going to add to the order?", "Specify singe-use bags amount", 0, 99, @params, null, null);
            // A null result means the popup was closed; it is mapped to the sentinel that the
            // callers treat as a cancel.
            if (quantities == null)
                return 228420;
            return quantities.First();
        }

        /// <summary>
        /// Adds qty bags to the first guest, retrying up to Attempts times and sleeping between
        /// tries; only the last failure is logged and shown.
        /// </summary>
        private void AddingSingleUseBag(IOrder order, IOperationService os, int qty, List<IProduct> bagItems)
        {
            if (Settings.Default.SingleUseBagMultiBrand == false)
            {
                // In single-brand mode only the first configured bag is used, and only
                // ArgumentNullException is retried; any other exception escapes.
                for (int i = 0; i < Settings.Default.Attempts; i++)
                {
                    try
                    {
                        os.AddOrderProductItem(qty, bagItems.First(), order, order.Guests.First(), null, os.GetDefaultCredentials());
                        break;

                    }
                    catch (ArgumentNullException e)
                    {
                        if (i == Settings.Default.Attempts - 1)
                        {
                            PluginContext.Log.Error("Single-use bag adding Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                            PluginContext.Operations.AddErrorMessage("Lap.Extensions - " + e.Message, "LapPlugin");
                        }
                        else
                        {
                            Thread.Sleep(Settings.Default.AttemptTimeoutInMilliseconds);
                        }
                    }
                }
            }
            else
            {
                LapFramework lf = new LapFramework();
                // The bag's brand must match the brand of the order's first item; without a brand,
                // nothing is added.
                IProductGroup? orderBrand = lf.GetFirstItemBrand(order);

                if (orderBrand == null)
                    return;

                IProduct? FinalBag = null;

                foreach (var bag in bagItems)
                {
                    IProductGroup? parent_Product_Group = os.TryGetParentByProduct(bag);

                    if (parent_Product_Group != null)
                    {
                        IProductGroup? grandparent_Product_Group = os.TryGetParentByProductGroup(parent_Product_Group);

                        IProductGroup? bigGrandparent_Product_Group;

                        // Walks up to the top product group; for example bag, then group A, then
                        // group B with no parent, gives B as the brand.
                        if (grandparent_Product_Group == null)
                        {
                            bigGrandparent_Product_Group = parent_Product_Group;
                        }
                        else
                        {
                            IProductGroup? temp = null;

                            while (grandparent_Product_Group != null)
                            {
                                temp = grandparent_Product_Group;
                                grandparent_Product_Group = os.TryGetParentByProductGroup(temp);
                            }

                            bigGrandparent_Product_Group = temp;
                        }

                        // Brands are compared by name, not by id.
                        if ((bigGrandparent_Product_Group.Name == orderBrand.Name) == false)
                        {
                            continue;
                        }

                        FinalBag = bag;
                        break;
                    }
                    else
                    {
                        // A bag with no parent group stops the whole search, even if a later bag
                        // would have matched.
                        PluginContext.Operations.AddErrorMessage(bag.Name + " is not belong to any brand. Write to support about that.", "LapPlugin");
                        PluginContext.Log.Error(bag.Name + " is not belong to any brand. All multi-brands must contain groups for each brand");
                        return;
                    }
                }

                if (FinalBag == null)
                {
                    PluginContext.Operations.AddErrorMessage("The bag is not found. Please write to support about that", "LapPlugin");
                    PluginContext.Log.Error("FinalBag == null. Open order no." + order.Number + ", find first item and check its brand. Then find a bag for this brand and check it also.");
                    return;
                }

                for (int i = 0; i < Settings.Default.Attempts; i++)
                {
                    try
                    {
                        os.AddOrderProductItem(qty, FinalBag, order, order.Guests.First(), null, os.GetDefaultCredentials());
                        break;
                    }
                    catch (Exception e)
                    {
                        if (i == Settings.Default.Attempts - 1)
                        {
                            PluginContext.Log.Error("Single-use bag adding Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                            PluginContext.Operations.AddErrorMessage("Lap.Extensions - " + e.Message, "LapPlugin");
                        }
                        else
                        {
                            Thread.Sleep(Settings.Default.AttemptTimeoutInMilliseconds);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    } // Single-Use Bag end
}
