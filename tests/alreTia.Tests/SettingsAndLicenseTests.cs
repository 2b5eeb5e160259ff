/*
 * Checks licence activation against local HTTP endpoints and the round trip of station branding
 * through the database. Each licence test points the licence server URL at a free loopback port
 * and subscribes to OnLicenseChanged. It then asserts that a refused or unaccepted reply leaves
 * the service in the free edition without raising the event. The branding test saves twice and
 * reads the stored record back.
 */
using alreTia.Models;
using alreTia.Services;
using LicenseServer;

namespace alreTia.Tests;

public class LicenseTests
{
    [Fact]
    public async Task Activation_refused_by_the_licence_server_keeps_the_free_edition_and_says_why()
    {
        int port = TestEnvironment.FreePort();
        using var server = new LicenseServerStandIn(port, SecurityHelper.DefaultHmacSecret);
        server.Start();
        AppStationSettings.SetLicenseServerUrl($"http://127.0.0.1:{port}/license/activate");
        LicenseInfo? changed = null;
        LicenseService.Instance.OnLicenseChanged += l => changed = l;

        // The key is passed with surrounding spaces, and the outcome must still be a refusal that
        // carries a message.
        var result = await LicenseService.Instance.ActivateAsync(" PRO-1234-ABCD ");

        Assert.False(result.Activated);
        Assert.NotEmpty(result.Message);
        Assert.False(LicenseService.Instance.IsPro);
        Assert.Equal("FREE EDITION", LicenseService.Instance.CurrentLicense.StatusBadge);
        // changed stays null only if the event never fired. The handler is never removed, so it
        // stays attached to the singleton.
        Assert.Null(changed);
    }

    [Fact]
    public async Task A_reply_claiming_activation_with_a_certificate_leaves_the_free_edition()
    {
        int port = TestEnvironment.FreePort();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            // The reply claims activation with a certificate the service must verify, and the test
            // expects it not to be accepted.
            await ctx.Response.OutputStream.WriteAsync("{\"activated\":true,\"certificate\":{\"payload\":{\"tier\":\"ProCommercial\"},\"raw_payload_json\":\"{}\",\"signature\":\"AAAA\"}}"u8.ToArray());
            ctx.Response.Close();
        });
        AppStationSettings.SetLicenseServerUrl($"http://127.0.0.1:{port}/license/activate");
        LicenseInfo? changed = null;
        LicenseService.Instance.OnLicenseChanged += l => changed = l;

        var result = await LicenseService.Instance.ActivateAsync("PRO-1234-ABCD");
        // Awaiting the serve task surfaces any failure from the one-request listener.
        await serve;

        Assert.False(result.Activated);
        Assert.False(LicenseService.Instance.IsPro);
        Assert.Null(changed);
    }
}

public class StationSettingsTests
{
    [Fact]
    public void Branding_saved_from_settings_is_read_back_and_keeps_its_copied_logo()
    {
        string logo = Path.Combine(TestEnvironment.NewTempDir(), "logo.png");
        File.WriteAllBytes(logo, new byte[] { 1, 2, 3, 4 });

        // The first save passes a name padded with spaces, an empty slogan, a logo file and false
        // as the last argument.
        StationBrandingService.Instance.UpdateBranding(" Radio Sur ", "", "99.1 FM", logo, false);
        // The second save passes an empty logo path and null as the last argument. The assertions
        // expect the name trimmed, the first logo kept and TimeFormat24H still false.
        StationBrandingService.Instance.UpdateBranding("Radio Sur", "La del sur", "99.1 FM", "", null);

        var saved = DatabaseService.Instance.GetStationBranding();
        Assert.Equal("Radio Sur", saved.StationName);
        Assert.Equal("La del sur", saved.StationSlogan);
        Assert.False(saved.TimeFormat24H);
        // The logo is copied under the data home's alreTia/branding folder rather than kept at its
        // temp path, and the copy has the same bytes.
        Assert.StartsWith(Path.Combine(TestEnvironment.DataHome, "alreTia", "branding"), saved.LogoPath);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(saved.LogoPath));
    }
}
