using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.VELRERIA.POSExtensions.Properties;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    /// <summary>
    /// Config parsing and assortment lookups shared by the features.
    /// </summary>
    class LapFramework
    {
        // получение всех активных товаров с категорией, названием которой является параметр конфигов
        public List<IProduct> GetItemsByCategoryName(string configField)
        {
            // Matching is a substring test against the lower-cased category name, so "bag" also
            // matches a category "paper bags". Callers must pass configField already lower-cased.
            List<IProduct> resultItems = new List<IProduct>();
            foreach (var item in PluginContext.Operations.GetActiveProducts())
            {
                if (item.Category != null && item.Category.Name.ToLower().Contains(configField))
                {
                    resultItems.Add(item);
                }
            }
            return resultItems;
        }

        /// <summary>
        /// A function that converts one string into a list. The function is used for parsing config fields, so it has an appropriate error log.
        /// </summary>
        /// <param name="configFieldValue">Need for testing for emptiness and also to get a value of the config field. Sample:\n --> "pizza,milk,banana"</param>
        /// <param name="listName">For correct error and warn log. Sample:\n --> "Discounts" </param>
        /// <returns>List, consists of configFieldValue parsed into pieces</returns>
        public List<string> ParseConfigStringToList(string configFieldValue, string listName)
        {
            // Rules: an empty field returns null, not an empty list. Items are trimmed but never
            // dropped, so "a,,b" yields "a", "", "b". For example, "pizza, milk" yields "pizza"
            // and "milk".
            List<string> resultList = new List<string>();
            if (configFieldValue.Length == 0)
            {
                PluginContext.Log.Error(listName + " config field is empty");
                return null;
            }

            for (int start = 0, i; start != -1; start = i)
            {
                // The search starts at start + 1, so a comma at index 0 is taken as part of the
                // first element.
                i = configFieldValue.IndexOf(',', start + 1);
                if (i == -1) // the last element
                {
                    if (resultList.Count == 0) // if it's only one element
                    {
                        resultList.Add(configFieldValue.Trim());
                        // The log label drops the last character of listName, for example
                        // "Discounts" becomes "discount".
                        PluginContext.Log.Info("Config " + listName.ToLower().Substring(0, listName.Length - 1) + " - \"" + configFieldValue.Trim() + "\"");
                    }
                    else
                    {
                        resultList.Add(configFieldValue.Substring(start + 1, configFieldValue.Length - start - 1).Trim());
                        PluginContext.Log.Info("Config " + listName.ToLower().Substring(0, listName.Length - 1) + " - \"" + configFieldValue.Substring(start + 1, configFieldValue.Length - start - 1).Trim() + "\"");
                    }
                    break;
                }
                else
                {
                    if (resultList.Count == 0)
                    {
                        resultList.Add(configFieldValue.Substring(0, i).Trim());
                        PluginContext.Log.Info("Config " + listName.ToLower().Substring(0, listName.Length - 1) + " - \"" + configFieldValue.Substring(0, i).Trim() + "\"");
                    }
                    else
                    {
                        resultList.Add(configFieldValue.Substring(start + 1, i - start - 1).Trim());
                        PluginContext.Log.Info("Config " + listName.ToLower().Substring(0, listName.Length - 1) + " - \"" + configFieldValue.Substring(start + 1, i - start - 1).Trim() + "\"");
                    }
                }
            }
            return resultList;
        }
        


        /// <summary>
        /// (multi-brands)
        /// Finding the brand of order.
        /// </summary>
        /// <param name="order">Current order.</param>
        /// <returns>IProductGroup object if the order has a brand. NULL if the order has no brand</returns>
        public IProductGroup GetFirstItemBrand(IOrder order)
        {
            IProductGroup brand = null;
            IProduct firstOrderItem = null;

            // The first non-deleted item decides the brand. First() throws when every item is
            // deleted or the order is empty.
            if (order.Items.Where(x => !x.Deleted).First().GetType().Name == "OrderCompoundItem")
            {
                // Compound items take their product from the primary component.
                firstOrderItem = ((IOrderCompoundItem)order.Items.Where(x => !x.Deleted).First()).PrimaryComponent.Product;
            }
            else
            {
                try
                {
                    // If the cast fails, the order is taken as one with no brand.
                    firstOrderItem = ((IOrderProductItem)order.Items.Where(x => !x.Deleted).First()).Product;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(string.Format("Cannot recognize first item in the order {0} \n{1} \n{2}", order.Number, e.Message, e.StackTrace));
                    return null;
                }

            }

            IProductGroup itemBrand = PluginContext.Operations.TryGetParentByProduct(firstOrderItem);
            if (itemBrand != null)
            {
                IProductGroup parentBrand = PluginContext.Operations.TryGetParentByProductGroup(itemBrand);
                if (parentBrand != null)
                {
                    IProductGroup temp = null;
                    // Walks up to the topmost group. That root group is the brand, for example
                    // Brand > Pizza > Item gives Brand.
                    while (parentBrand != null)
                    {
                        temp = parentBrand;
                        parentBrand = PluginContext.Operations.TryGetParentByProductGroup(temp);
                    }
                    brand = temp;
                }
                else
                {
                    brand = itemBrand;
                }
            }
            else
            {
                PluginContext.Operations.AddErrorMessage(
                    firstOrderItem.Name + " is not belong to any brand. Write to iiko support about that.",
                    "LapPlugin",
                    null
                );
                PluginContext.Log.Error(firstOrderItem.Name + " is not belong to any brand. All multi-brands must contain groups for each brand");
                return null;
            }
            
            return brand;
        }

        /// <summary>
        /// A function that collects the order payments whose type name is in the list of params from the config
        /// </summary>
        public static void FillMatchingPayments(IOrder order, List<string> paymentList, List<IPaymentItem> matchingPayments)
        {
            foreach (var payment in order.Payments)
            {
                var type = payment.Type.Name;
                foreach (var name in paymentList)
                {
                    // Names are compared case-insensitively. The break stops a payment from being
                    // added twice when the config repeats a name.
                    if (name.ToLower() == type.ToLower())
                    {
                        matchingPayments.Add(payment);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Numbers repeated payment types in order of the calls: the first "Card" stays "Card", and
        /// the second becomes "Card 2". The counters dictionary must be shared across one pass.
        /// </summary>
        public static string GetPaymentTypeDisplayName(IPaymentItem payment, Dictionary<string, int> paymentTypeNameCounters)
        {
            var typeName = payment.Type.Name;
            if (!paymentTypeNameCounters.ContainsKey(typeName))
            {
                paymentTypeNameCounters[typeName] = 0;
            }
            paymentTypeNameCounters[typeName]++;
            if (paymentTypeNameCounters[typeName] <= 1)
            {
                return typeName;
            }
            return String.Format("{0} {1}", typeName, paymentTypeNameCounters[typeName]);
        }
    }
}
