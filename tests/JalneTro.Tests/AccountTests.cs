/*
 * Exercises the account, licence and insights features end to end. A CloudAccountClient signs in,
 * refreshes and signs out against a local HTTPS server run by AccountStandIn, and grant signatures
 * are checked against the product certificate. The account, upgrade, privacy and feedback windows
 * are driven on the shared headless app. UI tests go through app.Run so they execute on the
 * Avalonia UI thread, and AppFixture.Until pumps the dispatcher while they wait for windows to
 * appear or close. AccountStandIn starts one server process on first use and supplies its origin,
 * data folder, trusting HttpClient and browser callback to the clients under test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using JalneTro.Accounts;
using JalneTro.Classes;
using JalneTro.Exporter;
using JalneTro.Insights;
using JalneTro.Updates;
using JalneTro.Views;

namespace JalneTro.Tests;

// Jobs 52-54 (account, licence, upgrade prompts) and 56 (privacy and feedback). No test makes a
// grant the app accepts: the account stand-in grants no plan, so everything runs as Free.
[Collection("app")]
public sealed class AccountTests(AppFixture app)
{
    [Fact]
    public async Task Sign_in_refresh_and_sign_out_against_the_account_server()
    {
        // Shared is lazy, so the server process starts on the first test that needs it and serves
        // both account tests.
        var server = AccountStandIn.Shared.Value;
        var session = Path.Combine(server.Data, "AccountSession.dat");
        // The session file lives in the server's data folder, and Browse acts as the browser the
        // client opens for sign-in.
        var account = new CloudAccountClient(new DesktopAccountOptions { ApiUrl = server.Origin.AbsoluteUri }, true,
            server.Http, server.Browse, session, Properties.Settings.publicKeyCertificate);
        // Completes only after Browse has followed the sign-in page's redirect back to the client.
        await account.SignInAsync(google: true, default);
        // The server grants no plan, so CurrentGrant is null and the status reports the Free tier.
        Assert.Equal((true, null, "Signed in as rider@jalnetro.test · JalneTro Free"), (account.IsSignedIn, account.CurrentGrant, account.Status));
        Assert.True(File.Exists(session));
        Assert.Null(await account.RefreshAsync());
        Assert.True(account.IsSignedIn);
        // Account tokens go to the account's own origin only.
        Assert.NotNull(await account.GetSessionInsightsTokenAsync(server.Origin, default));
        Assert.Null(await account.GetSessionInsightsTokenAsync(new Uri("https://insights.example"), default));
        // Sign-out must clear both the in-memory state and the session file on disk.
        await account.SignOutAsync();
        Assert.False(account.IsSignedIn || File.Exists(session));
    }

    [Fact]
    public void Grants_not_signed_with_the_product_key_are_refused()
    {
        // A fresh 2048-bit key that is not the product key, so any grant it signs must be
        // rejected.
        using var stranger = RSA.Create(2048);
        // The payload is a well-formed pro entitlement valid for 30 days; only its signature is
        // wrong.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Entitlement("pro", PlanAccess.FeaturesFor("pro"), DateTimeOffset.UtcNow.AddDays(30)));
        var grant = new SignedEntitlement("k", Convert.ToBase64String(payload),
            Convert.ToBase64String(stranger.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        Assert.Null(CloudAccountClient.Verify(grant, Properties.Settings.publicKeyCertificate, DateTimeOffset.UtcNow));
        // With no certificate to check against, Verify also returns null rather than accepting the
        // grant.
        Assert.Null(CloudAccountClient.Verify(grant, null, DateTimeOffset.UtcNow));
    }

    [Fact]
    public Task My_account_opens_sign_in_with_Free_still_reachable() => app.Run(async () =>
    {
        await ExportUi.Ready();
        ExportUi.Click(ExportUi.Main, "Account");
        ActivationWindow window = null;
        // Until pumps the dispatcher, and the lambda captures the window as soon as it appears.
        Assert.True(await AppFixture.Until(() => (window = ExportUi.Find<ActivationWindow>()) != null));
        Assert.Equal((true, "Not signed in", true, true), (window.WelcomePanel.IsVisible, window.AccountStatus.Text, window.SignInButton.IsEnabled, window.TrialButton.IsEnabled));
        ExportUi.Click(window, "✕");
        // Closing must also clear the view model's modal flag, not just remove the window.
        Assert.True(await AppFixture.Until(() => ExportUi.Find<ActivationWindow>() == null && !App.ViewModel.IsModalOpen));
    });

    [Theory]
    [InlineData(PlanAccess.AutoHighlights, "Ultimate feature")]
    [InlineData(PlanAccess.TelemetrySpeed, "Pro or Ultimate feature")]
    public Task Paid_features_ask_for_an_upgrade_and_stay_locked_on_Free(string feature, string title) => app.Run(async () =>
    {
        await ExportUi.Ready();
        // Not awaited yet: the task completes only once the prompt window has been answered.
        var allowed = SubscriptionPrompt.RequireAsync(ExportUi.Main, feature, "Ramps.");
        SubscriptionWindow window = null;
        Assert.True(await AppFixture.Until(() => (window = ExportUi.Find<SubscriptionWindow>()) != null));
        // title[..^8] drops the last 8 characters, " feature", so "Pro or Ultimate feature" reads
        // "Available with Pro or Ultimate."
        Assert.Equal((title, "Ramps. Available with " + title[..^8] + "."), (window.FeatureTitle.Text, window.FeatureDescription.Text));
        ExportUi.Click(window, "Not now");
        Assert.True(await AppFixture.Until(() => allowed.IsCompleted));
        // Declining the prompt leaves the feature locked.
        Assert.False(allowed.Result);
    });

    [Theory]
    [InlineData(ExportOutputKind.ProjectPackage, "hue=s=0", null)]
    [InlineData(ExportOutputKind.VideoWithWidgets, "scale=1920:1080:force_original_aspect_ratio=decrease,pad=1920:1080:(ow-iw)/2:(oh-ih)/2,setsar=1", null)]
    [InlineData(ExportOutputKind.ChromaOverlay, null, "PNG, transparent, chroma")]
    [InlineData(ExportOutputKind.VideoWithWidgets, "hue=s=0", "grayscale, filters")]
    [InlineData(ExportOutputKind.VideoWithWidgets, "[in]crop=10:10[out]", "grayscale, filters")]
    public void Free_exports_refuse_paid_outputs_and_effects(ExportOutputKind kind, string filters, string refusal)
    {
        // With null for the other arguments, a null result means the export is allowed. Otherwise
        // the message names what is refused, such as a chroma overlay, or a grey filter on a
        // widget video even inside a labelled chain.
        var message = ProjectAccess.ExportRestriction(null, kind, null, null, null, filters);
        if (refusal == null) Assert.Null(message);
        else Assert.Contains(refusal, message);
    }

    [Fact]
    public Task Privacy_window_saves_consent_and_shows_the_error_report() => app.Run(async () =>
    {
        await ExportUi.Ready();
        // Records an error first so the window has a diagnostic report to show and send.
        DesktopInsights.RecordError(new InvalidDataException());
        // The Insights entry is found in the settings flyout and its Click event is raised
        // directly.
        var item = ((MenuFlyout)ExportUi.Main.btnSettings.Flyout).Items.OfType<MenuItem>().First(menu => Equals(menu.Header, "Insights"));
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        InsightsPreferencesWindow window = null;
        Assert.True(await AppFixture.Until(() => (window = ExportUi.Find<InsightsPreferencesWindow>()) != null));
        var controls = window.GetLogicalDescendants().ToList();
        Assert.Contains("System.IO.InvalidDataException", controls.OfType<TextBox>().Single().Text);
        Assert.True(controls.OfType<Button>().First(button => Equals(button.Content, "Send this diagnostic report")).IsEnabled);
        // The first checkbox controls usage sharing, as the two checks below confirm.
        controls.OfType<CheckBox>().First().IsChecked = false;
        ExportUi.Click(window, "Save preferences");
        try
        {
            Assert.False(DesktopInsights.Client.UsageEnabled);
            // Consent must be saved to insights.json under UserData.Root as well as in memory.
            using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(UserData.Root, "insights.json")));
            Assert.False(saved.RootElement.GetProperty("UsageEnabled").GetBoolean());
        }
        finally { DesktopInsights.Client.SetConsent(true, true); }
    });

    [Fact]
    public Task Feedback_window_sends_the_rating_to_the_insights_server() => app.Run(async () =>
    {
        var server = AccountStandIn.Shared.Value;
        // A fresh client aimed at the local server, which appends what it receives to
        // insights.jsonl in its data folder.
        var client = new InsightsClient(server.Data, server.Origin, "1.0.0", "linux", server.Http);
        var window = new FeedbackWindow(client);
        window.Show();
        var controls = window.GetLogicalDescendants().ToList();
        controls.OfType<ToggleButton>().First(star => Equals(star.Content, "4")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        controls.OfType<TextBox>().First().Text = "Smooth widgets";
        ExportUi.Click(window, "Send feedback");
        var received = Path.Combine(server.Data, "insights.jsonl");
        Assert.True(await AppFixture.Until(() => !window.IsVisible && File.Exists(received)));
        Assert.Contains("Smooth widgets", File.ReadAllText(received));
        // Once feedback has been sent, the client no longer asks for it.
        Assert.False(client.FeedbackDue);
    });
}

/// <summary>
/// The server stand-ins (stubs/servers, built with the solution) on a free loopback port, and an
/// HttpClient that trusts their certificate and nothing else, handed to the clients' constructors.
/// </summary>
sealed class AccountStandIn : IDisposable
{
    /// <summary>
    /// One server process per test run, created on first access and shared by every user.
    /// </summary>
    public static readonly Lazy<AccountStandIn> Shared = new(() => new AccountStandIn());
    /// <summary>
    /// Passed to the server with --data. The server writes standin.crt and received insights into
    /// this folder.
    /// </summary>
    public readonly string Data = Directory.CreateTempSubdirectory("jalnetro-standin").FullName;
    public readonly Uri Origin;
    public readonly HttpClient Http;
    readonly Process process;

    AccountStandIn()
    {
        var dll = Path.Combine("stubs", "servers", "bin", "Debug", "net10.0", "JalneTro.StandIns.dll");
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, dll))) root = root.Parent ?? throw new FileNotFoundException(dll);
        int port;
        // Binding port 0 lets the OS pick a free loopback port. The probe is closed before the
        // server is told to use it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(root.FullName, dll), "--data", Data, "--port", port.ToString() }, RedirectStandardOutput = true, RedirectStandardError = true })!;
        Origin = new Uri($"https://127.0.0.1:{port}/");
        // Retries the TCP connect every 50 ms. After 200 failures the exception filter no longer
        // matches and the SocketException escapes, after about 10 s.
        for (var tries = 0; ; tries++)
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (tries < 200) { Thread.Sleep(50); }
        // Read only after the port accepts connections, so the certificate file has been written
        // by then.
        var trusted = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Data, "standin.crt")));
        // Accepts only the server's own certificate, matched by thumbprint. Redirects are off so
        // Browse can read each Location header itself.
        Http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == trusted.Thumbprint
        });
        // Kills the server when the test process exits, so it does not outlive the run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
    }

    /// <summary>The browser: follows the sign-in page's redirect back to the app's loopback address.</summary>
    public void Browse(string url) => _ = Task.Run(async () =>
    {
        // The first request gets the sign-in redirect, and the second follows its Location header
        // to the client's listener. The call returns at once, without waiting.
        using var page = await Http.GetAsync(url);
        using var back = await Http.GetAsync(page.Headers.Location);
    });

    public void Dispose()
    {
        // Kill throws on an exited process, hence the check first.
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}
