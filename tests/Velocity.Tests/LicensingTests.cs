/*
 * Exercises licensing from the gate down to the cache file. A module initializer rewrites the
 * appsettings.json next to the test assembly so that LicenseClient talks to a loopback port, and
 * one test starts LicenseServerApp on that port. Cached builds a signed-assertion snapshot whose
 * times are offsets from one captured now; the rule tests feed these snapshots to LicenseRules.
 * All tests share one license.json under VelocityPaths.Root, so each one begins or ends with
 * LicenseCache.Clear to keep one test's licence from deciding another's result.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Velocity.Licensing;
using Velocity.Licensing.Models;
using Velocity.Licensing.Services;
using Velocity.Services;
using Velocity.Stubs.LicenseServer;

namespace Velocity.Tests;

/// <summary>
/// Points ApiConfig.BaseUrl (the appsettings.json shipped beside the program) at a free loopback
/// port before anything reads AppSettings; the licence-server stand-in is started there by the test.
/// </summary>
static class LicenseServerPort
{
    /// <summary>
    /// Written once by the initializer and read by the client test, which must bind the same port
    /// that the rewritten BaseUrl names.
    /// </summary>
    public static int Port { get; private set; }

    [ModuleInitializer]
    internal static void PointAppSettingsAtLoopback()
    {
        // Binding port 0 lets the OS choose a free loopback port; the listener is stopped at once
        // so LicenseServerApp can bind that port later.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // AppContext.BaseDirectory is the test output folder, so the appsettings.json copied there
        // is overwritten on disk each run.
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        // If the ApiConfig section is absent, the null-forgiving access throws
        // NullReferenceException instead of adding the key.
        root["ApiConfig"]!["BaseUrl"] = $"http://127.0.0.1:{Port}/";
        File.WriteAllText(path, root.ToJsonString());
    }
}

public class LicensingTests
{
    /// <summary>
    /// Where LicenseCache keeps the saved licence; tests check whether it exists to see whether
    /// anything was persisted.
    /// </summary>
    private static readonly string LicenseFile = Path.Combine(VelocityPaths.Root, "license.json");

    /// <summary>
    /// The defaults describe a healthy licence: active STANDARD for product VEL, issued a day ago,
    /// expiring in 30 days, bound to this machine's MachineFingerprint hash. A positive issuedDays
    /// puts the issue time in the future, and a null expiryDays leaves ExpiryUtc null. The
    /// signature is a fixed string that the cache's verification rejects, as the last test shows.
    /// </summary>
    private static LicenseCache.CachedLicense Cached(string type = "STANDARD", string status = "active",
        double? expiryDays = 30, double issuedDays = -1, string? machine = null, string product = "VEL")
    {
        var now = DateTime.UtcNow;
        return new LicenseCache.CachedLicense
        {
            Assertion = new SignedAssertion
            {
                LicenseKey = "VEL-1111-2222-3333", LicenseType = type, Status = status, ProductCode = product,
                MachineHash = machine ?? MachineFingerprint.GetMachineHash(), ActivationId = 7,
                IssuedUtc = now.AddDays(issuedDays), ExpiryUtc = expiryDays is { } d ? now.AddDays(d) : null,
            },
            Signature = "c2lnbmF0dXJl",
            KeyId = "lic-prod-2026-01",
            CachedAtUtc = now,
        };
    }

    [Fact]
    public void Gate_without_a_licence_denies_and_asks_for_activation()
    {
        // Clearing first makes the result reflect having no licence file, whatever earlier tests
        // left behind.
        LicenseCache.Clear();
        var v = LicenseGate.Evaluate();
        Assert.False(v.Allowed);
        Assert.Equal(LicenseStatus.RequiresActivation, v.Status);
        Assert.Equal("No active licence", v.Headline);
    }

    [Fact]
    public async Task Client_is_refused_by_the_stand_in_with_the_servers_code_and_stores_nothing()
    {
        LicenseCache.Clear();
        // Bound to the port the initializer wrote into BaseUrl; await using stops and disposes the
        // server even when an assertion throws.
        await using var server = LicenseServerApp.Build(LicenseServerPort.Port);
        await server.StartAsync();
        var client = new LicenseClient();
        var hash = MachineFingerprint.GetMachineHash();

        // A refusal comes back as a result carrying the server's error code and HTTP status rather
        // than as an exception.
        var act = await client.ActivateAsync("VEL-1111-2222-3333", hash);
        Assert.Equal(("license_not_found", 404), (act.ErrorCode, act.StatusCode));
        var trial = await client.StartTrialAsync(hash, "ops@example.org", "Ops", "123");
        Assert.Equal("trial_not_offered", trial.ErrorCode);
        var reset = await client.RequestResetAsync("VEL-1111-2222-3333", hash, "Ops", null, null);
        Assert.Equal((false, "nothing_to_release"), (reset.Ok, reset.Kind));
        // No tokens: the 401 and the failed refresh reach the caller as "unauthorized".
        var beat = await client.HeartbeatAsync();
        Assert.Equal("unauthorized", beat.ErrorCode);

        // None of the refusals may leave side effects: no licence file and no stored tokens.
        Assert.False(act.Ok || trial.Ok || beat.Ok);
        Assert.False(File.Exists(LicenseFile));
        Assert.False(TokenStore.HasTokens());
        await server.StopAsync();
    }

    /// <summary>
    /// Each row gives type, status, expiry offset and issue offset in days from now, whether the
    /// hash is this machine's, the product and the expected status. A non-active status, a foreign
    /// hash or another product overrides an expiry still 30 days away, and the trial row at -0.1
    /// days (about 2.4 hours past expiry) already counts as expired.
    /// </summary>
    [Theory]
    [InlineData("STANDARD", "active", 30.0, -1.0, true, "VEL", LicenseStatus.Valid)]
    [InlineData("STANDARD", "active", -3.0, -40.0, true, "VEL", LicenseStatus.Expired)]
    [InlineData("STANDARD", "expired", 30.0, -1.0, true, "VEL", LicenseStatus.Expired)]
    [InlineData("TRIAL", "active", 5.0, -1.0, true, "VEL", LicenseStatus.TrialValid)]
    [InlineData("TRIAL", "active", -0.1, -14.0, true, "VEL", LicenseStatus.TrialExpired)]
    // Clock set back: the server issued this 40 days "from now", so 30 days left is a lie.
    [InlineData("STANDARD", "active", 30.0, 40.0, true, "VEL", LicenseStatus.Expired)]
    [InlineData("STANDARD", "revoked", 30.0, -1.0, true, "VEL", LicenseStatus.Blocked)]
    [InlineData("STANDARD", "active", 30.0, -1.0, false, "VEL", LicenseStatus.Blocked)]
    [InlineData("STANDARD", "active", 30.0, -1.0, true, "OTHER", LicenseStatus.RequiresActivation)]
    public void Rules_evaluate_a_cached_licence(string type, string status, double expiryDays, double issuedDays,
        bool thisMachine, string product, LicenseStatus expected)
    {
        // When thisMachine is false, a foreign hash of 64 'A' characters replaces this machine's
        // fingerprint.
        var c = Cached(type, status, expiryDays, issuedDays, thisMachine ? null : new string('A', 64), product);
        Assert.Equal(expected, LicenseRules.Evaluate(c));
        // The null case runs on every row and must always ask for activation.
        Assert.Equal(LicenseStatus.RequiresActivation, LicenseRules.Evaluate(null));
    }

    [Fact]
    public void Rules_measure_offline_and_post_expiry_grace()
    {
        // The grace checks take the time of last contact; the offsets below are measured from this
        // now.
        var now = DateTime.UtcNow;
        var paid = Cached();
        var trial = Cached("TRIAL");
        // Fallback policy: 7 days offline for a licence, 24 hours for a trial.
        Assert.True(LicenseRules.WithinOfflineGrace(paid, now.AddDays(-6)));
        Assert.False(LicenseRules.WithinOfflineGrace(paid, now.AddDays(-8)));
        // Twenty-five hours would pass the 7-day licence window but exceeds the 24-hour trial
        // window.
        Assert.False(LicenseRules.WithinOfflineGrace(trial, now.AddHours(-25)));
        // With no recorded contact the licence counts as outside any offline grace.
        Assert.False(LicenseRules.WithinOfflineGrace(paid, null));
        // A policy value replaces the fallback, here 36 hours for a trial instead of 24.
        Assert.Equal(TimeSpan.FromHours(36),
            LicenseRules.OfflineToleranceFor(trial, new PolicyDto { TrialOfflineGraceHours = 36 }));

        // 14 days of post-expiry grace; days until expiry go negative once past.
        var justExpired = Cached(expiryDays: -3 + 1.0 / 24, issuedDays: -40);
        // Expired about 2 days 23 hours ago, well inside the 14-day window.
        Assert.True(LicenseRules.WithinPostExpiryGrace(justExpired, now));
        // -3 + 1/24 is about -2.96 days and comes back as -3, so fractional days are not truncated
        // toward zero. The extra hour keeps this case and the 30-day case away from a whole-day
        // boundary while the clock moves between Cached and the call.
        Assert.Equal(-3, LicenseRules.DaysUntilExpiry(justExpired));
        // Twenty days past expiry exceeds the 14-day grace.
        Assert.False(LicenseRules.WithinPostExpiryGrace(Cached(expiryDays: -20, issuedDays: -40), now));
        Assert.Equal(30, LicenseRules.DaysUntilExpiry(Cached(expiryDays: 30 + 1.0 / 24)));
        // A licence with no expiry has no day count.
        Assert.Null(LicenseRules.DaysUntilExpiry(Cached(expiryDays: null)));
    }

    [Fact]
    public void Cache_refuses_a_licence_whose_signature_does_not_verify()
    {
        // The finally block removes the file that the unverified Save writes, so later tests see
        // no licence.
        try
        {
            var c = Cached();
            // Saving a server result checks the signature first, refuses this one and writes
            // nothing.
            Assert.False(LicenseCache.Save(new LicenseResult
                { Assertion = c.Assertion, Signature = c.Signature, KeyId = c.KeyId }));
            Assert.True(LicenseCache.Save(c));     // written without verifying
            Assert.True(File.Exists(LicenseFile));
            // Load verifies what it reads and returns null for the unverifiable file, so the gate
            // still denies.
            Assert.Null(LicenseCache.Load());
            Assert.False(LicenseGate.Evaluate().Allowed);
        }
        finally
        {
            LicenseCache.Clear();
        }
    }
}
