/*
 * Each test feeds the front a script of commands, where bare lines after a command answer the
 * plugin's prompts, and asserts on the transcript it prints. Echoed commands start with "> ", and
 * prompts are tagged as [keyboard], [chooser], [yes/no], [quantity] or [popup]. The tests check
 * which orders a job asks about, what it writes to the order, and whether the bill or payment
 * screen then goes ahead or is cancelled.
 */
using Xunit;

namespace POSExtensions.Tests
{
    /// <summary>J3, J5, J9, J12: the jobs that run when a bill is printed or the payment screen opens.</summary>
    public class BillAndPaymentTests : FrontTest
    {
        [Fact]
        public void J3_DiscountCommentForPickupIsAskedOnThePaymentScreen()
        {
            // Order 1 is of type Pickup and order 2 of type Courier 30 min; both get the same
            // Manager discount, so any difference between them comes from the order type. The line
            // "for the owner" is the text typed at the keyboard prompt.
            var output = Run(LoggedIn + "delivery 1 Pickup Margherita\ndiscount 1 Manager\npayment 1\nfor the owner\nshow 1\n" +
                             "delivery 2 \"Courier 30 min\" Margherita\ndiscount 2 Manager\npayment 2\nshow 2\n",
                             On("EnableDiscountComment", "DiscountCommentForDeliveryOrders"));

            // The prompt follows the payment command directly, so it is asked when the payment
            // screen opens, not when the discount is added.
            Assert.Contains("> payment 1\n[keyboard] Enter discount info", output);
            Assert.Contains("data \"Discount comment\" = \"for the owner\"", output);
            // Exactly one keyboard prompt means order 2 was never asked, and the next assertion
            // shows its payment screen still opened.
            Assert.Single(Occurrences(output, "[keyboard]"));
            Assert.Contains("payment screen: order 2, to pay 10", output);
        }

        [Fact]
        public void J5_OrderTypeChangerSetsThePickedTypeAndTheBillGoesOn()
        {
            // The "0" after the bill command answers the chooser by picking the first listed type.
            var output = Run(LoggedIn + "delivery 1 \"Choose type\" Margherita\nbill 1\n0\nshow 1\n", On("EnableDelcoTypeChanger"));

            Assert.Contains("[chooser] Select Order type: 0 Courier 30 min\n", output);
            Assert.Contains("Order type for the order 1 has been changed from Choose type to Courier 30 min", output);
            Assert.Contains("bill: order 1", output);
            Assert.Contains("order 1: Bill, type \"Courier 30 min\"", output);
        }

        [Fact]
        public void OrderTypeChanger_HidesTypesOnlyForOrdersWithNoOriginOrFromCloudCallCenter()
        {
            // Order 1 comes from Deliverect and picks index 1, the second type. Order 2 comes from
            // CloudCallCenter and picks index 0.
            var output = Run(LoggedIn + "delivery 1 \"Choose type\" origin=Deliverect Margherita\nbill 1\n1\n" +
                             "delivery 2 \"Choose type\" origin=CloudCallCenter Margherita\npayment 2\n0\n", On("EnableDelcoTypeChanger"));

            // A Deliverect order is offered both types, while in the test above an order with no
            // origin sees only Courier 30 min.
            Assert.Contains("> bill 1\n[chooser] Select Order type: 0 Courier 30 min, 1 Courier manual\n", output);
            Assert.Contains("> payment 2\n[chooser] Select Order type: 0 Courier 30 min\n", output);
        }

        [Fact]
        public void OrderTypeChanger_NoPickCancelsOnYesOrAsksAgain()
        {
            // The first empty line leaves the chooser with no pick, "n" asks again, the second
            // empty line gives no pick once more, and "y" cancels.
            var withOption = Run(LoggedIn + "delivery 1 \"Choose type\" Margherita\nbill 1\n\nn\n\ny\nshow 1\n", On("EnableDelcoTypeChanger"));
            // With the cancel option turned off, an empty pick gets no yes/no question and is
            // answered by a popup and the chooser again, where "0" is then picked.
            var withoutOption = Run(LoggedIn + "delivery 1 \"Choose type\" Margherita\npayment 1\n\n0\n", On("EnableDelcoTypeChanger"),
                                    ("GiveAnOptionToCancelOrderTypeChanging", false));

            // Two yes/no questions, one for each empty pick.
            Assert.Equal(2, Occurrences(withOption, "[yes/no] Order type changing").Count);
            Assert.Contains("Bill of order 1 cancelled: Dispatching has been cancelled.\nPlease Dispatch again and choose correct order type.", withOption);
            // After cancelling, the order keeps status New and its original type.
            Assert.Contains("order 1: New, type \"Choose type\"", withOption);
            Assert.Contains("[popup] Order type changing: You must choose Order type\n[chooser]", withoutOption);
            Assert.Contains("payment screen: order 1", withoutOption);
        }

        [Fact]
        public void J9_SingleUseBagsAreAddedToTheFirstGuest()
        {
            // "2" answers the quantity prompt; the order is at a table in section Away.
            var output = Run(LoggedIn + "table 1 Away\nadd 1 Margherita\nbill 1\n2\nshow 1\n", On("EnableSingleUseBag"));

            Assert.Contains("[quantity] How many single-use bags are you going to add to the order?", output);
            // Two bags at 0.5 each go to "Guest 1", the order's first and only guest.
            Assert.Contains("item \"Pizza bag\" x2 price 0.5, guest \"Guest 1\"", output);
            Assert.Contains("order 1: Bill", output);
        }

