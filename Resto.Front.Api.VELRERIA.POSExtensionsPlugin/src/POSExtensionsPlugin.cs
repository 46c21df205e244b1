/*
 * Builds the plugin's feature set once, in the constructor, from application settings, and tears
 * it down on Dispose. Each enabled feature is logged and counted, and most either push a
 * subscription object onto a shared stack or fill a list. Other lists (discounts, bank and comment
 * payment types, Deliverect charge and comment items) are handed to the order, cheque and menu
 * subscriptions created at the end. If no feature flag was counted, the plugin context is shut
 * down. Dispose pops and disposes every subscription, last created first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Properties;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Subscriptions;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    [PluginLicenseModuleId(21072001)]
    public sealed class POSExtensionsPlugin
        : IFrontPlugin
    {
        /// <summary>
        /// A stack, so Dispose releases subscriptions in reverse order of creation: the last one
        /// pushed in the constructor is disposed first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>
        /// Order matters here: the discount list and both Deliverect item lists are built before
        /// any flag is checked, because later subscriptions receive them whether or not their own
        /// feature is enabled.
        /// </summary>
        public POSExtensionsPlugin()
        {
            PluginContext.Log.Info("Initializing Resto.Front.Api.VELRERIA.POSExtensionsPlugin");

            // Read once; only IsMainTerminal is used, further down, to decide whether delivery
            // order changes are watched on this terminal.
            IHostTerminalSettings hostTerminalSettings =
                PluginContext.Operations.GetHostTerminalSettings();

            // Counts enabled flags, not started subscriptions. Single-use bag with no bag items,
            // and restricted Discount Comment with a null list, still add one each.
            int countFeatures = 0;
            LapFramework lf = new LapFramework();

            // Nullable result; below, null is treated as "no discount list configured". The same
            // value goes to OrderChanged even when Discount Comment is disabled.
            List<string>? discountList = lf.ParseConfigStringToList(
                Settings.Default.Discounts,
                "Discounts"
            );

            // Category names are lowercased before lookup. Both lists are fetched unconditionally
            // because OnMainMenuOpen and DeliveryOrderChanged take them regardless of the
            // Deliverect flag.
            var deliveryChargeItems = lf.GetItemsByCategoryName(
                Settings.Default.DeliverectDeliveryChargeCategoryName.ToLower()
            );
            var commentItems = lf.GetItemsByCategoryName(
                Settings.Default.DeliverectCommentCategoryName.ToLower()
            );

            // Start empty so that, when only one of the two payment features is enabled,
            // BeforeDoCheque still gets an empty list for the other.
            var ListOfBankPaymentTypes = new List<string>();
            var ListOfCommentPaymentTypes = new List<string>();

            // Включен ли discount comment 
            if (Settings.Default.EnableDiscountComment)
            {
                // Включается для всех или только для тех скидок, которые указаны в конфиге
                if (Settings.Default.EnableDiscountCommentForAllDiscounts)
                {
                    // СТАРТ ДЛЯ ВСЕХ СКИДОК
                    subscriptions.Push(new DiscountComment());

                    // In all-discounts mode a non-null list is logged as exceptions. The same
                    // DiscountComment is pushed either way.
                    if (discountList != null)
                    {
                        PluginContext.Log.Info("Discount Comment is enabled for ALL discounts EXCEPT discounts above");
                    }
                    else
                    {
                        PluginContext.Log.Info("Discount Comment is enabled for ALL discounts");
                    }
                }
                else
                {
                    // Если по какой-то причине список скидок не обработан и он null, то дальнейшие действия не имеют смысла
                    if (discountList == null)
                    {
                        // Restricted mode with no list: nothing is subscribed, yet countFeatures
                        // is still incremented after this branch.
                        PluginContext.Log.Info("Discount Comment cannot be started because discount list in the plugin config is empty");
                    }
                    else
                    {
                        // СТАРТ ТОЛЬКО ДЛЯ ЭТИХ СКИДОК
                        subscriptions.Push(new DiscountComment());
                        PluginContext.Log.Info("Discount Comment is enabled ONLY for discounts above");
                    }
                }
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Discount Comment is disabled");
            }

            // Включен ли Delivery Type Changer    
            if (Settings.Default.EnableDelcoTypeChanger)
            {
                // Marketing sources are only logged as name and id; nothing else in this
                // constructor uses them.
                IReadOnlyList<Resto.Front.Api.Data.Brd.IMarketingSource>? adSources =
                    PluginContext.Operations.GetMarketingSources();

                if (adSources != null)
                {
                    foreach (var adSource in adSources)
                    {
                        PluginContext.Log.Info(
                            "Ad - " + adSource.Name + " - " + adSource.Id
                        );
                    }
                }

                // The parsed hidden-types list is passed straight to DelcoTypeChanger, even if
                // parsing yields null.
                var hiddenForManualTypes = lf.ParseConfigStringToList(
                    Settings.Default.HiddenTypesForManualDelcoOrders,
                    "HiddenTypesForDelcoTypeChanger"
                );
                // СТАРТ ДЛЯ ДЕЛКО ТАЙПА ЧЕНДЖЕР
                subscriptions.Push(new DelcoTypeChanger(hiddenForManualTypes));
                PluginContext.Log.Info("Delco Type Changer is enabled");
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Delco Type Changer is disabled");
            }

            // Включен ли Бэнк Пэймент
            if (Settings.Default.EnableFourBankCardNumber)
            {
                // No subscription is pushed for this feature here; the list is consumed by
                // BeforeDoCheque further down.
                ListOfBankPaymentTypes = lf.ParseConfigStringToList(
                    Settings.Default.BankPaymentTypes,
                    "BankPaymentTypes"
                );
                PluginContext.Log.Info("Four Bank Card Number is enabled");
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Four Bank Card Number is disabled");
            }

            // Включен ли Guest Renamer
            if (Settings.Default.EnableGuestRenamer)
            {
                // СТАРТ ДЛЯ ГЕСТ РЕНЕЙМЕРА
                subscriptions.Push(new GuestRenamer());
                PluginContext.Log.Info("Guest Renamer is enabled");
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Guest Renamer is disabled");
            }

            // Включен ли сингл юз бэг
            if (Settings.Default.EnableSingleUseBag)
            {
                var bagItems = lf.GetItemsByCategoryName(Settings.Default.SingleUseBagCategoryName.ToLower());
                List<string>? orderSources = lf.ParseConfigStringToList(Settings.Default.SingleUseBagOrderSources, "SU Bag Order Sources");

                // The bag subscription starts only when at least one product was found in the bag
                // category. Otherwise it only warns, but the feature is still counted.
                if (bagItems.Count > 0)
                {
                    // СТАРТ ДЛЯ СУ БЭГ
                    subscriptions.Push(new SingleUseBag(bagItems, orderSources));
                    PluginContext.Log.Info("Single-use bag is enabled");
                }
                else
                {
                    PluginContext.Log.Warn("There are no items with category \"" + Settings.Default.SingleUseBagCategoryName.ToLower() + "\"");
                    PluginContext.Log.Warn("SINGLE-USE BAG WILL NOT WORK!");
                }
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Single-use bag is disabled");
            }

            // Запись брендов доставки в комментарий
            if (Settings.Default.EnableDeliveryBrandsInComment)
            {
                // Only logs and counts; this constructor creates no subscription or list for this
                // flag.
                PluginContext.Log.Info("Delivery Brands In Comment is enabled");
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Delivery Brands In Comment is disabled");
            }

            // Delivery Brands Checker
            if (Settings.Default.EnableDeliveryBrandsChecker)
            {
                // СТАРТ ДЛЯ DELIVERY BRANDS CHECKER
                subscriptions.Push(new DeliveryBrandsChecker());
                PluginContext.Log.Info("Delivery Brands Checker is enabled");
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Delivery Brands Checker is disabled");
            }

            // Включен ли Deliverect Charge и Комменты для мультибрендов
            if (Settings.Default.EnableDeliverectChargeAndCommentForMultiBrands)
            {
                // Purely a logging choice based on which lookup found items. For example, 0 charge
                // items and 3 comment items gives "COMMENTS ONLY". Nothing is pushed in this
                // branch; the lists reach OnMainMenuOpen and DeliveryOrderChanged.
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
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Deliverect Delivery Charge for MultiBrands is disabled");
            }

            // Включен ли вывод брендов доставки в extNum
            if (Settings.Default.EnableDeliveryBrandsInExtNum)
            {
                // СТАРТ ДЛЯ ВЫВОДА БРЕНДОВ
                subscriptions.Push(new DeliveryBrandsInExtNum());
                PluginContext.Log.Info("Delivery Brands On KDS is enabled");
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Delivery Brands On KDS is disabled");
            }

            // Включен ли Payment Type Comment
            if (Settings.Default.EnablePaymentTypeComment)
            {
                // Fills the second list handed to BeforeDoCheque below.
                ListOfCommentPaymentTypes = lf.ParseConfigStringToList(Settings.Default.CommentPaymentTypes, "CommentPaymentTypes");
                PluginContext.Log.Info("Payment Type Comment is enabled");
                countFeatures++;
            }
            else
            {
                PluginContext.Log.Info("Payment Type Comment is disabled");
            }

            // Subscriptions

            if (Settings.Default.RefreshOnMainMenuOpen)
                subscriptions.Push(new Subscriptions.OnMainMenuOpen(deliveryChargeItems, commentItems));

            // Delivery order changes are subscribed only on the main terminal, so other terminals
            // skip that handler.
            if (hostTerminalSettings.IsMainTerminal)
                subscriptions.Push(new Subscriptions.DeliveryOrderChanged(deliveryChargeItems, commentItems));

            // Subscribed unconditionally, with a discount list that may be null.
            subscriptions.Push(new Subscriptions.OrderChanged(discountList));

            // Created if either payment feature is on. With only Payment Type Comment enabled, the
            // bank list argument is the empty list from initialization.
            if (Settings.Default.EnableFourBankCardNumber || Settings.Default.EnablePaymentTypeComment)
                subscriptions.Push(new Subscriptions.BeforeDoCheque(ListOfBankPaymentTypes, ListOfCommentPaymentTypes));

            // Runs after subscriptions such as OrderChanged were already pushed, so shutting down
            // still relies on Dispose to release them.
            if (countFeatures == 0)
            {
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
            while (subscriptions.Any())
            {
                var subscription = subscriptions.Pop();
                // A RemotingException from one subscription is swallowed so the loop continues
                // with the rest; any other exception leaves the loop and stops disposal.
                try
                {
                    subscription.Dispose();
                }
                catch (RemotingException)
                {
                }
            }
            PluginContext.Log.Info("Resto.Front.Api.VELRERIA.POSExtensionsPlugin stopped");
        }
    }
}
