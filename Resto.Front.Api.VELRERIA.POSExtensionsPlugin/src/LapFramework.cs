/*
 * Shared helpers for the plugin's features: finding menu products by category, splitting
 * comma-separated settings into lists, finding the brand of an order's first item, and matching
 * and naming payments. The brand is taken to be the top-most product group above the first
 * non-deleted item's product, found by walking the front API's parent lookups. The static payment
 * helpers work as a pair: FillMatchingPayments picks the payments, and GetPaymentTypeDisplayName
 * gives each one a unique name through a counter dictionary that the caller keeps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Properties;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    class LapFramework
    {
        public List<IProduct> GetItemsByCategoryName(string configField)
        {
            List<IProduct> appropriateProducts = new List<IProduct>();

            var currentMenu = PluginContext.Operations.GetActiveProducts();            
                        
            foreach (var item in currentMenu)
            {
                // The category name is lowered before the Contains test, so configField matches
                // only when given in lower case; products without a category are skipped.
                if (item.Category != null && item.Category.Name.ToLower().Contains(configField))
                    appropriateProducts.Add(item);
            }
            
            return appropriateProducts;
        }

        public List<String> ParseConfigStringToList(string configFieldValue, string listName)
        {
            List<String> resultList = new List<String>();

            // An empty value logs an error and returns null rather than an empty list, so callers
            // must check for null.
            if (configFieldValue.Length == 0)
            {
                PluginContext.Log.Error(listName + " config field is empty");
                return null;
            }

            // comma holds the last separator found, and each pass searches from one past it. For
            // "a, b,c" the commas at 1 and 4 give "a" and "b" (trimmed), then "c" from the tail,
            // and the list is returned when no comma remains.
            int comma = 0;
            while (comma != -1)
            {
                int prevComma = comma;
                comma = configFieldValue.IndexOf(',', (prevComma + 1));                
                if (comma == -1)
                {
                    if (resultList.Count == 0)
                    {
                        resultList.Add(configFieldValue.Trim());
                        // The log label is listName lowered, without its last character:
                        // "Payments" gives "payment".
                        PluginContext.Log.Info("Config " + listName.ToLower().Substring(0, listName.Length - 1) + " - \"" + configFieldValue.Trim() + "\"");
                    }
                    else
                    {
                        resultList.Add(configFieldValue.Substring(prevComma + 1, configFieldValue.Length - prevComma - 1).Trim());
                        PluginContext.Log.Info("Config " + listName.ToLower().Substring(0, listName.Length - 1) + " - \"" + configFieldValue.Substring(prevComma + 1, configFieldValue.Length - prevComma - 1).Trim() + "\"");
                    }
                    return resultList;
                }
                if (resultList.Count == 0)
                {
                    resultList.Add(configFieldValue.Substring(0, comma).Trim());
                    PluginContext.Log.Info("Config " + listName.ToLower().Substring(0, listName.Length - 1) + " - \"" + configFieldValue.Substring(0, comma).Trim() + "\"");
                }
                else
                {
                    resultList.Add(configFieldValue.Substring(prevComma + 1, comma - prevComma - 1).Trim());
                    PluginContext.Log.Info("Config " + listName.ToLower().Substring(0, listName.Length - 1) + " - \"" + configFieldValue.Substring(prevComma + 1, comma - prevComma - 1).Trim() + "\"");
                }
            }
            return resultList;            
        }        

        public IProductGroup GetFirstItemBrand(IOrder order)
        {
            IProductGroup brand = null;
            IProduct prod = null;
            // The order must hold at least one non-deleted item, since First throws otherwise. The
            // runtime type name picks out a compound item, whose primary component gives the
            // product.
            if (order.Items.Where(x => x.Deleted == false).First().GetType().Name == "OrderCompoundItem")
            {
                prod = ((IOrderCompoundItem)order.Items.Where(x => x.Deleted == false).First()).PrimaryComponent.Product;
            }
            else
            {
                // Any other item that is not a product item fails the cast; the failure is logged
                // and null is returned.
                try
                {
                    prod = ((IOrderProductItem)order.Items.Where(x => x.Deleted == false).First()).Product;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(string.Format("Cannot recognize first item in the order {0} \n{1} \n{2}",
                        order.Number, ex.Message, ex.StackTrace));
                    return null;
                }
            }

            // No group above the product means no brand: an error message is shown and logged, and
            // null is returned.
            var itemBrand = PluginContext.Operations.TryGetParentByProduct(prod);
            if (itemBrand != null)
            {
                // Climbs to the root group: for a product in "Burgers" under "BrandA", the loop
                // ends at "BrandA". A product whose group has no parent gets that group itself.
                var firstParent = PluginContext.Operations.TryGetParentByProductGroup(itemBrand);
                if (firstParent != null)
                {
                    IProductGroup topParent = null;
                    while (firstParent != null)
                    {
                        topParent = firstParent;
                        firstParent = PluginContext.Operations.TryGetParentByProductGroup(topParent);
                    }
                    brand = topParent;
                }
                else
                    brand = itemBrand;
            }
            else
            {
                PluginContext.Operations.AddErrorMessage($"{prod.Name} is not belong to any brand. Write to iiko support about that.", "LapPlugin");
                PluginContext.Log.Error($"{prod.Name} is not belong to any brand. All multi-brands must contain groups for each brand");
                return null;
            }

            return brand;
        }

        public static void FillMatchingPayments(IOrder order, List<string> paymentList, List<IPaymentItem> matchingPayments)
        {
            foreach (var payment in order.Payments)
            {
                string paymentTypeName = payment.Type.Name;
                foreach (var configPaymentTypeName in paymentList)
                {
                    // Case-insensitive match; the break adds each payment at most once, in the
                    // order's payment order.
                    if (configPaymentTypeName.ToLower() == paymentTypeName.ToLower())
                    {
                        matchingPayments.Add(payment);
                        break;
                    }
                }
            }
        }

        public static string GetPaymentTypeDisplayName(IPaymentItem payment, Dictionary<string, int> paymentTypeNameCounters)
        {
            string basePaymentTypeName = payment.Type.Name;
            // Counts each type as it is seen: the first "Cash" returns "Cash", the second "Cash
            // 2", the third "Cash 3".
            if (!paymentTypeNameCounters.ContainsKey(basePaymentTypeName))
                paymentTypeNameCounters[basePaymentTypeName] = 0;
            paymentTypeNameCounters[basePaymentTypeName]++;

            if (paymentTypeNameCounters[basePaymentTypeName] <= 1)
                return basePaymentTypeName;

            return $"{basePaymentTypeName} {paymentTypeNameCounters[basePaymentTypeName]}";
        }        
    }
}
