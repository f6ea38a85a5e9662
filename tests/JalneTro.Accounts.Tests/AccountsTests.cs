using System.Net;
using System.Text;
using JalneTro.Accounts;

public class AccountsTests
{
    // An in-memory grant only: nothing here is signed, so the app would not accept it.
    static Entitlement Grant(string plan, string[]? features = null) => new(plan, features ?? PlanAccess.FeaturesFor(plan), DateTimeOffset.UtcNow.AddDays(30));

    [Theory]
    [InlineData("free", "export", false)]
    [InlineData("pro", PlanAccess.Effects, true)]
    [InlineData("pro", PlanAccess.AutoHighlights, false)]
    [InlineData("ultimate", PlanAccess.AutoHighlights, true)]
    public void FeaturesFollowThePlan(string plan, string feature, bool has) =>
        Assert.Equal(has, PlanAccess.Has(Grant(plan), feature));

    [Theory]
    [InlineData("trial", PlanAccess.Effects)]
    [InlineData("pro", PlanAccess.AutoHighlights)]
    public void APlanBelowTheFeatureRankIsDeniedWhateverItLists(string plan, string feature) =>
        Assert.False(PlanAccess.Has(Grant(plan, PlanAccess.FeaturesFor("ultimate")), feature));

    [Fact]
    public void NoGrantOrAMissingFeatureDeniesAccess()
    {
        Assert.False(PlanAccess.Has(null, "export"));
        Assert.False(PlanAccess.Has(Grant("ultimate", ["export"]), PlanAccess.Effects));
    }

    [Theory]
    [InlineData("pro", null, true)]
    [InlineData("ultimate", null, true)]
    [InlineData("trial", new[] { "export", "export.clean" }, false)]
    [InlineData("pro", new[] { "export.clean" }, false)]
    public void CleanExportNeedsAPaidPlanAndBothFeatures(string plan, string[]? features, bool clean) =>
        Assert.Equal(clean, ExportAccess.IsClean(Grant(plan, features)));

    [Theory]
    [InlineData(1920, 1080, true, true)]
    [InlineData(1080, 1920, true, true)]
    [InlineData(2560, 1440, false, false)]
    [InlineData(0, 1080, false, false)]
    public void FreeExportsAreCappedAtFullHd(int width, int height, bool free, bool exportableFree)
    {
        Assert.Equal(free, ExportAccess.IsFreeResolution(width, height));
        Assert.Equal(exportableFree, ExportAccess.CanExportResolution(width, height, false));
        Assert.Equal(width > 0, ExportAccess.CanExportResolution(width, height, true));
    }

    [Theory]
    [InlineData(4000, 3000, 1440, 1080)]
    [InlineData(3840, 2160, 1920, 1080)]
    [InlineData(1281, 721, 1280, 720)]
    public void FitFreeResolutionShrinksToEvenSizes(int width, int height, int fitWidth, int fitHeight) =>
        Assert.Equal((fitWidth, fitHeight), ExportAccess.FitFreeResolution(width, height));

