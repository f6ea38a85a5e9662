/*
 * Hosts one widget on the overlay and builds the property editor for it. On initialization it
 * parses the attached Type string into a WidgetType and gets the widget from the factory. It then
 * hands the widget ID and Props, makes it the content, sizes itself from the widget's placeholder
 * and raises PanelCreated. SetProps later fills the NameStack and ValueStack panels of a
 * WidgetProperties view with a label and an editor for each supported property. Each editor writes
 * its new value into Props and lets the widget rebuild the content through UpdateProperty, and
 * some editors first check plan access. RemoveFromConfig flags this widget's config entry as
 * deleted and saves the config collection.
 */
using Avalonia.Controls;
using Avalonia.Media;
using JalneTro.Factories;
using JalneTro.Helpers;
using JalneTro.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Interactivity;
using ThemeEditor.Controls.ColorPicker;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using System.IO;
using Avalonia.Input;
namespace JalneTro.Views;

public partial class WidgetView : UserControl
{
    /// <summary>
    /// Becomes true only after AddElements has created the widget; SetSliderBinding polls this so
    /// it never calls into widget before it exists.
    /// </summary>
    bool panelCreated;
    /// <summary>
    /// Stays null until AddElements runs; the resize path, the editors and the slider binding all
    /// call into it.
    /// </summary>
    public WidgetBase widget;

    WidgetFactoryItem widgetFactory { get; set; }

    /// <summary>
    /// Holds the name of a WidgetType member; AddElements parses it with Enum.Parse, so an unknown
    /// name throws and is logged there.
    /// </summary>
    public static readonly AttachedProperty<string> TypeProperty = AvaloniaProperty.RegisterAttached<WidgetView, Control, string>("Type");

    /// <summary>
    /// Raised once, on the UI thread, right after the widget has become the content and the view
    /// has taken its size.
    /// </summary>
    public event EventHandler PanelCreated;

    public WidgetView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passed to every widget call and used as the index into WidgetConfigs when the widget is
    /// removed.
    /// </summary>
    public int ID { get; set; }

    public string Type
    {
        get => GetValue(TypeProperty);
        set => SetValue(TypeProperty, value);
    }

    /// <summary>
    /// When set, it replaces the stored color code in the color editor's hex text, swatch and
    /// initial picker color.
    /// </summary>
    public Color? BackgroundColor { get; set; }

    public ObservableCollection<Property> Props { get; set; }

    protected void OnInitialized(object sender, EventArgs e)
    {
        AddElements();
    }

    /// <summary>
    /// The widget returns the control to keep, so Content is replaced with whatever UpdateRect
    /// gives back.
    /// </summary>
    public void SetCavas(Rect rect, bool isResized)
    {
        if (Content != null)
        {
            Content = widget.UpdateRect(ID, Content as Control, rect, isResized);
        }
    }

    /// <summary>
    /// Rows line up because each handled property adds one label to the names panel and one editor
    /// to the values panel at the same position. Opacity, BackColor and unknown names add neither.
    /// Label heights match editor heights: the Image label is 64 because the image box is 52 plus 6
    /// margin above and below.
    /// </summary>
    public void SetProps(WidgetProperties widgetProperties)
    {
        try
        {
            // A null widgetProperties gives null panels; the helpers still build editors but skip
            // adding them.
            var namesPanel = widgetProperties?.FindControl<StackPanel>("NameStack");
            var valuesPanel = widgetProperties?.FindControl<StackPanel>("ValueStack");

            namesPanel?.Children.Clear();
            valuesPanel?.Children.Clear();

            for (int i = 0; i < Props.Count; i++)
            {
                var name = Props[i].Name;
                var val = Props[i].Value;

                switch (name)
                {
                    case "Opacity":
                        continue;
                    case "BackColor":
                        continue;
                    case "ForeColor":
                        AddLabels(namesPanel, "Text Color");
                        AddColorPicker(valuesPanel, val, 2);
                        continue;
                    case "UNIT":
                        AddLabels(namesPanel, "Unit");
                        AddDropDown(valuesPanel, val, "Unit");
                        continue;
                    case "Image":
                        AddLabels(namesPanel, name, 64);
                        AddFileDialog(valuesPanel, val);
                        continue;
                    case "Style":
                        AddLabels(namesPanel, name);
                        AddDropDown(valuesPanel, val, "Style");
                        continue;
                    default:
                        continue;
                }
            }
            // Set after the loop even when no property produced a row.
            App.ViewModel.HasSelectedOverlay = true;
        }
        catch (Exception ex)
        {
            // An exception, such as a bad dropdown index, stops the loop and leaves the rows
            // already added in place.
            App.Log.Error($"Error in SetProps(){ex.Message}");
        }
    }

