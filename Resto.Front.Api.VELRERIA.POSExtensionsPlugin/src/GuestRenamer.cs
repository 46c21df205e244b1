/*
 * Adds a "Rename guest" button to the order edit screen that lets the operator pick one of the
 * order's guests and give it a new name. The handler receives the order, operation service and
 * view manager as Item1 to Item3, and renames through the service with the default credentials.
 * The button registration is kept in the subscriptions set and removed on Dispose.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace Resto.Front.Api.VELRERIA.POSExtensionsPlugin
{
    // Renaming order guests by operator (for issuing the bankcard)
    internal sealed class GuestRenamer : IDisposable
    {
        private readonly CompositeDisposable subscriptions;

        public GuestRenamer()
        {
            var subscriptions = new CompositeDisposable();
            subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen(
                "Rename guest",
                x =>
                {                    
                    var GuestList = x.Item1.Guests.Select(guest => guest.Name).ToList();
                    int selectedGuest = x.Item3.ShowChooserPopup("Select Guest", GuestList);
                    // -1 means the chooser was closed without a choice.
                    if (selectedGuest == -1)
                        return;

                    string nameForTextBox = "";

                    // Names that contain "guest" in any letter case are treated as defaults and
                    // not prefilled, so the box starts empty.
                    if (!x.Item1.Guests[selectedGuest].Name.ToLower().Contains("guest"))
                        nameForTextBox = x.Item1.Guests[selectedGuest].Name;

                    var newName = x.Item3.ShowKeyboard("Enter new name for the guest", nameForTextBox, false, 255);

                    // An empty or cancelled entry leaves the guest unchanged.
                    if (String.IsNullOrEmpty(newName))
                        return;

                    try
                    {
                        // An AuthenticationException is caught and the rename is dropped without a
                        // message.
                        x.Item2.RenameOrderGuest(x.Item1.Guests[selectedGuest].Id, newName, x.Item1, x.Item2.GetDefaultCredentials());
                    }
                    catch (AuthenticationException)
                    {                        
                    }
                }));
            this.subscriptions = subscriptions;
        }

        public void Dispose() => subscriptions.Dispose();
    }
}
