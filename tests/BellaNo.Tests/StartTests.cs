/*
 * Tests four start-up behaviours: the trial licence under simulated time, refusal when the clock
 * is wound back, rejection of a forged licence file, and first-run setup that survives reopening
 * the data folder. Each test opens its own Shop and moves that shop's clock by hand. The License
 * helper builds a LicenseService from the shop's paths, settings and clock, so that moving the
 * clock drives the licence checks.
 */
using System.Text.Json;
using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Licensing;

namespace BellaNo.Tests;

public class StartTests
{
    /// <summary>
    /// The machine code is pinned so a hand-built licence payload can name the same machine. The
    /// trial backup file sits in the shop's own root folder.
    /// </summary>
    private static LicenseService License(Shop shop) => new(shop.Paths, shop.Get<SettingsService>(), shop.Clock)
    {
        TrialBackupPath = Path.Combine(shop.Paths.Root, "demo.dat"),
        MachineCodeProvider = () => "ABCD-EFGH-JKLM-NPQR",
    };

    [Fact]
    public async Task Demo_is_valid_on_a_new_machine_and_refused_once_its_days_are_over()
    {
        using var shop = await Shop.OpenAsync(signIn: false);
        var license = License(shop);
        var first = await license.CheckAsync();
        Assert.True(first.IsValid);
        Assert.True(license.IsTrial);

        // The trial still passes at TrialDays - 1 days after the first check and fails one day
        // later. With TrialDays = 14, day 13 is valid and day 14 returns Expired.
        shop.Clock.Now = shop.Clock.Now.AddDays(license.TrialDays - 1);
        Assert.True((await license.CheckAsync()).IsValid);
        shop.Clock.Now = shop.Clock.Now.AddDays(1);
        var over = await license.CheckAsync();
        Assert.False(over.IsValid);
        Assert.Equal(LicenseStatus.Expired, over.Status);
    }

    [Fact]
    public async Task Demo_is_refused_when_the_clock_goes_back_more_than_an_hour()
    {
        using var shop = await Shop.OpenAsync(signIn: false);
        var license = License(shop);
        Assert.True((await license.CheckAsync()).IsValid);
        // Going back 50 minutes is still accepted. The next step leaves the clock 2 h 50 min
        // behind the first check, which is past the one-hour margin.
        shop.Clock.Now = shop.Clock.Now.AddMinutes(-50);
        Assert.True((await license.CheckAsync()).IsValid);
        shop.Clock.Now = shop.Clock.Now.AddHours(-2);
        Assert.Equal(LicenseStatus.ClockTampered, (await license.CheckAsync()).Status);
    }

    [Fact]
    public async Task An_altered_licence_file_is_refused_and_never_falls_back_to_the_demo()
    {
        using var shop = await Shop.OpenAsync(signIn: false);
        var license = License(shop);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenseData
        {
            ShopName = "Boutique", MachineCode = license.MachineCode, Edition = "Pro",
            StartDate = new DateOnly(2026, 1, 1), ExpiryDate = DateOnly.MaxValue, IssuedAtUtc = new DateTime(2026, 1, 1),
        });
        // The payload is well formed, but the signature is all zero bytes rather than a real
        // signature, so verification has to fail.
        var forged = JsonSerializer.Serialize(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(new byte[64]) });
        var file = Path.Combine(shop.Paths.Root, "forged.mclicklic");
        await File.WriteAllTextAsync(file, forged);

        await Assert.ThrowsAsync<BusinessException>(() => license.ImportAsync(file));
        // A failed import must leave no licence file behind.
        Assert.False(File.Exists(shop.Paths.LicensePath));

        // Writing the file directly skips import, so this tests the check path on its own.
        // InvalidSignature together with IsTrial being false shows there is no silent fallback to
        // the trial.
        await File.WriteAllTextAsync(shop.Paths.LicensePath, forged);
        var check = await license.CheckAsync();
        Assert.Equal(LicenseStatus.InvalidSignature, check.Status);
        Assert.False(license.IsTrial);
    }

    [Fact]
    public async Task First_run_setup_saves_the_shop_and_creates_the_owner_who_then_signs_in()
    {
        using var fresh = await FreshAsync();
        var settings = fresh.Get<SettingsService>();
        var auth = fresh.Get<AuthService>();
        Assert.False(await auth.HasOwnerAsync());

        var s = await settings.GetAsync();
        s.ShopName = "Mobile Center";
        s.TicketWidthMm = 58;
        await settings.SaveInternalAsync(s, null);
        await auth.CreateOwnerAsync("sara", "Sara", "motdepasse");
        var owner = await auth.LoginAsync("sara", "motdepasse");

        Assert.True(owner.Has(Permission.All));
        // Reopening the same root proves that the settings and the owner were written to disk.
        using var again = await FreshAsync(fresh.Paths.Root);
        var stored = await again.Get<SettingsService>().GetAsync();
        Assert.Equal(("Mobile Center", 58), (stored.ShopName, stored.TicketWidthMm));
        Assert.True(await again.Get<AuthService>().HasOwnerAsync());
    }

    /// <summary>An initialised data folder with no owner yet, as on the first start.</summary>
    private static async Task<Shop> FreshAsync(string? root = null) => await Shop.OpenAsync(signIn: false, root: root, withOwner: false);
}