        [Fact]
        public void SingleUseBag_ClosingThePopupCancelsAndOtherOrdersAreNotAsked()
        {
            // Order 1's first bill gets an empty answer, which cancels it; its second bill is
            // answered "0". Order 2 comes from Glovo, order 3 already holds a Pizza bag, and order
            // 4 is at a Hall table of type Dine in.
            var output = Run(LoggedIn + "table 1 Away\nadd 1 Margherita\nbill 1\n\nbill 1\n0\nshow 1\n" +
                             "delivery 2 \"Courier 30 min\" origin=Glovo Margherita\nbill 2\n" +
                             "table 3 Away\nadd 3 Margherita \"Pizza bag\"\npayment 3\n" +
                             "table 4 Hall \"Dine in\"\nadd 4 Margherita\nbill 4\n", On("EnableSingleUseBag"));

            Assert.Contains("Bill of order 1 cancelled", output);
            // Both quantity prompts belong to order 1, so orders 2, 3 and 4 added none.
            Assert.Equal(2, Occurrences(output, "[quantity]").Count);
            // Answering 0 lets the bill go on with no bag item added: Margherita is followed
            // directly by the next prompt line.
            Assert.Contains("order 1: Bill, type \"\", table in \"Away\"\n  external number \"\"\n  guest \"Guest 1\"\n  item \"Margherita\" x1 price 10, guest \"Guest 1\"\n>", output);
            Assert.Contains("Order Source \"Glovo\" is not allowed for SU Bag adding", output);
        }

        [Fact]
        public void SingleUseBag_MultiBrandTakesTheBagOfTheOrderBrand()
        {
            // A Cheeseburger order answered with 1 bag is run twice, with and without the
            // multi-brand setting.
            const string script = LoggedIn + "table 1 Away\nadd 1 Cheeseburger\nbill 1\n1\nshow 1\n";
            var multiBrand = Run(script, On("EnableSingleUseBag"), ("SingleUseBagMultiBrand", true));
            var singleBrand = Run(script, On("EnableSingleUseBag"));

            // With multi-brand on, the bag comes from the order's brand, here Burger Barn.
            Assert.Contains("item \"Burger bag\" x1", multiBrand);
            // Without it, the Pizza bag is used even for a Burger Barn order.
            Assert.Contains("item \"Pizza bag\" x1", singleBrand);
        }

        [Fact]
        public void J12_BrandsCheckerCancelsABillWithItemsOfTwoBrands()
        {
            // Order 1 begins with Margherita, so its brand is Pizza House and the Cheeseburger
            // after it is foreign. Order 2 has only Pizza House items.
            var output = Run(LoggedIn + "delivery 1 \"Courier 30 min\" Margherita Cheeseburger\nbill 1\n" +
                             "delivery 2 \"Courier 30 min\" Margherita Margherita\nbill 2\n", On("EnableDeliveryBrandsChecker"));

            // The error popup names the foreign item, its brand and the order brand, and then the
            // bill is cancelled.
            Assert.Contains("[error popup] There is the item \"Cheeseburger\" from \"Burger Barn\" brand. \nChange this item to another one from the correct brand. \nCorrect order brand is \"Pizza House\"\n" +
                            "Bill of order 1 cancelled", output);
            Assert.Contains("bill: order 2", output);
        }

        [Fact]
        public void OrderBrand_IsTheTopGroupOfTheFirstItemOrOfACompoundsPrimaryComponent()
        {
            // In order 1, Cheeseburger comes first, so the brand is Burger Barn, and the compound
            // item is judged by its Margherita component. Order 2 is at an Away table and is
            // checked at the payment screen. Order 3 is at a Hall table of type Dine in.
            var output = Run(LoggedIn + "delivery 1 \"Courier 30 min\" Cheeseburger compound Margherita\nbill 1\n" +
                             "table 2 Away\nadd 2 Margherita Cheeseburger\npayment 2\n" +
                             "table 3 Hall \"Dine in\"\nadd 3 Margherita Cheeseburger\npayment 3\n", On("EnableDeliveryBrandsChecker"));

            Assert.Contains("There is the item \"Margherita\" from \"Pizza House\" brand. \nChange this item to another one from the correct brand. \nCorrect order brand is \"Burger Barn\"", output);
            // The checker also cancels a payment screen, here for the Away table order.
            Assert.Contains("Payment screen of order 2 cancelled", output);
            // The Dine in order mixes both brands yet its payment screen opens.
            Assert.Contains("payment screen: order 3", output);
        }

        [Fact]
        public void OrderBrand_AnItemInNoGroupIsReportedAndCancels()
        {
            // Order 1 begins with Water, which is in no group; order 2 begins with Margherita and
            // has Water second.
            var output = Run(LoggedIn + "delivery 1 \"Courier 30 min\" Water Margherita\nbill 1\ndelivery 2 \"Courier 30 min\" Margherita Water\nbill 2\n",
                             On("EnableDeliveryBrandsChecker"));

            // When the first item has no brand, an error is logged and the popup names no correct
            // brand.
            Assert.Contains("[ERROR] Water is not belong to any brand. All multi-brands must contain groups for each brand\n" +
                            "[error popup] There is the item \"Water\" which is not belong to any brand. \nChange this item to another one from the correct brand.\n" +
                            "Bill of order 1 cancelled", output);
            // When a later item has no brand, the popup also names the brand taken from the first
            // item.
            Assert.Contains("There is the item \"Water\" which is not belong to any brand. \nChange this item to another one from the correct brand. \nCorrect order brand is \"Pizza House\"\n" +
                            "Bill of order 2 cancelled", output);
        }
    }
}
