/*
 * Makes the user replace a placeholder order type before an order is billed or opened for payment.
 * The BeforeOrderBill and NavigatingToPaymentScreen handlers share the same body: when the order's
 * type name contains the configured NeedToChooseOrderTypeName, GetNewOrderType offers the other
 * types with the same service type, and ChangeOrderType applies the pick with bounded retries. The
 * user from CurrentUserChanged is kept only for logging, and Dispose ends all three subscriptions
 * together.
 */
using Resto.Front.Api;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Assortment;
using System.Threading;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal sealed class DelcoTypeChanger : IDisposable
    {
        /// <summary>
        /// Set only by the CurrentUserChanged subscription and null until it first fires, which is
        /// why the cancel log reads it with ?..
        /// </summary>
        private IUser currentUser;
        
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// hiddenTypesList is captured by both handlers; null means no type is filtered out for any
        /// order origin.
        /// </summary>
        public DelcoTypeChanger(List<string> hiddenTypesList)
        {
            subscriptions.Add(PluginContext.Notifications.CurrentUserChanged.Subscribe(user => { currentUser = user; }));
            subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(x =>
            {
                // Orders with no type are left alone, since the name check below reads
                // OrderType.Name.
                if (x.Item1.OrderType == null)
                    return;

                // Case-insensitive substring match: with the setting "choose", a type named
                // "Delivery CHOOSE" opens the chooser, while "Delivery" passes through untouched.
                if (!x.Item1.OrderType.Name.ToLower().Contains(Properties.Settings.Default.NeedToChooseOrderTypeName.ToLower()))
                    return;

                // Called outside the try, so the OperationCanceledException thrown when the user
                // confirms cancelling leaves the handler directly, without the log and warning
                // below.
                var newOrderType = GetNewOrderType(x.Item3, x.Item1, x.Item4, currentUser, hiddenTypesList);
                try
                {
                    if (newOrderType!= null)
                        ChangeOrderType(x.Item1, x.Item3, newOrderType);
                    else 
                        throw new OperationCanceledException();                   
                }
                catch (OperationCanceledException e)
                {
                    // Logs, warns the user, then rethrows so the exception still leaves the
                    // handler.
                    PluginContext.Log.Error("Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                    PluginContext.Operations.AddWarningMessage("Lap.DelcoTypeChanger - " + e.Message, "LapPlugin", null);
                    throw e;
                }
            }));

            subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>
            {
                if(x.Item1.OrderType == null)
                    return;
                if(!x.Item1.OrderType.Name.ToLower().Contains(Properties.Settings.Default.NeedToChooseOrderTypeName.ToLower()))
                    return;

                var newOrderType = GetNewOrderType(x.Item3, x.Item1, x.Item4, currentUser, hiddenTypesList);
                try                                                                 
                {
                    if (newOrderType != null)
                        ChangeOrderType(x.Item1, x.Item3, newOrderType);
                    else
                        throw new OperationCanceledException();
                }
                catch (OperationCanceledException e)
                {
                    PluginContext.Log.Error("Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                    PluginContext.Operations.AddWarningMessage("Lap.DelcoTypeChanger - " + e.Message, "LapPlugin", null);
                    throw e;
                }
            }));
        }

        /// <summary>
        /// Builds the candidate list, then blocks until the user picks one; orderTypes and
        /// typeNames are filled in step, so an index into typeNames selects the same entry in
        /// orderTypes.
        /// </summary>
        private static IOrderType GetNewOrderType(IOperationService os, IOrder order, IViewManager viewManager, IUser currentUser, List<string> hiddenTypesList)
        {

            IReadOnlyList<IOrderType> orderTypesList = os.GetOrderTypes();

            List<IOrderType> orderTypes = new List<IOrderType>();
            List<string> typeNames = new List<string>();

            // The loop below treats -1 as no selection; starting there makes the chooser appear at
            // least once.
            int choice = -1;
            foreach (var type in orderTypesList)
            {
                try
                {
                    // Only types sharing the current type's service type are offered; a
                    // NullReferenceException here is caught below, reported, and that type
                    // skipped.
                    if (type.OrderServiceType.Equals(order.OrderType.OrderServiceType))
                    {
                        // Placeholder types are never offered, so the user cannot pick one again.
                        if (!type.Name.ToLower().Contains(Properties.Settings.Default.NeedToChooseOrderTypeName.ToLower()))
                        { //HIDE TYPES AND ADD TYPES

                            if(hiddenTypesList != null)
                            {
                                // Hidden types are removed only for orders with no origin or from
                                // "CloudCallCenter". Example: hidden list ["partner"], types
                                // "Delivery" and "Delivery Partner": such an order is offered only
                                // "Delivery", any other origin both.
                                if (order.OriginName == null || order.OriginName == "CloudCallCenter")
                                {
                                    bool containsForbiddenType = false;
                                    foreach (string hiddenType in hiddenTypesList)
                                    {
                                        if (type.Name.ToLower().Contains(hiddenType.ToLower()))
                                        {
                                            containsForbiddenType = true;
                                            break;
                                        }
                                    }
                                    if(!containsForbiddenType)
                                    {
                                        orderTypes.Add(type);
                                        typeNames.Add(type.Name);
                                    }
                                }
                                else
                                {
                                    orderTypes.Add(type);
                                    typeNames.Add(type.Name);
                                }
                            }
                            else
                            {
                                orderTypes.Add(type);
                                typeNames.Add(type.Name);
                            }
                            
                        }
                    }
                }
                catch (NullReferenceException e)
                {
                    PluginContext.Log.Error("Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                    PluginContext.Operations.AddWarningMessage("Lap.DelcoTypeChanger - " + e.Message, "LapPlugin", null);
                }
            }

            // Repeats until a real index comes back or a confirmed cancel throws; declining the
            // yes/no or closing the OK popup shows the chooser again.
            while (choice == -1)
            {
                choice = viewManager.ShowChooserPopup("Select Order type", typeNames, -1, ButtonWidth.ExtraLarge, null);

                if (choice == -1)
                {
                    // With this setting on, the user may confirm keeping the placeholder, which
                    // throws; with it off, only an OK prompt appears before the chooser returns.
                    if (Properties.Settings.Default.GiveAnOptionToCancelOrderTypeChanging)
                    {
                        if (viewManager.ShowYesNoPopup("Order type changing", "Are you sure you want to keep the order type - " +
                                                                             Properties.Settings.Default.NeedToChooseOrderTypeName + ".\nDispatching will be cancelled.", null, null))
                        {
                            PluginContext.Log.Info($@"User {currentUser?.Name} cancelled order type changing for the order {order.Number}");
                            throw new OperationCanceledException("Dispatching has been cancelled.\nPlease Dispatch again and choose correct order type.");
                        }
                    }
                    else
                    {
                        viewManager.ShowOkPopup("Order type changing", "You must choose Order type", null);
                    }
                }
            }
            return orderTypes[choice];
        }

        /// <summary>
        /// Tries SetOrderType up to Attempts times with the default credentials. Example with
        /// Attempts = 3: failures on tries 1 and 2 each sleep AttemptTimeoutInMilliseconds; a
        /// failure on try 3 is logged and shown, then the loop stops without rethrowing. With
        /// Attempts 0 or less nothing is tried.
        /// </summary>
        private void ChangeOrderType(IOrder order, IOperationService os, IOrderType newOrderType)
        {
            int correctionsCount = 0;
            while (correctionsCount < Properties.Settings.Default.Attempts)
            {
                correctionsCount++;
                try
                {
                    os.SetOrderType(newOrderType, order, os.GetDefaultCredentials());
                    PluginContext.Log.Info($@"Order type for the order {order.Number} has been changed from {order.OrderType.Name} to {newOrderType.Name}");
                    // Pushing the counter past Attempts both ends the while and skips the sleep
                    // check below.
                    correctionsCount = Properties.Settings.Default.Attempts + 1;//exit the loop
                }
                catch (Exception e)
                {
                    // Earlier failures are swallowed so the next try can run; only the last one is
                    // reported.
                    if (correctionsCount == Properties.Settings.Default.Attempts)
                    {
                        PluginContext.Log.Error("Order type changer - Some issue occured: \n " + e.Message + " \n" + e.StackTrace);
                        PluginContext.Operations.AddErrorMessage("Lap.DelcoTypeChanger - " + e.Message, "LapPlugin", null);
                        break;
                    }
                }
                if (correctionsCount < Properties.Settings.Default.Attempts)
                    Thread.Sleep(Properties.Settings.Default.AttemptTimeoutInMilliseconds);
            }
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
