/*
 * Each test runs a front script with delivery jobs turned on and checks, through "show" output,
 * how the comment, the external number, the items and the order's private data were rewritten. The
 * brand comes from the order's first item: Margherita gives Pizza House and Cheeseburger gives
 * Burger Barn.
 */
using Xunit;

namespace POSExtensions.Tests
{
    /// <summary>J10, J11, J13, J14: the jobs that run when a delivery order changes or the main menu opens.</summary>
    public class DeliveryTests : FrontTest
    {
        [Fact]
        public void J10_BrandIsPutBeforeTheDeliveryCommentOnce()
        {
            // The comment is set when the order is created and then set again to the same text, so
            // the brand must not be added twice.
            var output = Run(LoggedIn + "delivery 1 \"Courier 30 min\" \"comment=no onions\" Margherita\ncomment 1 \"no onions\"\nshow 1\n",
                             On("EnableDeliveryBrandsInComment"));

            Assert.Contains("comment \"Pizza House - no onions\"", output);
            // The branded comment is also saved as private order data.
            Assert.Contains("private data \"BrandInDelcoComment\" = \"Pizza House - no onions\"", output);
        }

        [Fact]
        public void DeliveryComment_DeliverectAndTalabatCommentsEndWithTheOrderNumber()
        {
            // These five orders trace how a Deliverect comment is rebuilt, as the assertions below
            // show.
            var output = Run(LoggedIn + "delivery 1 \"Courier 30 min\" \"comment=Order #AB12. Deliverect comment: ring the bell\" Margherita\nshow 1\n" +
                             "delivery 2 \"Courier 30 min\" \"comment=Deliverect comment: 123 - no onions talabat\" Margherita\nshow 2\n" +
                             "delivery 3 \"Courier 30 min\" Cheeseburger\nshow 3\n" +
                             "delivery 4 \"Courier 30 min\" \"comment=Deliverect comment: ring\" Margherita\nshow 4\n" +
                             "delivery 5 \"Courier 30 min\" \"comment=Hi. Order #12. Deliverect comment: knock\" Margherita\nshow 5\n", On("EnableDeliveryBrandsInComment"));

            // "Order #AB12. Deliverect comment: ring the bell" becomes the brand, the text after
            // the marker, and "#AB12." at the end.
            Assert.Contains("comment \"Pizza House - ring the bell #AB12.\"", output);
            // With no "Order #" part, the leading "123 - " is taken as the number, giving "#123."
            // after "no onions talabat".
            Assert.Contains("comment \"Pizza House - no onions talabat #123.\"", output);
            // An order with no comment gets the brand alone.
            Assert.Contains("comment \"Burger Barn\"", output);
            // With no number anywhere, nothing is added after the text.
            Assert.Contains("comment \"Pizza House - ring\"", output);
            // Text before "Order #" ("Hi.") is dropped.
            Assert.Contains("comment \"Pizza House - knock #12.\"", output);
        }

        [Fact]
        public void J11_BrandIsAddedToTheExternalNumberAndTakenOffAtTheBill()
        {
            var output = Run(LoggedIn + "delivery 1 \"Courier 30 min\" ext=555 Margherita\nshow 1\nbill 1\nshow 1\n", On("EnableDeliveryBrandsInExtNum"));

            Assert.Contains("external number \"Pizza House | 555\"", output);
            Assert.Contains("external number \"555\"", output);
            // Both flags are stored as private data, in this order: the brand was added, then it
            // was deleted at the bill.
            Assert.Contains("private data \"BrandInExtNum\" = \"True\"\n  private data \"BrandInExtNumDeleted\" = \"True\"", output);
        }

        [Fact]
        public void ExternalNumber_ABrandAloneIsClearedOnceAtThePaymentScreen()
        {
            // The order has no external number, so only the brand is put there. Opening the
            // payment screen clears it; then 42 is set and the screen opens again.
            var output = Run(LoggedIn + "delivery 1 \"Courier 30 min\" Cheeseburger\nshow 1\npayment 1\nshow 1\next 1 42\npayment 1\nshow 1\n",
                             On("EnableDeliveryBrandsInExtNum"));

            Assert.Contains("external number \"Burger Barn\"", output);
            // The payment screen opens with the Cheeseburger price, and right after it the
            // external number is empty.
            Assert.Contains("> payment 1\npayment screen: order 1, to pay 8\n> show 1\norder 1: New, type \"Courier 30 min\", delivery New, origin \"\"\n  comment \"\"\n  external number \"\"", output);
            // The second payment screen leaves 42 alone, so the clearing happened once.
            Assert.Contains("external number \"42\"", output);
        }

