/*
 * Checks the licence service over a TestHost. The tests cover the one-time trial and its loss
 * after the clock moves back, key activation against the host's refusing server, the entitlement
 * limits of each tier, and which store products the build's catalogue accepts. The service tests
 * call RestoreAsync before anything else.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.LicenseManagement;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ValsaNia.Features.Tests;

public class LicenseTests
{
    [Fact]
    public async Task TrialStartsOnceAndARolledBackClockIsReported()
    {
        using var host = new TestHost();
        var licences = host.Get<ILicenseManagementService>();
        // Restoring with nothing stored leaves a trial available.
        await licences.RestoreAsync();
        Assert.True(licences.CanStartTrial);

        await licences.StartTrialAsync();
        var trial = licences.GetCurrentLicense();
        Assert.Equal(LicenseSource.Trial, trial?.Source);
        Assert.Equal(LicenseTypes.Essentials, trial!.LicenseType.Type);
        // The trial runs 14 days from the test clock's time, so its end is Now plus exactly 14
        // days.
        Assert.Equal(host.Clock.Now.UtcDateTime.AddDays(14), trial.EndDateUtc);

        // A second start on the same machine is refused.
        Assert.False(licences.CanStartTrial);
        Assert.Throws<InvalidOperationException>(() => licences.CreateEssentialsTrialLicense());

        // After the clock moves 3 days back, restoring returns no licence, and the trial reason
        // reports that it could not be verified.
        host.Clock.Now = host.Clock.Now.AddDays(-3);
        await licences.RestoreAsync();
        Assert.Null(licences.GetCurrentLicense());
        Assert.Contains("could not be verified", licences.GetTrialUnavailableReason());
    }

    [Fact]
    public async Task KeysAreRefusedByTheLicenceServerAndNothingIsStored()
    {
        using var host = new TestHost();
        var licences = host.Get<ILicenseManagementService>();
        await licences.RestoreAsync();

        // A blank key is refused locally with a prompt and never reaches the server, so the
        // request count stays 0.
        await licences.ActivateAsync("  ");
        Assert.Equal("Enter your licence key.", licences.Message);
        Assert.Equal(0, host.LicenseServer.RequestCount);

        // A non-blank key makes exactly one request. The refusal leaves no activation, no stored
        // key and no licence, and a trial can still be started.
        await licences.ActivateAsync("0D2E8C1A-0000-4000-8000-000000000000");
        Assert.Equal(1, host.LicenseServer.RequestCount);
        Assert.StartsWith("Licence validation failed.", licences.Message);
        Assert.False(licences.HasActivation);
        Assert.Null(licences.GetStoredLicenseKey());
        Assert.Null(licences.GetCurrentLicense());
        Assert.True(licences.CanStartTrial);
    }

    [Fact]
    public async Task EntitlementsFollowTheLicence()
    {
        using var host = new TestHost();
        var licences = host.Get<ILicenseManagementService>();
        var entitlements = host.Get<IEntitlementService>();
        var favourites = host.Get<IFavoriteDevicesService>();
        await licences.RestoreAsync();
        // With no licence there are no entitlements at all, not even the Free tier's.
        Assert.Empty(entitlements.GetEntitlementsOfCurrentUser());

        await licences.StartTrialAsync();
        // The trial grants 3 presets and one favourite device, so the second favourite is refused
        // and the list keeps only the first.
        Assert.Equal(3, entitlements.GetEntitlement<MaxNofPresetsEntitlement>().Value);
        await favourites.AddFavoriteDevice(Favourite("amp-1"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => favourites.AddFavoriteDevice(Favourite("amp-2")));
        Assert.Single(favourites.GetFavoriteDevices());

        // The limits of each tier: (favourite devices, presets).
        var limits = host.Services.GetServices<LicenseType>().ToDictionary(type => type.Type, type =>
        {
            // Each tier fills a fresh list, with an empty second collection. ToDictionary throws
            // if two registered tiers share a Type.
            var list = new List<ValsaNia.Contracts.Features.Entitlement.Entitlement>();
            type.ProvideEntitlements(list, []);
            return (list.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value, list.GetEntitlement<MaxNofPresetsEntitlement>().Value);
        });
        // Free allows one of each and Essentials raises presets to 3. Standard allows 3 favourites
        // and int.MaxValue presets, and Premium int.MaxValue of both.
        Assert.Equal((1, 1), limits[LicenseTypes.Free]);
        Assert.Equal((1, 3), limits[LicenseTypes.Essentials]);
        Assert.Equal((3, int.MaxValue), limits[LicenseTypes.Standard]);
        Assert.Equal((int.MaxValue, int.MaxValue), limits[LicenseTypes.Premium]);
    }

    [Fact]
    public void TheLiveBuildAcceptsOnlyLiveStoreProducts()
    {
        var catalogue = LemonSqueezyLicenseCatalogue.ValsaNia;
        // Resolve maps a store, product and variant triple to a tier name: this triple gives
        // Standard, and a refused triple throws InvalidLicenseKeyError. All three calls pass the
        // same mode, so only the ids differ.
        Assert.Equal("Standard", catalogue.Resolve(new LemonSqueezyMeta { StoreId = 284134, ProductId = 902273, VariantId = 1419389 }, LemonSqueezy.BuildCatalogueMode));
        // A test-store variant, and a live variant under another product, are refused.
        Assert.Throws<InvalidLicenseKeyError>(() => catalogue.Resolve(new LemonSqueezyMeta { StoreId = 284134, ProductId = 804854, VariantId = 1269220 }, LemonSqueezy.BuildCatalogueMode));
        Assert.Throws<InvalidLicenseKeyError>(() => catalogue.Resolve(new LemonSqueezyMeta { StoreId = 284134, ProductId = 804854, VariantId = 1419389 }, LemonSqueezy.BuildCatalogueMode));
    }

    /// <summary>
    /// Favourites built here differ only in the id, which is passed in two places.
    /// </summary>
    private static FavoriteDevice Favourite(string id) => new(id, "test", id, [AudioComponentType.Amplifier],
        "Test", "Amp", "", "00:11:22:33:44:55", "127.0.0.1", 1);
}
