/*
 * Drives a table order through scripted front commands and checks the log, the order dump from
 * show and the printed cheque. Each test turns on only the feature flags it names through On,
 * sometimes with extra config pairs. Script lines that are not commands answer the plugin's
 * pending prompt in order. Occurrences counts prompts, so a test can prove that a step asked
 * nothing.
 */
using Xunit;

namespace POSExtensions.Tests
{
    /// <summary>J2, J4, J6, J7, J8: the jobs of a table order, from the edit screen to the cheque.</summary>
    public class TableServiceTests : FrontTest
    {
        /// <summary>
        /// Logs in, opens table 1 with an order type and one item, and opens its edit screen. Every
        /// test that uses it then works on order 1.
        /// </summary>
        private const string Open = LoggedIn + "table 1 Hall \"Dine in\"\nadd 1 Margherita\nedit 1\n";

        [Fact]
        public void J2_DiscountCommentIsAskedStoredAndDeletedWithTheDiscounts()
        {
            var output = Run(Open + "discount 1 Manager\nfriend of owner\nshow 1\n" +
                             "table 2 Hall\nedit 2\ndiscount 2 Staff\nedit 1\nremovediscount 1 Manager\nshow 1\n", On("EnableDiscountComment"));

            Assert.Contains("[keyboard] Enter discount info", output);
            Assert.Contains("data \"Discount comment\" = \"friend of owner\"", output);
            // Only the Manager discount prompts. The Staff discount on order 2 is not in the list,
            // so it asks nothing.
            Assert.Single(Occurrences(output, "[keyboard]"));
            Assert.Contains("Discount comment has been deleted because all discounts were deleted from the order 1 by Anna.", output);
            // After the last discount is removed from order 1, show 1 no longer lists a discount
            // or the comment data.
            Assert.EndsWith("discount \"Manager\"\n  data \"Discount comment\" = \"friend of owner\"\n> table 2 Hall\n> edit 2\n> discount 2 Staff\n> edit 1\n> removediscount 1 Manager\n" +
                            "[INFO] Discount comment has been deleted because all discounts were deleted from the order 1 by Anna.\n> show 1\n" +
                            "order 1: New, type \"Dine in\", table in \"Hall\"\n  external number \"\"\n  guest \"Guest 1\"\n  item \"Margherita\" x1 price 10, guest \"Guest 1\"\n" +
                            "[INFO] Resto.Front.Api.VELRERIA.POSExtensionsPlugin stopped\n", output);
        }

        [Fact]
        public void DiscountComment_AllDiscountsModeAsksForAllButTheListed()
        {
            var output = Run(Open + "discount 1 Manager\ntable 2 Hall\nedit 2\ndiscount 2 Staff\nstaff meal\nshow 2\n",
                             On("EnableDiscountComment", "EnableDiscountCommentForAllDiscounts"));

            Assert.Contains("Discount Comment is enabled for ALL discounts EXCEPT discounts above", output);
            // The list is inverted here. Manager, which is listed, asks nothing, and Staff asks
            // once, right after it is applied.
            Assert.Single(Occurrences(output, "[keyboard]"));
            Assert.Contains("> discount 2 Staff\n[keyboard] Enter discount info", output);
            Assert.Contains("data \"Discount comment\" = \"staff meal\"", output);
        }

        [Fact]
        public void DiscountComment_AnEmptyAnswerCancelsOrIsRefusedWhenMandatory()
        {
            var cancelled = Run(Open + "discount 1 Manager\n\nshow 1\n", On("EnableDiscountComment"));
            // An empty line answers the first prompt. When the comment is not mandatory this
            // cancels it; when it is mandatory it brings up a popup and the prompt again, which
            // "late" then answers.
            var mandatory = Run(Open + "discount 1 Manager\n\nlate\nshow 1\n", On("EnableDiscountComment"), ("MandatoryDiscountComment", true));

            Assert.Contains("User Anna cancelled entering discount comment for the order 1", cancelled);
            Assert.DoesNotContain("data \"Discount comment\"", cancelled);
            Assert.Contains("[popup] Comment Required", mandatory);
            Assert.Equal(2, Occurrences(mandatory, "[keyboard] Enter discount info").Count);
            Assert.Contains("data \"Discount comment\" = \"late\"", mandatory);
        }

        [Fact]
        public void ConfigLists_AreTrimmedAndAnEmptyFieldGivesNoList()
        {
            // Spaces around each comma-separated entry are dropped, so " Manager " is logged as
            // "Manager".
            var list = Run("start\n", On("EnableDiscountComment", "EnablePaymentTypeComment"), ("Discounts", " Manager ,Birthday,  Staff"), ("CommentPaymentTypes", " Voucher "));
            var empty = Run("start\n", On("EnableDiscountComment"), ("Discounts", ""));

            Assert.Contains("Config discount - \"Manager\"\n[INFO] Config discount - \"Birthday\"\n[INFO] Config discount - \"Staff\"\n", list);
            Assert.Contains("Config commentpaymenttype - \"Voucher\"\n", list);
            // An empty Discounts field logs an error and keeps the discount comment feature from
            // starting, even with its flag on.
            Assert.Contains("[ERROR] Discounts config field is empty\n[INFO] Discount Comment cannot be started because discount list in the plugin config is empty", empty);
        }

