/*
 * Replaces a Deliverect delivery-charge product and a Deliverect comment product with copies from
 * the order's brand, all inside the constructor through the supplied edit session. For each list,
 * CheckDeliverectItemInOrder finds the product in the order, IsCorrectDeliverectItem compares its
 * top product group with the first item's brand, and LookingforCorrectDeliverectItem picks a
 * same-brand product from the list. ApplyChangesForOrder deletes the queued items and adds
 * replacements, carrying over the charge price and comment text. Nothing is subscribed, so Dispose
 * disposes an empty container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

using ElriRio.Extensions.Properties;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    internal sealed class DeliverectChargeAndComment : IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// Either list may be null to skip that kind of item; charge and comment are handled
        /// independently, so one can be replaced while the other stays.
        /// </summary>
        public DeliverectChargeAndComment(IOrder order, IEditSession ses, List<IProduct> deliverectDeliveryCharges, List<IProduct> deliverectComments)
        {
            IProduct correctChargeForAdding = null;
            IProduct correctCommentForAdding = null;
            IOrderRootItem currentChargeForDeletion = null;
            IOrderRootItem currentCommentForDeletion = null;

            if (deliverectDeliveryCharges != null)
            {
                IOrderRootItem currentChargeItemForDeletion = CheckDeliverectItemInOrder(order, deliverectDeliveryCharges);
                if (currentChargeItemForDeletion != null)
                {
                    if (!IsCorrectDeliverectItem(order, currentChargeItemForDeletion))
                    {
                        correctChargeForAdding = LookingforCorrectDeliverectItem(order, deliverectDeliveryCharges, currentChargeItemForDeletion);
                        // Queued for deletion only when a replacement was found, so the order
                        // never loses its charge.
                        if (correctChargeForAdding != null)
                            currentChargeForDeletion = currentChargeItemForDeletion;

                    }
                }
            }

            if( deliverectComments != null)
            {
                IOrderRootItem currentCommentItemForDeletion = CheckDeliverectItemInOrder(order, deliverectComments);
                if (currentCommentItemForDeletion != null)
                {
                    if (!IsCorrectDeliverectItem(order, currentCommentItemForDeletion))
                    {
                        correctCommentForAdding = LookingforCorrectDeliverectItem(order, deliverectComments, currentCommentItemForDeletion);
                        if (correctCommentForAdding != null)
                            currentCommentForDeletion = currentCommentItemForDeletion;
                    }
                }
            }

            // Changes are applied only when at least one item is queued, and each queued deletion
            // always has its replacement.
            if (currentChargeForDeletion != null || currentCommentForDeletion != null)
            {
                ApplyChangesForOrder(order, ses, correctChargeForAdding, correctCommentForAdding, currentChargeForDeletion, currentCommentForDeletion);
            }
        }
        /// <summary>
        /// Returns the first live order item whose product id matches a list entry, trying list
        /// entries in order, so an earlier list entry wins over an earlier order line; returns null
        /// when nothing matches.
        /// </summary>
        private IOrderRootItem CheckDeliverectItemInOrder(IOrder order, List<IProduct> deliverectItems)
        {
            foreach (IProduct deliverectItem in deliverectItems)
            {
                foreach (var item in order.Items.Where(x => !x.Deleted))
                {
                    try
                    {
                        // Items that are not IOrderProductItem, such as compound items, fail this
                        // cast and are skipped by the catch, as is any item whose product access
                        // throws.
                        var currentItem = (IOrderProductItem)item;
                        if (deliverectItem.Id == currentItem.Product.Id)
                        {
                            return item;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the item as correct when there is no brand to compare (GetFirstItemBrand returns
        /// null) or its product has no parent group; only a group-name mismatch returns false.
        /// </summary>
        private bool IsCorrectDeliverectItem(IOrder order, IOrderRootItem currentItem)
        {
            LapFramework lf = new LapFramework();
            IProductGroup firstItemBrand = lf.GetFirstItemBrand(order);

            if (firstItemBrand == null) //single-brand mode doesn't need to check the item brand
                return true;

            // This cast holds because CheckDeliverectItemInOrder only returns items that passed
            // the same cast.
            IOrderProductItem orderItem = (IOrderProductItem)currentItem;
            var parent = PluginContext.Operations.TryGetParentByProduct(orderItem.Product);
            if (parent != null) //It means item possitions in the assortment
            {

                var secondParent = PluginContext.Operations.TryGetParentByProductGroup(parent);
                IProductGroup grandParent;
                if (secondParent != null) //it means there is the dish composition structure
                {
                    IProductGroup thirdParent = null;
                    // Climbs to the topmost group, which is taken as the brand. Example: product
                    // in "Burgers" under "Brand A", nothing above: the loop ends at Brand A and
                    // that name is compared.
                    while (secondParent != null)
                    {
                        thirdParent = secondParent;
                        secondParent = PluginContext.Operations.TryGetParentByProductGroup(thirdParent);
                    }
                    grandParent = thirdParent;
                }
                else
                {
                    grandParent = parent;
                }

                if (grandParent.Name == firstItemBrand.Name)
                {
                    return true;
                }
                return false;
            }
            else
            {
                // A product outside any group is reported to the user and the log, yet counted as
                // correct, so it stays in the order.
                PluginContext.Operations.AddErrorMessage(orderItem.Product.Name + " is not belong to any brand. Write to support about that.", "LapPlugin");
                PluginContext.Log.Error(orderItem.Product.Name + " is not belong to any brand. All multi-brands must contain groups for each brand");
                return true;
            }
        }

        /// <summary>
        /// Returns the first list product whose top group name equals the first item's brand, or
        /// null after reporting when none matches; the wrong item itself is in the list but is
        /// skipped because its top group differs.
        /// </summary>
        private IProduct LookingforCorrectDeliverectItem(IOrder order, List<IProduct> deliverectItems, IOrderRootItem currentItem)
        {
            LapFramework lf = new LapFramework();
            IProductGroup firstItemBrand = lf.GetFirstItemBrand(order);

            if (firstItemBrand == null) //single-brand mode doesn't need to check the item brand
                return null;

            foreach (IProduct item in deliverectItems)
            {
                var parent = PluginContext.Operations.TryGetParentByProduct(item);
                if (parent != null) //It means item possitions in the assortment
                {

                    var secondParent = PluginContext.Operations.TryGetParentByProductGroup(parent);
                    IProductGroup grandParent;
                    if (secondParent != null) //it means there is the dish composition structure
                    {
                        IProductGroup thirdParent = null;
                        while (secondParent != null)
                        {
                            thirdParent = secondParent;
                            secondParent = PluginContext.Operations.TryGetParentByProductGroup(thirdParent);
                        }
                        grandParent = thirdParent;
                    }
                    else
                    {
                        grandParent = parent;
                    }

                    if (grandParent.Name != firstItemBrand.Name)
                        continue;

                    return item;
                }
                else
                {
                    // Ungrouped products are reported and skipped, and the search goes on.
                    PluginContext.Operations.AddErrorMessage(item.Name + " is not belong to any brand. Write to support about that.", "LapPlugin");
                    PluginContext.Log.Error(item.Name + " is not belong to any brand. All multi-brands must contain groups for each brand");
                }
            }

            IOrderProductItem orderItem = (IOrderProductItem)currentItem;
            PluginContext.Operations.AddErrorMessage("Correct Deliverect item is not found. Please write to support about that", "LapPlugin");
            PluginContext.Log.Error("Open order no." + order.Number + ", find first item and check its brand. Then find Deliverect item " + orderItem.Product.Name + " and check it too.");
            return null;
        }

        private void ApplyChangesForOrder(IOrder order, IEditSession ses, IProduct correctChargeForAdding, IProduct correctCommentForAdding, IOrderRootItem currentChargeForDeletion, IOrderRootItem currentCommentForDeletion)
        {
            decimal price = 0;
            IOrderCookingItemComment comment = null;
            // The removal type is found by exact name from DeletionTypeName; with no match it is
            // null and is still passed to WriteoffOptions.Auto.
            IRemovalType removalType = PluginContext.Operations.GetActiveRemovalTypes().FirstOrDefault(x => x.Name == Properties.Settings.Default.DeletionTypeName);
            List<IOrderRootItem> itemsForDeletion = new List<IOrderRootItem>();
            if (currentChargeForDeletion != null)
            {
                itemsForDeletion.Add(currentChargeForDeletion);
                // The old charge's price is reused for the replacement, so the amount stays the
                // same: a 3.50 charge from the wrong brand becomes the right-brand product at
                // 3.50.
                price = ((IOrderProductItem)currentChargeForDeletion).Price;
            }
            if (currentCommentForDeletion != null)
            {
                // Only the comment text is carried over; the old item is deleted regardless.
                comment = ((IOrderProductItem)currentCommentForDeletion).Comment;
                itemsForDeletion.Add(currentCommentForDeletion);
            }

            // Both wrong items go into one deletion call, before any replacement is added.
            ses.DeletePrintedOrderItems(Properties.Settings.Default.DeliverectDeletionComment, WriteoffOptions.Auto(removalType), order, itemsForDeletion);
            if (correctChargeForAdding != null)
            {
                ses.AddOrderProductItem(1, correctChargeForAdding, order, order.Guests.First(), null, (OrderItemCourse)(-1), price);
            }

            // A comment replacement is added only when the old comment item had a comment; if it
            // had none, the old item is still deleted and nothing replaces it.
            if (correctCommentForAdding != null && comment != null)
            {
                // Added at price 0 on the first guest, then given the copied comment text.
                var updatedDealItemWithComments = ses.AddOrderProductItem(1, correctCommentForAdding, order, order.Guests.First(), null, (OrderItemCourse)(-1), 0);
                ses.ChangeOrderItemComment(comment.Comment, order, updatedDealItemWithComments);
            }
        }
        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
