/*
 * Hosts one overlay widget, built from a type name, and builds the inspector rows that edit it.
 * Once the control is initialized, AddElements parses Type into a WidgetType, asks the factory for
 * the widget, hands it ID and Props, and raises PanelCreated. SetProps then fills the
 * "PropertyRows" grid of a WidgetProperties control with label/value pairs, and for text widgets
 * adds a tabbed text editor driven by an embedded catalog. Edits go back in two ways: through
 * Props entries plus widget.UpdateProperty, which returns the replacement Content, or through the
 * WidgetConfig at index ID in App.ViewModel.WidgetConfigs followed by WidgetHelper.ConfigSave.
 * Type, ID and Props must be set before initialization, and widget must exist before SetProps,
 * SetCavas or any editor handler runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Alvilix.Models;
using JalneTro.Factories;
using JalneTro.Helpers;
using JalneTro.Models;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

using Avalonia.Platform.Storage;

namespace JalneTro.Views;

public partial class WidgetView : UserControl
{
    /// <summary>
    /// Attached string property that holds the widget's type name. AddElements passes it to
    /// Enum.Parse, which is case-sensitive, so it must match a WidgetType member exactly. Otherwise
    /// the parse throws and only a log entry results. SetProps also compares it with "Image" to
    /// decide whether to group sticker rows.
    /// </summary>
    public static readonly AttachedProperty<string> TypeProperty =
    AvaloniaProperty.RegisterAttached<WidgetView, Control, string>("Type");

    /// <summary>
    /// Created on each AddElements run and used only there to produce the widget instance.
    /// </summary>
    private WidgetFactoryItem? widgetFactory { get; set; }
    /// <summary>
    /// Null until AddElements succeeds. SetCavas, SetOverlayOpacity, SetSliderBinding and the
    /// editor handlers dereference it, so they need a built widget.
    /// </summary>
    public WidgetBase? widget;
    /// <summary>
    /// Index of this overlay's entry in App.ViewModel.WidgetConfigs. It is also passed to the
    /// widget on every rect or property update.
    /// </summary>
    public int ID { get; set; }
    public string Type
    {
        get => GetValue(TypeProperty);
        set => SetValue(TypeProperty, value);
    }
    public Color? BackgroundColor { get; set; }
    /// <summary>
    /// Name/value pairs describing the widget. Editors change entries in place, and SetProps may
    /// append a default "Style" entry, so the same collection instance must be shared with whoever
    /// persists it.
    /// </summary>
    public ObservableCollection<Property> Props { get; set; }




    /// <summary>
    /// Set only after AddElements has put the widget in Content; SetSliderBinding polls this flag.
    /// </summary>
    private bool panelCreated = false;

    /// <summary>
    /// Raised on the UI thread right after the widget becomes Content and the size is taken from
    /// its placeholder.
    /// </summary>
    public event EventHandler PanelCreated;




    /// <summary>
    /// Loaded once per process, on first access. The embedded resource is a script assignment, so
    /// everything after the first '=' is taken, trimmed and stripped of a trailing ';' before being
    /// parsed as JSON. RootElement is cloned because the using statement disposes the JsonDocument,
    /// which would otherwise invalidate the returned element. CreateTextTabs reads the "styles",
    /// "fonts", "colors" and "animations" members from it.
    /// </summary>
    private static readonly Lazy<JsonElement> TextCatalog = new(() =>
    {
        using var stream = typeof(WidgetView).Assembly.GetManifestResourceStream("JalneTro.TextCatalog.js")!;
        using var reader = new StreamReader(stream);
        string source = reader.ReadToEnd();
        using var document = JsonDocument.Parse(source[(source.IndexOf('=') + 1)..].Trim().TrimEnd(';'));
        return document.RootElement.Clone();
    });

    /// <summary>
    /// Builds a preset look. The listed fields are first reset to fixed defaults with a record
    /// `with` copy, and the result is serialized to a JsonObject using TextWidget.StyleJson. Each
    /// top-level member of the patch then replaces the node of the same name, and the object is
    /// deserialized back. Fields not reset and not in the patch, such as text, colour and font
    /// family, keep their basis values. A patch that sets only the stroke width therefore still
    /// forces weight 700, no shadow, no glow and no background. Patch member names must match the
    /// names StyleJson produces, or the deserializer will not map them.
    /// </summary>
    internal static JalneTro.Studio.TextOverlay ApplyStylePatch(
        JalneTro.Studio.TextOverlay basis,
        JsonElement patch)
    {
        // Studio presentations begin from a known overlay state; style
        // patches then override individual fields.
        var result = System.Text.Json.JsonSerializer
            .SerializeToNode(basis with {
                FontWeight = 700,
                Stroke = 0,
                StrokeColor = "#000000",
                Shadow = false,
                Glow = false,
                Background = false,
                BackgroundColor = "#000000",
                BackgroundRadius = null,
                ShadowOffset = 0.06,
                ShadowBlur = 0.06,
                GradientColor = null,
                LetterSpacing = 0,
                BackgroundOpacity = 0.65
            }, TextWidget.StyleJson)!
            .AsObject();
        // A whole value is replaced, not merged. Going through GetRawText and Parse gives each
        // patch value its own node, detached from the patch document.
        foreach (var property in patch.EnumerateObject())
            result[property.Name] = System.Text.Json.Nodes.JsonNode.Parse(property.Value.GetRawText());
        return System.Text.Json.JsonSerializer.Deserialize<JalneTro.Studio.TextOverlay>(result, TextWidget.StyleJson)!;
    }

    public WidgetView()
    {
        InitializeComponent();
    }

    protected void OnInitialized(object? sender, EventArgs e)
    {
        AddElements();
    }

    /// <summary>
    /// Only acts once the widget is shown. UpdateRect may return a different control, which becomes
    /// the new Content.
    /// </summary>
    public void SetCavas(Rect rect, bool isResized)
    {
        if (Content is not null)
        {
            Content = widget.UpdateRect(ID, Content as Control, rect, isResized);
        }
    }

    /// <summary>
    /// Rebuilds the inspector from scratch on each call. When no panel is passed, it looks up
    /// "WidgetProps" on the main window, and it returns quietly if there is no "PropertyRows" grid.
    /// The appearance heading and divider are hidden for text widgets, whose editing lives in the
    /// tabs added at the end.
    /// </summary>
    public void SetProps(WidgetProperties? widgetProperties)
    {
        try
        {
            var w = App.MainWindow as MainWindow;
            widgetProperties ??= w?.FindControl<WidgetProperties>("WidgetProps");

            var rows = widgetProperties?.FindControl<Grid>("PropertyRows");
            if (rows is null) return;
            widgetProperties!.FindControl<TextBlock>("AppearanceHeading")!.IsVisible = widget is not TextWidget;
            widgetProperties.FindControl<Border>("AppearanceDivider")!.IsVisible = widget is not TextWidget;

            StackPanel namesPanel = new();
            StackPanel valuesPanel = new();

            // For altimeters the foreground picker is labelled "Text" and is followed by a
            // background picker, because they are the only widgets whose BackColor gets a row.
            bool pointerDisplay = widget is Altimeter;

            // Style values use the form "option,option,...,index", where the last item is the
            // selected position. "Glass,Halo,Circle,0" offers three options with the first
            // selected. The default is added to Props itself, so it stays for later calls.
            if (widget is GPSPath && !Props.Any(property => property.Name == "Style"))
                Props.Add(new Property { Name = "Style", Value = "Glass,Halo,Circle,0" });
            if (widget is TimerWidget && !Props.Any(property => property.Name == "Style"))
                Props.Add(new Property { Name = "Style", Value = "Glass,Orbit,Ribbon,0" });

            for (int i = 0; i < Props.Count; i++)
            {
                var propertyName = Props[i].Name;
                var arrValue = Props[i].Value;
                // Only non-text widgets get rows from this loop. Any property name not matched by
                // a case below gets no row.
                if (widget is not TextWidget)
                switch (propertyName)
                {
                    // Opacity is edited through the transparency slider added after the loop, so
                    // no row is made for it here.
                    case "Opacity":
                        continue;
                    // BackColor is shown only through the altimeter branch of ForeColor.
                    case "BackColor":
                        continue;
                    case "ForeColor":
                        AddLabels(namesPanel, pointerDisplay ? "Text" : "Color");
                        AddColorPicker(valuesPanel, arrValue, 2);
                        if (pointerDisplay)
                        {
                            // When BackColor is absent the picker starts fully transparent. Its OK
                            // handler (brushType 1) then adds BackColor to Props.
                            string backColorCode = Props.FirstOrDefault(p => p.Name == "BackColor")?.Value ?? "#00000000";
                            AddLabels(namesPanel, "Background");
                            AddColorPicker(valuesPanel, backColorCode, 1);
                        }
                        break;

                    case "UNIT":
                        AddLabels(namesPanel, "Unit");
                        AddDropDown(valuesPanel, arrValue, "Unit");
                        break;

                    case "Image":
                        // Stickers get a read-only row showing the value without its first eight
                        // characters; there is no file picker for them.
                        if (DesktopStickers.IsSticker(arrValue))
                        {
                            AddLabels(namesPanel, "Sticker");
                            valuesPanel.Children.Add(new TextBlock
                            {
                                Text = arrValue[8..],
                                FontSize = 11,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                VerticalAlignment = VerticalAlignment.Center
                            });
                        }
                        else
                        {
                            // Label height 64 matches the file field beside it: 52 high plus 6 of
                            // margin above and below.
                            AddLabels(namesPanel, propertyName, 64);
                            AddFileDialog(valuesPanel, arrValue);
                        }
                        break;

                    case "Style":
                        AddLabels(namesPanel, propertyName);

                        // New options are inserted before the last comma, so the trailing index
                        // stays last: "A,B,1" becomes "A,B,LED Stack,1". Only the local copy
                        // changes here. Picking an entry later writes the extended list into
                        // Props, because AddDropDown builds the new value from this string.
                        if (widget is Altimeter && !arrValue.Split(',').Contains("LED Stack"))
                            arrValue = arrValue.Insert(arrValue.LastIndexOf(','), ",LED Stack");

                        // Each missing option is appended in this order, so a value lacking all
                        // three gains ",Track,Rally,Vector Edge" before its index.
                        if (widget is Speedometer)
                            foreach (string style in new [] { "Track", "Rally", "Vector Edge" })
                                if (!arrValue.Split(',').Contains(style))
                                    arrValue = arrValue.Insert(arrValue.LastIndexOf(','), "," + style);
                        if (widget is GPSPath &&
                            !arrValue.Split(',').Contains("Circle"))
                            arrValue = arrValue.Insert(arrValue.LastIndexOf(','), ",Circle");

                        AddDropDown(valuesPanel, arrValue, "Style");
                        break;

                }
            }
            // groupedAppearanceRows records how many rows exist before the animation rows. The
            // loop below uses it to insert the ANIMATIONS header at exactly that position.
            if (widget is not TextWidget) AddTransparencyProperty(namesPanel, valuesPanel);
            int groupedAppearanceRows = namesPanel.Children.Count;
            // Grouping with a header happens only for image widgets showing a sticker.
            bool groupedImageProperties = Type == "Image" && Props.Any(property => property.Name == "Image" && DesktopStickers.IsSticker(property.Value));
            if (widget is not TextWidget) AddAnimationProperties(namesPanel, valuesPanel);

            // A control can have only one visual parent, so the children are copied out and both
            // stack panels cleared before the controls are re-added to the grid.
            var labelItems = namesPanel.Children.ToArray();
            var valueItems = valuesPanel.Children.ToArray();
            namesPanel.Children.Clear();
            valuesPanel.Children.Clear();
            // Clearing rows and definitions lets repeated calls replace the old inspector instead
            // of appending to it.
            rows.Children.Clear();
            rows.RowDefinitions.Clear();

            // Labels and values are paired by index. Every helper above adds exactly one label and
            // one value control, so both arrays have the same length. A helper adding an unpaired
            // child would shift every later row or overrun valueItems.
            for (int i = 0; i < labelItems.Length; i++)
            {
                // The header takes its own auto-sized row spanning both columns, placed just
                // before the first animation row.
                if (groupedImageProperties && i == groupedAppearanceRows)
                {
                    var animations = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0) };
                    animations.Children.Add(new TextBlock { Text = "ANIMATIONS", FontSize = 10, FontWeight = FontWeight.SemiBold, LetterSpacing = 1, Foreground = SolidColorBrush.Parse("#8294AB") });
                    animations.Children.Add(new Border { Height = 1, Background = SolidColorBrush.Parse("#2B3A4D") });
                    Grid.SetRow(animations, rows.RowDefinitions.Count);
                    Grid.SetColumnSpan(animations, 2);
                    rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    rows.Children.Add(animations);
                }

                // The next row index is always the current definition count, so rows stack in
                // order below any header added above.
                int row = rows.RowDefinitions.Count;
                rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                Grid.SetRow(labelItems[i], row);
                Grid.SetRow(valueItems[i], row);
                Grid.SetColumn(valueItems[i], 1);
                rows.Children.Add(labelItems[i]);
                rows.Children.Add(valueItems[i]);
            }

            // The text editor is added only when a config exists at index ID, because every editor
            // in it writes to that config.
            if (widget is TextWidget textOverlay &&
                App.ViewModel?.WidgetConfigs
                    .ElementAtOrDefault(ID) is { } textConfig)
            {
                var tabs = CreateTextTabs(textOverlay, textConfig);
                Grid.SetRow(tabs, rows.RowDefinitions.Count);
                Grid.SetColumnSpan(tabs, 2);
                rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                rows.Children.Add(tabs);
            }
            // The main window gets this view for text widgets and null otherwise, clearing any
            // previous text selection.
            w?.SelectOverlayText(widget is TextWidget ? this : null);
            App.ViewModel.HasSelectedOverlay = true;
        }
        catch (Exception ex)
        {
            // Only the message is logged. Rows built before the failure stay in the grid.
            App.Log.Error("Error in SetProps()" + ex.Message);
        }
    }

    /// <summary>
    /// Adds "Appear" and "Disappear" rows that edit the animation fields of the config at index ID
    /// directly. Nothing is added when that config is missing.
    /// </summary>
    private void AddAnimationProperties(StackPanel names, StackPanel values)
    {
        var config = App.ViewModel?.WidgetConfigs
            .ElementAtOrDefault(ID);
        if (config is null || names is null || values is null) return;

        // Every change saves the whole config list and restarts the widget's animation so the new
        // setting shows at once.
        void Save()
        {
            WidgetHelper.ConfigSave(App.ViewModel.WidgetConfigs, true);
            widget?.RefreshAnimation();
        }

        void AddPhase(string label, bool entrance)
        {
            AddLabels(names, label);
            var row = new StackPanel { Spacing = 5 };
            // keys and the display items are parallel arrays, so the selected index maps straight
            // to the stored key. A stored value not in keys gives IndexOf -1, which Math.Max turns
            // into 0, so "None" is shown.
            var keys = new[] { "none", "fade", "slide", "zoom" };
            var choices = new ComboBox
            {
                ItemsSource = new[] { "None", "Fade", "Slide + fade", "Zoom + fade" },
                SelectedIndex = Math.Max(0, Array.IndexOf(keys, entrance ? config.AnimationIn : config.AnimationOut))
            };
            // Duration runs from 0.1 to 2 seconds in 0.1 steps. The stored double is shown as
            // decimal and converted back on change.
            var duration = new NumericUpDown
            {
                Minimum = 0.1M,
                Maximum = 2,
                Increment = 0.1M,
                FormatString = "0.0 's'",
                Value = (decimal)(entrance ? config.AnimationInDuration : config.AnimationOutDuration)
            };
            // Same parallel mapping as keys: an unknown stored direction shows as "Up".
            var directions = new[] { "up", "down", "left", "right" };
            var direction = new ComboBox
            {
                ItemsSource = new[] { "Up", "Down", "Left", "Right" },
                SelectedIndex = Math.Max(0, Array.IndexOf(directions, entrance ? config.AnimationInDirection : config.AnimationOutDirection))
            };

            choices.Classes.Add("value");
            direction.Classes.Add("value");
            // Handlers are attached after the initial SelectedIndex and Value are set, so building
            // the row does not trigger a save.
            choices.SelectionChanged += (_, _) =>
            {
                // Index -1 occurs while the selection is cleared and is ignored.
                if (choices.SelectedIndex < 0) return;
                if (entrance) config.AnimationIn = keys[choices.SelectedIndex];
                else config.AnimationOut = keys[choices.SelectedIndex];
                Refresh();
                Save();
            };
            duration.ValueChanged += (_, _) =>
            {
                // A cleared box gives a null value, which is ignored instead of being stored.
                if (duration.Value is not { } amount) return;
                if (entrance) config.AnimationInDuration = (double)amount;
                else config.AnimationOutDuration = (double)amount;
                Save();
            };
            direction.SelectionChanged += (_, _) =>
            {
                if (direction.SelectedIndex < 0) return;
                if (entrance) config.AnimationInDirection = directions[direction.SelectedIndex];
                else config.AnimationOutDirection = directions[direction.SelectedIndex];
                Save();
            };
            void Refresh()
            {
                // Duration is shown for any animation other than None. Direction is shown only for
                // "Slide + fade" (index 2).
                duration.IsVisible = choices.SelectedIndex > 0;
                direction.IsVisible = choices.SelectedIndex == 2;
            }

            // Sets the initial visibility before the row is displayed.
            Refresh();
            row.Children.Add(choices);
            row.Children.Add(duration);
            row.Children.Add(direction);
            values.Children.Add(row);
        }

        AddPhase("Appear", true);
        AddPhase("Disappear", false);
    }

    /// <summary>
    /// The rotation transform is created only when first needed, centred on the control. A zero
    /// angle with no rotation in place changes nothing. Any other transform already in
    /// RenderTransform is replaced.
    /// </summary>
    internal void SetRotation(double angle)
    {
        if (RenderTransform is not RotateTransform transform)
        {
            if (angle == 0) return;
            transform = new RotateTransform();
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            RenderTransform = transform;
        }
        transform.Angle = angle;
    }

    /// <summary>
    /// With a timeline present, removal is left to the timeline view model. Otherwise the entry is
    /// only flagged IsDeleted and stays in the list, so the indices other views use as ID keep
    /// pointing at the same entries. The list is saved in both cases.
    /// </summary>
    public void RemoveFromConfig()
    {
        var configs = App.ViewModel?.WidgetConfigs;
        var timeline = App.ViewModel?.TL?.ViewModel;
        if (timeline is not null) timeline.RemoveTimedOverlay(configs[ID]);
        else configs[ID].IsDeleted = true;
        JalneTro.Helpers.WidgetHelper.ConfigSave(configs, true);
    }

    /// <summary>
    /// Runs the build on the UI thread because it sets Content and size. If any step throws, for
    /// example Enum.Parse on an unknown Type, the error is logged, panelCreated stays false and
    /// PanelCreated is not raised.
    /// </summary>
    private async void AddElements()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            try
            {
                widgetFactory = new WidgetFactoryItem();
                var type = (WidgetType)Enum.Parse(typeof(WidgetType), Type);
                widget = widgetFactory.GetWidget(type);

                widget.SetWidgetProps(ID, Props);
                Content = widget;
                Width = widget.PlaceHolder.Width;
                Height = widget.PlaceHolder.Height;
                panelCreated = true;
                PanelCreated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                App.Log.Error("Eror in AddElements() - " + ex.Message);
                return;
            }
        });
    }

    /// <summary>
    /// Default height 32 matches the value controls beside it, so label and value rows line up.
    /// </summary>
    private void AddLabels(StackPanel namesPanel, string name, double height = 32)
    {
        Label label = new()
        {
            Content = name,
            Classes = { "name" },
            Height = height,
            VerticalAlignment = VerticalAlignment.Top,
            FontSize = 11,
            FontWeight = FontWeight.Normal,
            Foreground = SolidColorBrush.Parse("#B8C4D4"),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        namesPanel?.Children.Add(label);
    }

    /// <summary>
    /// Builds a three-column gallery with a "none" card first, then one card per known effect kind.
    /// Each card shows a live preview and a label: "typing" reads "Cursor typing", and other kinds
    /// are capitalized, so "none" becomes "None". Clicking writes the effect to the config through
    /// the overlay. The loop then re-checks only the clicked card, which also undoes the toggle's
    /// own uncheck when the active card is clicked again.
    /// </summary>
    private static Control CreateTextEffectGallery(TextWidget overlay, WidgetConfig config)
    {
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(new TextBlock { Text = "Text effects", FontWeight = FontWeight.SemiBold });
        var gallery = new UniformGrid { Columns = 3 };
        section.Children.Add(gallery);
        var samples = new List<TextWidget.EffectPreview>();
        var buttons = new List<ToggleButton>();
        string selected = overlay.ReadEffect(config)?.Kind ?? "none";
        foreach (string kind in JalneTro.Studio.TextEffect.Kinds.Prepend("none"))
        {
            var effect = kind == "none" ? null : new JalneTro.Studio.TextEffect(kind);
            string label = kind == "typing" ? "Cursor typing" : char.ToUpperInvariant(kind[0]) + kind[1..];
            var sample = new TextWidget.EffectPreview(effect) { Height = 44, IsHitTestVisible = false };
            samples.Add(sample);
            var text = new StackPanel { Spacing = 3 };
            text.Children.Add(sample);
            text.Children.Add(new TextBlock { Text = label, FontSize = 10, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            var button = new ToggleButton
            {
                Content = text,
                IsChecked = kind == selected,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2),
                Padding = new Thickness(4),
                MinHeight = 68
            };
            button.Classes.Add("textInspectorCard");
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) =>
            {
                overlay.SetEffect(config, effect);
                foreach (var other in buttons) other.IsChecked = other == button;
            };
            buttons.Add(button);
            gallery.Children.Add(button);
        }
        // One 50 ms timer drives all previews through a repeating two-second cycle. At 3.5 s
        // elapsed the previews are set to 1.5 s. Hidden previews are skipped.
        var clock = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) =>
        {
            double seconds = clock.Elapsed.TotalSeconds % 2;
            foreach (var sample in samples)
                if (sample.IsEffectivelyVisible) sample.SetTime(seconds);
        };
        // The timer runs only while the gallery is in the visual tree, so replaced galleries stop
        // ticking.
        section.AttachedToVisualTree += (_, _) => timer.Start();
        section.DetachedFromVisualTree += (_, _) => timer.Stop();
        return section;
    }

    /// <summary>
    /// Shows opacity inverted, as a percentage. A config without its own Opacity uses the legacy
    /// value for image widgets and 1 for others. Opacity 0.75 reads as 25%, and moving the slider
    /// to 40 stores (100 - 40) / 100 = 0.6. The slider does not snap, so the handler rounds before
    /// both the readout and the stored value.
    /// </summary>
    private void AddTransparencyProperty(StackPanel namesPanel, StackPanel valuesPanel)
    {
        var config = App.ViewModel?.WidgetConfigs
            .ElementAtOrDefault(ID);
        if (config is null || namesPanel is null || valuesPanel is null) return;

        double normalOpacity = config.Opacity
            ?? (widget is ImageWidget ? ImageWidget.LegacyOpacity(config) : 1);
        double percent = Math.Round((1 - normalOpacity) * 100);
        AddLabels(namesPanel, "Transparency");
        var readout = new TextBlock
        {
            Text = $"{percent}%",
            Width = 32,
            FontSize = 11,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = percent,
            SmallChange = 1,
            LargeChange = 10,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(slider, "Transparency");
        slider.Classes.Add("roundedThumb");
        slider.ValueChanged += (_, _) =>
        {
            double value = Math.Round(slider.Value);
            readout.Text = $"{value}%";
            SetOverlayOpacity(config, (100 - value) / 100);
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        Grid.SetColumn(readout, 1);
        grid.Children.Add(slider);
        grid.Children.Add(readout);
        valuesPanel.Children.Add(grid);
    }

    /// <summary>
    /// Shared by the inspector slider and the text tab's transparency. It writes the config,
    /// restarts the animation, redraws and saves the whole list.
    /// </summary>
    private void SetOverlayOpacity(WidgetConfig config, double opacity)
    {
        config.Opacity = opacity;
        widget.RefreshAnimation();
        widget.InvalidateVisual();
        WidgetHelper.ConfigSave(App.ViewModel.WidgetConfigs, true);
    }

    /// <summary>
    /// brushType 1 edits "BackColor"; any other value edits "ForeColor". When apply is given, the
    /// chosen colour goes only to that callback and Props is left untouched. The hex readout also
    /// holds the current colour: each press builds a new flyout whose picker starts from
    /// Color.Parse of the readout, so the last confirmed colour reappears.
    /// </summary>
    private void AddColorPicker(StackPanel valuesPanel, string defaultColorCode, int brushType, Action<Color>? apply = null)
    {
        string colorValue = defaultColorCode;
        var containerBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = SolidColorBrush.Parse("#34465D"),
            Background = Brushes.Transparent,
            Padding = new Thickness(4, 0),
            Margin = new Thickness(0, 2),
            CornerRadius = new CornerRadius(0),
            Height = 28
        };
        var containerDock = new DockPanel();
        containerBorder.Classes.Add("value");
        containerBorder.Child = containerDock;

        // Hex readout
        var txtHex = new TextBlock
        {
            Margin = new Thickness(2, 0),
            FontSize = 11,
            Foreground = SolidColorBrush.Parse("#E5EBF3"),
            VerticalAlignment = VerticalAlignment.Center,
            Text = colorValue
        };

        // Color swatch — small rounded square
        Border displayBorder = new()
        {
            Width = 18,
            Height = 18,
            BorderThickness = new Thickness(0.51),
            BorderBrush = Brushes.Gray,
            Background = SolidColorBrush.Parse(colorValue),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 2.5)
        };

        containerBorder.PointerPressed += (s, e) =>
        {
            Flyout colorPickerFlyout = new();
            Button okButton = new() { Content = "Ok", Width = 120 };
            Button cancelButton = new() { Content = "Cancel", Width = 120 };
            DockPanel okCancelButtonContainer = new();
            StackPanel colorPickerContainer = new StackPanel { Width = 250, Height = 250 };
            ColorPicker colorPicker = new() { Color = Color.Parse(txtHex.Text) };


            okButton.Click += (a, n) =>
            {
                txtHex.Text = colorPicker.Color.ToString();
                displayBorder.Background = SolidColorBrush.Parse(colorPicker.Color.ToString());
                colorPickerFlyout.Hide();

                // The callback path returns early, so text widgets never get ForeColor entries in
                // Props from this picker.
                if (apply != null)
                {
                    if (colorPicker.Color is Color selectedTextColor) apply(selectedTextColor);
                    return;
                }

                Property newProperty = new()
                {
                    Name = brushType == 1 ? "BackColor" : "ForeColor",
                    Value = colorPicker.Color.ToString()
                };

                Property? property = Props.FirstOrDefault(p => p.Name == newProperty.Name);

                // An existing entry is updated in place. A missing BackColor is appended, but a
                // missing ForeColor is not added, although the widget below still receives it.
                if (property != null)
                {
                    property.Value = newProperty.Value;
                }
                else
                {
                    if (brushType == 1) Props.Add(newProperty);
                }

                // UpdateProperty returns the control that replaces the current Content.
                if (Content is not null)
                {
                    Content = widget.UpdateProperty(ID, Content as Control, newProperty);
                }
            };

            cancelButton.Click += (x, y) =>
            {
                colorPickerFlyout.Hide();
            };

            okCancelButtonContainer.Children.Add(okButton);
            okCancelButtonContainer.Children.Add(cancelButton);
            colorPickerContainer.Children.Add(colorPicker);
            colorPickerContainer.Children.Add(okCancelButtonContainer);

            colorPickerFlyout.Content = colorPickerContainer;
            // IsModalOpen is true for the life of each flyout and reset when it closes, whether by
            // OK, Cancel or dismissal.
            colorPickerFlyout.Opening += (@as, be) => { App.ViewModel.IsModalOpen = true; };
            colorPickerFlyout.Closed += (by, ch) => { App.ViewModel.IsModalOpen = false; };
            // The flyout is placed on the swatch and opened at the pointer position.
            colorPickerFlyout.ShowAt(displayBorder, true);
        };

        containerDock.Children.Add(txtHex);
        containerDock.Children.Add(displayBorder);
        valuesPanel?.Children.Add(containerBorder);
    }

    /// <summary>
    /// Expects "item,item,...,index". Every part except the last becomes an item, and the last is
    /// parsed as the selected position; a non-integer there throws into SetProps's catch. For
    /// Style, "Vector Edge" is shown as "Edge". Picking position 2 of "Glass,Halo,Circle,0" stores
    /// "Glass,Halo,Circle,2".
    /// </summary>
    private void AddDropDown(StackPanel valuesPanel, string arrValue, string arrType)
    {
        var arrColors = arrValue.Split(',');

        ComboBox comboBox = new();

        for (int i = 0; i < (arrColors.Length - 1); i++)
        {
            comboBox.Items.Add(new ComboBoxItem()
            {
                Content = arrType == "Style" && arrColors[i] == "Vector Edge" ? "Edge" : arrColors[i]
            });
        }

        comboBox.Classes.Add("value");

        // Selection is set before the handler is attached, so showing the stored choice writes
        // nothing.
        comboBox.SelectedIndex = int.Parse(arrColors.Last());
        // IsModalOpen follows the drop-down's open state on every property change of the box.
        comboBox.PropertyChanged += (s, e) => { App.ViewModel.IsModalOpen = comboBox.IsDropDownOpen; };
        comboBox.SelectionChanged += (s, e) =>
        {
            if (comboBox.SelectedIndex < 0) return;
            Property newValueOfWidgetProperty = new()
            {
                Name = arrType,
                Value = string.Concat(arrValue.AsSpan(0, arrValue.LastIndexOf(',') + 1), comboBox.SelectedIndex.ToString())
            };

            // Names match without regard to case, and only the first match is updated. With no
            // match Props is unchanged, but the widget still gets the new value.
            for (int i = 0; i < Props.Count; i++)
            {
                if (Props[i].Name.ToLower() == newValueOfWidgetProperty.Name.ToLower())
                {
                    Props[i].Value = newValueOfWidgetProperty.Value;
                    break;
                }
            }

            if (Content is not null)
            {
                Content = widget.UpdateProperty(ID, Content as Control, newValueOfWidgetProperty);
            }
        };
        valuesPanel?.Children.Add(comboBox);
    }

    /// <summary>
    /// Builds a 150 by 52 field with a 40 by 40 thumbnail, the file name trimmed with a tooltip of
    /// the full path, and a Replace button. LoadBitmapOrDefault supplies the thumbnail for both the
    /// current and any replacement path.
    /// </summary>
    private void AddFileDialog(StackPanel valuesPanel, string path)
    {
        var preview = new Avalonia.Controls.Image
        {
            Source = ImageWidget.LoadBitmapOrDefault(path),
            Stretch = Avalonia.Media.Stretch.Uniform,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        var thumbnail = new Border
        {
            Width = 40,
            Height = 40,
            Padding = new Thickness(3),
            Background = SolidColorBrush.Parse("#0A121D"),
            BorderBrush = SolidColorBrush.Parse("#2A3A4F"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = preview
        };
        var fileName = new TextBlock
        {
            Text = GetImageDisplayName(path),
            FontSize = 10.5,
            Foreground = SolidColorBrush.Parse("#E4EAF2"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 86
        };
        ToolTip.SetTip(fileName, path);
        var replaceButton = new Button
        {
            Content = "↻  Replace",
            Width = 76,
            Height = 21,
            Padding = new Thickness(0),
            FontSize = 10.5,
            FontWeight = FontWeight.Normal,
            Foreground = SolidColorBrush.Parse("#69B7FF"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var details = new StackPanel { Spacing = 2, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        details.Children.Add(fileName);
        details.Children.Add(replaceButton);
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*") };
        content.Children.Add(thumbnail);
        Grid.SetColumn(details, 1);
        content.Children.Add(details);
        var field = new Border
        {
            Width = 150,
            Height = 52,
            Padding = new Thickness(6),
            Margin = new Thickness(0, 6),
            Background = SolidColorBrush.Parse("#111C2A"),
            BorderBrush = SolidColorBrush.Parse("#2A3B51"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Child = content
        };

        // Opens a single-file image picker on the main window. A cancelled dialog, a missing
        // storage provider or a path that no longer exists leaves everything unchanged.
        replaceButton.Click += async (s, e) =>
        {
            var storageProvider = App.MainWindow?.StorageProvider;
            if (storageProvider is null) return;

            var options = new FilePickerOpenOptions
            {
                Title = "Choose replacement image",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new("Image files")
                    {
                        Patterns = new List<string> { "*.png", "*.jpeg", "*.jpg", "*.bmp", "*.gif", "*.ico" }
                    }
                }
            };
            var file = (await storageProvider.OpenFilePickerAsync(options)).FirstOrDefault();
            if (file is null) return;
            string filePath = file.Path.LocalPath;
            if (!System.IO.File.Exists(filePath)) return;

            // Props, the widget and the preview are updated together on the UI thread. Only the
            // first entry named exactly "Image" receives the new path.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                fileName.Text = GetImageDisplayName(filePath);
                ToolTip.SetTip(fileName, filePath);
                for (int i = 0; i < Props.Count; i++)
                    if (Props[i].Name == "Image") { Props[i].Value = filePath; break; }
                if (Content is not null)
                    Content = widget.UpdateProperty(ID, Content as Control,
                        new Property { Name = "Image", Value = filePath });
                preview.Source = ImageWidget.LoadBitmapOrDefault(filePath);
            });
        };
        valuesPanel?.Children.Add(field);
    }

    /// <summary>
    /// Returns "No image selected" for null or blank input. Surrounding whitespace and quotes are
    /// removed and backslashes become the platform separator, so "\"photos\\cat.png\"" gives
    /// "cat.png" on any OS. A path that ends in a separator has no file name and yields "Image".
    /// </summary>
    internal static string GetImageDisplayName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "No image selected";
        string fileName = Path.GetFileName(
            path.Trim().Trim('"').Replace('\\', Path.DirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(fileName) ? "Image" : fileName;
    }

    /// <summary>
    /// Waits in 100 ms steps until AddElements has built the widget, then lets the widget bind the
    /// slider to its content.
    /// </summary>
    private async void SetSliderBinding(Slider slider)
    {
        while (!panelCreated)
            await Task.Delay(100);

        widget.SetSliderBinding(Content as Control, slider);
    }

    /// <summary>
    /// Builds the Fonts/Styles/Effects/Animations editor for a text overlay. basis holds the
    /// current appearance record, and every editor closes over that variable, so each `basis with
    /// {...}` starts from the latest edit, not the value at build time. Apply replaces basis and
    /// writes it through the overlay. styleGroup and phase remember the selected sub-tabs, and the
    /// three ContentControls are rebuilt by their Refresh functions.
    /// </summary>
    private Control CreateTextTabs(TextWidget overlay, WidgetConfig config)
    {
        var catalog = TextCatalog.Value;
        var basis = overlay.ReadAppearance(config);
        var styleFields = new ContentControl();
        var fontFields = new ContentControl();
        var animationFields = new ContentControl();
        string styleGroup = "Text";
        string phase = "in";

        void Apply(JalneTro.Studio.TextOverlay value)
        {
            basis = value;
            overlay.SetAppearance(config, value);
        }
        void RefreshStyleFields() => styleFields.Content = CreateStyleFields();
        void RefreshFontFields() => fontFields.Content = CreateFontFields();
        void RefreshAnimationFields() => animationFields.Content = CreateAnimationFields();
        // A preset can change many fields at once, so all three sections are rebuilt to show the
        // new values.
        void ApplyPatch(JsonElement patch)
        {
            Apply(ApplyStylePatch(basis, patch));
            RefreshStyleFields(); RefreshFontFields(); RefreshAnimationFields();
        }

        // Each catalog "styles" entry is a [name, patch] pair. The thumbnail applies the patch to
        // a fixed "Aa" sample in Inter, while clicking applies it to the current basis.
        Control CreateStylePresets()
        {
            var grid = new UniformGrid { Columns = 4 };
            foreach (var style in catalog.GetProperty("styles").EnumerateArray())
            {
                string key = style[0].GetString()!;
                var patch = style[1];
                var sample = ApplyStylePatch(new JalneTro.Studio.TextOverlay(
                    "", "Aa", 0.5, .75, .06, "#FFFFFF", "center", true, null,
                    400, 1, null, false, false, "#000000", "none", "none", "none",
                    .3, 0, false, false, 1.25, 0, "#000000", .06, .06, .65,
                    FontFamily: "Inter"), patch);
                var thumbnail = new TextWidget.EffectPreview(null, sample, false, 0.82)
                { IsHitTestVisible = false };
                var frame = new Border
                {
                    Child = thumbnail,
                    CornerRadius = new CornerRadius(4)
                };
                // The preset named "Black" gets a light grey backdrop behind its thumbnail.
                if (key == "Black") frame.Background = SolidColorBrush.Parse("#8C9AAD");
                var button = new Button
                {
                    Content = frame,
                    Height = 34,
                    Padding = new Thickness(1),
                    Margin = new Thickness(2),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch
                };
                button.Classes.Add("textInspectorCard");
                AutomationProperties.SetName(button, key);
                ToolTip.SetTip(button, key);
                button.Click += (_, _) => ApplyPatch(patch);
                grid.Children.Add(button);
            }
            return grid;
        }

        // Each catalog "fonts" entry is a [key, display name] pair. Rubik and Montserrat are
        // listed only when the overlay already uses one of them. An unmatched font, weight or
        // alignment shows the first choice, but basis keeps its value until the user picks.
        Control CreateFontFields()
        {
            var panel = new StackPanel { Spacing = 8 };
            var fonts = catalog.GetProperty("fonts").EnumerateArray()
                .Where(font => font[0].GetString() == basis.FontFamily
                    || font[0].GetString() is not ("Rubik" or "Montserrat")).ToArray();
            var fontKeys = fonts.Select(font => font[0].GetString()!).ToArray();
            AddChoice(panel, "Font", fonts.Select(font => font[1].GetString()!).ToArray(),
                Array.IndexOf(fontKeys, basis.FontFamily),
                index => Apply(basis with { FontFamily = fontKeys[index] }));
            var weights = new[] { 400, 600, 700 };
            AddChoice(panel, "Weight", new[] { "Regular", "Semibold", "Bold" },
                Array.IndexOf(weights, basis.FontWeight), index => Apply(basis with { FontWeight = weights[index] }));
            var alignments = new[] { "left", "center", "right" };
            AddChoice(panel, "Alignment", new[] { "Left", "Center", "Right" },
                Array.IndexOf(alignments, basis.Align), index => Apply(basis with { Align = alignments[index] }));
            // Line spacing ranges from 1 to 2 in 0.05 steps, and letter spacing from 0 to 0.2 in
            // 0.01 steps.
            AddToggle(panel, "Italic", basis.Italic, value => Apply(basis with { Italic = value }));
            AddToggle(panel, "Underline", basis.Underline, value => Apply(basis with { Underline = value }));
            AddRange(panel, "Line spacing", 1, 2, .05, basis.LineSpacing,
                value => Apply(basis with { LineSpacing = value }));
            AddRange(panel, "Letter spacing", 0, .2, .01, basis.LetterSpacing,
                value => Apply(basis with { LetterSpacing = value }));
            return panel;
        }

        // Builds the card for the selected style group. "Text" and "Brand colors" share the picker
        // and palette, and only "Text" adds size and transparency. An unmatched group yields an
        // empty card.
        Control CreateStyleFields()
        {
            var card = new StackPanel { Spacing = 10 };
            StackPanel style = new() { Spacing = 7 };
            switch (styleGroup)
            {
                case "Text":
                case "Brand colors":
                    AddColorEditors(basis.Color, value => Apply(basis with { Color = value }));
                    style.Children.Add(CreateTextColorPalette());
                    card.Children.Add(CreateStyleSection(
                        styleGroup == "Text" ? "Text color" : "Color palette", style));
                    if (styleGroup == "Text")
                    {
                        var sizing = new StackPanel { Spacing = 7 };
                        AddRange(sizing, "Font size", .05, 1, .01, basis.Size,
                            value => Apply(basis with { Size = value }), true);
                        // Text transparency edits the config's overlay Opacity, not a field of the
                        // appearance record. A config without Opacity shows 0.
                        AddRange(sizing, "Text transparency", 0, 1, .01,
                            1 - (config.Opacity ?? 1), TransparencyChanged, true);
                        card.Children.Add(CreateStyleSection("Size and transparency", sizing));
                    }
                    break;
                case "Stroke":
                    AddColorEditors(basis.StrokeColor, value => Apply(basis with { StrokeColor = value }), "Outline color");
                    // A null stroke width is shown as 0.
                    AddRange(style, "Thickness", 0, .2, .01, basis.Stroke ?? 0,
                        value => Apply(basis with { Stroke = value }), true);
                    card.Children.Add(CreateStyleSection("Outline", style));
                    break;
                case "Glow":
                    AddToggle(style, "Enable glow", basis.Glow, value => Apply(basis with { Glow = value }));
                    card.Children.Add(CreateStyleSection("Glow", style));
                    break;
                case "Background":
                    AddToggle(style, "Enable background", basis.Background,
                        value => Apply(basis with { Background = value }));
                    AddColorEditors(basis.BackgroundColor, value => Apply(basis with { BackgroundColor = value }), "Background color");
                    // Shown inverted: BackgroundOpacity 0.65 reads as 35%, and moving to 0.2
                    // stores 0.8.
                    AddRange(style, "Transparency", 0, 1, .01, 1 - basis.BackgroundOpacity,
                        value => Apply(basis with { BackgroundOpacity = 1 - value }), true);
                    // A null radius is shown as 0.25.
                    AddRange(style, "Corner radius", 0, .8, .01, basis.BackgroundRadius ?? .25,
                        value => Apply(basis with { BackgroundRadius = value }));
                    card.Children.Add(CreateStyleSection("Background", style));
                    break;
                case "Shadow":
                    AddToggle(style, "Enable shadow", basis.Shadow,
                        value => Apply(basis with { Shadow = value }));
                    AddRange(style, "Offset", 0, .3, .01, basis.ShadowOffset,
                        value => Apply(basis with { ShadowOffset = value }));
                    AddRange(style, "Blur", 0, .25, .01, basis.ShadowBlur,
                        value => Apply(basis with { ShadowBlur = value }));
                    card.Children.Add(CreateStyleSection("Drop shadow", style));
                    break;
            }
            return card;

            // Adds an optional label and a colour picker into the current group's panel. The
            // chosen colour is passed on as #RRGGBB without alpha: R 255, G 128, B 0 gives
            // "#FF8000".
            void AddColorEditors(string color, Action<string> apply, string? label = null)
            {
                StackPanel colors = style;
                if (label is not null) colors.Children.Add(new TextBlock { Text = label, FontSize = 11 });
                AddColorPicker(colors, color, 2,
                    value => apply($"#{value.R:X2}{value.G:X2}{value.B:X2}"));
            }
            void TransparencyChanged(double value)
            {
                SetOverlayOpacity(config, 1 - value);
            }
            // Swatches come from the catalog "colors" list. The one equal to the current colour,
            // ignoring case, gets a blue border, and a click rebuilds the card so the border
            // follows the new choice.
            Control CreateTextColorPalette()
            {
                var grid = new UniformGrid { Columns = 7 };
                foreach (var value in catalog.GetProperty("colors").EnumerateArray())
                {
                    var color = value.GetString()!;
                    var swatch = new Button
                    {
                        Background = SolidColorBrush.Parse(color),
                        Width = 20, Height = 20, Padding = new Thickness(0), Margin = new Thickness(2),
                        CornerRadius = new CornerRadius(11),
                        BorderThickness = new Thickness(1),
                        BorderBrush = color.Equals(basis.Color, StringComparison.OrdinalIgnoreCase)
                        ? Brushes.DeepSkyBlue : Brushes.Transparent
                    };
                    ToolTip.SetTip(swatch, color);
                    AutomationProperties.SetName(swatch, $"Text color {color}");
                    swatch.Click += (_, _) =>
                    {
                        Apply(basis with { Color = color });
                        styleFields.Content = CreateStyleFields();
                    };
                    grid.Children.Add(swatch);
                }
                return grid;
            }
        }

        // Lists the catalog entries for the current phase ("in", "out" or "loop"), each a [key,
        // label] pair. Each preview sets only that phase's animation on a fixed "Aa" sample, and
        // the card whose key matches the record is checked.
        Control CreateAnimationFields()
        {
            var panel = new StackPanel { Spacing = 8 };
            var phases = catalog.GetProperty("animations").GetProperty(phase);
            var selectedStyle = phase == "in" ? basis.AnimationIn
                : phase == "out" ? basis.AnimationOut : basis.AnimationLoop;
            var cards = new UniformGrid { Columns = 2 };
            panel.Children.Add(cards);
            var samples = new List<TextWidget.EffectPreview>();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            var clock = Stopwatch.StartNew();
            foreach (var option in phases.EnumerateArray())
            {
                string key = option[0].GetString()!, label = option[1].GetString()!;
                var preview = new JalneTro.Studio.TextOverlay(
                    "", "Aa", 0.5, .75, .06, "#FFFFFF", "center", false, null,
                    400, 1, 0, false, false, "#000000",
                    phase == "in" ? key : "none", phase == "out" ? key : "none",
                    phase == "loop" ? key : "none", basis.AnimationDuration,
                    0, false, false, 1.25, 0, "#000000", .06, .06, .65,
                    FontFamily: "Inter");
                var thumbnail = new TextWidget.EffectPreview(null, preview, key != "none")
                {
                    Height = 30, MinWidth = 40, IsHitTestVisible = false
                };
                samples.Add(thumbnail);
                var content = new StackPanel();
                content.Children.Add(thumbnail);
                content.Children.Add(new TextBlock
                {
                    Text = label, FontSize = 10, TextAlignment = TextAlignment.Center
                });
                var card = new ToggleButton
                {
                    Content = content,
                    IsChecked = key == selectedStyle,
                    Margin = new Thickness(2),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
                };
                card.Classes.Add("textInspectorCard");
                AutomationProperties.SetName(card, label);
                card.Click += (_, _) =>
                {
                    // Before the record is updated, the config's own in/out animation fields are
                    // set to "none", then the overlay animation is restarted.
                    config.AnimationIn = config.AnimationOut = "none";
                    Apply(phase == "in" ? basis with { AnimationIn = key }
                        : phase == "out" ? basis with { AnimationOut = key }
                        : basis with { AnimationLoop = key });
                    overlay.RefreshAnimation();
                    foreach (var other in cards.Children.OfType<ToggleButton>()) other.IsChecked = other == card;
                };
                cards.Children.Add(card);
            }
            // Same two-second preview cycle as the effects gallery, stopped when the cards leave
            // the visual tree.
            timer.Tick += (_, _) =>
            {
                double seconds = clock.Elapsed.TotalSeconds % 2;
                foreach (var sample in samples)
                    if (sample.IsEffectivelyVisible) sample.SetTime(seconds);
            };
            cards.AttachedToVisualTree += (_, _) => timer.Start();
            cards.DetachedFromVisualTree += (_, _) => timer.Stop();
            // One duration, from 0.1 to 2 seconds, is shared by the in and out phases; the loop
            // phase shows no slider.
            if (phase != "loop")
                AddRange(panel, "Duration", .1, 2, .1, basis.AnimationDuration, duration =>
                    Apply(basis with { AnimationDuration = duration }), suffix: " s");
            return panel;
        }

        // Styles page: presets, a divider, then the six group tabs in three columns. Each tab
        // click stores the group and rebuilds its card.
        var styles = new StackPanel { Spacing = 10 };
        styles.Children.Add(new TextBlock { Text = "Style presets", FontWeight = FontWeight.SemiBold });
        styles.Children.Add(CreateStylePresets());
        styles.Children.Add(new Border { Height = 1, Margin = new Thickness(0,6,0,2), Background = SolidColorBrush.Parse("#405268") });
        styles.Children.Add(new TextBlock { Text = "Customize style", FontWeight = FontWeight.SemiBold });
        var tabs = CreateTextTabsBar(new [] {
            "Text","Brand colors","Background","Stroke","Glow","Shadow"
        }, "Text", value => { styleGroup = value; RefreshStyleFields(); }, 3);
        styles.Children.Add(new Border
        {
            Child = tabs,
            Background = SolidColorBrush.Parse("#131D28"),
            BorderBrush = SolidColorBrush.Parse("#2B3A4D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(3)
        });
        styles.Children.Add(styleFields);

        var animations = new StackPanel { Spacing = 8 };
        // Tab labels are lower-cased to match the catalog keys "in", "out" and "loop".
        animations.Children.Add(CreateTextTabsBar(new [] { "In", "Out", "Loop" }, "In", value => { phase = value.ToLowerInvariant(); RefreshAnimationFields(); }));
        animations.Children.Add(animationFields);

        // The body starts on Styles to match the preselected tab. Effects builds a new gallery on
        // each selection, so it shows the config's current effect. The other pages reuse their
        // built controls.
        ContentControl body = new() { Content = styles };
        var panelContent = new StackPanel { Spacing = 8 };
        panelContent.Children.Add(CreateTextTabsBar(new[] {
            "Fonts","Styles","Effects","Animations"
        }, "Styles", value => body.Content = value switch {
            "Fonts" => fontFields,
            "Effects" => CreateTextEffectGallery(overlay, config),
            "Animations" => animations,
            _ => styles
        }));
        panelContent.Children.Add(new Border { Height = 1, Background = SolidColorBrush.Parse("#2B3A4D") });
        panelContent.Children.Add(body);
        // The three ContentControls stay empty until refreshed, so they are filled once here.
        RefreshStyleFields(); RefreshFontFields(); RefreshAnimationFields();
        return panelContent;
    }

    /// <summary>
    /// Wraps a group's fields in a bordered card with a title and a divider.
    /// </summary>
    private static Control CreateStyleSection(string title, Control fields)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeight.SemiBold });
        content.Children.Add(new Border { Height = 1, Background = SolidColorBrush.Parse("#304052") });
        content.Children.Add(fields);
        return new Border
        {
            Child = content,
            Background = SolidColorBrush.Parse("#1B2734"),
            BorderBrush = SolidColorBrush.Parse("#324355"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9)
        };
    }

    /// <summary>
    /// With columns 0 or less the tabs wrap freely; otherwise they fill a uniform grid styled as
    /// segments. The loop checks only the clicked tab. select runs on every click, including the
    /// active tab, which rebuilds that page.
    /// </summary>
    private static Control CreateTextTabsBar(string[] labels, string selected, Action<string> select, int columns = 0)
    {
        Panel bar = columns <= 0 ? new WrapPanel() : new UniformGrid { Columns = columns };
        foreach (var label in labels)
        {
            var button = new ToggleButton
            {
                Content = label,
                IsChecked = label == selected,
                FontSize = 11,
                Padding = new Thickness(7, 3),
                Margin = new Thickness(0, 0, 3, 2)
            };
            button.Classes.Add("textInspectorTab");
            if (columns > 0)
            {
                button.Classes.Add("textStyleSegment");
                button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                button.Margin = new Thickness(1);
                button.Padding = new Thickness(3, 4);
            }
            button.Click += (_, _) =>
            {
                foreach (var other in bar.Children.OfType<ToggleButton>()) other.IsChecked = other == button;
                select(label);
            };
            bar.Children.Add(button);
        }
        return bar;
    }

    /// <summary>
    /// A selected index below 0 shows the first item. The handler is attached after the initial
    /// selection, so building the field applies nothing.
    /// </summary>
    private static void AddChoice(StackPanel panel, string label, string[] choices, int selected, Action<int> apply)
    {
        var control = new ComboBox { ItemsSource = choices, SelectedIndex = Math.Max(0, selected) };
        control.Classes.Add("value");
        control.SelectionChanged += (_, _) => { if (control.SelectedIndex >= 0) apply(control.SelectedIndex); };
        AddField(panel, label, control);
    }

    private static void AddToggle(StackPanel panel, string label, bool selected, Action<bool> apply)
    {
        var toggle = new ToggleSwitch { IsChecked = selected, OnContent = "On", OffContent = "Off" };
        // A null IsChecked is treated as false.
        toggle.IsCheckedChanged += (_, _) => apply(toggle.IsChecked ?? false);
        AddField(panel, label, toggle);
    }

    /// <summary>
    /// The slider snaps to multiples of step, and each change updates the readout and applies at
    /// once. With percent set, 0.35 is shown as a whole-number percentage (35); otherwise it shows
    /// up to two decimals plus suffix, so 0.5 with " s" reads "0.5 s". The handler is attached
    /// after Value is set, so the initial value is not applied.
    /// </summary>
    private static void AddRange(StackPanel panel, string label, double min, double max,
        double step, double value, Action<double> apply, bool percent = false,
        string suffix = "")
    {
        string ReadOut(double amount) => percent ? $"{amount:P0}" : $"{amount:0.##}{suffix}";
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = value,
            TickFrequency = step,
            IsSnapToTickEnabled = true,
            Height = 22
        };
        var readout = new TextBlock
        {
            Text = ReadOut(slider.Value),
            FontSize = 11,
            Foreground = SolidColorBrush.Parse("#A9CEFF"),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right
        };
        slider.Classes.Add("roundedThumb");
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headerGrid.Children.Add(new TextBlock { Text = label, FontSize = 11 });
        Grid.SetColumn(readout, 1);
        headerGrid.Children.Add(readout);
        slider.ValueChanged += (_, _) =>
        {
            readout.Text = ReadOut(slider.Value);
            apply(slider.Value);
        };
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(headerGrid);
        stack.Children.Add(slider);
        panel.Children.Add(stack);
        AutomationProperties.SetName(slider, label);
    }

    /// <summary>
    /// Puts the label above the control and uses it as the control's automation name.
    /// </summary>
    private static void AddField(StackPanel panel, string label, Control control)
    {
        panel.Children.Add(new TextBlock { Text = label, FontSize = 11 });
        AutomationProperties.SetName(control, label);
        panel.Children.Add(control);
    }
}
