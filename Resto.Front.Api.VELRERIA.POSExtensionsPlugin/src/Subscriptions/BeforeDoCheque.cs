/*
 * Before a cheque is printed, this collects payment-related input from the cashier, stages it in
 * the order and submits it. The constructor subscribes to two notifications. The current-user
 * notification stores its value in a field that is used only in log lines. The BeforeDoCheque
 * handler opens an edit session from the event's operation service and passes it to the four-digit
 * card dialog and then to the payment comment dialog, each only when enabled in Settings. It then
 * submits the session with default credentials. Both subscriptions share one CompositeDisposable
 * that Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Properties;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Subscriptions
{
    internal sealed class BeforeDoCheque : IDisposable
    {
        private IUser? currentUser;
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        /// <summary>
        /// Each list names the payment types that its dialog handles; the handler closure keeps
        /// them and passes them unchanged on every event.
        /// </summary>
        public BeforeDoCheque(
            List<string?> fourDigitsBankCardPaymentTypes,
            List<string?> commentPaymentTypes
        )
        {
            subscriptions.Add(
                PluginContext.Notifications.CurrentUserChanged.Subscribe(
                    (user) =>
                    {
                        // The current user is kept from this notification for logging and is null
                        // until it first fires.
                        this.currentUser = user;
                    }
                )
            );
            subscriptions.Add(
                PluginContext.Notifications.BeforeDoCheque.Subscribe(
                    x =>
                    {
                        // A null view manager is only logged; the dialogs below are still called
                        // with that null value.
                        if (x.Item4 == null)
                        {
                            PluginContext.Log.Warn($"User {currentUser?.Name} clicked to \"Change payment\" button for the closed order {x.Item1.Number}\n" +
                                $"We cannot show 4-digit popup in this scenario. Suggest client to use \"Refund\" button instead of \"Change payment\"");
                        }

                        // Any exception from a dialog or from SubmitChanges is caught here and
                        // only logged with the order number, so it does not leave the handler; a
                        // failure in the first dialog also skips the second dialog and the submit.
                        try
                        {
                            // One edit session gathers the changes of both dialogs, and it is
                            // submitted once, only if something changed.
                            var editSession = x.Item3.CreateEditSession();

                            if (Settings.Default.EnableFourBankCardNumber)
                            {
                                FourBankCardNumber.ShowInputDialog(x.Item1, x.Item4, fourDigitsBankCardPaymentTypes, editSession, currentUser);
                            }

                            if (Settings.Default.EnablePaymentTypeComment)
                            {
                                PaymentTypeComment.ShowInputDialog(x.Item1, x.Item3, x.Item4, commentPaymentTypes, editSession, currentUser);
                            }

                            if (editSession.HasChanges)
                                x.Item3.SubmitChanges(editSession, x.Item3.GetDefaultCredentials());
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error($"DeliveryOrderChanged #{x.Item1.Number} has been failed: \n {ex.Message}");
                        }
                    }
                )
            );
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
