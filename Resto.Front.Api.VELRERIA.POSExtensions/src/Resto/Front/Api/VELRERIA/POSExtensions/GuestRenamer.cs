/*
 * Adds one button to the order edit screen for renaming a guest. The button lets staff pick a
 * guest from the order, edit that guest's name on a keyboard, and save it through the order's
 * operation service with default credentials. The button's subscription is held in a
 * CompositeDisposable built in the constructor, and Dispose releases it.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;

namespace Resto.Front.Api.VELRERIA.POSExtensions
{
    /// <summary>
    /// Adds an order-screen button for renaming a guest.
    /// </summary>
    internal sealed class GuestRenamer : IDisposable
    {
        readonly CompositeDisposable subscriptions;

        public GuestRenamer()
        {
            var internalSubscriptions = new CompositeDisposable();
            internalSubscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen("Rename guest", x =>
            {
                // Names are listed in guest order, so the chooser's index also indexes
                // order.Guests.
                var list = x.order.Guests.Select(guest => guest.Name).ToList();
                int selectedIndex = x.vm.ShowChooserPopup("Select Guest", list);
                // -1 means the chooser was cancelled.
                if (selectedIndex == -1) return;

                string initialName = "";
                // Default names that contain "guest" start the keyboard empty, so staff type a
                // fresh name.
                if (!x.order.Guests[selectedIndex].Name.ToLower().Contains("guest")) 
                {
                    initialName = x.order.Guests[selectedIndex].Name;
                }

                string name = x.vm.ShowKeyboard("Enter new name for the guest", initialName);
                // A null or empty entry leaves the guest's name unchanged.
                if (String.IsNullOrEmpty(name)) return;
                try
                {
                    // If this call throws an AuthenticationException, it is caught below, and the
                    // guest keeps the old name with no message shown.
                    x.os.RenameOrderGuest(x.order.Guests[selectedIndex].Id, name, x.order, x.os.GetDefaultCredentials());
                }
                catch (AuthenticationException) { }
            }));
            subscriptions = internalSubscriptions;
        }

        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
