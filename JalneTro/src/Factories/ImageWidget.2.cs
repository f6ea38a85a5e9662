/*
 * An image widget shows a picture inside a placeholder panel and keeps the shared widget config
 * list in step with it. CreateWidget builds the Image child from named properties, clamps its size
 * and records the media scale rate. UpdateProperty, UpdateRect and the opacity slider each write
 * back one PropValue slot, rebuild the shape string with GetShapeString and save the whole list.
 * Render draws the same picture itself through a bitmap cached per path. Loading resolves
 * absolute, base-relative and Assets-relative paths, then falls back to a preview file on disk or
 * an embedded resource.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Alvilix.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using JalneTro.Helpers;
using JalneTro.Models;

namespace JalneTro.Factories;

public class ImageWidget : WidgetBase, IWidget
{
    /// <summary>
    /// Bitmap reused by Render across frames; it is disposed and replaced only when the configured
    /// path changes.
    /// </summary>
    private Bitmap? _renderBitmap;
    /// <summary>
    /// Path _renderBitmap was loaded from; null until the first render, so the first
    /// GetRenderBitmap call with a non-null path always loads.
    /// </summary>
    private string? _renderSourcePath;

    public double MinWidth { get; set; }
    public double MinHeight { get; set; }
    public List<WidgetConfig>? Config { get; set; }

    public ImageWidget() : base(true)
    {
        // The widget's content is the placeholder itself, so later changes to that panel's
        // children and size are what appears; 64 is the floor CreateWidget applies to width and
        // height.
        Content = PlaceHolder;
        MinHeight = 64;
        MinWidth = 64;
    }

    // "image" widget config values:
    //   [0] width   [1] height   [2] opacity 0..1   [3] image file path

    // Paints the picture over the host box (the control's bounds trimmed by 20px).
    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // The live view model's configs are preferred; the locally assigned Config list is used
        // only when no view model exists.
        var configs = App.ViewModel == null ? Config : App.ViewModel.WidgetConfigs;
        // Index 3 holds the path, so entries with fewer than four values or an id outside the list
        // draw nothing beyond the base.
        if (configs == null || _id < 0 || _id >= configs.Count || configs[_id].PropValue.Count < 4) return;

        string imagePath = configs[_id].PropValue[3];
        var size = new Rect(Bounds.Size);
        // Bounds of 120x80 give a 100x60 draw rect at the origin; 20 or less on either axis would
        // leave no area.
        if (size.Width <= 20 || size.Height <= 20) return;
        var host = new Rect(0, 0, size.Width - 20, size.Height - 20);

        Bitmap? bitmap = GetRenderBitmap(imagePath);
        if (bitmap != null)
        {
            context.DrawImage(bitmap, host);
        }
    }

    public Control CreateWidget(int ID, ObservableCollection<Property> Props)
    {
        // Values are found by property name and parsed with the current culture.
        double w = double.Parse(Props.ToList().Find(x => x.Name == "Width").Value);
        double h = double.Parse(Props.ToList().Find(x => x.Name == "Height").Value);
        double opacity = double.Parse(Props.ToList().Find(x => x.Name == "Opacity").Value);
        string imagePath = Props.ToList().Find(x => x.Name == "Image").Value;
        var mediaElement = App.ViewModel?.MediaElement;

        if (w < MinWidth) w = MinWidth;
        if (h < MinHeight) h = MinHeight;

        // The media's original size is preferred and the natural video size used when it is zero;
        // rate is the uniform fit scale, e.g. a 1920x1080 source in a 960x720 element gives
        // min(0.5, 0.667) = 0.5.
        double orgW = mediaElement.OriginalWidth > 0 ? mediaElement.OriginalWidth : mediaElement.NaturalVideoWidth;
        double orgH = mediaElement.OriginalHeight > 0 ? mediaElement.OriginalHeight : mediaElement.NaturalVideoHeight;
        double rate = Math.Min(mediaElement.Bounds.Width / orgW, mediaElement.Bounds.Height / orgH);

        PlaceHolder.Background = Brushes.Transparent;
        PlaceHolder.Width = w;
        PlaceHolder.Height = h;
        // Clearing first leaves the new Image as the panel's only child, which the other methods
        // find as the first visual child.
        PlaceHolder.Children.Clear();

        var image = new Image
        {
            Width = w,
            Height = h,
            Source = LoadBitmapOrDefault(imagePath),
            Opacity = opacity,
            Stretch = Stretch.Uniform
        };
        PlaceHolder.Children.Add(image);

        var configs = App.ViewModel?.WidgetConfigs;
        configs[ID].Rate = rate;
        // The clamped size goes into slots 0 and 1 before GetShapeString reads them, so the saved
        // shape matches what is shown.
        configs[ID].PropValue[0] = w.ToString();
        configs[ID].PropValue[1] = h.ToString();
        configs[ID].Shapes = GetShapeString(ID);
        WidgetHelper.ConfigSave(configs);

        return PlaceHolder;
    }

    // Slider maps to opacity.
    public void SetSliderBinding(Control ctrl, Slider slider)
    {
        var binding = new Binding { Source = slider, Path = "Value" };
        // Only the first visual child is checked; if it is not an Image, nothing is bound and no
        // handler is attached.
        var image = ctrl.GetVisualChildren().FirstOrDefault() as Image;
        if (image != null)
        {
            // The slider starts at the image's current opacity, and the handler persists every
            // later change to slot 2.
            slider.Value = image.Opacity;
            slider.PropertyChanged += Slider_PropertyChanged;
            image.Bind(Visual.OpacityProperty, binding);
        }
    }

    public Control UpdateProperty(int ID, Control ctrl, Property prop)
    {
        try
        {
            // Only the "Image" property is handled; any other name, or any exception, returns the
            // control without saving.
            if (prop.Name == "Image")
            {
                if (ctrl.GetVisualChildren().FirstOrDefault() is Image image)
                    image.Source = LoadBitmapOrDefault(prop.Value);
                var configs = App.ViewModel?.WidgetConfigs;
                configs[ID].PropValue[3] = prop.Value;
                configs[ID].Shapes = GetShapeString(ID);
                WidgetHelper.ConfigSave(configs);
                return ctrl;
            }
            return ctrl;
        }
        catch { return ctrl; }
    }

    public Control UpdateRect(int ID, Control ctrl, Rect rect, bool isResized)
    {
        if (ctrl is not null)
        {
            ctrl.Width = rect.Width;
            ctrl.Height = rect.Height;

            // Width and height are always applied, but the config is saved only when isResized is
            // false.
            if (ctrl.GetVisualChildren().FirstOrDefault() is Image image &&
                App.ViewModel?.WidgetConfigs is { } configs)
            {
                image.Width = ctrl.Width;
                image.Height = ctrl.Height;
                image.Stretch = Stretch.Fill;

                if (!isResized)
                {
                    var mediaElement = App.ViewModel?.MediaElement;
                    double orgW = mediaElement.OriginalWidth > 0 ? mediaElement.OriginalWidth : mediaElement.NaturalVideoWidth;
                    double orgH = mediaElement.OriginalHeight > 0 ? mediaElement.OriginalHeight : mediaElement.NaturalVideoHeight;
                    double rate = Math.Min(mediaElement.Bounds.Width / orgW, mediaElement.Bounds.Height / orgH);
                    // Position is stored as a percentage of the source size, measured from the
                    // letterboxed video's corner: element 960x720, source 1920x1080, rate 0.5
                    // gives offsets (0, 90), so a rect at (96, 144) stores X = 96*100/1920/0.5 =
                    // 10 and Y = 54*100/1080/0.5 = 10.
                    double controlX = (mediaElement.Bounds.Width - orgW * rate) / 2;
                    double controlY = (mediaElement.Bounds.Height - orgH * rate) / 2;
                    double priX = (rect.Left - controlX) * 100 / orgW / rate;
                    double priY = (rect.Top - controlY) * 100 / orgH / rate;
                    configs[ID].Rate = rate;
                    configs[ID].X = priX;
                    configs[ID].Y = priY;
                    configs[ID].PropValue[0] = rect.Width.ToString();
                    configs[ID].PropValue[1] = rect.Height.ToString();
                    configs[ID].Shapes = GetShapeString(ID);
                    WidgetHelper.ConfigSave(configs);
                }
            }
        }
        return ctrl;
    }

    private void Slider_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property.Name == "Value")
        {
            var value = (double?)e.NewValue;
            var configs = App.ViewModel?.WidgetConfigs;
            // Writes to the widget's own _id; the value is formatted with the current culture,
            // matching the double.Parse in GetShapeString.
            configs[_id].PropValue[2] = value.ToString()!;
            configs[_id].Shapes = GetShapeString(_id);
            WidgetHelper.ConfigSave(configs);
        }
    }

    private List<string> GetShapeString(int ID)
    {
        var configs = App.ViewModel?.WidgetConfigs;
        double w = double.Parse(configs[ID].PropValue[0]);
        double h = double.Parse(configs[ID].PropValue[1]);
        double opacity = double.Parse(configs[ID].PropValue[2]);
        string imagePath = configs[ID].PropValue[3];
        // Opacity becomes a truncated alpha byte ahead of white: 0.5 gives (int)127.5 = 127, so
        // the entry reads like "image,path,100,60,#7FFFFFFF"; invariant formatting keeps '.' in
        // the sizes.
        return [FormattableString.Invariant($"image,{imagePath},{w},{h},#{(int)(opacity * 0xFF):X2}FFFFFF")];
    }

    private Bitmap? GetRenderBitmap(string sourcePath)
    {
        // A case-insensitive match returns the cached result as is, even when that cache is null.
        if (string.Equals(_renderSourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))
            return _renderBitmap;

        // The old bitmap is disposed before being replaced.
        _renderBitmap?.Dispose();
        _renderBitmap = LoadBitmapOrDefault(sourcePath);
        _renderSourcePath = sourcePath;
        return _renderBitmap;
    }

    // `sourcePath` is the configured image, absolute or relative to the base directory.
    // Anything that won't load falls back to the bundled preview image.
    internal static Bitmap? LoadBitmapOrDefault(string? sourcePath, string? baseDirectory = null)
    {
        // Both a path that does not resolve and a file that fails to decode end at the embedded
        // default image.
        var resolved = ResolveImagePath(sourcePath, baseDirectory);
        if (resolved != null)
        {
            try
            {
                return new Bitmap(resolved);
            }
            catch
            {
                // Fall through to default if the selected file is not a valid image.
            }
        }

        try
        {
            using var defaultStream = OpenEmbeddedDefaultImage();
            return defaultStream == null ? null : new Bitmap(defaultStream);
        }
        catch
        {
            return null;
        }
    }

    internal static Stream? OpenEmbeddedDefaultImage()
    {
        var assembly = typeof(ImageWidget).Assembly;
        // Matching by suffix ignores the assembly's namespace prefix; the first matching name
        // wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(".Assets.Widgets.Image.preview.png", StringComparison.OrdinalIgnoreCase));

        return resourceName == null
            ? null
            : assembly.GetManifestResourceStream(resourceName);
    }

    internal static string? ResolveImagePath(string? sourcePath, string? baseDirectory = null)
    {
        string root = string.IsNullOrWhiteSpace(baseDirectory) ? AppContext.BaseDirectory : baseDirectory;
        // Surrounding whitespace and then double quotes are removed, so a quoted pasted path still
        // resolves.
        string normalizedPath = sourcePath?.Trim().Trim('"') ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(normalizedPath))
        {
            try
            {
                // A fully qualified path that does not exist returns null directly, skipping the
                // preview-file fallback below.
                if (Path.IsPathFullyQualified(normalizedPath))
                {
                    return File.Exists(normalizedPath) ? Path.GetFullPath(normalizedPath) : null;
                }

                // Leading dots and separators are stripped and separators unified, so
                // "./Widgets/Image/a.png", "../Widgets/Image/a.png" and "/Widgets/Image/a.png" all
                // resolve under root.
                string relativePath = normalizedPath
                    .TrimStart('.', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                string candidate = Path.Combine(root, relativePath);
                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }

                // A path starting with "Widgets" is also tried under root's Assets folder.
                if (relativePath.StartsWith($"Widgets{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                {
                    string assetCandidate = Path.Combine(root, "Assets", relativePath);
                    if (File.Exists(assetCandidate))
                    {
                        return Path.GetFullPath(assetCandidate);
                    }
                }
            }
            catch
            {
                // If the configured path is malformed, fall back to the preview asset.
            }
        }

        // Reached for blank input, unresolved relative paths and exceptions; null if the preview
        // file is absent too.
        string fallback = Path.Combine(root, "Assets", "Widgets", "Image", "preview.png");
        return File.Exists(fallback) ? Path.GetFullPath(fallback) : null;
    }

}