    public void RemoveFromConfig()
    {
        var configs = App.ViewModel?.WidgetConfigs;
        // The entry is flagged rather than removed, and the whole collection is then saved.
        configs[ID].IsDeleted = true;
        WidgetHelper.ConfigSave(configs);
    }

    #region AddElements
    /// <summary>
    /// Runs the build on the UI thread. If anything throws, the error is only logged, panelCreated
    /// stays false and PanelCreated is never raised.
    /// </summary>
    private async void AddElements()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            try
            {
                widgetFactory = new WidgetFactoryItem();
                WidgetType widgetType = (WidgetType)Enum.Parse(typeof(WidgetType), Type);
                widget = widgetFactory.GetWidget(widgetType);
                widget.SetWidgetProps(ID, Props);

                // From here on, UpdateRect and UpdateProperty swap Content for the control they
                // return.
                Content = widget;

                Width = widget.PlaceHolder.Width;
                Height = widget.PlaceHolder.Height;

                panelCreated = true;
                PanelCreated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                App.Log.Error("Eror in AddElements() - " + ex.Message);
            }
        });
    }
    #endregion


    /// <summary>
    /// The default height of 32 matches the color editor row: a 28-high border plus 2 margin above
    /// and below.
    /// </summary>
    private void AddLabels(StackPanel namesPanel, string name, double height = 32)
    {
        var label = new Label
        {
            Content = name,
            Classes = { "name" },
            Height = height,
            FontSize = 11,
            FontWeight = FontWeight.Normal,
            Foreground = SolidColorBrush.Parse("#B8C4D4"),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        namesPanel?.Children.Add(label);
    }

    private void AddOpacitySlider(StackPanel valuesPanel)
    {
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            SmallChange = .1,
            LargeChange = .1,
            Height = 40,
            Classes = { "roundedThumb" }
        };

        valuesPanel?.Children.Add(slider);

        // Called without awaiting; the binding is made later, once the widget exists.
        SetSliderBinding(slider);
    }

    /// <summary>
    /// A brushType of 1 edits BackColor and any other value edits ForeColor; SetProps passes 2.
    /// </summary>
    private void AddColorPicker(StackPanel valuesPanel, string defaultColorCode, int brushType)
    {
        var defaultColor = BackgroundColor.HasValue ? BackgroundColor.ToString() : defaultColorCode;

        var button = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = SolidColorBrush.Parse("#34465D"),
            Padding = new Thickness(4, 0),
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 2),
            Width = 150,
            Height = 28,
            CornerRadius = new CornerRadius(0),
        };

        var stack = new DockPanel();
        button.Classes.Add("value");
        button.Child = stack;

        var txtHex = new TextBlock
        {
            Margin = new Thickness(2, 0),
            FontSize = 11,
            Foreground = SolidColorBrush.Parse("#E5EBF3"),
            VerticalAlignment = VerticalAlignment.Center,
            Text = defaultColor
        };

        Border border = new()
        {
            Width = 18,
            Height = 18,
            BorderThickness = new Thickness(.51),
            BorderBrush = Brushes.Gray,
            Background = SolidColorBrush.Parse(defaultColor),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 2.5),
        };

        // The plan check runs first on every press, and nothing opens if it fails. A new flyout
        // and picker are built each time.
        button.PointerPressed += async (s, e) =>
        {
            if (!await JalneTro.Classes.SubscriptionPrompt.RequireAsync(this, "widgets.customize", "Custom widget colors are included in Pro and Ultimate."))
                return;

            Flyout flyout = new Flyout();
            var btnOk = new Button { Content = "Ok", Width = 120 };
            var btnCancel = new Button { Content = "Cancel", Width = 120 };
            var buttonPanel = new DockPanel();
            var containerPanel = new StackPanel { Width = 250, Height = 250 };

            // Seeds the picker from BackgroundColor, or else from the color code this row was
            // built with.
            var cp = new ColorPicker
            {
                Color = BackgroundColor != null ? BackgroundColor : Color.Parse(defaultColorCode)
            };

            // Updates the hex text and swatch, then overwrites the first Props entry with the same
            // exact name and lets the widget rebuild its content.
            btnOk.Click += (o, r) =>
            {
                txtHex.Text = cp.Color.ToString();
                border.Background = SolidColorBrush.Parse(cp.Color.ToString());
                flyout.Hide();

                var p = new Property
                {
                    Name = brushType == 1 ? "BackColor" : "ForeColor",
                    Value = cp.Color.ToString()
                };

                for (int i = 0; i < Props.Count; i++)
                {
                    if (Props[i].Name == p.Name)
                    {
                        Props[i].Value = p.Value;
                        break;
                    }
                }

                if (Content is not null)
                    Content = widget.UpdateProperty(ID, Content as Control, p);
            };

            btnCancel.Click += (w, x) =>
            {
                flyout.Hide();
            };

            buttonPanel.Children.Add(btnOk);
            buttonPanel.Children.Add(btnCancel);

            containerPanel.Children.Add(cp);
            containerPanel.Children.Add(buttonPanel);

            flyout.Content = containerPanel;

            // IsModalOpen stays true for as long as the flyout is showing.
            flyout.Opening += (o, as1) =>
            {
                App.ViewModel.IsModalOpen = true;
            };
            flyout.Closed += (s, e) =>
            {
                App.ViewModel.IsModalOpen = false;
            };
            // The true argument places the flyout at the pointer rather than against the swatch.
            flyout.ShowAt(border, true);
        };

        stack.Children.Add(txtHex);
        stack.Children.Add(border);
        valuesPanel?.Children.Add(button);
    }

    /// <summary>
    /// arrValue lists the options separated by commas, and its last part is the selected index. For
    /// example, "A,B,C,1" gives the items A, B and C with index 1 (B) selected. A last part that is
    /// not a number makes int.Parse throw.
    /// </summary>
    private void AddDropDown(StackPanel valuesPanel, string arrValue, string arrType)
    {
        string[] arr = arrValue.Split(',');

        var combobox = new ComboBox();

        for (int i = 0; i < arr.Length - 1; i++)
        {
            combobox.Items.Add(new ComboBoxItem { Content = arr[i] });
        }

        combobox.Classes.Add("value");
        combobox.SelectedIndex = int.Parse(arr.Last());

        // acceptedIndex remembers the last allowed choice. restoringSelection stops the reset
        // below from re-entering this handler.
        int acceptedIndex = combobox.SelectedIndex;
        bool restoringSelection = false;

        // Fires for every property change and mirrors the open state of the dropdown into
        // IsModalOpen.
        combobox.PropertyChanged += (s, e) =>
        {
            App.ViewModel.IsModalOpen = combobox.IsDropDownOpen;
        };

        combobox.SelectionChanged += async (s, e) =>
        {
            if (restoringSelection)
                return;

            // For Style, only index 0 is free. Any other choice without the grant is reverted
            // before the prompt is shown.
            if (arrType == "Style"
                && combobox.SelectedIndex > 0
                && !Accounts.PlanAccess.Has(JalneTro.Classes.CloudAccountClient.Current.CurrentGrant, "widgets.customize"))
            {
                restoringSelection = true;
                combobox.SelectedIndex = acceptedIndex;
                restoringSelection = false;
                await JalneTro.Classes.SubscriptionPrompt.RequireAsync(this, "widgets.customize", "Additional widget styles are included in Pro and Ultimate.");
                return;
            }

            acceptedIndex = combobox.SelectedIndex;
            var p = new Property
            {
                Name = arrType,
                Value = arrValue.Substring(0, arrValue.LastIndexOf(',') + 1) + combobox.SelectedIndex.ToString()
            };

            for (int i = 0; i < Props.Count; i++)
            {
                // The match ignores case because SetProps passes "Unit" for the property stored as
                // "UNIT".
                if (Props[i].Name.ToLower() == p.Name.ToLower())
                {
                    Props[i].Value = p.Value;
                    break;
                }
            }

            if (Content is not null)
                Content = widget.UpdateProperty(ID, Content as Control, p);

        };

        valuesPanel?.Children.Add(combobox);
    }

    /// <summary>
    /// Builds a 40×40 preview, a trimmed file name with the full path as its tooltip, and a Replace
    /// button that opens a picker and swaps the image.
    /// </summary>
    private void AddFileDialog(StackPanel valuesPanel, string path)
    {
        var preview = new Image
        {
            Source = ImageWidget.LoadBitmapOrDefault(path),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var previewBorder = new Border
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
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        var details = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        details.Children.Add(fileName);
        details.Children.Add(replaceButton);

        var imageRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*")
        };
        imageRow.Children.Add(previewBorder);
        Grid.SetColumn(details, 1);
        imageRow.Children.Add(details);

        // The 52 height plus 6 margin top and bottom makes 64, the height of the Image label.
        var container = new Border
        {
            Width = 150,
            Height = 52,
            Padding = new Thickness(6),
            Margin = new Thickness(0, 6),
            Background = SolidColorBrush.Parse("#111C2A"),
            BorderBrush = SolidColorBrush.Parse("#2A3B51"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Child = imageRow
        };

        replaceButton.Click += async (s, e) =>
        {
            // Without a main window or storage provider the click does nothing.
            var storageProvider = App.MainWindow?.StorageProvider;
            if (storageProvider == null)
                return;

            var result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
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
            });

            var file = result.FirstOrDefault();
            if (file == null)
                return;

            // Only local paths that exist on disk are accepted; anything else leaves the current
            // image unchanged.
            var filePath = file.Path.LocalPath;
            if (!File.Exists(filePath))
                return;

            // Updates the text, the Props entry, the widget content and then the preview, all on
            // the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                fileName.Text = GetImageDisplayName(filePath);
                ToolTip.SetTip(fileName, filePath);

                for (int i = 0; i < Props.Count; i++)
                {
                    if (Props[i].Name == "Image")
                    {
                        Props[i].Value = filePath;
                        break;
                    }
                }

                if (Content is not null)
                    Content = widget.UpdateProperty(ID, Content as Control, new Property { Name = "Image", Value = filePath });

                preview.Source = ImageWidget.LoadBitmapOrDefault(filePath);
            });
        };

        valuesPanel?.Children.Add(container);
    }

    /// <summary>
    /// Null or whitespace input gives "No image selected". Surrounding spaces and quotes are
    /// stripped, and backslashes become the platform separator so GetFileName works on any OS:
    /// "\"C:\\img\\a.png\"" gives "a.png". A path that ends in a separator gives "Image".
    /// </summary>
    internal static string GetImageDisplayName(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "No image selected";

        var normalized = path.Trim().Trim('"').Replace('\\', Path.DirectorySeparatorChar);
        var fileName = Path.GetFileName(normalized);
        return string.IsNullOrWhiteSpace(fileName) ? "Image" : fileName;
    }

    /// <summary>
    /// Checks every 100 ms until the widget has been created. The method is async void, so callers
    /// continue at once.
    /// </summary>
    private async void SetSliderBinding(Slider slider)
    {
        while (!panelCreated)
        {
            await Task.Delay(100);
        }

        widget.SetSliderBinding(Content as Control, slider);
    }
}
