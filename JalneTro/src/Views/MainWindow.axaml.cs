/*
 * Code-behind for the main window. The constructor wires up drag and drop, media and side-panel
 * handlers. A subscription on the media area's bounds re-positions overlay adorners after a
 * resize. The rest drives the project hub: it opens, creates, imports, renames, removes and
 * duplicates workspaces through App.ViewModel and ProjectRepository. The window switches between a
 * compact hub size and a larger editor size, and it remembers the editor size while the hub is
 * shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ReactiveUI;
using System.Reactive.Subjects;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Alvilix.ME.Common;
using Alvilix.Metrics;
using JalneTro.Classes;
using JalneTro.Models;
using JalneTro.ViewModels;
using JalneTro.Controls;
using JalneTro.Storytelling;
using Alvilix.ME;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using JalneTro.Rendering;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using JalneTro.Helpers;
namespace JalneTro.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Subscription to the Media control's bounds. It is disposed before any new subscription, so
    /// at most one is active at a time.
    /// </summary>
    private IDisposable? sizeSubsicription = null;

    /// <summary>
    /// Last editor-sized window dimensions, restored by ShowEditorWorkspace. These defaults apply
    /// until the window has been at least 1250x650 while the hub opens.
    /// </summary>
    private double _editorWidth = 1270;
    private double _editorHeight = 700;
    /// <summary>
    /// Timeline row height as declared in the layout, captured in the constructor and restored when
    /// the timeline is expanded again.
    /// </summary>
    private GridLength _expandedTimelineHeight;
    /// <summary>
    /// Set while OpenWorkspaceFromCard runs, so a second click or tap during the awaited open is
    /// ignored.
    /// </summary>
    private bool _openingWorkspace;
    private long _videoSwitchVersion;
    /// <summary>
    /// Coalesces a burst of bounds changes into one posted relayout pass.
    /// </summary>
    private bool _overlayRelayoutQueued;
    private WidgetView? _selectedTextOverlay;
    private WidgetView? _selectedOverlay;
    private bool _updatingFramingControls;
    private bool _isRotatingVideo;
    private CancellationTokenSource? cropFrameRequest;
    private GalleryItem? cropItem;
    private MainWindowViewModel? speedSuggestionViewModel;
    private TelemetrySuggestionInput? analyzedTelemetry;
    private EstimatedSpeedGap[] suggestedSpeedGaps;
    private CancellationTokenSource? speedSuggestionAnalysis;
    private bool _addingTimelineVideo;
    private CancellationTokenSource? transformRequest;
    private GalleryItem? transformItem;
    private bool syncingTransformFields;
    private readonly List<PreparedCut> preparedCuts = new(2);
    private (string FilePath, PixelSize Size)? transitionSource;
    private TimedCutTransition? preparingCut;
    private TimedCutTransition? previewingCut;
    private CancellationTokenSource? transitionPreparation;
    private ClipViewModel? selectedVideoEffect;
    private TimelineViewModel? effectTimeline;
    private bool effectPointerEdit;
    private bool effectUndoPushed;
    private WriteableBitmap? previewEffectFrame;
    private WriteableBitmap? previousEffectFrame;
    private WriteableBitmap? transitionEffectFrame;
    private WriteableBitmap? previousTransitionEffectFrame;
    private TimedCutTransition lastRenderedTransition;
    private byte[] transitionScratch = [];
    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing with handledEventsToo means this handler sees every pointer press before
        // child controls do, even presses a child later marks handled.
        AddHandler(PointerPressedEvent, OnCropToolbarPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Read before anything can collapse the row, so it holds the expanded height.
        _expandedTimelineHeight = grdMain.RowDefinitions[Grid.GetRow(TimelineHolder)].Height;
        InitializeTimelineDrop();
        canvasSizePicker.ItemsSource = VideoFraming.Ratios;
        DataContext = App.ViewModel;
        InitializeMediaEvents();
        InitializeSpeedEnhancementSuggestion();

        //Events
        OnDragEnter += MainWindow_OnDragEnter;
        OnDragLeave += MainWindow_OnDragLeave;
        OnDrop += MainWindow_OnDrop;

        // Loading, closing and second-screen behaviour only apply at run time, not in the designer
        // previewer.
        if (!Design.IsDesignMode)
        {
            Loaded += OnLoaded;
            Closing += MainWindow_Closing;

            if(Debugger.IsAttached)
            {
                DisplayOnSecondScreen();
            }
        }

        menuList.SelectionChanged += MenuList_SelectionChanged;
        // Posted so it runs after construction, once the menu's initial selection exists. Without
        // a selected ListBoxItem the Gallery panel is shown.
        Dispatcher.UIThread.Post(() =>
        {
            if (menuList.SelectedItem is ListBoxItem item)
                ShowSidePanel(item.Tag?.ToString());
            else
                ShowSidePanel("Gallery");
        });
    }

    internal void SetTimelineCollapsed(bool collapsed)
    {
        // Auto lets the row shrink to the collapsed timeline's own content height.
        grdMain.RowDefinitions[Grid.GetRow(TimelineHolder)].Height = collapsed
            ? GridLength.Auto : _expandedTimelineHeight;
    }

    private void MenuList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (menuList.SelectedItem is ListBoxItem item)
        {
            var panel = item.Tag?.ToString();
            ShowSidePanel(panel);

            // The text input only takes focus when no text overlay is currently selected.
            if (panel == "Text" && _selectedTextOverlay is null)
                OverlayTextInput.Focus();
        }
    }

    private void ShowSidePanel(string? panelKey)
    {
        // A blank key leaves every panel's visibility unchanged.
        if (string.IsNullOrWhiteSpace(panelKey)) return;
        // The catalog load is started but not awaited, so the panel shows right away.
        if (panelKey == "Stickers") App.ViewModel?.LoadOverlayCatalogAsync();

        foreach (var child in sidePanelHost.Children.OfType<Control>())
        {
            // Tag matching ignores case. Exactly the matching children become visible, and an
            // unknown key hides them all.
            child.IsVisible = string.Equals(child.Tag?.ToString(), panelKey, StringComparison.OrdinalIgnoreCase);
        }
    }

    #region Methods

    /// <summary>
    ///     Attach the MainWindow resize event.
    /// </summary>
    public void AttachResizeEvent()
    {
        this.sizeSubsicription?.Dispose();
        this.sizeSubsicription = Media.GetObservable(BoundsProperty).Subscribe(new Action<Rect>(bounds =>
        {
            // Nothing is done while a relayout is already queued, while a modal is open, or when
            // the media area has zero or negative size.
            if (_overlayRelayoutQueued || App.ViewModel.IsModalOpen || bounds.Width <= 0 || bounds.Height <= 0)
                return;

            _overlayRelayoutQueued = true;
            // Loaded priority runs the work after the pending layout pass, so adorners measure
            // against the new bounds. The flag is cleared first, so a resize during the work can
            // queue another pass.
            Dispatcher.UIThread.Post(() =>
            {
                _overlayRelayoutQueued = false;
                try
                {
                    var adornerLayer = AdornerLayer.GetAdornerLayer(WidgetsContainer);
                    if (adornerLayer is null) return;

                    foreach (var overlay in adornerLayer.Children)
                    {
                        if (overlay is Adorner adorner)
                            adorner.UpdatePosition();
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged; the window keeps running.
                    App.Log.Error(ex.Message);
                }
            }, DispatcherPriority.Loaded);
        }));
    }

    public void DetachResizeHandler()
    {
        sizeSubsicription?.Dispose();
        this.sizeSubsicription = null;
    }

    private async void BtnSettings_Click(object? sender, RoutedEventArgs e)
    {
        if (Design.IsDesignMode) return;

        var dialogBox = new SettingsWindow();
        await dialogBox.ShowDialog(this);
    }

    private async void BtnFeedback_Click(object? sender, RoutedEventArgs e)
    {
        await DesktopInsights.ShowFeedbackAsync(automatic: false);
    }

    private async void BtnInsights_Click(object? sender, RoutedEventArgs e)
    {
        await new InsightsPreferencesWindow().ShowDialog(this);
    }

    private async Task InitializeCloudAccountAsync()
    {
        try
        {
            GuestAccess.Observe();
            // A failed refresh is logged by exception type name only. The grant check below still
            // runs against whatever state CloudAccountClient holds.
            await CloudAccountClient.Current.RefreshAsync();
        }
        catch (Exception ex)
        {
            App.Log.Warn("Initial account validation unavailable: " + ex.GetType().Name);
        }

        // The activation window appears only when there is neither an account grant nor accepted
        // guest access.
        if (CloudAccountClient.Current.CurrentGrant is null && !GuestAccess.Accepted)
            Licensing.DisplayActivationWindow();
    }

    private void BtnAccount_Click(object? sender, RoutedEventArgs e)
    {
        if (!Design.IsDesignMode)
            Licensing.DisplayActivationWindow();
    }

    private async void ShowProjects_Click(object? sender, RoutedEventArgs? e)
    {
        if (App.ViewModel is null) return;
        // Playback is paused before the hub covers the editor.
        if (App.ViewModel.MediaElement.IsPlaying) await App.ViewModel.MediaElement.Pause();
        UnselectWidgets();
        App.ViewModel.IsProjectHubVisible = true;
        ShowCompactProjectHub();
    }

    private void ShowCompactProjectHub()
    {
        // Maximized or full-screen windows keep their size. The current size is stored as the
        // editor size only if it is editor-sized. For example, Width 980 leaves _editorWidth
        // untouched, so the compact size is never remembered as the editor size.
        if (WindowState != WindowState.Normal) return;
        if (Width >= 1250) _editorWidth = Width;
        if (Height >= 650) _editorHeight = Height;
        MinWidth = 900;
        MinHeight = 560;
        Width = 980;
        Height = 620;
    }

    private void ShowEditorWorkspace()
    {
        if (WindowState != WindowState.Normal) return;
        MinWidth = 1250;
        MinHeight = 650;
        // Math.Max keeps the restored size at or above the new minimums, even if the stored value
        // were smaller.
        Width = Math.Max(1250, _editorWidth);
        Height = Math.Max(650, _editorHeight);
    }

    private void OpenProject_Click(object? sender, RoutedEventArgs e)
    {
        // The button's CommandParameter is preferred, with the sender's DataContext as fallback.
        var project = (sender as Button)?.CommandParameter as JalneTroWorkspace
                   ?? (sender as Control)?.DataContext as JalneTroWorkspace;
        OpenWorkspaceFromCard(project);
    }

    private void ProjectCard_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releases that start on a button inside the card, or inside such a button's visual tree,
        // are left to that button and do not open the card.
        if (e.Source is Avalonia.Visual source && (source is Button || source.GetVisualAncestors().OfType<Button>().Any())) return;
        OpenWorkspaceFromCard((sender as Control)?.DataContext as JalneTroWorkspace);
    }

    private void ProjectCard_DoubleTapped(object? sender, TappedEventArgs e)
    {
        OpenWorkspaceFromCard((sender as Control)?.DataContext as JalneTroWorkspace);
        e.Handled = true;
    }

    private async void OpenWorkspaceFromCard(JalneTroWorkspace? project)
    {
        var viewModel = App.ViewModel;
        // Ignored when there is no project or view model, another open is in progress, or the
        // loading screen is up.
        if (project is null || viewModel is null || _openingWorkspace || EditorLoadingScreen.IsVisible) return;
        _openingWorkspace = true;
        try
        {
            viewModel.OpenWorkspace(project);
            ShowEditorWorkspace();
            var firstMedia = project.MediaItems.FirstOrDefault(item => !item.IsMissing);
            if (firstMedia is not null)
            {
                // Awaiting an empty Loaded-priority callback lets layout and bindings from
                // OpenWorkspace settle. The project check then skips opening media if the user
                // switched projects meanwhile.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                if (viewModel.CurrentProject == project)
                    await galleryView.OpenProjectAsync(firstMedia);
            }
        }
        catch (Exception ex)
        {
            App.Log.Error("Unable to open the project.", ex);
            CxMessageBox.Show("The project could not be opened.", MsBox.Avalonia.Enums.Icon.Error);
        }
        finally
        {
            // Reset in finally, so a failed open does not block later opens.
            _openingWorkspace = false;
        }
    }

    private async void NewProject_Click(object? sender, RoutedEventArgs? e)
    {
        if (App.ViewModel is null) return;
        var project = await App.ViewModel.CreateWorkspaceAsync();
        App.ViewModel.IsProjectHubVisible = false;
        ShowEditorWorkspace();
        await App.ViewModel._ImportHelper.Import();
        // Only items no longer in progress count. If the import produced none, the empty workspace
        // is removed, the list is saved and the hub returns.
        var firstMedia = project.MediaItems.FirstOrDefault(item => !item.IsInProgress);
        if (firstMedia is not null)
        {
            galleryView.OpenProject(firstMedia);
            return;
        }
        App.ViewModel.Projects.Remove(project);
        await ProjectRepository.SaveWorkspacesAsync(App.ViewModel.ResxDir, App.ViewModel.Projects);
        App.ViewModel.IsProjectHubVisible = true;
        ShowCompactProjectHub();
    }

    private async void OpenJalneTroProject_Click(object? sender, RoutedEventArgs? e)
    {
        if (App.ViewModel is null) return;
        var selected = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open JalneTro project",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("JalneTro project") { Patterns = ["*.jalnetro"] }
            ]
        })).FirstOrDefault();
        // Disposes the picked storage item when the method ends; a null selection is allowed.
        using var selectedProject = selected;
        var projectPath = selected?.Path.LocalPath;
        if (string.IsNullOrWhiteSpace(projectPath)) return;
        Stream? access = null;
        // On Mac App Store builds a read stream is opened on the picked file and held until the
        // finally block, so it stays open while the import runs. An IO or access error is shown
        // and aborts before any workspace is created.
        if (DesktopDistribution.IsMacAppStore && selected is not null)
        {
            try { access = await selected.OpenReadAsync(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CxMessageBox.Show(ex.Message, MsBox.Avalonia.Enums.Icon.Error); return; }
        }
        try
        {
            // The workspace is titled after the file name without its extension, e.g.
            // "trip.jalnetro" gives "trip".
            var workspace = await App.ViewModel.CreateWorkspaceAsync(Path.GetFileNameWithoutExtension(projectPath));
            App.ViewModel.IsProjectHubVisible = false;
            ShowEditorWorkspace();
            await App.ViewModel._ImportHelper.Import(projectPath);
            // Unlike a new project, the first item not marked missing is opened. With none, the
            // workspace is discarded and the hub returns.
            var firstMedia = workspace.MediaItems.FirstOrDefault(item => !item.IsMissing);
            if (firstMedia is not null)
            {
                galleryView.OpenProject(firstMedia);
                return;
            }
            App.ViewModel.Projects.Remove(workspace);
            await ProjectRepository.SaveWorkspacesAsync(App.ViewModel.ResxDir, App.ViewModel.Projects);
            App.ViewModel.IsProjectHubVisible = true;
            ShowCompactProjectHub();
        }
        finally
        {
            access?.Dispose();
        }
    }

    private async void ProjectTitle_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: JalneTroWorkspace project } && App.ViewModel is not null)
        {
            // A blank title becomes "Untitled project", otherwise the title is trimmed. The
            // project is saved on every focus loss, even if nothing changed.
            project.Title = string.IsNullOrWhiteSpace(project.Title) ? "Untitled project" : project.Title.Trim();
            await App.ViewModel.SaveWorkspaceAsync(project);
        }
    }

    private async void RenameProject_Click(object? sender, RoutedEventArgs e)
    {
        var project = GetProjectFromSender(sender);
        if (project is null || App.ViewModel is null) return;
        var title = await CxMessageBox.PromptAsync("Rename project", "Project name", project.Title);
        // Null means the prompt was cancelled; an empty answer falls through to the default title.
        if (title is null) return;
        project.Title = string.IsNullOrWhiteSpace(title) ? "Untitled project" : title.Trim();
        await App.ViewModel.SaveWorkspaceAsync(project);
    }

    private async void DeleteProject_Click(object? sender, RoutedEventArgs e)
    {
        var project = GetProjectFromSender(sender);
        if (project is null || App.ViewModel is null) return;
        if (!await CxMessageBox.ConfirmAsync($"Remove '{project.Title}' from JalneTro? The original media file will not be deleted.", "Remove"))
            return;
        // Clearing the selection first keeps the editor from holding an item of a project being
        // removed.
        if (App.ViewModel.CurrentProject == project)
            App.ViewModel.SelectedGalleryItem = null;
        // Deletes the repository data for each media item, then the workspace entry, and persists
        // the shortened list.
        foreach (var item in project.MediaItems)
            ProjectRepository.Delete(App.ViewModel.ResxDir, item);
        App.ViewModel.Projects.Remove(project);
        await ProjectRepository.SaveWorkspacesAsync(App.ViewModel.ResxDir, App.ViewModel.Projects);
    }

    private async void DuplicateProject_Click(object? sender, RoutedEventArgs e)
    {
        var project = GetProjectFromSender(sender);
        if (project is null || App.ViewModel is null) return;
        var copy = new JalneTroWorkspace { Title = $"{project.Title} copy", IsExplicitCopy = true };
        // Items are duplicated one at a time in their original order. SynchronizeMediaIds runs
        // only after all copies are added.
        foreach (var item in project.MediaItems)
            copy.MediaItems.Add(await ProjectRepository.DuplicateAsync(App.ViewModel.ResxDir, item));
        copy.SynchronizeMediaIds();
        // Inserted at index 0, so the copy is listed first before the list is saved.
        App.ViewModel.Projects.Insert(0, copy);
        await ProjectRepository.SaveWorkspacesAsync(App.ViewModel.ResxDir, App.ViewModel.Projects);
    }
    #endregion
}
