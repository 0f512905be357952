using VelriNor.Shared.Licensing;

namespace VelriNor.Tests.Licensing;

/// <summary>
/// Each tier's feature set, the subset order Starter &lt; Professional &lt; Enterprise, and how
/// extra granted features are added.
/// </summary>
public class LicenseFeaturesTests
{
    [Theory]
    [InlineData("starter", "monitoring", true)]
    [InlineData("starter", "remote_control", true)]
    [InlineData("starter", "deployments", false)]
    [InlineData("professional", "deployments", true)]
    [InlineData("professional", "server_settings", true)]
    [InlineData("professional", "web_portal", false)]
    [InlineData("enterprise", "web_portal", true)]
    [InlineData("enterprise", "roles_custom", true)]
    [InlineData("unknown-tier", "monitoring", false)]
    public void Tier_unlocks_its_features(string tier, string feature, bool included)
    {
        // With no granted features only the tier counts, so an unknown tier unlocks nothing, not
        // even monitoring.
        Assert.Equal(included, LicenseFeatures.For(LicenseTypes.Subscription, tier, null).Contains(feature));
    }

    [Fact]
    public void Each_tier_contains_the_one_below_and_minimum_tier_names_the_lowest()
    {
        Assert.Empty(LicenseFeatures.Starter.Except(LicenseFeatures.Professional));
        Assert.Empty(LicenseFeatures.Professional.Except(LicenseFeatures.Enterprise));
        foreach (var feature in LicenseFeatures.Enterprise)
        {
            var tier = LicenseFeatures.MinimumTier(feature);
            Assert.Contains(feature, LicenseFeatures.For(LicenseTypes.Perpetual, tier, null));
            // This is the tier just below: Professional below Enterprise, Starter below
            // Professional. Starter has nothing below it, so the check is skipped for it.
            var below = tier == LicenseTiers.Enterprise ? LicenseTiers.Professional : LicenseTiers.Starter;
            if (tier != LicenseTiers.Starter)
                Assert.DoesNotContain(feature, LicenseFeatures.For(LicenseTypes.Perpetual, below, null));
        }
    }

    [Fact]
    public void Features_a_license_grants_are_added_to_its_tier()
    {
        // Granted features are added to the tier's set. They never replace it and pull in nothing
        // else.
        var features = LicenseFeatures.For(LicenseTypes.Subscription, LicenseTiers.Starter, ["web_portal"]);

        Assert.Contains("web_portal", features);
        Assert.Empty(LicenseFeatures.Starter.Except(features));
        Assert.DoesNotContain("deployments", features);
    }
}
