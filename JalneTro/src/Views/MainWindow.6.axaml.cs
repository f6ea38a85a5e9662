/*
 * Runs the main window's side-panel switching and its project hub: opening, creating, importing,
 * renaming, deleting, duplicating and relinking workspaces held in App.ViewModel.Projects. Menu
 * list selection picks which child of sidePanelHost is visible. A subscription to the Media
 * control's bounds keeps the adorners on WidgetsContainer in place. The window switches between a
 * compact hub size and a larger editor size, and _editorWidth and _editorHeight carry the editor
 * size across that switch. Handlers that change the project list afterwards persist the whole list
 * through ProjectRepository.SaveWorkspacesAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Themes.Fluent;
using SkiaSharp;
using System;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Reactive.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using JalneTro.APIs;
using JalneTro.Classes;
using JalneTro.Editor;
using JalneTro.Extensions;
using JalneTro.GPMF.Models;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;
using Rect = Avalonia.Rect;

namespace JalneTro.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the live bounds subscription; AttachResizeEvent disposes any earlier one before
        /// replacing it, so at most one is active, and DetachResizeHandler disposes it and clears
        /// it.
        /// </summary>
        private IDisposable sizeSubsicription;
        private bool _isRotatingVideo;
        /// <summary>
        /// Last editor-sized window size, restored when leaving the hub; these defaults are used
        /// until a Normal-state window of at least 1250 by 650 has been seen.
        /// </summary>
        private double _editorWidth = 1270;
        private double _editorHeight = 700;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = App.ViewModel;

            InitializeMediaEvents();

            OnDragEnter += MainWindow_OnDragEnter;
            OnDragLeave += MainWindow_OnDragLeave;
            OnDrop += MainWindow_OnDrop;

            // Opened and Closing are hooked only outside the designer, and the second-screen
            // placement happens only when a debugger is attached.
            if (!Design.IsDesignMode)
            {
                Opened += MainWindow_Opened;
                Closing += MainWindow_Closing;

                if (Debugger.IsAttached) { DisplayOnSecondScreen(); }
            }

            menuList.SelectionChanged += MenuList_SelectionChanged;
            // Deferred to the dispatcher so it runs after the constructor returns; when no
            // ListBoxItem is selected the Gallery panel is shown.
            Dispatcher.UIThread.Post(() =>
            {
                if (menuList.SelectedItem is ListBoxItem selectedItem)
                    ShowSidePanel(selectedItem.Tag?.ToString());
                else
                    ShowSidePanel("Gallery");
            });
        }

        /// <summary>
        /// A selection that is null or not a ListBoxItem leaves the visible panel unchanged.
        /// </summary>
        private void MenuList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (menuList.SelectedItem is ListBoxItem item)
                ShowSidePanel(item.Tag?.ToString());
        }

        /// <summary>
        /// Makes visible only the children whose Tag equals the key, ignoring case, and hides every
        /// other child; for example "gallery" shows the child tagged "Gallery". A blank key returns
        /// before touching anything, while a key matching no tag hides all children.
        /// </summary>
        private void ShowSidePanel(string panelKey)
        {
            if (string.IsNullOrWhiteSpace(panelKey))
                return;

            foreach (var child in sidePanelHost.Children.OfType<Control>())
            {
                child.IsVisible =
                    string.Equals(child.Tag?.ToString(), panelKey, StringComparison.OrdinalIgnoreCase);
            }
        }

        public void AttachResizeEvent()
        {
            sizeSubsicription?.Dispose();
            // Bounds changes are ignored while a modal is open or while either dimension is zero
            // or negative.
            sizeSubsicription = Media.GetObservable(BoundsProperty).Subscribe(
                (Rect bounds) =>
                {
                    if (App.ViewModel.IsModalOpen || bounds.Width <= 0 || bounds.Height <= 0) return;

                    // Posted to the UI thread, where each Adorner on WidgetsContainer's adorner
                    // layer is repositioned; an exception is logged by message only and goes no
                    // further.
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            AdornerLayer? layer = AdornerLayer.GetAdornerLayer(WidgetsContainer);
                            if (layer == null)
                                return;

                            foreach (Control child in layer.Children)
                            {
                                if (child is Adorner adorner)
                                    adorner.UpdatePosition();
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.Error(ex.Message);
                        }
                    });
                });
        }

        public void DetachResizeHandler()
        {
            sizeSubsicription?.Dispose();
            sizeSubsicription = null;
        }

        private async void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (Design.IsDesignMode) return;

            SettingsWindow settingsWindow = new SettingsWindow();
            await settingsWindow.ShowDialog(this);
        }

        private async void BtnFeedback_Click(object sender, RoutedEventArgs e)
        {
            await DesktopInsights.ShowFeedbackAsync();
        }

        private async void BtnInsights_Click(object sender, RoutedEventArgs e)
        {
            await new InsightsPreferencesWindow().ShowDialog(this);
        }

        /// <summary>
        /// Observes guest access, then refreshes the account. A failed refresh logs only the
        /// exception type name. The grant check still runs afterwards, so with no grant and no
        /// accepted guest access the activation window opens.
        /// </summary>
        private async Task InitializeCloudAccountAsync()
        {
            try
            {
                GuestAccess.Observe();
                await CloudAccountClient.Current.RefreshAsync();
            }
            catch (Exception ex)
            {
                App.Log.Warn("Initial account validation unavailable: " + ex.GetType().Name);
            }

            if (CloudAccountClient.Current.CurrentGrant == null &&
                !GuestAccess.Accepted)
            {
                Licensing.DisplayActivationWindow();
            }
        }

        private void BtnAccount_Click(object? sender, RoutedEventArgs e)
        {
            if (!Design.IsDesignMode) Licensing.DisplayActivationWindow();
        }

        /// <summary>
        /// Playback is paused and widgets are unselected before the hub is shown at compact size.
        /// </summary>
        private async void ShowProjects_Click(object? sender, RoutedEventArgs e)
        {
            if (App.ViewModel == null) return;

            if (App.ViewModel.MediaElement.IsPlaying)
            {
                await App.ViewModel.MediaElement.Pause();
            }

            UnselectWidgets();
            App.ViewModel.IsProjectHubVisible = true;
            ShowCompactProjectHub();
        }

        /// <summary>
        /// Only a Normal-state window is resized. The current size is stored as the editor size
        /// only when it is at least the editor minimum, so a 1400-wide window is remembered while a
        /// 980-wide hub window keeps the earlier value. It must be read before Width and Height are
        /// overwritten below.
        /// </summary>
        private void ShowCompactProjectHub()
        {
            if (WindowState != WindowState.Normal) return;

            if (Width >= 1250) _editorWidth = Width;
            if (Height >= 650) _editorHeight = Height;

            MinWidth = 900;
            MinHeight = 560;
            Width = 980;
            Height = 620;
        }

        /// <summary>
        /// Restores the larger of the minimum and the stored size; a stored width of 1400 gives
        /// 1400, and the default gives 1270. The minimums are raised before the size is set.
        /// </summary>
        private void ShowEditorWorkspace()
        {
            if (WindowState != WindowState.Normal) return;

            MinWidth = 1250;
            MinHeight = 650;
            Width = Math.Max(1250, _editorWidth);
            Height = Math.Max(650, _editorHeight);
        }

        private void OpenProject_Click(object? sender, RoutedEventArgs e)
        {
            // Prefers the Button's CommandParameter and falls back to the sender's DataContext; a
            // null result is ignored downstream.
            var project = (sender as Button)?.CommandParameter as JalneTroWorkspace
                ?? (sender as Control)?.DataContext as JalneTroWorkspace;
            OpenWorkspaceFromCard(project);
        }

        private void ProjectCard_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Releases that start on a Button, or on anything inside one, are skipped so a card's
            // own buttons don't also open the project.
            if (e.Source is Visual visual &&
                (visual is Button || visual.GetVisualAncestors().OfType<Button>().Any()))
                return;

            OpenWorkspaceFromCard((sender as Control)?.DataContext as JalneTroWorkspace);
        }

        private void ProjectCard_DoubleTapped(object? sender, TappedEventArgs e)
        {
            OpenWorkspaceFromCard((sender as Control)?.DataContext as JalneTroWorkspace);
            e.Handled = true;
        }

        /// <summary>
        /// Opens the workspace and switches to editor size, then posts the opening of the first
        /// media item that isn't missing at Loaded priority. The CurrentProject check skips the
        /// open if another project became current in the meantime.
        /// </summary>
        private void OpenWorkspaceFromCard(JalneTroWorkspace? project)
        {
            if (project == null || App.ViewModel == null) return;

            App.ViewModel.OpenWorkspace(project);
            ShowEditorWorkspace();

            var firstMedia = project.MediaItems.FirstOrDefault(item => !item.IsMissing);
            if (firstMedia != null)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (App.ViewModel.CurrentProject == project)
                        galleryView.OpenProject(firstMedia);
                }, DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Creates a workspace, then runs the import. If no item in it has left the in-progress
        /// state, the empty workspace is removed, the list is saved and the hub returns at compact
        /// size.
        /// </summary>
        private async void NewProject_Click(object? sender, RoutedEventArgs e)
        {
            if (App.ViewModel == null) return;

            var workspace = await App.ViewModel.CreateWorkspaceAsync();
            App.ViewModel.IsProjectHubVisible = false;
            ShowEditorWorkspace();
            await App.ViewModel._ImportHelper.Import();

            var imported = workspace.MediaItems.FirstOrDefault(item => !item.IsInProgress);
            if (imported != null)
            {
                galleryView.OpenProject(imported);
            }
            else
            {
                App.ViewModel.Projects.Remove(workspace);
                await ProjectRepository.SaveWorkspacesAsync(App.ViewModel.ResxDir, App.ViewModel.Projects);
                App.ViewModel.IsProjectHubVisible = true;
                ShowCompactProjectHub();
            }
        }

        private async void OpenJalneTroProject_Click(object? sender, RoutedEventArgs e)
        {
            if (App.ViewModel == null) return;

            // Single-file picker limited to *.jalnetro files; a cancelled picker yields no path
            // and the handler returns.
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Open JalneTro project",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType("JalneTro project")
                    {
                        Patterns = ["*.jalnetro"]
                    }
                ]
            });

            var projectPath = files.FirstOrDefault()?.Path.LocalPath;
            if (string.IsNullOrWhiteSpace(projectPath)) return;

            // The workspace is named after the project file, so "trip.jalnetro" produces a
            // workspace titled "trip".
            var workspace = await App.ViewModel.CreateWorkspaceAsync(
                Path.GetFileNameWithoutExtension(projectPath));
            App.ViewModel.IsProjectHubVisible = false;
            ShowEditorWorkspace();
            // Imports from the chosen project path. Success is judged by the first item that isn't
            // missing; otherwise the workspace is removed just as in NewProject_Click.
            await App.ViewModel._ImportHelper.Import(projectPath);

            var imported = workspace.MediaItems.FirstOrDefault(item => !item.IsMissing);
            if (imported != null)
            {
                galleryView.OpenProject(imported);
            }
            else
            {
                App.ViewModel.Projects.Remove(workspace);
                await ProjectRepository.SaveWorkspacesAsync(App.ViewModel.ResxDir, App.ViewModel.Projects);
                App.ViewModel.IsProjectHubVisible = true;
                ShowCompactProjectHub();
            }
        }

        /// <summary>
        /// Every focus loss saves the title: blank becomes "Untitled project", and anything else is
        /// trimmed, so "  Trip " is saved as "Trip".
        /// </summary>
        private async void ProjectTitle_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is Control { DataContext: JalneTroWorkspace project } &&
                App.ViewModel != null)
            {
                project.Title = string.IsNullOrWhiteSpace(project.Title)
                    ? "Untitled project" : project.Title.Trim();
                await App.ViewModel.SaveWorkspaceAsync(project);
            }
        }

        private async void RenameProject_Click(object? sender, RoutedEventArgs e)
        {
            if (GetProjectFromSender(sender) is not JalneTroWorkspace project || App.ViewModel == null)
                return;

            var title = await CxMessageBox.PromptAsync(
                "Rename project", "Project name", project.Title);
            // A null result means the prompt was dismissed and nothing changes; an empty or blank
            // entry becomes "Untitled project".
            if (title == null) return;

            project.Title = string.IsNullOrWhiteSpace(title) ? "Untitled project" : title.Trim();
            await App.ViewModel.SaveWorkspaceAsync(project);
        }

        private async void DeleteProject_Click(object? sender, RoutedEventArgs e)
        {
            if (GetProjectFromSender(sender) is not JalneTroWorkspace project || App.ViewModel == null)
                return;

            var confirmed = await CxMessageBox.ConfirmAsync(
                "Remove '" + project.Title + "' from JalneTro? " +
                "The original media file will not be deleted.",
                "Remove");
            if (!confirmed) return;

            // Clearing the gallery selection first avoids leaving the current project's item
            // selected. Then each media item's stored data is deleted through ProjectRepository
            // before the workspace leaves the list.
            if (App.ViewModel.CurrentProject == project)
                App.ViewModel.SelectedGalleryItem = null;

            foreach (var media in project.MediaItems)
                ProjectRepository.Delete(App.ViewModel.ResxDir, media);

            App.ViewModel.Projects.Remove(project);
            await ProjectRepository.SaveWorkspacesAsync(App.ViewModel.ResxDir, App.ViewModel.Projects);
        }

        private async void DuplicateProject_Click(object? sender, RoutedEventArgs e)
        {
            if (GetProjectFromSender(sender) is not JalneTroWorkspace project || App.ViewModel == null)
                return;

            // Each media item is duplicated one after another through ProjectRepository. The
            // copy's media ids are then synchronized, and it is inserted at index 0 so it heads
            // the list.
            var duplicate = new JalneTroWorkspace
            {
                Title = project.Title + " copy",
                IsExplicitCopy = true
            };
            foreach (var media in project.MediaItems)
                duplicate.MediaItems.Add(await ProjectRepository.DuplicateAsync(
                    App.ViewModel.ResxDir, media));

            duplicate.SynchronizeMediaIds();
            App.ViewModel.Projects.Insert(0, duplicate);
            await ProjectRepository.SaveWorkspacesAsync(App.ViewModel.ResxDir, App.ViewModel.Projects);
        }

        /// <summary>
        /// Checked in order: a MenuItem's CommandParameter, a Button's CommandParameter, then any
        /// Control's DataContext. A MenuItem without a workspace parameter still falls through to
        /// its DataContext.
        /// </summary>
        private static JalneTroWorkspace? GetProjectFromSender(object? sender)
            => sender is MenuItem { CommandParameter: JalneTroWorkspace workspace }
                ? workspace
                : sender is Button { CommandParameter: JalneTroWorkspace button }
                    ? button
                    : sender is Control { DataContext: JalneTroWorkspace context }
                        ? context
                        : null;

        private async void RelinkProject_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { DataContext: JalneTroWorkspace project } || App.ViewModel == null)
                return;

            // Each click relinks only the first missing item; with none missing the handler
            // returns before any picker opens.
            var missingMedia = project.MediaItems.FirstOrDefault(item => item.IsMissing);
            if (missingMedia == null) return;

            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Relink media for " + missingMedia.Title,
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType("Video files")
                    {
                        Patterns = ["*.mp4", "*.MP4", "*.mov", "*.MOV", "*.mkv", "*.MKV"]
                    }
                ]
            });

            var path = files.FirstOrDefault()?.Path.LocalPath;
            if (string.IsNullOrWhiteSpace(path)) return;

            // The chosen file replaces both the main path and the whole source list. Metadata is
            // refreshed before the media item is saved, and the workspace is saved after it.
            missingMedia.VideoFilePath = path;
            missingMedia.SourceVideoFilePaths = [path];
            missingMedia.RefreshProjectMetadata();
            await App.ViewModel.SaveProjectAsync(missingMedia);
            await App.ViewModel.SaveWorkspaceAsync(project);
        }

        /// <summary>
        /// Only a Canvas is affected. Opaque means a gray background at opacity val, which is fully
        /// invisible with the default of 0. Otherwise the background turns transparent at full
        /// opacity. The dispatcher task is discarded, so callers don't wait for it.
        /// </summary>
        private void SetOpacity(Avalonia.Interactivity.Interactive ctrl, bool isOpaque, double val = 0)
        {
            if (ctrl is Avalonia.Controls.Canvas c)
            {
                _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (isOpaque)
                    {
                        c.Background = Avalonia.Media.Brushes.Gray;
                        c.Opacity = val;
                        return;
                    }

                    c.Background = Avalonia.Media.Brushes.Transparent;
                    c.Opacity = 1;
                });
            }
        }

        /// <summary>
        /// Wraps the control in an Adorner bound to the canvas on that canvas's adorner layer; when
        /// no layer exists, nothing is added.
        /// </summary>
        private void AddAddorner(Avalonia.Controls.Control control, Avalonia.Controls.Canvas canvas)
        {
            Avalonia.Controls.Primitives.AdornerLayer? layer = Avalonia.Controls.Primitives.AdornerLayer.GetAdornerLayer(canvas);

            if (layer == null)
                return;

            Adorner adorner = new()
            {
                [Avalonia.Controls.Primitives.AdornerLayer.AdornedElementProperty] = canvas,
                IsHitTestVisible = true,
                ClipToBounds = false,
                Control = control
            };

            // The canvas is set as the adorner's parent before the adorner joins the layer's
            // children.
            adorner.SetParent(canvas);
            layer.Children.Add(adorner);
        }
    }
}
