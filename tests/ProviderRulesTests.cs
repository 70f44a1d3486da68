/*
 * Checks AirspacesProvider's static rules directly, with a host only in the last test: how limit
 * text is read into metres and flags, when an upper limit counts as below a lower one, how heights
 * become metres above sea level, how source values map to effects, and how ReadRecords selects by
 * box and effect.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace AirspacesPlugin.Tests
{
    /// <summary>The rules of the zone database: limits, their order, effects, and the box and effect filter</summary>
    public class ProviderRulesTests
    {
        /// <summary>
        /// FL95 is 9500 ft = 2895.6 m, 1500 ft = 457.2 m, 1000 ft = 304.8 m. A bare number without
        /// a unit is unreadable, but 300m reads as 300 m and, having no reference, not above
        /// ground; AGL and ASFC set AboveGround.
        /// </summary>
        [Theory]
        [InlineData("GND", true, true, false, 0, false)]
        [InlineData("sfc", true, true, false, 0, false)]
        [InlineData("UNL", true, false, true, 0, false)]
        [InlineData("FL95", true, false, false, 2895.6, false)]
        [InlineData("FL 95", true, false, false, 2895.6, false)]
        [InlineData("1500ft MSL", true, false, false, 457.2, false)]
        [InlineData("120 M AGL", true, false, false, 120, true)]
        [InlineData("1000 F ASFC", true, false, false, 304.8, true)]
        [InlineData("300m", true, false, false, 300, false)]
        [InlineData("1500", false, false, false, 0, false)]
        [InlineData("see NOTAM", false, false, false, 0, false)]
        [InlineData("", false, false, false, 0, false)]
        public void ReadZoneLimit_ReadsThePublishedForms(string text, bool readable, bool ground, bool unlimited, double meters, bool aboveGround)
        {
            ZoneLimit limit = AirspacesProvider.ReadZoneLimit(text);
            Assert.Equal((readable, ground, unlimited, aboveGround), (limit.Readable, limit.Ground, limit.Unlimited, limit.AboveGround));
            Assert.Equal(meters, limit.Meters, 1);
        }

        /// <summary>
        /// True only when both limits are comparable and the upper is lower: GND under 100 M AGL is
        /// below, GND against GND is not, and UNL as lower tops any flight level. AGL against MSL
        /// and unreadable text give false.
        /// </summary>
        [Theory]
        [InlineData("1000ft MSL", "500ft MSL", true)]
        [InlineData("500ft MSL", "1000ft MSL", false)]
        [InlineData("100 M AGL", "GND", true)]
        [InlineData("GND", "GND", false)]
        [InlineData("UNL", "FL95", true)]
        [InlineData("FL95", "UNL", false)]
        [InlineData("300 M AGL", "200 M MSL", false)]
        [InlineData("see NOTAM", "GND", false)]
        public void UpperBelowLower_ComparesOnlyWhatCanBeCompared(string lower, string upper, bool below)
        {
            Assert.Equal(below, AirspacesProvider.UpperBelowLower(AirspacesProvider.ReadZoneLimit(lower), AirspacesProvider.ReadZoneLimit(upper)));
        }

        /// <summary>
        /// The second argument is the ground elevation: GND gives 400, 120 M AGL gives 400 + 120 =
        /// 520, an MSL limit ignores it, UNL is huge and unreadable text gives 0.
        /// </summary>
        [Fact]
        public void ConvertHeight_GivesMetresAboveSeaLevel()
        {
            Assert.Equal(400f, AirspacesProvider.ConvertHeight("GND", 400));
            Assert.Equal(520f, AirspacesProvider.ConvertHeight("120 M AGL", 400));
            Assert.Equal(457.2f, AirspacesProvider.ConvertHeight("1500ft MSL", 400), 1);
            Assert.True(AirspacesProvider.ConvertHeight("UNL", 400) > 100000000);
            Assert.Equal(0f, AirspacesProvider.ConvertHeight("see NOTAM", 400));
        }

        /// <summary>
        /// Case is ignored; ED-269 restriction names, OpenAir classes and airspace types all map to
        /// effects, blank gives Unknown and anything unrecognised ManualReviewRequired.
        /// </summary>
        [Theory]
        [InlineData("prohibited", "Prohibited")]
        [InlineData("WarningOnly", "WarningOnly")]
        [InlineData("PROHIBITED", "Prohibited")]
        [InlineData("REQ_AUTHORISATION", "PriorAuthorizationRequired")]
        [InlineData("CONDITIONAL", "OperationalConditions")]
        [InlineData("NO_RESTRICTION", "InformationOnly")]
        [InlineData("P", "Prohibited")]
        [InlineData("R", "PriorAuthorizationRequired")]
        [InlineData("Q", "WarningOnly")]
        [InlineData("CTR", "PriorAuthorizationRequired")]
        [InlineData("TMZ", "OperationalConditions")]
        [InlineData("G", "InformationOnly")]
        [InlineData(" ", "Unknown")]
        [InlineData("GSEC", "ManualReviewRequired")]
        [InlineData("3", "ManualReviewRequired")]
        public void NormalizeUasZoneEffect_MapsSourceValues(string value, string effect)
        {
            Assert.Equal(effect, AirspacesProvider.NormalizeUasZoneEffect(value));
        }

        [Fact]
        public void ReadRecords_TakesTheBoxInEitherOrder_AndFiltersByEffect()
        {
            using (var host = new Host())
            {
                // An empty database gives no zones and no area types.
                Assert.Empty(AirspacesProvider.Instance.ReadRecords(46, 47, 6, 7, ""));
                Assert.Empty(AirspacesProvider.Instance.GetAreaTypes());

                host.Update(new List<string> { Data.Write(host.UserData, "lausanne.txt", Data.OpenAir) }, country: "Switzerland");
                // the map gives its top latitude first
                Assert.Equal(2, AirspacesProvider.Instance.ReadRecords(46.7f, 46.3f, 6.8f, 6.4f, "").Count);
                // A southern edge of 46.45 keeps ALPHA and drops BRAVO.
                Assert.Equal("ALPHA PROHIBITED", AirspacesProvider.Instance.ReadRecords(46.7f, 46.45f, 6.4f, 6.8f, "").Single().AreaName);
                Assert.Empty(AirspacesProvider.Instance.ReadRecords(47.7f, 47.3f, 6.4f, 6.8f, ""));
                // The effect filter is a comma list of quoted effect names; ALPHA has no reason,
                // the import's country, and is not custom.
                DataEntry alpha = AirspacesProvider.Instance.ReadRecords(46.7f, 46.3f, 6.4f, 6.8f, "'Prohibited','WarningOnly'").Single();
                Assert.Equal(("", "Switzerland", false), (alpha.ZoneReason, alpha.Country, alpha.IsCustom));
            }
        }
    }
}