        [Fact]
        public void J4_DiscountCommentIsPrintedOnceAfterTheCheque()
        {
            var output = Run(Open + "discount 1 Manager\nfriend of owner\npay 1 Cash 10\ncheque 1\n" +
                             "table 2 Hall\nadd 2 Margherita\npay 2 Cash 10\ncheque 2\n", On("EnableDiscountComment"));

            // The comment line follows the paid line. Order 2 has no discount, so its cheque ends
            // after paid and adds nothing.
            Assert.Contains("cheque: order 1\n  Margherita x1 10\n  total 10\n  paid Cash 10\n  Discount comment: friend of owner\n> table 2", output);
            Assert.Contains("cheque: order 2\n  Margherita x1 10\n  total 10\n  paid Cash 10\n[INFO]", output);
        }

        [Fact]
        public void J6_LastFourCardDigitsAreStoredPerPayment()
        {
            // Both prompts are answered only after cheque 1. A full 16-digit entry keeps its last
            // four, "1111", and the Cash payment asks nothing.
            var output = Run(Open + "pay 1 Visa 10\npay 1 Visa 5\npay 1 Cash 2\ncheque 1\n4111111111111111\n1234\nshow 1\n", On("EnableFourBankCardNumber"));

            Assert.Contains("[input] Visa - 10: Enter the last 4 bank card digits", output);
            Assert.Contains("[input] Visa - 5: Enter the last 4 bank card digits", output);
            Assert.Equal(2, Occurrences(output, "[input]").Count);
            // A second payment of the same type gets a numbered key. The first Visa is "Card Visa"
            // and the second is "Card Visa 2".
            Assert.Contains("data \"Card Visa\" = \"1111\"\n  data \"Card Visa 2\" = \"1234\"\n", output);
        }

        [Fact]
        public void CardDigits_ASwipeGivesTheFourBeforeTheSeparatorAndACancelStoresEmpty()
        {
            // Four answers in order. The first card gives "1111", the four before '^'. An empty
            // line cancels and stores "". The second card gives "0004", the four before '='.
            // "12^NAME" has only two digits before the separator, so "12" is stored.
            var output = Run(Open + "pay 1 Mastercard 10\npay 1 Visa 5\npay 1 Visa 6\npay 1 Visa 7\ncheque 1\n" +
                             "card 4111111111111111^NAME^2512\n\ncard ;5500000000000004=2512101\ncard 12^NAME\nshow 1\n",
                             On("EnableFourBankCardNumber", "EnableCardSlidingFourBankCardNumber"));

            Assert.Contains("data \"Card Mastercard\" = \"1111\"\n  data \"Card Visa\" = \"\"\n  data \"Card Visa 2\" = \"0004\"\n  data \"Card Visa 3\" = \"12\"\n", output);
        }

        [Fact]
        public void NoUserNotificationYet_DiscountCommentAndCardDigitsAreStillStored()
        {
            // Anna logs in before the plugin starts, and the features still work for her.
            var output = Run(Restaurant + "login Anna\nstart\ntable 1 Hall \"Dine in\"\nadd 1 Margherita\nedit 1\n" +
                             "discount 1 Manager\nfriend of owner\npay 1 Visa 10\ncheque 1\n1234\nshow 1\n", On("EnableDiscountComment", "EnableFourBankCardNumber"));

            Assert.Contains("data \"Discount comment\" = \"friend of owner\"\n  data \"Card Visa\" = \"1234\"\n", output);
        }

        [Fact]
        public void J7_PaymentCommentIsStoredForListedTypes()
        {
            // Voucher prompts and Cash does not. On order 2 the empty line cancels the Voucher
            // comment.
            var output = Run(Open + "pay 1 Voucher 20\npay 1 Cash 1\ncheque 1\ngift card\nshow 1\ntable 2 Hall\npay 2 Voucher 5\ncheque 2\n\nshow 2\n",
                             On("EnablePaymentTypeComment"));

            Assert.Contains("[keyboard] Comment for Voucher - 20", output);
            Assert.Contains("data \"Comment Voucher\" = \"gift card\"", output);
            Assert.Equal(2, Occurrences(output, "[keyboard]").Count);
            Assert.Contains("User Anna cancelled entering comment for the order no.2", output);
            // The dump of order 2 ends at its payment, with no comment data after it.
            Assert.EndsWith("payment \"Voucher\" 5\n[INFO] Resto.Front.Api.VELRERIA.POSExtensionsPlugin stopped\n", output);
        }

        [Fact]
        public void J8_RenameGuestButtonRenamesTheChosenGuest()
        {
            // The first press picks guest 0 and renames it "Table 5". The second picks Anna; the
            // keyboard opens with her name and an empty answer leaves it unchanged. The third
            // press gets an empty choice and renames no one.
            var output = Run(Open + "guest 1 Anna\npress \"Rename guest\"\n0\nTable 5\npress \"Rename guest\"\n1\n\npress \"Rename guest\"\n\nshow 1\n",
                             On("EnableGuestRenamer"));

            Assert.Contains("[chooser] Select Guest: 0 Guest 1, 1 Anna", output);
            Assert.Contains("[keyboard] Enter new name for the guest (text: \"\")", output);
            Assert.Contains("[keyboard] Enter new name for the guest (text: \"Anna\")", output);
            // Guest 1 became "Table 5" and Anna kept her name.
            Assert.Contains("guest \"Table 5\"\n  guest \"Anna\"\n", output);
        }
    }
}
