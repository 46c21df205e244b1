/*
 * Prefixes a delivery order's external number with the brand of its first item, and later strips
 * that prefix again. The two-argument constructor does the one-time add through the caller's edit
 * session, guarded by the "BrandInExtNum" flag in order external data. The parameterless
 * constructor subscribes to the bill and payment-screen notifications, which remove the prefix
 * when the setting allows it, guarded by the "BrandInExtNumDeleted" flag. Both paths retry their
 * writes up to Settings.Default.Attempts times with a pause between tries, and log only the last
 * failure.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Properties;
using Resto.Front.Api.Editors.Stubs;
using System.Threading;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    // adding brand name to order external number for lost or multiple brands delivery orders
    internal sealed class DeliveryBrandsInExtNum : IDisposable
    {
        /// <summary>
        /// Holds the two notification subscriptions of the parameterless constructor; stays empty
        /// for the other constructor.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public DeliveryBrandsInExtNum()
        {
            // Item1 of each notification tuple is the order and Item3 the operation service used
            // to edit it.
            subscriptions.Add(PluginContext.Notifications.BeforeOrderBill
                                                         .Subscribe(x => DeleteBrandFromExtNum(x.Item1, x.Item3)));

            subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen
                                                         .Subscribe(x => DeleteBrandFromExtNum(x.Item1, x.Item3)));
        }

       public DeliveryBrandsInExtNum(IOrder order, IEditSession ses)
        {            
            // The flag is written together with the new number, so an order that was already
            // handled is skipped.
            if (String.IsNullOrEmpty(PluginContext.Operations.TryGetOrderExternalDataByKey(order, "BrandInExtNum")))
                AddingBrandItem(order, ses);
        }
        
        private void AddingBrandItem(IOrder order, IEditSession ses)
        {
            LapFramework lap = new LapFramework();
            IProductGroup firstItemBrand = lap.GetFirstItemBrand(order);
            if (firstItemBrand == null)
                return;
            string newExtNumString;
            // A number that already holds the brand name is left alone. Otherwise brand "Pizza"
            // and number "123" give "Pizza | 123", the form that DeleteBrandFromExtNum undoes;
            // with no number, the brand alone is used.
            if (order.ExternalNumber != null)
            {
                if (!order.ExternalNumber.Contains(firstItemBrand.Name))
                    newExtNumString = firstItemBrand.Name + " | " + order.ExternalNumber;
                else
                    return;
            }
                else
                    newExtNumString = firstItemBrand.Name;

            // Retry loop: success sets the counter past the limit to leave the loop, a failure is
            // logged only on the last try, and the sleep runs only when another try remains. With
            // Attempts at zero nothing is written.
            int attemptsCount = 0;
            while(attemptsCount < Settings.Default.Attempts)
            {
                attemptsCount++;
                try
                {
                    // Both changes go into the caller's session; submitting it is left to the
                    // caller.
                    ses.AddOrderExternalData("BrandInExtNum", "True", false, order);
                    ses.ChangeOrderExternalNumber(newExtNumString, order);
                    attemptsCount = Settings.Default.Attempts + 1;
                }
                catch (Exception ex)
                {
                    if (attemptsCount == Settings.Default.Attempts)
                        Resto.Front.Api.PluginContext.Log.Error(String.Format("Delivery brand item adding for {0} has been failed: \n {1}", order.Number, ex.Message));
                }
                if (attemptsCount < Settings.Default.Attempts)
                    Thread.Sleep(Settings.Default.AttemptTimeoutInMilliseconds);
            }
        }

        private void DeleteBrandFromExtNum(IOrder order, IOperationService os)
        {
           if (Settings.Default.DeleteBrandNameFromExtNumBeforeClosing)
            {
                // The deleted flag makes the removal happen at most once per order, even though
                // both notifications call this method.
                if(!String.IsNullOrEmpty(os.TryGetOrderExternalDataByKey(order, "BrandInExtNumDeleted")))
                    return;
                if (order.ExternalNumber != null)
                {
                    // The first '|' marks the end of the brand prefix written by AddingBrandItem.
                    int index = order.ExternalNumber.IndexOf('|');                    

                    if (index != -1)
                    {
                        string newExtNumString = order.ExternalNumber;                        

                        int attemptsCount = 0;
                        while (attemptsCount < Settings.Default.Attempts)
                        {
                            attemptsCount++;
                            try
                            {
                                // Unlike AddingBrandItem, this path creates and submits its own
                                // edit session with the default credentials, since the
                                // notification supplies only the operation service.
                                IEditSession ses = os.CreateEditSession();
                                ses.AddOrderExternalData("BrandInExtNumDeleted", "True", false, order);
                                // index + 2 skips the '|' and the space after it: "Pizza | 123"
                                // has '|' at 6, so the result is "123".
                                ses.ChangeOrderExternalNumber(newExtNumString.Substring(index+2), order);
                                os.SubmitChanges(ses, PluginContext.Operations.GetDefaultCredentials());
                                attemptsCount = Settings.Default.Attempts + 1;
                            }
                            catch (Exception ex)
                            {
                                if (attemptsCount == Settings.Default.Attempts)
                                    Resto.Front.Api.PluginContext.Log.Error(String.Format("Brand name deleting from externalNumber for order no.{0} has been failed: \n {1}", order.Number, ex.Message));
                            }
                            if (attemptsCount < Settings.Default.Attempts)
                                Thread.Sleep(Settings.Default.AttemptTimeoutInMilliseconds);
                        }
                        return;                       
                    }
                    else
                    {
                        // With no '|' but the add flag set, the number was only the brand name,
                        // written when the order had no number, so it is cleared to null.
                        if (!String.IsNullOrEmpty(os.TryGetOrderExternalDataByKey(order, "BrandInExtNum")))
                        {
                            int attemptsCount = 0;
                            while (attemptsCount < Settings.Default.Attempts)
                            {
                                attemptsCount++;
                                try
                                {
                                    IEditSession ses = os.CreateEditSession();
                                    ses.AddOrderExternalData("BrandInExtNumDeleted", "True", false, order);
                                    ses.ChangeOrderExternalNumber(null, order);
                                    os.SubmitChanges(ses, PluginContext.Operations.GetDefaultCredentials());
                                    attemptsCount = Settings.Default.Attempts + 1;
                                }
                                catch (Exception ex)
                                {
                                    if (attemptsCount == Settings.Default.Attempts)
                                        Resto.Front.Api.PluginContext.Log.Error(String.Format("Brand name deleting from externalNumber for order no.{0} has been failed: \n {1}", order.Number, ex.Message));
                                }
                                if (attemptsCount < Settings.Default.Attempts)
                                    Thread.Sleep(Settings.Default.AttemptTimeoutInMilliseconds);
                            }
                        }
                    }
                }
            }
        }

        public void Dispose() => subscriptions.Dispose();
    }
}
