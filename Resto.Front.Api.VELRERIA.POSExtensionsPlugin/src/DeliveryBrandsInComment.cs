/*
 * Builds a delivery comment that starts with the brand of the order's first item and writes it
 * through the given edit session, which the caller supplies and submits. The first comment
 * computed for an order is saved in order external data under "BrandInDelcoComment" and reused on
 * later runs, so the text is built once and then restored. Nothing is written when the brand
 * cannot be found or the current comment already holds the brand name.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Properties;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    // adding brand name to delivery comment for lost or multiple brands delivery orders
    internal sealed class DeliveryBrandsInComment : IDisposable
    {
        /// <summary>
        /// Nothing is added to this set here; Dispose only disposes it.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public DeliveryBrandsInComment(IOrder order, IEditSession ses)
        {
            LapFramework lap = new LapFramework();
            // Null when the first item cannot be read or its product has no group;
            // GetFirstItemBrand has already logged that case.
            IProductGroup firstItemBrand = lap.GetFirstItemBrand(order);
            if (firstItemBrand == null)
                return;
            string FirstItemBrandName = firstItemBrand.Name;

            // Text saved by an earlier run; null or empty means this order has not been handled
            // yet.
            string oldCommentString = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "BrandInDelcoComment");
            // The cast throws for an order that is not a delivery order, so callers must pass one.
            IDeliveryOrder delOrder = (IDeliveryOrder)order;
            string newCommentString;
            if (String.IsNullOrEmpty(delOrder.Comment))
            {
                newCommentString = String.IsNullOrEmpty(oldCommentString) ? FirstItemBrandName : oldCommentString;              
            }
            else
            {
                
                    // A comment that already names the brand is left untouched and nothing is
                    // saved.
                    if (delOrder.Comment.Contains(FirstItemBrandName))
                        return;
                    if (!String.IsNullOrEmpty(oldCommentString))
                        newCommentString = oldCommentString;
                    else
                    {                        
                        String deliverect = "Deliverect comment: ";
                        if (delOrder.Comment.LastIndexOf(deliverect) == -1)
                            newCommentString = FirstItemBrandName + " - " + delOrder.Comment;
                        else
                        {
                            // Only the text after the last marker is kept; everything before it,
                            // the marker included, is dropped.
                            int firstIndex = delOrder.Comment.LastIndexOf(deliverect) + deliverect.Length;
                            string commentPart = delOrder.Comment.Substring(firstIndex);
                            if (commentPart.ToLower().Contains("talabat"))
                            {
                                // Moves the part before the first " - " to the end as a number
                                // tag: "A1 - note" becomes "note #A1.". Without " - " the text
                                // stays as it is.
                                int index = commentPart.IndexOf(" - ");
                                if (index != -1)
                                {
                                String newPattern = " #" + commentPart.Substring(0, index) + ".";
                                commentPart = commentPart.Substring(index + 3) + newPattern;
                                }
                            }
                            else
                            {
                                // Copies the span from the first " #" through the first "." after
                                // it, for example " #ABC123.", and appends it; without both,
                                // nothing is appended.
                                int first = delOrder.Comment.IndexOf(" #");
                                int last = first == -1 ? 0 : delOrder.Comment.IndexOf(".", first) + 1;
                                if (last > 0)
                                {
                                string extNum = delOrder.Comment.Substring(first, last - first);
                                commentPart += extNum;
                                }
                            }

                            newCommentString = FirstItemBrandName + " - " + commentPart;
                        }                    
                }
            }

            // Saving only on the first run keeps the stored text stable, so later runs restore it
            // instead of rebuilding from a comment that has changed since.
            if (String.IsNullOrEmpty(oldCommentString))
            {
                ses.AddOrderExternalData("BrandInDelcoComment", newCommentString, false, order);
            }

            ses.ChangeDeliveryComment(newCommentString, delOrder);
        }

        public void Dispose() => subscriptions.Dispose();
    }
}
