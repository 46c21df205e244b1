/*
 * Runs short scripts against the plugin and checks the log it writes at start-up: the settings it
 * reports, and whether it announces itself started or shuts itself down when no feature is on.
 */
using Xunit;

namespace POSExtensions.Tests
{
    public class PluginStartTests : FrontTest
    {
        [Fact]
        public void J1_StartsWithTheShippedSettingsAndStopsAtTheEnd()
        {
            var output = Run("start\n");

            Assert.Contains("[INFO] Config discount - \"Manager\"", output);
            Assert.Contains("[INFO] Discount Comment is enabled ONLY for discounts above", output);
            Assert.Contains("[INFO] Payment Type Comment is enabled", output);
            Assert.EndsWith("[INFO] Resto.Front.Api.VELRERIA.POSExtensionsPlugin started\n[INFO] Resto.Front.Api.VELRERIA.POSExtensionsPlugin stopped\n", output);
        }

        [Fact]
        public void J1_WithEveryFeatureOffThePluginShutsItselfDown()
        {
            var output = Run("start\nlogin Anna\n", On());

            Assert.Contains("[INFO] Discount Comment is disabled", output);
            Assert.Contains("[WARN] All the plugin features are disabled in the config file.", output);
            Assert.DoesNotContain("POSExtensionsPlugin started", output);
            // The stop message must come before the echo of the next command, so the plugin stops
            // during start, not at the end of the script.
            Assert.True(output.IndexOf("POSExtensionsPlugin stopped") < output.IndexOf("> login Anna"));
        }
    }
}
