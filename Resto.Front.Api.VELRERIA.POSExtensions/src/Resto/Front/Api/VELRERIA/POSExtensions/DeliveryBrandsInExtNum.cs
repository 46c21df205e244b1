/*
 * Puts the brand of the order's first item in front of the order's external number and takes it
 * out again before billing. The constructor with an order and edit session adds the prefix once,
 * guarded by the "BrandInExtNum" external-data flag, and only records the change on that session.
 * The parameterless constructor subscribes to the before-bill and navigating-to-payment
 * notifications, which run the removal, and Dispose ends those subscriptions. Removal is gated by
 * a setting and by a "BrandInExtNumDeleted" flag. Each write is retried up to
 * Settings.Default.Attempts times, with a pause between tries.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.VELRERIA.POSExtensions.Properties;
using Resto.Front.Api.UI;
using System.Linq;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    internal sealed class DeliveryBrandsInExtNum : IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public DeliveryBrandsInExtNum()
        {
            // Both notifications share one handler; the deleted flag it checks keeps the removal
            // from running twice for the same order.
            subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(x => DeleteBrandFromExtNum(x.order, x.operations)));
            subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x => DeleteBrandFromExtNum(x.order, x.operations)));
        }

        public DeliveryBrandsInExtNum(IOrder order, IEditSession ses)
        {
            // Once the flag is set, later calls leave the external number alone.
            if (string.IsNullOrEmpty(PluginContext.Operations.TryGetOrderExternalDataByKey(order, "BrandInExtNum")))
            {
                AddingBrandItem(order, ses);
            }
        }

        private void AddingBrandItem(IOrder order, IEditSession ses)
        {
            var lap = new LapFramework();
            var brand = lap.GetFirstItemBrand(order);
            if (brand == null) { return; }
            string newExtNum;
            // Example: brand "Pizza" and number "123" give "Pizza | 123"; a null number gives just
            // "Pizza"; a number already containing the name is left as it is. An empty number is
            // not null, so it gives "Pizza | ".
            if (order.ExternalNumber != null)
            {
                if (!order.ExternalNumber.Contains(brand.Name))
                {
                    newExtNum = brand.Name + " | " + order.ExternalNumber;
                }
                else { return; }
            }
            else
            {
                newExtNum = brand.Name;
            }

            // Retry loop: success sets i past Attempts to leave the loop and skip the pause, and a
            // failure is logged only on the last attempt. Thread.Sleep blocks the calling thread
            // between attempts. With Attempts at zero or below nothing is written.
            int i = 0;
            while (i < Settings.Default.Attempts)
            {
                i++;
                try
                {
                    // The retries reuse the passed session rather than opening a new one.
                    ses.AddOrderExternalData("BrandInExtNum", "True", false, order);
                    ses.ChangeOrderExternalNumber(newExtNum, order);
                    i = Settings.Default.Attempts + 1;
                }
                catch (Exception e)
                {
                    if (i == Settings.Default.Attempts)
                    {
                        PluginContext.Log.Error($"Delivery brand item adding for {order.Number} has been failed: \n {e.Message}");
                    }
                }
                if (i < Settings.Default.Attempts)
                {
                    Thread.Sleep(Settings.Default.AttemptTimeoutInMilliseconds);
                }
            }
        }

        private void DeleteBrandFromExtNum(IOrder order, IOperationService os)
        {
            if (Settings.Default.DeleteBrandNameFromExtNumBeforeClosing)
            {
                string brandInExtNumDeleted = os.TryGetOrderExternalDataByKey(order, "BrandInExtNumDeleted");

                // Together with the setting check this trims the number at most once per order.
                if (!string.IsNullOrEmpty(brandInExtNumDeleted)) { return; }

                if (order.ExternalNumber != null)
                {
                    // Any pipe counts here; this branch does not look at the BrandInExtNum flag.
                    int pipeIndex = order.ExternalNumber.IndexOf('|');

                    if (pipeIndex != -1)
                    {
                        string orderExtNum = order.ExternalNumber;
                        int i = 0;
                        while (i < Settings.Default.Attempts)
                        {
                            i++;
                            try
                            {
                                IEditSession ses = os.CreateEditSession();
                                ses.AddOrderExternalData("BrandInExtNumDeleted", "True", false, order);
                                // Keeps the text from two characters past the pipe, matching the "
                                // | " joiner: in "Pizza | 123" the pipe is at 6, so "123" remains.
                                // Each attempt opens its own session and submits it with the
                                // default credentials.
                                ses.ChangeOrderExternalNumber(orderExtNum.Substring(pipeIndex + 2), order);
                                os.SubmitChanges(ses, PluginContext.Operations.GetDefaultCredentials());
                                i = Settings.Default.Attempts + 1;

                            }
                            catch (Exception e)
                            {
                                if (i == Settings.Default.Attempts)
                                {
                                    PluginContext.Log.Error($"Brand name deleting from externalNumber for order no.{order.Number} has been failed: \n {e.Message}");
                                }
                            }
                            if (i < Settings.Default.Attempts)
                            {
                                Thread.Sleep(Settings.Default.AttemptTimeoutInMilliseconds);
                            }
                        }
                    }
                    else
                    {
                        // A flagged number without a pipe matches the brand-only form built when
                        // the number was null, so it is cleared to null; without the flag the
                        // number is left untouched.
                        string brandInExtNum = os.TryGetOrderExternalDataByKey(order, "BrandInExtNum");
                        if (!string.IsNullOrEmpty(brandInExtNum))
                        {
                            int i = 0;
                            while (i < Settings.Default.Attempts)
                            {
                                i++;
                                try
                                {
                                    IEditSession ses = os.CreateEditSession();
                                    ses.AddOrderExternalData("BrandInExtNumDeleted", "True", false, order);
                                    ses.ChangeOrderExternalNumber(null, order);
                                    os.SubmitChanges(ses, PluginContext.Operations.GetDefaultCredentials());
                                    i = Settings.Default.Attempts + 1;
                                }
                                catch (Exception e)
                                {
                                    if (i == Settings.Default.Attempts)
                                    {
                                        PluginContext.Log.Error($"Brand name deleting from externalNumber for order no.{order.Number} has been failed: \n {e.Message}");
                                    }
                                }
                                if (i < Settings.Default.Attempts)
                                {
                                    Thread.Sleep(Settings.Default.AttemptTimeoutInMilliseconds);
                                }
                            }
                        }

                    }

                }
            }
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
