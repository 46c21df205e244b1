/*
 * Rejects an order that mixes products from different brands, both when it is billed and when it
 * moves to payment. Each handler decides whether the order qualifies and, with more than one item,
 * calls CheckingBrandsInOrder. That method takes the first item's brand from LapFramework and
 * compares the top product group of each later live item by name. A mismatch, or an item with no
 * group, shows an error popup and throws OperationCanceledException out of the handler.
 */
using ElriRio.Extensions.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.VELRERIA.POSExtensions;
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.UI;
using System.Linq;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    internal sealed class DeliveryBrandsChecker : IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public DeliveryBrandsChecker()
        {

            subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(x =>
            {
                if (x.Item1.OrderType == null)
                    return;
                else if (x.Item1.OrderType.OrderServiceType.ToString() == "Common")
                    return;
                     
                // Items.Count includes deleted items, so an order with one live and one deleted
                // item is still checked.
                if (x.Item1.Items.Count > 1)
                {
                    CheckingBrandsInOrder(x.Item1, x.Item3, x.Item4);
                }
            }));

            //Check the delivery brands when it just waiting for accepted
            subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>
            {
                // Checked unless the type is Common and the first table's section name lacks
                // "away"; with no type, only sections containing "away" are checked. For a
                // non-Common type the && short-circuits, so tables are not read.
                if (x.Item1.OrderType != null)
                {
                    if (x.Item1.OrderType.OrderServiceType.ToString() == "Common"
                   && !x.Item1.Tables.First().RestaurantSection.Name.ToLower().Contains("away"))
                        return;
                }
                else if (!x.Item1.Tables.First().RestaurantSection.Name.ToLower().Contains("away"))
                {
                    return;
                }

                if (x.Item1.Items.Count > 1)
                {
                    CheckingBrandsInOrder(x.Item1, x.Item3, x.Item4);
                }
            }));
        }

        /// <summary>
        /// Throws OperationCanceledException at the first problem; returns normally only when every
        /// later live item shares the first item's brand or is unreadable.
        /// </summary>
        private void CheckingBrandsInOrder(IOrder order, IOperationService os, IViewManager vm)
        {
            IProduct firstItem = null;

            // An order whose items are all deleted has nothing to check.
            if (!order.Items.Any(x => !x.Deleted))
                return;

            // Matching on the runtime class name picks compound items, whose product comes from
            // the primary component; other kinds go through a cast that only logs on failure,
            // leaving firstItem null.
            if (order.Items.Where(x => !x.Deleted).First().GetType().Name == "OrderCompoundItem")
            {
                firstItem = ((IOrderCompoundItem)order.Items.Where(x => !x.Deleted).First()).PrimaryComponent.Product;
            }
            else
            {
                try
                {
                    firstItem = ((IOrderProductItem)order.Items.Where(x => !x.Deleted).First()).Product;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error (string.Format("Cannot recognize first item in the order {0} \n{1} \n{2}", order.Number, e.Message, e.StackTrace));
                }
            }

            // firstItem is used only in the error text; the brand itself comes from
            // GetFirstItemBrand.
            LapFramework lf = new LapFramework();            
            IProductGroup firstItemBrand = lf.GetFirstItemBrand(order);

            if (firstItemBrand == null)
            {
                vm.ShowErrorPopup("There is the item \"" + firstItem?.Name + "\" which is not belong to any brand. \nChange this item to another one from the correct brand.", null);
                throw new OperationCanceledException();
            }

            // Skip(1) runs before the deleted filter, so it drops the first entry of Items even
            // when that entry is deleted, and the first live item is then compared too.
            foreach (IOrderRootItem item in order.Items.Skip(1).Where(item => !item.Deleted)) //skip first item as it is already in the firstItemBrand
            {

                IProductGroup parent = null;
                IProduct curProduct = null;

                if(item.GetType().Name == "OrderCompoundItem")
                {
                    curProduct = ((IOrderCompoundItem)item).PrimaryComponent.Product;                    
                }
                else
                {
                    try
                    {
                        curProduct = ((IOrderProductItem)item).Product;
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(string.Format("Cannot recognize an item in the order {0} \n{1} \n{2}", order.Number, e.Message, e.StackTrace));
                        // Items that cannot be read are logged and left unchecked rather than
                        // rejecting the order.
                        continue;
                    }
                }

                // Same climb as for the brand: the topmost group above the product is compared, by
                // name.
                var secondParent = os.TryGetParentByProduct(curProduct);
                if (secondParent != null)
                {
                    var thirdParent = os.TryGetParentByProductGroup(secondParent);
                    if (thirdParent != null) //it means there is the dish composition structure
                    {
                        IProductGroup fourthParent = null;
                        while (thirdParent != null)
                        {
                            fourthParent = thirdParent;
                            thirdParent = os.TryGetParentByProductGroup(fourthParent);
                        }
                        parent = fourthParent;
                    }
                    else
                    {
                        parent = secondParent;
                    }
                    if (parent.Name != firstItemBrand.Name)
                    {
                        
                        vm.ShowErrorPopup("There is the item \"" + curProduct.Name + "\" from \""+parent.Name+"\" brand. \nChange this item to another one from the correct brand. \nCorrect order brand is \""+ firstItemBrand.Name +"\"", null);
                        throw new OperationCanceledException();
                    }
                }
                else
                {
                    // An ungrouped product is reported in the notification area, the log and a
                    // popup, and the order is rejected.
                    PluginContext.Operations.AddErrorMessage(curProduct.Name + " is not belong to any brand. Write to support about that.", "LapPlugin");
                    PluginContext.Log.Error(curProduct.Name + " is not belong to any brand. All multi-brands must contain groups for each brand");
                    vm.ShowErrorPopup("There is the item \"" + curProduct.Name + "\" which is not belong to any brand. \nChange this item to another one from the correct brand. \nCorrect order brand is \"" + firstItemBrand.Name + "\"", null);
                    throw new OperationCanceledException();
                }
            }
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
