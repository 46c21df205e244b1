/*
 * Asks the cashier for the last four bank card digits, once for each matching payment item of an
 * order that is not closed, and saves them as order external data. ShowInputDialog gathers the
 * items and picks a card-slide dialog or a digits-only dialog according to the
 * EnableCardSlidingFourBankCardNumber setting. It stores each answer on the passed edit session
 * under "Card " plus the payment type display name. Typed text is cut to its last four characters,
 * a swipe is cut from its track 2 data, and a cancelled dialog yields an empty string.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.VELRERIA.POSExtensions.Properties;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    internal sealed class FourBankCardNumber
    {
        public static void ShowInputDialog(IOrder order, IViewManager vm, List<string> paymentList, IEditSession ses, IUser currentUser)
        {
            if (order.Status == OrderStatus.Closed)
            {
                return;
            }
            
            var paymentItems = new List<IPaymentItem>();
            // Starts empty and is passed to GetPaymentTypeDisplayName for every item in this call,
            // so it carries state between iterations.
            var paymentTypes = new Dictionary<string, int>();

            // LapFramework.FillMatchingPayments fills paymentItems using paymentList; with no
            // items the method ends before any dialog is shown.
            LapFramework.FillMatchingPayments(order, paymentList, paymentItems);

            if (paymentItems.Count == 0)
            {
                return;
            }

            string orderNumberText = order != null ? $"the order no.{order.Number}" : "undefined order";
            string currentUserName = currentUser?.Name;

            foreach (var item in paymentItems)
            {
                string cardNumber, dialogTitle = $"{item.Type.Name} - {item.Sum}";

                if (Settings.Default.EnableCardSlidingFourBankCardNumber)
                {
                    cardNumber = GetCardNumberFromCardSlide(vm, dialogTitle, orderNumberText, currentUserName);
                }
                else
                {
                    cardNumber = GetCardNumberFromNumericInput(vm, dialogTitle, orderNumberText, currentUserName);
                }

                string paymentTypeDisplayName = LapFramework.GetPaymentTypeDisplayName(item, paymentTypes);

                // A cancelled dialog still stores an empty string under this key. Items are
                // handled in list order, one dialog each.
                ses.AddOrderExternalData($"Card {paymentTypeDisplayName}", cardNumber, true, order);
                PluginContext.Log.Info($"User {currentUserName} entered bank card number ***{cardNumber} in {orderNumberText}");
            }

        }

        private static string GetCardNumberFromCardSlide(IViewManager vm, string title, string orderNumberText, string currentUserName)
        {
            var result = string.Empty;
            // The keyboard dialog accepts either typed text or a card swipe; any other result
            // counts as a cancel and leaves the empty string.
            var inputResult = vm.ShowExtendedKeyboardDialog(title, "", true);

            switch (inputResult)
            {
                case StringInputDialogResult stringInputResult:
                     result = GetCardNumberFromStringInput(stringInputResult);
                    break;     
                case CardInputDialogResult cardInputDialogResult:
                     result = GetCardNumberFromCardSlideInput(cardInputDialogResult);
                    break;                                                                     
                default:
                    PluginContext.Log.Info($"User {currentUserName} cancelled entering for {orderNumberText}");
                    break;
            }  

            return result;
        }

        private static string GetCardNumberFromNumericInput(IViewManager vm, string title, string orderNumberText, string currentUserName)
        {
            var result = string.Empty;
            const string messageText = "Enter the last 4 bank card digits";

            // Digits-only mode; a non-string result, such as a cancel, returns the empty string.
            var keyboardInputSettings = new ExtendedInputDialogSettings() { NumericInputMode = NumericInputMode.OnlyNumbers, TabTitleNumericString = messageText };

            var inputResult = vm.ShowExtendedInputDialog(title, messageText, keyboardInputSettings);
            if (!(inputResult is StringInputDialogResult inputData))
            {
                PluginContext.Log.Info($"User {currentUserName} cancelled entering for {orderNumberText}");
                return result;
            }

            result = GetCardNumberFromStringInput(inputData);
            return result;
        }

        private static string GetCardNumberFromStringInput(StringInputDialogResult inputData)
        {
            var result = inputData.Result;
            // Example: "123456" becomes "3456"; input of four characters or fewer, including empty
            // input, is returned unchanged.
            if (result.Length > 4)
            {
                result = result.Substring(result.Length - 4);
            }

            return result;
        }

        private static string GetCardNumberFromCardSlideInput(CardInputDialogResult inputData)
        {
            // On track 2 data the four digits before the field separator ("=", or "^") are taken.
            // If it appears before index 4, the digits before it are taken.
            string result = inputData.Track2;
            var delimiterIndex = result.IndexOfAny(new[] { '=', '^' });

            if (delimiterIndex == -1)
            {
                result = "";
            }
            else
            {
                // Example: track "12345678=99" has the separator at 8, giving Substring(4, 4) =
                // "5678"; "12=99" has it at 2, giving Substring(0, 2) = "12". Without a separator
                // the result is the empty string.
                result = result.Substring(Math.Max(0, delimiterIndex - 4), Math.Min(4, delimiterIndex));
            }

            return result;
        }



    }
    
}
