/*
 * Asks for the last four bank card digits for each payment whose type is on the configured list,
 * and stores them as order external data in the caller's edit session. Payments are matched by
 * LapFramework.FillMatchingPayments, and each gets one prompt titled with its type and sum. A
 * setting chooses between a card-swipe keyboard and a numeric dialog. Keys are "Card " plus the
 * payment type name, numbered for repeated types through a counter shared across the loop.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.VELRERIA.POSExtensionsPlugin.Properties;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    // 4 bank card numbers inputting
    internal sealed class FourBankCardNumber
    {
        public static void ShowInputDialog(IOrder order, IViewManager vm, List<string> paymentList, IEditSession ses, IUser currentUser)
        {
            // Closed orders are detected by the status text and skipped.
            if (order.Status.ToString() == "Closed")
                return;
            List<IPaymentItem> matchingPayments = new List<IPaymentItem>();
            // Shared across the loop so that a second payment of the same type gets a numbered
            // key, as in "Card Bank" and then "Card Bank 2".
            Dictionary<string, int> paymentTypeNameCounters = new Dictionary<string, int>();

            LapFramework.FillMatchingPayments(order, paymentList, matchingPayments);
            if (matchingPayments.Count == 0)
                return;

            string orderNumberText = (order != null) ? $"the order no.{order.Number}" : $"undefined order";

            // currentUser is null until the first user notification; the logs then name no user.
            string currentUserName = currentUser?.Name;
            foreach (var payment in matchingPayments)
            {
                var title = ($"{payment.Type.Name} - {payment.Sum}");
                string enteredString;
                if (Settings.Default.EnableCardSlidingFourBankCardNumber)
                    enteredString = GetCardNumberFromCardSlide(vm, title, orderNumberText, currentUserName);
                else
                    enteredString = GetCardNumberFromNumericInput(vm, title, orderNumberText, currentUserName);

                string paymentTypeDisplayName = LapFramework.GetPaymentTypeDisplayName(payment, paymentTypeNameCounters);                

                // A cancelled prompt leaves an empty string, which is still stored for that
                // payment.
                ses.AddOrderExternalData("Card " + paymentTypeDisplayName, enteredString, true, order);
                PluginContext.Log.Info("User " + currentUserName + " entered bank card number ***" + enteredString + " in " + orderNumberText);                
            }
        }

        private static string GetCardNumberFromCardSlide(IViewManager vm, string title, string orderNumberText, string currentUserName)
        {
            string RetVal = String.Empty;
            // The dialog returns a typed result: typed text, a swiped card, or anything else,
            // which counts as a cancel and leaves the empty default.
            switch (vm.ShowExtendedKeyboardDialog(title, "", true, Int32.MaxValue, false, false, true, false))
            {
                case StringInputDialogResult inputData:
                    RetVal = GetCardNumberFromStringInput(inputData);
                    break;
                case CardInputDialogResult inputData:
                    RetVal = GetCardNumberFromCardSlideInput(inputData);
                    break;
                default:
                    PluginContext.Log.Info("User " + currentUserName + " cancelled entering for " + orderNumberText);
                    break;
            }   
            return  RetVal;
        }

        private static string GetCardNumberFromNumericInput(IViewManager vm, string title, string orderNumberText, string currentUserName)
        {
            string retVal = String.Empty;

            ExtendedInputDialogSettings extendedSettings = new ExtendedInputDialogSettings
            {
                NumericInputMode = NumericInputMode.Default,
                TabTitleNumericString = "Enter the last 4 bank card digits"
            };
            string help = "Enter the last 4 bank card digits";
            switch (vm.ShowExtendedInputDialog(title, help, extendedSettings))
            {
                case StringInputDialogResult inputData:
                    retVal = GetCardNumberFromStringInput(inputData);
                    break;
                default:
                    PluginContext.Log.Info("User " + currentUserName + " cancelled entering for " + orderNumberText);
                    break;
            }
            return retVal;
        }

        private static string GetCardNumberFromStringInput(StringInputDialogResult inputData)
        {
            string retVal = inputData.Result;
            // Keeps only the last four characters: "1234567890" gives "7890"; shorter input stays
            // whole.
            if (retVal.Length > 4)
                retVal = retVal.Substring(retVal.Length - 4);
            return retVal;
        }

        private static string GetCardNumberFromCardSlideInput(CardInputDialogResult inputData)
        {
            string retVal = inputData.Track2;
            // Takes the four characters (or fewer, near the start) just before the first field
            // separator ('=', or '^') in Track2; with none the result is empty.
            int delimiterIndex = retVal.IndexOfAny(new[] { '=', '^' });
            if (delimiterIndex == -1)
                retVal = "";
            else
                retVal = retVal.Substring(Math.Max(0, delimiterIndex - 4), Math.Min(4, delimiterIndex));
            return retVal;
        }
    }
}
