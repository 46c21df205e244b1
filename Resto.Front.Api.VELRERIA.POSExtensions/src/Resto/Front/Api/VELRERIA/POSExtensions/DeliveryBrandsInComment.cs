/*
 * Builds a delivery comment that starts with the brand of the order's first item and records it on
 * the given edit session. The first text built is stored in the order's external data under
 * "BrandInDelcoComment", and later runs reuse that stored text instead of rebuilding it. All work
 * happens in the constructor, and nothing is submitted here. When the order already has a comment,
 * the text after the last marker is kept and either reordered or given an external number copied
 * from the comment.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.VELRERIA.POSExtensions.Properties;
using System.Linq;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    internal sealed class DeliveryBrandsInComment : IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// Precondition: the order must implement IDeliveryOrder, or the cast below throws
        /// InvalidCastException; with no brand found it returns before the comment is read.
        /// </summary>
        public DeliveryBrandsInComment(IOrder order, Editors.IEditSession ses)
        {
            var lap = new LapFramework();
            var brand = lap.GetFirstItemBrand(order);
            if (brand == null) { return; }
            string brandName = brand.Name;
            // A non-empty saved value takes precedence over a freshly built comment in both
            // branches below.
            string brandInDelcoComment = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "BrandInDelcoComment");
            var deliveryOrder = (IDeliveryOrder)order;
            string deliveryComment;

            if (string.IsNullOrEmpty(deliveryOrder.Comment))
            {
                if (string.IsNullOrEmpty(brandInDelcoComment))
                {
                    deliveryComment = brandName;
                }
                else
                {
                    deliveryComment = brandInDelcoComment;
                }

            }
            else
            {
                // Stops when the brand name already appears, so running again on an already
                // prefixed comment does not prefix it a second time.
                if (deliveryOrder.Comment.Contains(brandName)) { return; }
                if (!string.IsNullOrEmpty(brandInDelcoComment))
                {
                    deliveryComment = brandInDelcoComment;
                }
                else
                {

                    const string findTextAfter = "Deliverect comment: ";

                    // LastIndexOf picks the last occurrence of the marker, so only the text after
                    // it survives; without the marker the whole comment is kept behind the brand.
                    int startFrom = deliveryOrder.Comment.LastIndexOf(findTextAfter);
                    if (startFrom == -1)
                    {
                        deliveryComment = brandName + " - " + deliveryOrder.Comment;
                    }
                    else
                    {
                        startFrom += findTextAfter.Length;
                        string commentPart = deliveryOrder.Comment.Substring(startFrom);

                        // Case-insensitive word test. Example when it passes: a part "AB - note"
                        // has the separator at index 2, so the three characters of " - " are
                        // skipped, it becomes "note #AB." and the result is the brand plus " -
                        // note #AB.".
                        if (commentPart.ToLower().Contains("talabat"))
                        {
                            int firstSeparator = commentPart.IndexOf(" - ");
                            if (firstSeparator != -1)
                            {
                                string newPattern = " #" + commentPart.Substring(0, firstSeparator) + ".";
                                commentPart = commentPart.Substring(firstSeparator + 3) + newPattern;
                            }

                        }
                        else
                        {
                            // Copies the external number from " #" up to and including the first
                            // "." after it. With no " #", or no "." after it, nothing is copied.
                            int externalNumberStartChar = deliveryOrder.Comment.IndexOf(" #");
                            int externalNumberEndChar = externalNumberStartChar == -1 ? 0 : deliveryOrder.Comment.IndexOf(".", externalNumberStartChar) + 1;
                            if (externalNumberEndChar > 0)
                            {
                                // The search runs over the whole comment, not only the part after
                                // the marker. Example: a comment beginning "Info #77." gives start
                                // 4 and end 9, so " #77." is appended to the kept part.
                                string extNum = deliveryOrder.Comment.Substring(externalNumberStartChar, externalNumberEndChar - externalNumberStartChar);
                                commentPart += extNum;
                            }
                        }

                        deliveryComment = brandName + " - " + commentPart;
                            
                    }
                    
                }
            }

            if (string.IsNullOrEmpty(brandInDelcoComment))
            {
                // Saved only when nothing was stored yet, so the first built text stays fixed for
                // later runs.
                ses.AddOrderExternalData("BrandInDelcoComment", deliveryComment, false, order);
            }
            
            // Only recorded on the passed session; this class does not submit it.
            ses.ChangeDeliveryComment(deliveryComment, deliveryOrder);
            
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
