/*
 * Before a receipt is printed, runs the card-digits dialog and the payment-comment dialog in one
 * shared edit session, each only if its setting is on. The session is submitted only when a dialog
 * made changes. The current user, tracked from a separate notification, is handed to both dialogs
 * and used in log lines. Any exception is logged by message and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using static Resto.Front.Api.VELRERIA.POSExtensions.Properties.Settings;

namespace Resto.Front.Api.VELRERIA.POSExtensions.Subscriptions
{
    sealed class BeforeDoCheque: IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        /// <summary>
        /// Last user reported by CurrentUserChanged; it is null until that notification reaches
        /// this handler.
        /// </summary>
        private IUser currentUser;

        public BeforeDoCheque(List<string> fourDigitsBankCardPaymentTypes, List<string> commentPaymentTypes)
        {
            subscriptions.Add(PluginContext.Notifications.CurrentUserChanged.Subscribe(user =>
            {
                currentUser = user;
            }));
            subscriptions.Add(PluginContext.Notifications.BeforeDoCheque.Subscribe(x =>
            {
                // A null view manager is only logged; the code still runs the dialogs below and
                // passes them the null view manager.
                if (x.viewManager == null)
                {
                    PluginContext.Log.Warn($"User {currentUser?.Name} clicked to \"Change payment\" button for the closed order {x.order.Number}\n" +
                                           "We cannot show 4-digit popup in this scenario. Suggest client to use \"Refund\" button instead of \"Change payment\"");
                }

                try
                {
                    // One session gathers edits from both dialogs, so a single SubmitChanges
                    // applies them together.
                    var session = x.operations.CreateEditSession();
                    if (Default.EnableFourBankCardNumber)
                    {
                        FourBankCardNumber.ShowInputDialog(x.order, x.viewManager, fourDigitsBankCardPaymentTypes, session, currentUser);
                    }
                    if (Default.EnablePaymentTypeComment)
                    {
                        PaymentTypeComment.ShowInputDialog(x.order, x.operations, x.viewManager, commentPaymentTypes, session, currentUser);
                    }
                    if (session.HasChanges)
                    {
                        x.operations.SubmitChanges(session, x.operations.GetDefaultCredentials());
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"DeliveryOrderChanged #{x.order.Number} has been failed: \n {ex.Message}");
                }
            }));
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }

    }
}
