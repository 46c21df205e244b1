/*
 * Base for tests that drive the plugin through the in-memory front. Run builds a front over the
 * built plugin assembly, with the script as its input and a string writer as its output. It then
 * resets the plugin's settings, applies the chosen switches and values, runs the session and
 * returns everything printed. Restaurant and LoggedIn are script prefixes, and Occurrences finds
 * where a text appears in that output. Tests run one at a time because every run changes the
 * shared Settings.Default.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.VELRERIA.POSExtensions;
using Resto.Front.Api.VELRERIA.POSExtensions.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace POSExtensions.Tests
{
    /// <summary>Runs a console session through the stand-in front, as the start does, and returns what it printed.</summary>
    public abstract class FrontTest
    {
        /// <summary>Two brands, each with its food, bag, Deliverect charge and comment products, and the order types.</summary>
        protected const string Restaurant = @"
group ""Pizza House""
group Pizzas ""Pizza House""
product Margherita Pizzas Food 10
product ""Pizza bag"" ""Pizza House"" ""Single-use bag"" 0.5
product ""Pizza House charge"" ""Pizza House"" ""Delivery charge"" 3
product ""Pizza House note"" ""Pizza House"" ""Deliverect comment"" 0
group ""Burger Barn""
product Cheeseburger ""Burger Barn"" Food 8
product ""Burger bag"" ""Burger Barn"" ""Single-use bag"" 0.5
product ""Burger Barn charge"" ""Burger Barn"" ""Delivery charge"" 3
product ""Burger Barn note"" ""Burger Barn"" ""Deliverect comment"" 0
product Water - Drinks 2
ordertype ""Dine in"" Common
ordertype Pickup DeliveryByClient
ordertype ""Courier 30 min"" DeliveryByCourier
ordertype ""Courier manual"" DeliveryByCourier
ordertype ""Choose type"" DeliveryByCourier
removaltype Deliverect
";

        protected const string LoggedIn = Restaurant + "start\nlogin Anna\n";

        /// <summary>
        /// Bool settings named "Enable…" plus the two listed by name; these are the switches that
        /// "on" sets.
        /// </summary>
        private static readonly string[] Switches = typeof(Settings).GetProperties()
            .Where(p => p.PropertyType == typeof(bool) && (p.Name.StartsWith("Enable") || p.Name == "DiscountCommentForDeliveryOrders" || p.Name == "RefreshOnMainMenuOpen"))
            .Select(p => p.Name).ToArray();

        /// <summary>Runs the script with the shipped settings, every switch not named in "on" turned off, and the other settings given.</summary>
        protected static string Run(string script, string[] on = null, params (string Name, object Value)[] settings)
        {
            var output = new StringWriter();
            var front = new Front(typeof(POSExtensionsPlugin).Assembly.Location, new StringReader(script), output, true);
            // Reload drops what an earlier test set, so each run starts from the shipped values.
            Settings.Default.Reload();
            // When "on" is null the switches keep their shipped values, but On() with no names
            // turns every one off.
            if (on != null)
                foreach (var name in Switches)
                    Settings.Default[name] = on.Contains(name);
            // Applied after the switches, so a switch named here overrides its value from "on".
            foreach (var (name, value) in settings)
                Settings.Default[name] = value;
            front.Run();
            return output.ToString();
        }

        protected static string[] On(params string[] names) => names;

        protected static List<int> Occurrences(string text, string part)
        {
            var found = new List<int>();
            // Searching again from at + 1 counts overlapping matches: "aa" in "aaa" gives 0 and 1.
            for (int at = text.IndexOf(part); at != -1; at = text.IndexOf(part, at + 1))
                found.Add(at);
            return found;
        }
    }
}