        [Fact]
        public void J13_DeliverectItemsOfAnotherBrandAreReplacedByTheOrderBrands()
        {
            // Order 1 is Pizza House with a Burger Barn charge priced 4.5 and a Burger Barn note
            // commented "leave at door". Order 2's charge already matches its brand. Order 3 is of
            // a new brand, Taco Town, which has no charge item of its own.
            var output = Run(LoggedIn + "delivery 1 \"Courier 30 min\" Margherita \"Burger Barn charge\" @4.5 \"Burger Barn note\" \"#leave at door\"\nshow 1\n" +
                             "delivery 2 \"Courier 30 min\" Margherita \"Pizza House charge\" @4.5\nshow 2\n" +
                             "group \"Taco Town\"\nproduct Taco \"Taco Town\" Food 5\ndelivery 3 \"Courier 30 min\" Taco \"Burger Barn charge\" @4.5\nshow 3\n",
                             On("EnableDeliverectChargeAndCommentForMultiBrands"));

            // The wrong-brand items stay in the order but are marked deleted with a reason, and
            // the Pizza House replacements keep the price and the comment.
            Assert.Contains("item \"Burger Barn charge\" x1 price 4.5, guest \"Guest 1\", deleted (Deliverect: Replaced by the item of the order brand)\n" +
                            "  item \"Burger Barn note\" x1 price 0, guest \"Guest 1\", comment \"leave at door\", deleted (Deliverect: Replaced by the item of the order brand)\n" +
                            "  item \"Pizza House charge\" x1 price 4.5, guest \"Guest 1\"\n" +
                            "  item \"Pizza House note\" x1 price 0, guest \"Guest 1\", comment \"leave at door\"\n", output);
            // Order 2's charge is left alone and no replacement follows it.
            Assert.Contains("item \"Pizza House charge\" x1 price 4.5, guest \"Guest 1\"\n> group", output);
            Assert.Contains("Correct Deliverect item is not found", output);
            // With no Taco Town charge, the Burger Barn charge stays undeleted, and nothing is
            // printed after it until the plugin stops.
            Assert.EndsWith("item \"Taco\" x1 price 5, guest \"Guest 1\"\n  item \"Burger Barn charge\" x1 price 4.5, guest \"Guest 1\"\n[INFO] Resto.Front.Api.VELRERIA.POSExtensionsPlugin stopped\n", output);
        }

        [Fact]
        public void J14_OpeningTheMenuTagsActiveDeliveryOrdersOnAnotherTerminal()
        {
            // The front runs as terminal "other". Order 1 is active with a comment, an external
            // number and a Burger Barn charge; order 2 is set to Delivered.
            var output = Run(Restaurant + "terminal other\nstart\nlogin Anna\n" +
                             "delivery 1 \"Courier 30 min\" \"comment=no onions\" ext=555 Margherita \"Burger Barn charge\" @4.5\n" +
                             "delivery 2 \"Courier 30 min\" \"comment=ring\" Cheeseburger\nstatus 2 Delivered\nshow 1\nmenu\nshow 1\nshow 2\n",
                             On("RefreshOnMainMenuOpen", "EnableDeliveryBrandsInComment", "EnableDeliveryBrandsInExtNum", "EnableDeliverectChargeAndCommentForMultiBrands"));

            // Before the menu opens, order 1 is as created: no brand has been added yet.
            Assert.Contains("> show 1\norder 1: New, type \"Courier 30 min\", delivery New, origin \"\"\n  comment \"no onions\"\n  external number \"555\"", output);
            // Opening the main menu applies the comment and external number jobs to order 1.
            Assert.Contains("> menu\n> show 1\norder 1: New, type \"Courier 30 min\", delivery New, origin \"\"\n  comment \"Pizza House - no onions\"\n  external number \"Pizza House | 555\"", output);
            Assert.Contains("item \"Pizza House charge\" x1 price 4.5", output);
            // The Delivered order is not touched: its comment and external number stay unbranded.
            Assert.Contains("order 2: New, type \"Courier 30 min\", delivery Delivered, origin \"\"\n  comment \"ring\"\n  external number \"\"", output);
        }
    }
}