    [Fact]
    public void FitFreeResolutionRefusesAnEmptySize() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => ExportAccess.FitFreeResolution(0, 10));

    static readonly DateTimeOffset Day0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(0, 14)]
    [InlineData(13.5, 1)]
    [InlineData(14, 0)]
    [InlineData(-0.001, 14)]
    [InlineData(-1, 0)]
    public void GuestTrialLastsFourteenDays(double days, int left)
    {
        var trial = new GuestTrial();
        trial.Start(Day0);
        Assert.Equal(left, trial.DaysRemaining(Day0.AddDays(days)));
    }

    [Fact]
    public void ClockRollbackEndsTheTrialForGoodButDriftIsTolerated()
    {
        var trial = new GuestTrial();
        trial.Start(Day0);
        trial.Observe(Day0.AddDays(3));
        trial.Observe(Day0.AddDays(3).AddMinutes(-4));
        Assert.Equal(11, trial.DaysRemaining(Day0.AddDays(3)));
        trial.Observe(Day0.AddDays(2));
        trial.Start(Day0.AddDays(3));
        Assert.Equal((true, Day0, Day0.AddDays(3)), (trial.ClockInvalid, trial.StartedAt, trial.LastSeen));
        Assert.Equal(0, trial.DaysRemaining(Day0.AddDays(3)));
    }

    static string Gpx(string points, string ns = "http://www.topografix.com/GPX/1/1") =>
        $"<?xml version=\"1.0\"?><gpx xmlns=\"{ns}\"><trk><name> Hill loop </name><trkseg>{points}</trkseg></trk></gpx>";

    const string TwoPoints = "<trkpt lat=\"0\" lon=\"0\"><time>2026-05-01T10:00:00Z</time></trkpt><trkpt lat=\"0\" lon=\"0.01\"><time>2026-05-01T10:05:00Z</time></trkpt>";

    sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    static (ZenvaTiaRideClient, Server) Client(string body)
    {
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8) });
        return (new ZenvaTiaRideClient("https://accounts.test/", _ => Task.FromResult("session"), new HttpClient(server)), server);
    }

    [Theory]
    [InlineData(20, true)]
    [InlineData(null, false)]
    public async Task ListsARidePage(int? next, bool more)
    {
        var id = Guid.NewGuid();
        var (client, server) = Client($$"""{"rides":[{"id":"{{id}}","title":"Coast","started":"2026-05-01T10:00:00Z","durationSeconds":300,"distanceMeters":1112,"route":[{"latitude":1.5,"longitude":2.5,"segment":0}]}],"nextOffset":{{next?.ToString() ?? "null"}}}""");
        var page = await client.ListAsync(20, 20, "latest.v4.json.gz", default);
        var ride = Assert.Single(page.Rides);
        Assert.Equal((id, "Coast", 1.5, more), (ride.Id, ride.Title, ride.Route[0].Latitude, page.HasMore));
        var request = Assert.Single(server.Requests);
        Assert.Equal("https://accounts.test/api/account/zenvatia/rides?offset=20&count=20&name=latest.v4.json.gz", request.RequestUri!.ToString());
        Assert.Equal("Bearer session", request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task ANullPageIsEmpty()
    {
        var page = await Client("null").Item1.ListAsync(0, 20, "latest.v4.json.gz", default);
        Assert.Equal((0, false), (page.Rides.Length, page.HasMore));
    }

    [Fact]
    public async Task ARedirectIsRefused()
    {
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.Redirect));
        var client = new ZenvaTiaRideClient("https://accounts.test", _ => Task.FromResult("session"), new HttpClient(server));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ListAsync(0, 20, "latest.v4.json.gz", default));
    }

    [Fact]
    public async Task DownloadsAndParsesARide()
    {
        var path = Path.GetTempFileName();
        await Client(Gpx(TwoPoints)).Item1.DownloadAsync(Guid.NewGuid(), path, default);
        var ride = ZenvaTiaRide.Parse(Guid.Empty, File.ReadAllBytes(path));
        File.Delete(path);
        Assert.Equal(("Hill loop", 300d, 2), (ride.Title, ride.DurationSeconds, ride.Route.Length));
        Assert.Equal(1112, ride.DistanceMeters, 0);
    }

    public static TheoryData<string, Type> BadRides => new()
    {
        { Gpx(TwoPoints, "http://www.topografix.com/GPX/1/0"), typeof(InvalidDataException) },
        { Gpx(TwoPoints.Replace("<time>2026-05-01T10:05:00Z</time>", "")), typeof(InvalidDataException) },
        { Gpx(TwoPoints.Replace("lat=\"0\"", "lat=\"91\"")), typeof(InvalidDataException) },
        { "<!DOCTYPE gpx [<!ENTITY x \"y\">]>" + Gpx(TwoPoints)[21..], typeof(System.Xml.XmlException) },
        { Gpx(TwoPoints + new string(' ', 2 * 1024 * 1024)), typeof(InvalidDataException) },
    };

    [Theory]
    [MemberData(nameof(BadRides))]
    public async Task RefusesABadRideAndWritesNothing(string gpx, Type error)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gpx");
        await Assert.ThrowsAsync(error, () => Client(gpx).Item1.DownloadAsync(Guid.NewGuid(), path, default));
        Assert.False(File.Exists(path));
    }
}
