/*
 * Sets up the plugin's features at startup from the settings. It parses configuration strings,
 * finds products by category, then creates one subscription object per enabled feature and pushes
 * it onto a shared stack. Some values are computed once and handed to several subscriptions: the
 * delivery-charge and comment item lists and the discount comment object. A counter of enabled
 * feature flags decides at the end whether the plugin keeps running or shuts itself down. Dispose
 * later empties the stack, disposing subscriptions in reverse order of creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.VELRERIA.POSExtensions.Properties;
using Resto.Front.Api.VELRERIA.POSExtensions.Subscriptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    [PluginLicenseModuleId(21072001)]
    public sealed class POSExtensionsPlugin : IFrontPlugin
    {
        /// <summary>
        /// Every subscription created in the constructor ends up here. Because it is a stack,
        /// Dispose releases them last-in, first-out: OrderChanged, pushed after GuestRenamer, is
        /// disposed before it.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public POSExtensionsPlugin()
        {
            PluginContext.Log.Info("Initializing Resto.Front.Api.VELRERIA.POSExtensionsPlugin");
            IHostTerminalSettings hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();

            // Counts enabled feature flags, not subscriptions that actually started. A feature
            // whose setup fails, such as Single-use bag with no matching products, still adds one.
            // RefreshOnMainMenuOpen and DiscountCommentForDeliveryOrders never add to it.
            int countOfFeatures = 0; // count of activated features
            // Parse needed config fields
            LapFramework lapFramework = new LapFramework();
            // ParseConfigStringToList returns null for an empty setting rather than an empty list,
            // so discountList may be null and the discount branches below test for that. A value
            // such as "pizza,milk" yields ["pizza", "milk"].
            List<string> discountList = lapFramework.ParseConfigStringToList(Settings.Default.Discounts, "Discounts");
            // Categories are matched by lowercase substring, so the setting is lowercased first:
            // "Delivery" becomes "delivery" and matches a category named "Deliverect Delivery
            // Charge". Both lists are built unconditionally because OnMainMenuOpen and
            // DeliveryOrderChanged receive them whether or not the Deliverect feature is on.
            List<IProduct> deliveryChargeItems = lapFramework.GetItemsByCategoryName(Settings.Default.DeliverectDeliveryChargeCategoryName.ToLower());
            List<IProduct> commentItems = lapFramework.GetItemsByCategoryName(Settings.Default.DeliverectCommentCategoryName.ToLower());

            // Both payment-type lists start empty so BeforeDoCheque gets a non-null list for a
            // feature that is turned off. A list is replaced only when its feature flag is on, and
            // then becomes null if the setting is empty.
            List<string> bankPaymentTypes = new List<string>();
            List<string> listOfCommentPaymentTypes = new List<string>();

            // (DiscountComment) Requesting a COMMENT if the order has a discount
            DiscountComment discountComment = new DiscountComment(discountList);
            // The DiscountComment instance is created even when this feature is off, because
            // OrderChanged and NavigatingToPaymentScreen below share it.
            if (Settings.Default.EnableDiscountComment)
            {
                // In all-discounts mode the subscription starts even with a null list, and the log
                // text treats a non-null list as exceptions. In the other mode the list names the
                // only discounts and is required. Either way the feature is counted, even when it
                // cannot start.
                if (Settings.Default.EnableDiscountCommentForAllDiscounts)
                {
                    subscriptions.Push(discountComment);
                    if (discountList != null)
                    {
                        PluginContext.Log.Info("Discount Comment is enabled for ALL discounts EXCEPT discounts above");
                    }
                    else
                    {
                        PluginContext.Log.Info("Discount Comment is enabled for ALL discounts");
                    }
                }
                else if (discountList != null)
                {
                    subscriptions.Push(discountComment);
                    PluginContext.Log.Info("Discount Comment is enabled ONLY for discounts above");
                }
                else
                {
                    PluginContext.Log.Info("Discount Comment cannot be started because discount list in the plugin config is empty");
                }
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Discount Comment is disabled");
            }
            // (DelcoTypeChanger) The feature gives an ability to change delivery type of a manual delco order 
            if (Settings.Default.EnableDelcoTypeChanger)
            {
                // Marketing sources are only written to the log with their names and ids; nothing
                // below uses them.
                IEnumerable<IMarketingSource> adSources = PluginContext.Operations.GetMarketingSources();
                if (adSources != null)
                {
                    foreach (IMarketingSource item in adSources)
                    {
                        PluginContext.Log.Info("Ad - " + item.Name + " - " + item.Id);
                    }
                }

                // A null result from an empty HiddenTypesForManualDelcoOrders setting is passed to
                // DelcoTypeChanger unchanged.
                List<string> forbiddenOrderTypes = lapFramework.ParseConfigStringToList(Settings.Default.HiddenTypesForManualDelcoOrders, "HiddenTypesForDelcoTypeChanger");
                subscriptions.Push(new DelcoTypeChanger(forbiddenOrderTypes));
                PluginContext.Log.Info("Delco Type Changer is enabled");
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Delco Type Changer is disabled");
            }
            // (FourBankCardNumber) Asking the 4-digit bank card number
            if (Settings.Default.EnableFourBankCardNumber)
            {
                // This feature has no subscription of its own; its list is consumed by
                // BeforeDoCheque, created further down.
                bankPaymentTypes = lapFramework.ParseConfigStringToList(Settings.Default.BankPaymentTypes, "BankPaymentTypes");
                PluginContext.Log.Info("Four Bank Card Number is enabled");
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Four Bank Card Number is disabled");
            }
            // (Guest Renamer) Request to write TABLE number instead of Guest
            if (Settings.Default.EnableGuestRenamer)
            {
                subscriptions.Push(new GuestRenamer());
                PluginContext.Log.Info("Guest Renamer is enabled");
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Guest Renamer is disabled");
            }

            
            // (SingleUseBag) Adding a single-use bag to the check.
            if (Settings.Default.EnableSingleUseBag)
            {
                // Uses the same lowercase substring match. The feature registers only if at least
                // one active product falls in the category; otherwise it warns but still counts as
                // enabled.
                List<IProduct> singleUseBagItems = lapFramework.GetItemsByCategoryName(Settings.Default.SingleUseBagCategoryName.ToLower());
                List<string> orderSources = lapFramework.ParseConfigStringToList(Settings.Default.SingleUseBagOrderSources, "SU Bag Order Sources");

                // startup control for SingleUseBag
                if (singleUseBagItems.Count > 0)
                {
                    subscriptions.Push(new SingleUseBag(singleUseBagItems, orderSources));
                    PluginContext.Log.Info("Single-use bag is enabled");
                }
                else
                {
                    PluginContext.Log.Warn("There are no items with category \"" + Settings.Default.SingleUseBagCategoryName.ToLower() + "\"");
                    PluginContext.Log.Warn("SINGLE-USE BAG WILL NOT WORK!");
                }
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Single-use bag is disabled");
            }
            // (DeliveryBrandsInComment) Delivery Brands in Comment
            if (Settings.Default.EnableDeliveryBrandsInComment)
            {
                // Only logs and counts; this constructor creates no subscription for this flag.
                PluginContext.Log.Info("Delivery Brands In Comment is enabled");
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Delivery Brands In Comment is disabled");
            }
            // (DeliveryBrandsChecker) Startup control inside DeliveryBrandsChecker
            if (Settings.Default.EnableDeliveryBrandsChecker)
            {
                subscriptions.Push(new DeliveryBrandsChecker());
                PluginContext.Log.Info("Delivery Brands Checker is enabled");
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Delivery Brands Checker is disabled");
            }

            // (DeliverectChargeAndComment)
            if (Settings.Default.EnableDeliverectChargeAndCommentForMultiBrands)
            {
                // These branches only choose which warnings to log, and no subscription is created
                // for this flag here. The item lists reach OnMainMenuOpen and DeliveryOrderChanged
                // instead.
                if (deliveryChargeItems.Count == 0 && commentItems.Count == 0)
                {
                    PluginContext.Log.Warn("There are no items with category \"" + Settings.Default.DeliverectDeliveryChargeCategoryName.ToLower() + "\"");
                    PluginContext.Log.Warn("Deliverect feature for MultiBrands WILL NOT WORK AT ALL!");
                }
                else if (deliveryChargeItems.Count == 0 && commentItems.Count > 0)
                {
                    PluginContext.Log.Warn("There are no items with category \"" + Settings.Default.DeliverectDeliveryChargeCategoryName.ToLower() + "\"");
                    PluginContext.Log.Info("Deliverect feature for MultiBrands is enabled for COMMENTS ONLY");

                }
                else if (deliveryChargeItems.Count > 0 && commentItems.Count == 0)
                {
                    PluginContext.Log.Warn("There are no items with category \"" + Settings.Default.DeliverectCommentCategoryName.ToLower() + "\"");
                    PluginContext.Log.Info("Deliverect feature for MultiBrands is enabled for DELIVERY CHARGES ONLY");
                }
                else
                {
                    PluginContext.Log.Info("Deliverect feature for MultiBrands is enabled for COMMENTS AND DELIVERY CHARGES");
                }
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Deliverect Delivery Charge for MultiBrands is disabled");
            }

            // (DeliveryBrandsInExtNum) creating a subscription to change cooking mode and KDS behaviour
            if (Settings.Default.EnableDeliveryBrandsInExtNum)
            {
                subscriptions.Push(new DeliveryBrandsInExtNum());
                PluginContext.Log.Info("Delivery Brands On KDS is enabled");
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Delivery Brands On KDS is disabled");
            }

            // (PaymentTypeComment) asking a comment for a payment
            if (Settings.Default.EnablePaymentTypeComment)
            {
                listOfCommentPaymentTypes = lapFramework.ParseConfigStringToList(Settings.Default.CommentPaymentTypes, "CommentPaymentTypes");
                PluginContext.Log.Info("Payment Type Comment is enabled");
                countOfFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Payment Type Comment is disabled");
            }

            // Not counted as a feature, so enabling only this flag still ends in shutdown.
            if (Settings.Default.RefreshOnMainMenuOpen)
            {
                subscriptions.Push(new OnMainMenuOpen(deliveryChargeItems, commentItems));
            }

            // Start listening for delivery order updates
            // Listening will be enabled only on main terminals
            if (hostTerminalSettings.IsMainTerminal)
            {
                // Only the main terminal subscribes to delivery order changes.
                subscriptions.Push(new DeliveryOrderChanged(deliveryChargeItems, commentItems));
            }

            // Pushed regardless of any setting, with the shared discountComment.
            subscriptions.Push(new OrderChanged(discountComment));
            // One subscription serves both the four-digit card number and the payment type comment
            // features, and receives both lists; a disabled feature's list stays empty.
            if (Settings.Default.EnableFourBankCardNumber || Settings.Default.EnablePaymentTypeComment)
            {
                subscriptions.Push(new BeforeDoCheque(bankPaymentTypes, listOfCommentPaymentTypes));
            }
            // Also shares discountComment and is not counted as a feature.
            if (Settings.Default.DiscountCommentForDeliveryOrders)
            {
                subscriptions.Push(new NavigatingToPaymentScreen(discountComment));
            }

            // check if all the functions are off; in this case the plugin shouldn't be activated
            if (countOfFeatures == 0)
            {
                // Reached only when every counted flag is false. Subscriptions already pushed,
                // such as OrderChanged, are still in the stack at this point.
                PluginContext.Log.Warn("All the plugin features are disabled in the config file. Please check the confing file to activate something you need.");
                PluginContext.Shutdown();
            }
            else
            {
                PluginContext.Log.Info("Resto.Front.Api.VELRERIA.POSExtensionsPlugin started");
            }
        }

        public void Dispose()
        {
            // Pops until the stack is empty, so each subscription is disposed once, newest first.
            // A RemotingException from one of them does not stop the rest.
            while (subscriptions.Any())
            {
                var subscription = subscriptions.Pop();
                try
                {
                    subscription.Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    // Swallow remoting exceptions, as on 
                    // front shutdown all proxy objects in plugin
                    // may be already disconnectes
                }
            }
            PluginContext.Log.Info("Resto.Front.Api.VELRERIA.POSExtensionsPlugin stopped");
        }
    }
}
