/*
 * Builds a picker that pages through the user's cloud rides, filters the loaded ones by text,
 * shows a detail preview of the selected ride and passes the chosen ride to a caller-supplied
 * callback. The constructor wires the flow: the first attach to the visual tree starts a load,
 * Refresh restarts paging and "Load more" appends the next page. LoadAsync fills the shared rides
 * list and offset, RenderList rebuilds the ride buttons from that list, and Select swaps the
 * detail preview. Loads and the callback share one linked cancellation token, which Dispose
 * cancels when the control leaves the visual tree.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalneTro.Accounts;

namespace JalneTro.SharedUI;

/// <summary>Cloud ride chooser.</summary>
public sealed class ZenvaTiaRidePicker : UserControl, IDisposable
{
    private readonly ZenvaTiaRideClient client;
    private readonly Func<ZenvaTiaRide, CancellationToken, Task> use;
    private readonly string mapCache;
    private readonly CancellationTokenSource cancellation;
    /// <summary>
    /// Accumulates every loaded page, with no two entries sharing an Id; search filters this list
    /// and does not query the server.
    /// </summary>
    private readonly List<ZenvaTiaRide> rides = [];
    private readonly StackPanel list = new() { Spacing = 8 };
    private readonly StackPanel detail = new() { Spacing = 8 };
    private readonly TextBox search = new() { PlaceholderText = "Search loaded rides", MinHeight = 42 };
    private readonly Button useButton = new() { Content = "Use this ride", MinHeight = 46, IsEnabled = false };
    /// <summary>
    /// The single "Load more" button is re-added at the bottom of the list on each render.
    /// </summary>
    private readonly Button more = new() { Content = "Load more rides", MinHeight = 42, IsVisible = false };
    private readonly Button refresh = new() { Content = "Refresh", MinHeight = 42 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Grid body = new();
    private readonly ScrollViewer scroll;
    private ZenvaTiaRide? selected;
    /// <summary>
    /// Only the detail preview is tracked here; the list thumbnails are not.
    /// </summary>
    private ZenvaTiaRoutePreview? preview;
    /// <summary>
    /// Counts rides the server returned, not rides kept after de-duplication, so paging stays
    /// aligned with the server.
    /// </summary>
    private int offset;
    /// <summary>
    /// busy blocks overlapping loads; wide records the layout mode LayoutBody last chose.
    /// </summary>
    private bool busy, wide, disposed;

    public ZenvaTiaRidePicker(
        ZenvaTiaRideClient client,
        string mapCache,
        Func<ZenvaTiaRide, CancellationToken, Task> use,
        Action close,
        CancellationToken lifetime)
    {
        FontSize = 14;
        Foreground = Brushes.White;
        this.client = client;
        this.mapCache = mapCache;
        this.use = use;
        // Linked so either the caller's lifetime token or Dispose cancels in-flight list requests
        // and callback work.
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 12,
        };
        var header = new StackPanel { Spacing = 4 };
        header.Children.Add(new TextBlock
        {
            Text = "ZenvaTia rides",
            FontSize = 24,
            FontWeight = FontWeight.SemiBold,
        });
        header.Children.Add(new TextBlock
        {
            Text = "Choose a backed-up ride to add GPS to your video.",
            TextWrapping = TextWrapping.Wrap,
        });
        root.Children.Add(header);
        var tools = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        tools.Children.Add(search);
        Grid.SetColumn(refresh, 1);
        tools.Children.Add(refresh);
        Grid.SetRow(tools, 1);
        root.Children.Add(tools);
        scroll = new() { Content = list, MinHeight = 150 };
        body.Children.Add(scroll);
        body.Children.Add(detail);
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        var footer = new StackPanel { Spacing = 8 };
        footer.Children.Add(status);
        footer.Children.Add(new TextBlock
        {
            Text = "Next, align the ride with your footage in Sync GPS.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        });
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        var cancel = new Button { Content = "Cancel", MinHeight = 46, HorizontalAlignment = HorizontalAlignment.Stretch };
        cancel.Click += (_, _) => close();
        search.Background = SolidColorBrush.Parse("#213044");
        search.Foreground = Brushes.White;
        search.PlaceholderForeground = SolidColorBrush.Parse("#BDCDE1");
        foreach (var button in new[] { cancel, refresh, more })
        {
            button.Background = SolidColorBrush.Parse("#26364C");
            button.Foreground = Brushes.White;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        useButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        useButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        useButton.Background = SolidColorBrush.Parse("#91B6FC");
        useButton.Foreground = Brushes.Black;
        useButton.Click += async (_, _) => await UseAsync();
        Grid.SetColumn(useButton, 1);
        actions.Children.Add(cancel);
        actions.Children.Add(useButton);
        footer.Children.Add(actions);
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);
        Content = root;

        search.TextChanged += (_, _) => RenderList();
        refresh.Click += async (_, _) => await LoadAsync(true);
        more.Click += async (_, _) => await LoadAsync(false);
        SizeChanged += (_, _) => LayoutBody();
        // Loads only when nothing is loaded and no load is running, so re-attaching after rides
        // were loaded does not reload them.
        AttachedToVisualTree += async (_, _) =>
        {
            if (rides.Count == 0 && !busy)
                await LoadAsync(true);
        };
        // Detaching cancels pending work and releases the preview; the disposed flag makes
        // repeated detaches harmless.
        DetachedFromVisualTree += (_, _) => Dispose();
        // Bounds is zero before the first layout pass, so the narrow layout applies until
        // SizeChanged fires.
        LayoutBody();
    }

    private void LayoutBody()
    {
        // At 800 wide, the list and detail sit side by side; at 500, the detail stacks below the
        // list in an Auto row.
        wide = Bounds.Width >= 650;
        body.ColumnDefinitions = new ColumnDefinitions(wide ? "*,*" : "*");
        body.RowDefinitions = new RowDefinitions(wide ? "*" : "*,Auto");
        body.ColumnSpacing = 16;
        body.RowSpacing = 10;
        Grid.SetColumn(detail, wide ? 1 : 0);
        Grid.SetRow(detail, wide ? 0 : 1);
        scroll.MinHeight = wide ? 150 : 100;
        scroll.MaxHeight = wide ? 450 : 250;
        // Example: narrow and 600 high gives a 90-high preview, narrow and 700 high gives 150, and
        // wide always gives 280.
        if (preview != null) preview.Height = wide ? 280 : Bounds.Height < 650 ? 90 : 150;
    }

    private async Task LoadAsync(bool reset)
    {
        // busy is set before the first await, so a second Refresh or "Load more" click returns at
        // once instead of interleaving pages.
        if (busy) return;
        busy = true;
        more.IsEnabled = false;
        refresh.IsEnabled = false;
        status.Text = "Loading rides…";
        try
        {
            if (reset) offset = 0;
            var page = await client.ListAsync(offset, 20, "latest.v4.json.gz", cancellation.Token);
            // Clearing after the await means a failed refresh leaves the previous list on screen.
            if (reset) rides.Clear();
            // Skips rides whose Id is already loaded, which can happen when new rides shift page
            // boundaries between requests.
            rides.AddRange(page.Rides.Where(ride => rides.All(existing => existing.Id != ride.Id)));
            // Advances by the full page, duplicates included: at offset 20, a page of 20 with 2
            // repeats adds 18 rides and moves offset to 40.
            offset += page.Rides.Length;
            RenderList();
            more.IsVisible = page.HasMore;
            status.Text = rides.Count == 0
                ? "You have no backed-up rides yet. Back one up in Ride review, then return here."
                : page.HasMore ? $"{rides.Count} ride(s) loaded." : $"All {rides.Count} rides loaded.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A blank exception message falls back to the generic text, so the status line never
            // goes empty on failure.
            status.Text = ex.Message is { Length: > 0 } message ? message : "Could not load cloud rides.";
        }
        finally
        {
            busy = false;
            // Buttons are re-enabled even after a failure; "Load more" keeps whatever visibility
            // the last successful page gave it.
            more.IsEnabled = true;
            refresh.IsEnabled = true;
        }
    }

    private void RenderList()
    {
        // Rebuilt from scratch each time so selection marks and borders always reflect the current
        // selection.
        list.Children.Clear();
        // An empty query matches every ride, because Contains with an empty string is true.
        string query = search.Text?.Trim() ?? "";
        var visible = rides.Where(x => (x.Title + " " + x.Details).Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        foreach (var ride in visible)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("96,*,Auto"), ColumnSpacing = 10 };
            grid.Children.Add(new ZenvaTiaRoutePreview(ride.Route, null) { Width = 96, Height = 62 });
            var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = ride.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = ride.Details, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            // Selection is compared by Id, so the mark survives a refresh that replaces the ride
            // objects.
            var mark = new TextBlock { Text = selected?.Id == ride.Id ? "●" : "○", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(mark, 2);
            grid.Children.Add(mark);
            var button = new Button
            {
                Content = grid,
                Padding = new Thickness(10),
                MinHeight = 80,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(1),
                BorderBrush = SolidColorBrush.Parse(selected?.Id == ride.Id ? "#91B6FC" : "#34465B"),
                Background = SolidColorBrush.Parse("#19283B"),
                Foreground = Brushes.White,
            };
            // Re-rendering after Select moves the highlight to the clicked ride.
            button.Click += (_, _) => { Select(ride); RenderList(); };
            list.Children.Add(button);
        }
        // Shown only when loaded rides exist but none match; the no-rides case is reported in the
        // status line instead.
        if (visible.Length == 0 && rides.Count > 0)
            list.Children.Add(new TextBlock { Text = "No matching rides on the loaded pages.", TextWrapping = TextWrapping.Wrap });
        list.Children.Add(more);
    }

    private void Select(ZenvaTiaRide ride)
    {
        selected = ride;
        // The old detail preview is disposed before it is replaced, so at most one detail preview
        // is alive.
        preview?.Dispose();
        detail.Children.Clear();
        // Enabled only if no load is running at the moment of selection.
        useButton.IsEnabled = !busy && ride != null;
        if (ride == null) return;
        detail.Children.Add(new TextBlock { Text = ride.Title, FontSize = 19, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        detail.Children.Add(new TextBlock { Text = ride.Details, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        // Uses the same height rule as LayoutBody, so a ride selected before any resize gets the
        // right preview height.
        preview = new ZenvaTiaRoutePreview(ride.Route, mapCache) { Height = wide ? 280 : Bounds.Height < 650 ? 90 : 150 };
        detail.Children.Add(preview);
        detail.Children.Add(new TextBlock { Text = "© OpenStreetMap contributors · Recorded in ZenvaTia", FontSize = 10, TextWrapping = TextWrapping.Wrap });
    }

    private async Task UseAsync()
    {
        // The Use button stays disabled until a ride is selected, so this guard matters only for
        // direct calls.
        if (selected == null) return;
        status.Text = "Preparing your ride…";
        try
        {
            await use(selected, cancellation.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Callback failures appear in the status line; cancellation is not caught here.
            status.Text = ex.Message is { Length: > 0 } message ? message : "Could not use that ride.";
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Cancelling before disposing the source lets awaiting loads and callbacks observe
        // cancellation first.
        cancellation.Cancel();
        preview?.Dispose();
        cancellation.Dispose();
    }
}
