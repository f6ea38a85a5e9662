/*
 * Supplies the harness for the app's headless window and exercises the project hub, project files,
 * settings dialogs, updates and shortcuts. HubPicker replaces the storage provider, answering open
 * and save pickers with queued paths. HubSteps runs each test after the window has loaded, with
 * helpers that call private handlers, press buttons by caption, wait for dialogs and create
 * projects from made videos. ProjectTests checks both the visible state and the JSON written to
 * the cache and user-data folders. Tests that change persisted preferences or consent put them
 * back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using JalneTro.Classes;
using JalneTro.Exporter;
using JalneTro.Models;
using JalneTro.ViewModels;
using JalneTro.Views;
using Alvilix.Metrics;
using JalneTro.Updates;

namespace JalneTro.Tests;

/// <summary>
/// The headless platform has no file picker: this one answers each picker call with the next
/// queued paths (an empty list when nothing is queued, as when the user cancels).
/// </summary>
public class HubPicker : DispatchProxy
{
    /// <summary>
    /// Shared by every proxy and every test; each picker call takes one queued entry, so queue
    /// exactly the picks a flow asks for.
    /// </summary>
    internal static readonly Queue<string[]> Next = new();
    /// <summary>
    /// Set only on file proxies made by File; the provider proxy leaves it null.
    /// </summary>
    string path;
    /// <summary>
    /// Create builds a proxy for the interface, and the cast reaches the proxy object so its path
    /// can be set.
    /// </summary>
    internal static IStorageFile File(string path) { var file = Create<IStorageFile, HubPicker>(); ((HubPicker)(object)file).path = path; return file; }
    internal static void Into(TopLevel top, params string[][] picks)
    {
        foreach (var pick in picks) Next.Enqueue(pick);
        // Reaches TopLevel's private _storageProvider field by reflection so that every picker on
        // this window goes through the proxy.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(top, Create<IStorageProvider, HubPicker>());
    }
    /// <summary>
    /// One class answers both storage provider and storage file calls, by method name. The path
    /// becomes an absolute file URI. The open picker returns every path of one queued pick and the
    /// save picker only the first. An empty queue gives no files or null, as a cancel would. Any
    /// other member throws, so an unexpected call fails the test.
    /// </summary>
    protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
    {
        "get_Path" => new Uri(path),
        "get_Name" => System.IO.Path.GetFileName(path),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Next.TryDequeue(out var pick) ? [.. pick.Select(File)] : []),
        "SaveFilePickerAsync" => Task.FromResult(Next.TryDequeue(out var pick) ? File(pick[0]) : null),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name)
    };
}

/// <summary>Steps shared by the hub and gallery tests: the real window, its handlers and dialogs.</summary>
public abstract class HubSteps(AppFixture app)
{
    /// <summary>
    /// One temp folder for all tests of both classes, so video names must differ between tests.
    /// </summary>
    protected static readonly string Dir = Directory.CreateTempSubdirectory("jalnetro-media").FullName;
    // App.MainWindow, not app.Window: under Avalonia's default per-test isolation each Run has its own App and window.
    protected static MainWindow Window => (MainWindow)App.MainWindow;
    protected static MainWindowViewModel Vm => App.ViewModel;

    protected Task Run(Func<Task> test) => app.Run(async () =>
    {
        // Shows this run's window if it is not visible yet.
        if (!Window.IsVisible) Window.Show();
        // Start-up ends with the session restore queued once the loading screen is hidden.
        Assert.True(await AppFixture.Until(() => Window.IsLoaded && !Window.EditorLoadingScreen.IsVisible));
        // Until with a never-true condition only waits 0.3 s, giving the queued restore time to
        // run before the test body.
        await AppFixture.Until(() => false, 0.3);
        await test();
    });
    protected static string Cache => UserData.Cache;

    /// <summary>
    /// Makes a 1 s video with the given name in the shared folder and, when a payload is given,
    /// adds it as an embedded metadata track.
    /// </summary>
    protected static string Video(string name, byte[] gpmf = null)
    {
        var path = AppFixture.MakeVideo(Path.Combine(Dir, name), 1);
        if (gpmf is not null) GalleryTests.AddGpmfTrack(path, gpmf);
        return path;
    }

    /// <summary>Calls a main-window handler the XAML binds, as a click on it would.</summary>
    protected static void Click(string handler, object sender = null) =>
        typeof(MainWindow).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Window, [sender, new RoutedEventArgs()]);

    /// <summary>
    /// Raises Click on the first button in the visual tree whose content equals the text, so of two
    /// buttons with the same caption the first is pressed.
    /// </summary>
    protected static void Press(Visual root, string content) =>
        root.GetVisualDescendants().OfType<Button>().First(button => content.Equals(button.Content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    protected static async Task<Window> Dialog()
    {
        Window dialog = null;
        // Polls up to 10 s for the newest owned window, skipping ActivationWindow instances;
        // dialog is set inside the lambda and read afterwards.
        Assert.True(await AppFixture.Until(() => (dialog = Window.OwnedWindows.LastOrDefault(owned => owned is not ActivationWindow)) is not null, 10));
        // Waits up to 5 s for it to load, but returns it either way.
        await AppFixture.Until(() => dialog.IsLoaded, 5);
        return dialog;
    }

    /// <summary>
    /// Makes the new project current before importing, so the videos are added to it.
    /// </summary>
    protected static async Task<JalneTroWorkspace> Project(string title, params string[] videos)
    {
        var project = await Vm.CreateWorkspaceAsync(title);
        await Vm._ImportHelper.Import(videos);
        return project;
    }
}

/// <summary>
/// Same collection as the gallery tests, so the two classes never run in parallel.
/// </summary>
[Collection("app")]
public sealed class ProjectTests(AppFixture app) : HubSteps(app)
{
    // A. Start-up and shell

    [Fact]
    public Task Side_menu_shows_only_the_panel_chosen() => Run(async () =>
    {
        var window = Window;
        // Selecting the entry tagged Effects leaves that panel as the only visible one.
        window.menuList.SelectedItem = window.menuList.Items.OfType<ListBoxItem>().First(item => "Effects".Equals(item.Tag));
        Assert.Equal(["Effects"], window.sidePanelHost.Children.Where(panel => panel.IsVisible).Select(panel => panel.Tag));
        // The first entry brings the gallery back.
        window.menuList.SelectedIndex = 0;
        Assert.True(window.galleryView.IsVisible);
    });

    [Fact]
    public Task Timeline_toggle_folds_its_row_and_is_remembered() => Run(async () =>
    {
        await Project("Fold", Video("fold.mp4"));
        await Window.galleryView.OpenProjectAsync(Vm.GalleryItems.Single());
        Timeline timeline = null;
        Assert.True(await AppFixture.Until(() => (timeline = Window.TimelineHolder.Children.OfType<Timeline>().FirstOrDefault()) is not null));
        // The main grid row that holds the timeline.
        var row = Window.grdMain.RowDefinitions[Grid.GetRow(Window.TimelineHolder)];
        // The first click collapses and the second expands; both the preference and an Auto row
        // height follow each click.
        foreach (var collapsed in new[] { true, false })
        {
            timeline.FindControl<Button>("TimelineToggleButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal((collapsed, collapsed), (UserPreferences.TimelineCollapsed, row.Height.IsAuto));
        }
    });

    [Fact]
    public Task Closing_the_window_ends_running_exporters() => Run(async () =>
    {
        // A copy of /bin/sleep named Exporter stands in for a running export, sleeping 30 s unless
        // ended. The Unix file modes and the sleep binary tie this test to Unix.
        var exporter = Path.Combine(Dir, "Exporter");
        File.Copy("/bin/sleep", exporter, true);
        File.SetUnixFileMode(exporter, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var process = Process.Start(exporter, "30");
        // The window's closing handler is called directly, with a fresh CancelEventArgs.
        typeof(MainWindow).GetMethod("MainWindow_Closing", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Window, [Window, new CancelEventArgs()]);
        // The process must be gone within 5 s, well before its 30 s run ends.
        Assert.True(process.WaitForExit(5000));
    });

    // B. Project hub

    [Fact]
    public Task Hub_card_opens_its_project_in_the_editor() => Run(async () =>
    {
        var project = await Project("Hub ride", Video("hub.mp4"));
        Click("ShowProjects_Click");
        Assert.True(Vm.IsProjectHubVisible);
        // The card's button carries the project as its CommandParameter.
        Assert.True(await AppFixture.Until(() => Window.GetVisualDescendants().OfType<Button>().Any(b => b.CommandParameter == project)));
        Window.GetVisualDescendants().OfType<Button>().First(b => b.CommandParameter == project).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Opening selects the project's only video and hides the hub.
        Assert.True(await AppFixture.Until(() => Vm.SelectedGalleryItem?.Title == "hub" && !Vm.IsProjectHubVisible));
        Assert.Same(project, Vm.CurrentProject);
    });

    [Fact]
    public Task Hub_search_sort_and_duplicate_ids() => Run(async () =>
    {
        // older matches trail, was changed two days ago and was created now. newer matches in
        // upper case, was changed a day ago and was created three days ago. stale has newer's id
        // in upper case and the oldest change date.
        var older = new JalneTroWorkspace { Title = "zeta trail", ModifiedUtc = DateTime.UtcNow.AddDays(-2), CreatedUtc = DateTime.UtcNow };
        var newer = new JalneTroWorkspace { Title = "Alpha TRAIL", ModifiedUtc = DateTime.UtcNow.AddDays(-1), CreatedUtc = DateTime.UtcNow.AddDays(-3) };
        var stale = new JalneTroWorkspace { ProjectId = newer.ProjectId.ToUpperInvariant(), Title = "old alpha trail", ModifiedUtc = DateTime.UtcNow.AddDays(-9) };
        Vm.Projects.Add(older); Vm.Projects.Add(newer); Vm.Projects.Add(stale);
        try
        {
            // Search is trimmed and case-insensitive, and project ids compare without case. stale
            // is hidden as an older entry of newer's project, and the default order puts the later
            // change first.
            Vm.ProjectSearchText = " trail ";
            Assert.Equal([newer, older], Vm.VisibleProjects);
            Vm.ProjectSortIndex = 1;
            Assert.Equal([newer, older], Vm.VisibleProjects);
            // Sort 2 puts older first, matching its later CreatedUtc.
            Vm.ProjectSortIndex = 2;
            Assert.Equal([older, newer], Vm.VisibleProjects);
        }
        finally
        {
            // Search, sort and the added projects are undone even when an assertion fails.
            Vm.ProjectSearchText = ""; Vm.ProjectSortIndex = 0;
            foreach (var project in new[] { older, newer, stale }) Vm.Projects.Remove(project);
        }
    });

    [Fact]
    public Task New_project_imports_the_picked_video_or_is_dropped() => Run(async () =>
    {
        var video = Video("new.mp4");
        // One pick is queued for the new project's picker.
        HubPicker.Into(Window, [video]);
        var count = Vm.Projects.Count;
        Click("NewProject_Click");
        Assert.True(await AppFixture.Until(() => Vm.CurrentProject?.MediaItems.Any(item => item.VideoFilePath == video) == true));
        Assert.Equal(count + 1, Vm.Projects.Count);
        // The project id is written to the workspace index.
        Assert.Contains(Vm.CurrentProject.ProjectId, File.ReadAllText(Path.Combine(Cache, "Projects", "workspaces.json")));
        // Nothing picked: the empty project is removed and the hub comes back.
        Click("NewProject_Click");
        // With the queue empty, the picker returns nothing. The count settles at the earlier value
        // plus the first project.
        Assert.True(await AppFixture.Until(() => Vm.IsProjectHubVisible && Vm.Projects.Count == count + 1));
    });

    [Fact]
    public Task Jalnetro_package_opens_as_a_project_with_its_track() => Run(async () =>
    {
        var video = Video("packaged.mp4");
        var gpx = Path.Combine(Dir, "packaged-track.gpx");
        File.WriteAllText(gpx, "<gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><trkseg>"
            + "<trkpt lat=\"47.0\" lon=\"8.0\"><ele>400</ele><time>2024-05-01T12:30:00Z</time></trkpt>"
            + "<trkpt lat=\"47.001\" lon=\"8.0\"><ele>401</ele><time>2024-05-01T12:30:10Z</time></trkpt></trkseg></trk></gpx>");
        // The package's file name without its extension becomes the project title.
        var package = Path.Combine(Dir, "Lake loop.jalnetro");
        ProjectPackageService.Save(package, new JalneTroProjectManifest
        {
            PrimaryVideoPath = video, SourceVideoPaths = [video], TelemetryPath = gpx, TelemetryOffsetSeconds = 4,
            MeasurementSystem = MeasurementSystem.Imperial, VideoRotationDegrees = 90,
            Timeline = new TimelineSaveModel { TotalDuration = TimeSpan.FromSeconds(1) }
        });
        HubPicker.Into(Window, [package]);
        Click("OpenJalneTroProject_Click");
        Assert.True(await AppFixture.Until(() => Vm.CurrentProject?.Title == "Lake loop" && Vm.CurrentProject.MediaItems.Count == 1));
        var item = Vm.CurrentProject.MediaItems[0];
        Assert.Equal((true, TelemetryOrigin.Gpx, 4.0, 90), (item.HasTelemetry, item.TelemetryOrigin, item.TelemetryOffsetSeconds, item.VideoRotationDegrees));
        // The track plays with its offset, and Sync GPS takes a new one.
        Assert.True(await AppFixture.Until(() => Telemetry.Instance.TelemetryData?.Count > 0));
        // The manifest's offset is in effect once the track has loaded.
        Assert.Equal(4, Telemetry.Instance.EffectiveSyncOffset.TotalSeconds);
        // Applying an offset through the telemetry panel's view model replaces it.
        await ((TelemetryViewModel)Window.importGPX.DataContext!).ApplySyncOffsetAsync(2);
        Assert.Equal(2, Telemetry.Instance.EffectiveSyncOffset.TotalSeconds);
        // The track is copied into the cache under the video's name, and a timeline file is kept
        // for the item.
        Assert.True(File.Exists(Path.Combine(Cache, "packaged.gpx")));
        Assert.True(File.Exists(ProjectRepository.GetTimelinePath(Cache, item)));
        // Opening the package switched the preferred units; they are reset because preferences
        // outlive this test.
        Assert.Equal(MeasurementSystem.Imperial, UserPreferences.PreferredMeasurementSystem);
        UserPreferences.PreferredMeasurementSystem = MeasurementSystem.Metric;
    });

    /// <summary>
    /// A missing video fails with one message, and a track with a single point fails with another.
    /// </summary>
    [Theory]
    [InlineData(false, "could not be found")]
    [InlineData(true, "no usable ride")]
    public Task Jalnetro_package_that_cannot_open_leaves_no_project(bool videoThere, string message) => Run(async () =>
    {
        var gpx = Path.Combine(Dir, "one-point.gpx");
        File.WriteAllText(gpx, "<gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><trkseg>"
            + "<trkpt lat=\"47.0\" lon=\"8.0\"><time>2024-05-01T12:30:00Z</time></trkpt></trkseg></trk></gpx>");
        // The file name includes the case value, so the two runs use different packages.
        var package = Path.Combine(Dir, $"Broken {videoThere}.jalnetro");
        ProjectPackageService.Save(package, new JalneTroProjectManifest
        {
            PrimaryVideoPath = videoThere ? Video("lonely.mp4") : Path.Combine(Dir, "gone.mp4"), TelemetryPath = gpx
        });
        HubPicker.Into(Window, [package]);
        Click("OpenJalneTroProject_Click");
        var error = await Dialog();
        Assert.Contains(message, string.Join(" ", error.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text)));
        Press(error, "OK");
        // A failed open returns to the hub and leaves no project named Broken.
        Assert.True(await AppFixture.Until(() => Vm.IsProjectHubVisible));
        Assert.DoesNotContain(Vm.Projects, project => project.Title.StartsWith("Broken"));
    });

    [Fact]
    public async Task Workspace_index_keeps_the_newest_of_each_project_apart_from_copies()
    {
        // Uses a fresh cache folder and no window.
        var cache = Directory.CreateTempSubdirectory("jalnetro-index").FullName;
        GalleryItem a = new() { ProjectId = "a", VideoFilePath = "/v/a.mp4" }, b = new() { ProjectId = "b", VideoFilePath = "/v/b.mp4" };
        // Ids compare without case, so p and P are one project and the newer entry is kept. copy
        // survives as an explicit copy. same media is older, lists a as A, and is dropped.
        JalneTroWorkspace old = new() { ProjectId = "p", Title = "old", MediaIds = ["a"], ModifiedUtc = DateTime.UtcNow.AddDays(-1) },
            now = new() { ProjectId = "P", Title = "new", MediaIds = ["a", "gone"] },
            copy = new() { Title = "copy", MediaIds = ["a"], IsExplicitCopy = true },
            same = new() { Title = "same media", MediaIds = ["A"], ModifiedUtc = DateTime.UtcNow.AddDays(-2) };
        await ProjectRepository.SaveWorkspacesAsync(cache, [old, now, copy, same]);
        // Only media in the passed list are attached; gone is skipped, so every kept project holds
        // exactly a.
        var loaded = await ProjectRepository.LoadWorkspacesAsync(cache, [a, b]);
        Assert.Equal(["copy", "new"], loaded.Select(project => project.Title).Order());
        Assert.All(loaded, project => Assert.Equal([a], project.MediaItems));
        // Without an index every video lands once in one project.
        File.Delete(Path.Combine(ProjectRepository.ProjectsRoot(cache), "workspaces.json"));
        // The third video's path normalises to a's, so it is not added again: one project, My
        // project, holding a and b.
        var rebuilt = Assert.Single(await ProjectRepository.LoadWorkspacesAsync(cache, [a, b, new() { ProjectId = "c", VideoFilePath = "/v/../v/a.mp4" }]));
        Assert.Equal(("My project", 2), (rebuilt.Title, rebuilt.MediaItems.Count));
        // Two projects with no media yet stay two projects.
        JalneTroWorkspace alps = new() { ProjectId = "e1", Title = "Alps" }, coast = new() { ProjectId = "e2", Title = "Coast" };
        // Projects without media are kept apart by id, not merged.
        await ProjectRepository.SaveWorkspacesAsync(cache, [alps, coast]);
        Assert.Equal(["Alps", "Coast"], (await ProjectRepository.LoadWorkspacesAsync(cache, [])).Select(project => project.Title).Order());
    }

    [Fact]
    public Task Rename_duplicate_and_delete_a_project() => Run(async () =>
    {
        var project = await Project("Before", Video("card.mp4"));
        var item = project.MediaItems.Single();
        // The menu item carries the project as CommandParameter, as a context menu entry would.
        var menu = new MenuItem { CommandParameter = project };

        Click("RenameProject_Click", menu);
        var prompt = await Dialog();
        // Surrounding spaces are trimmed from the new title.
        prompt.GetVisualDescendants().OfType<TextBox>().Single().Text = "  After  ";
        Press(prompt, "Rename");
        Assert.True(await AppFixture.Until(() => project.Title == "After"));

        Click("DuplicateProject_Click", menu);
        // The copy is inserted first and titled with " copy" appended.
        Assert.True(await AppFixture.Until(() => Vm.Projects[0].Title == "After copy"));
        var copy = Vm.Projects[0].MediaItems.Single();
        // The copy's media gets a new id and its own project folder with a project.json.
        Assert.NotEqual(item.ProjectId, copy.ProjectId);
        Assert.True(File.Exists(Path.Combine(ProjectRepository.GetProjectDirectory(Cache, copy), "project.json")));
        // A blank inline title becomes "Untitled project".
        project.Title = " ";
        // Losing focus on a blank title sets the default name.
        Click("ProjectTitle_LostFocus", new TextBox { DataContext = project });
        Assert.Equal("Untitled project", project.Title);

        // Cancelling the confirmation keeps the project.
        Click("DeleteProject_Click", menu);
        Press(await Dialog(), "Cancel");
        // A short wait, so that a late removal would show up.
        await AppFixture.Until(() => false, 0.3);
        Assert.Contains(project, Vm.Projects);
        Click("DeleteProject_Click", menu);
        Press(await Dialog(), "Remove");
        Assert.True(await AppFixture.Until(() => !Vm.Projects.Contains(project)));
        // Removal deletes the project folder and its index entry but leaves the video file in
        // place.
        Assert.False(Directory.Exists(ProjectRepository.GetProjectDirectory(Cache, item)));
        Assert.True(File.Exists(item.VideoFilePath));
        Assert.DoesNotContain(project.ProjectId, File.ReadAllText(Path.Combine(Cache, "Projects", "workspaces.json")));
    });

    [Fact]
    public Task Relink_points_a_missing_video_at_the_picked_file() => Run(async () =>
    {
        var project = await Project("Relink", Video("moving.mp4"));
        var item = project.MediaItems.Single();
        var moved = Path.Combine(Dir, "moved.mp4");
        // Moving the file away marks the project as missing media.
        File.Move(item.VideoFilePath, moved);
        Assert.True(project.HasMissingMedia);
        HubPicker.Into(Window, [moved]);
        // The button carries the project as its DataContext.
        Click("RelinkProject_Click", new Button { DataContext = project });
        Assert.True(await AppFixture.Until(() => !project.HasMissingMedia));
        Assert.Equal([moved], item.SourceVideoFilePaths);
        // project.json is saved in the background, so the new name is waited for.
        Assert.True(await AppFixture.Until(() => File.ReadAllText(Path.Combine(ProjectRepository.GetProjectDirectory(Cache, item), "project.json")).Contains("moved.mp4")));
    });

    // K. Settings, diagnostics, updates, shortcuts

    [Fact]
    public Task Settings_save_units_and_markers_need_the_plan() => Run(async () =>
    {
        Click("BtnSettings_Click");
        var settings = Assert.IsType<SettingsWindow>(await Dialog());
        // Without a plan carrying automatic highlights the switch starts off.
        Assert.False(settings.ShowMarkers.IsChecked);
        // Index 1 selects imperial units; switching markers on needs the plan.
        settings.UnitSystem.SelectedIndex = 1;
        settings.ShowMarkers.IsChecked = true;
        Press(settings, "Save changes");
        // The plan prompt opens instead of saving; closing it keeps the old settings.
        var prompt = await AppFixture.Until(() => settings.OwnedWindows.Count > 0, 10);
        Assert.True(prompt);
        // Closing the plan prompt cancels the save.
        settings.OwnedWindows[0].Close();
        await AppFixture.Until(() => settings.OwnedWindows.Count == 0, 5);
        Assert.Equal(MeasurementSystem.Metric, UserPreferences.PreferredMeasurementSystem);
        settings.ShowMarkers.IsChecked = false;
        // With markers off, saving goes through and closes the window.
        Press(settings, "Save changes");
        Assert.True(await AppFixture.Until(() => !settings.IsVisible));
        Assert.Equal((MeasurementSystem.Imperial, false), (UserPreferences.PreferredMeasurementSystem, UserPreferences.ShowSmartEventMarkers));
        // The enum is stored as its number, 1 for imperial.
        Assert.Contains("\"PreferredMeasurementSystem\":1", File.ReadAllText(Path.Combine(UserData.Root, "UserPreferences.json")));
        // Both preferences are put back for later tests.
        UserPreferences.PreferredMeasurementSystem = MeasurementSystem.Metric;
        UserPreferences.ShowSmartEventMarkers = true;
    });

    [Fact]
    public Task Insights_window_saves_the_consent() => Run(async () =>
    {
        var client = DesktopInsights.Client;
        Assert.NotNull(client);
        var usage = client.UsageEnabled;
        Click("BtnInsights_Click");
        var window = await Dialog();
        // The first checkbox is the usage switch, flipped from its current value.
        window.GetVisualDescendants().OfType<CheckBox>().First().IsChecked = !usage;
        Press(window, "Save preferences");
        Assert.True(await AppFixture.Until(() => !window.IsVisible));
        Assert.Equal(!usage, client.UsageEnabled);
        // The earlier usage consent is restored, leaving diagnostics as they were.
        client.SetConsent(usage, client.DiagnosticsEnabled);
    });

    [Fact]
    public Task Feedback_asked_by_hand_and_never_again() => Run(async () =>
    {
        Click("BtnFeedback_Click");
        var feedback = Assert.IsType<FeedbackWindow>(await Dialog());
        // The feedback window counts as a modal while it is open.
        Assert.True(Vm.IsModalOpen);
        Press(feedback, "Don't ask again");
        Assert.True(await AppFixture.Until(() => !Vm.IsModalOpen));
        // The choice is stored in the insights file.
        Assert.Matches("\"NeverAsk\":\\s*true", File.ReadAllText(Path.Combine(UserData.Root, "insights.json")));
        Assert.False(DesktopInsights.Client.FeedbackDue);
        // The automatic prompt stays away once it is not due.
        _ = DesktopInsights.ShowFeedbackAsync(automatic: true);
        // A short wait for a window that must not appear.
        await AppFixture.Until(() => false, 0.3);
        Assert.DoesNotContain(Window.OwnedWindows, owned => owned is FeedbackWindow);
    });

    [Fact]
    public Task Update_prompt_outside_a_versioned_install_fails_and_keeps_the_editor() => Run(async () =>
    {
        // The tests run from a plain build folder, as a Linux install does: no versions/ layout.
        Assert.Null(InstallLayout.Find(AppContext.BaseDirectory));
        // Calls the private static update dialog with two version strings and keeps its task to
        // await later.
        var prompt = (Task)typeof(Downloader.Updater).GetMethod("DisplayUpdateDialog", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, ["1.0.0", "1.1.0"]);
        var window = await Dialog();
        Press(window, "Update and restart");
        // Without an install layout the update cannot start; the dialog says so and stays open.
        Assert.True(await AppFixture.Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text?.StartsWith("The update couldn't be started") == true)));
        Assert.True(window.IsVisible);
        Press(window, "Not now");
        // The task completes once the dialog is dismissed, and no modal remains open.
        await prompt;
        Assert.False(Vm.IsModalOpen);
    });

    [Fact]
    public Task Ctrl_R_turns_the_open_video_a_quarter_clockwise() => Run(async () =>
    {
        await Project("Shortcut", Video("turn.mp4"));
        var item = Vm.GalleryItems.Single();
        await Window.galleryView.OpenProjectAsync(item);
        // Ctrl+R turns the video by 90°, and Ctrl+L turns it back to 0.
        Window.KeyPress(Key.R, RawInputModifiers.Control, PhysicalKey.R, "r");
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 90));
        Window.KeyPress(Key.L, RawInputModifiers.Control, PhysicalKey.L, "l");
        Assert.True(await AppFixture.Until(() => item.VideoRotationDegrees == 0));
    });
}
