/*
 * Shows a user-chosen picture as an overlay widget and keeps its entry in the shared widget config
 * list in step with what the editor shows. The widget's row is found by `_id`, and `PropValue`
 * slots 0 to 3 hold width, height, opacity and image path. Render reads that row and draws either
 * an animated sprite sheet or a static bitmap through `SharedWidgetDrawing`. The sprite animation
 * follows the media element's frame position, which is subscribed on attach and unsubscribed on
 * detach. The edit methods write back into the same row, rebuild its `Shapes` and save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Alvilix.Models;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.Rendering;
using JalneTro.ViewModels;

namespace JalneTro.Factories
{
    public class ImageWidget : WidgetBase, IWidget
    {
        /// <summary>
        /// Cached bitmap for `_renderSourcePath`; it is disposed and replaced only when Render asks
        /// for a different path.
        /// </summary>
        private Bitmap _renderBitmap;
        private string _renderSourcePath;
        /// <summary>
        /// Playback position in visual-timeline seconds; it sets which sprite cell is drawn.
        /// </summary>
        private TimeSpan _framePosition;
        /// <summary>
        /// Cell count reported for the current source. A value above zero switches Render to
        /// sprite-sheet mode and makes `OnFrameRendered` repaint on each frame.
        /// </summary>
        private int _stickerFrames;

        /// <summary>
        /// When set, Render reads this list instead of `App.ViewModel.WidgetConfigs`. The edit
        /// methods still use the view model's list.
        /// </summary>
        public List<WidgetConfig> Config { get; set; }

        public ImageWidget() : this(true)
        {
        }

        internal ImageWidget(bool subscribeToLiveFrames) : base(subscribeToLiveFrames)
        {
            Content = PlaceHolder;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            if (!SubscribeToLiveFrames)
                return;

            var media = App.ViewModel?.MediaElement;
            if (media is null)
                return;
            // Seeds the position before any `DataFrameRendered` arrives, so the first paint shows
            // the current frame. Without a timeline view model the raw source seconds are used.
            _framePosition = TimeSpan.FromSeconds(
                App.ViewModel?.TL?.ViewModel?.SourceToVisualTimeLine(media.FramePosition.TotalSeconds)
                ?? media.FramePosition.TotalSeconds);
            media.DataFrameRendered += OnFrameRendered;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Checks the same flag as attach, so the handler is removed only where it was added.
            if (SubscribeToLiveFrames)
            {
                var media = App.ViewModel?.MediaElement;
                if (media is not null)
                    media.DataFrameRendered -= OnFrameRendered;
            }

            base.OnDetachedFromVisualTree(e);
        }

        private void OnFrameRendered(object sender, EventArgs e)
        {
            // Static images ignore frame events, which avoids a repaint on every video frame.
            if (_stickerFrames <= 0)
                return;

            var rawPosition = App.ViewModel?.MediaElement?.FramePosition ?? TimeSpan.Zero;
            var position = App.ViewModel?.TL?.ViewModel?.SourceToVisualTimeLine(rawPosition.TotalSeconds)
                ?? rawPosition.TotalSeconds;
            SetFramePosition(TimeSpan.FromSeconds(position));
            InvalidateVisual();
        }

        /// <summary>
        /// Lets a caller drive the animation position directly, for example when the widget is not
        /// subscribed to live frames.
        /// </summary>
        internal void SetFramePosition(TimeSpan position) => _framePosition = position;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var configs = Config ?? App.ViewModel?.WidgetConfigs;
            // Slot 3 holds the image path, so a row with fewer than four values draws nothing.
            if (configs == null || _id < 0 || _id >= configs.Count || configs[_id].PropValue.Count < 4)
                return;

            var bitmap = GetRenderBitmap(configs[_id].PropValue[3]);
            if (bitmap == null)
                return;

            // An explicit `Opacity` wins. Otherwise slot 2 is parsed.
            var opacity = configs[_id].Opacity ?? LegacyOpacity(configs[_id]);
            if (_stickerFrames > 0)
            {
                // The animation restarts at the start of whichever visibility range holds the
                // current position. With no matching range it uses `VisibleFromSeconds`, then 0.
                var visibleFrom = configs[_id].VisibilityRanges?
                    .Find(range => _framePosition.TotalSeconds >= range.Start && _framePosition.TotalSeconds < range.End)?.Start
                    ?? configs[_id].VisibleFromSeconds ?? 0;
                var elapsed = Math.Max(0, _framePosition.TotalSeconds - visibleFrom);
                // Plays at 25 cells per second and wraps at the cell count. Example: 1.3 s elapsed
                // with 28 cells gives floor(32.5) = 32, and 32 % 28 = 4. The tiny epsilon lifts a
                // product that floating-point math leaves just under a whole number.
                var frame = (int)(Math.Floor(elapsed * 25 + 0.0000001) % _stickerFrames);
                // The sheet is a grid of 168×108 cells, eight per row. Cell 11 is column 3, row 1,
                // so its source is (504, 108).
                var source = new Rect((frame % 8) * 168, (frame / 8) * 108, 168, 108);
                // Fits the cell uniformly and centres it. In 336×108 bounds the scale is min(2, 1)
                // = 1, so the cell is drawn 168×108 at x = 84.
                var scale = Math.Min(Bounds.Width / source.Width, Bounds.Height / source.Height);
                var width = source.Width * scale;
                var height = source.Height * scale;
                using var _ = context.PushOpacity(opacity);
                context.DrawImage(bitmap, source, new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height));
                return;
            }

            // A static picture goes through the shared scene builder with the bitmap's pixel size
            // and opacity; the scene's "image" mark draws the supplied bitmap.
            SharedWidgetDrawing.Draw(context, new WidgetFrame(
                "Image", "Glass", "KM/H", "#FFFFFF", 0, 0, 100, Bounds.Width, Bounds.Height, 100,
                260, 0, 0, 18, ImageWidth: bitmap.PixelSize.Width,
                ImageHeight: bitmap.PixelSize.Height, ImageOpacity: opacity), bitmap, false);
        }

        /// <summary>
        /// Reads opacity from slot 2. A missing, unparsable or non-finite value gives 1, and the
        /// result is clamped to 0..1, so "0.4" gives 0.4 and "1.5" gives 1. Parsing uses the
        /// current culture.
        /// </summary>
        internal static double LegacyOpacity(WidgetConfig config) =>
            Math.Clamp(config.PropValue.Count > 2 &&
                double.TryParse(config.PropValue[2], out var opacity) && double.IsFinite(opacity) ? opacity : 1, 0, 1);

        /// <summary>
        /// Requires Width, Height, Opacity and Image properties to be present, with the first three
        /// parseable as numbers. The placeholder is rebuilt and the config row is updated and
        /// saved.
        /// </summary>
        public Control CreateWidget(int ID, ObservableCollection<Property> Props)
        {
            double width = double.Parse(Props.ToList().Find(x => x.Name == "Width").Value);
            double height = double.Parse(Props.ToList().Find(x => x.Name == "Height").Value);
            double opacity = double.Parse(Props.ToList().Find(x => x.Name == "Opacity").Value);
            string image = Props.ToList().Find(x => x.Name == "Image").Value;
            var me = App.ViewModel?.MediaElement;

            if (width < MinWidth) width = MinWidth;
            if (height < MinHeight) height = MinHeight;

            // Uses the video's recorded original size when positive, otherwise its natural size.
            // The rate is the uniform fit scale: a 1920×1080 video in 960×600 bounds gives
            // min(0.5, 0.556) = 0.5.
            double phW = me.OriginalWidth > 0 ? me.OriginalWidth : me.NaturalVideoWidth;
            double phH = me.OriginalHeight > 0 ? me.OriginalHeight : me.NaturalVideoHeight;
            double rate = Math.Min(
                me.Bounds.Width / phW,
                me.Bounds.Height / phH);

            PlaceHolder.Background = Brushes.Transparent;

            PlaceHolder.Width = width;
            PlaceHolder.Height = height;

            // Clearing first leaves exactly one Image. The other methods find it as the first
            // visual child.
            PlaceHolder.Children.Clear();

            Image imageWidget = new Image() { Width = width, Height = height, Source = LoadBitmapOrDefault(image), Opacity = opacity, Stretch = Stretch.Uniform };

            PlaceHolder.Children.Add(imageWidget);

            var shapeValue = new List<string>();
            string strOpacity = $"{(int)(opacity * 255):X2}";
            string RGBValue = $"#{strOpacity}FFFFFF";
            shapeValue.Add(FormattableString.Invariant($"image,{image},{width},{height},{RGBValue}"));

            var configs = App.ViewModel?.WidgetConfigs;
            // Width and height go into slots 0 and 1 before `GetShapeString` runs, because it
            // re-reads them from the row.
            configs[ID].Rate = rate;
            configs[ID].PropValue[0] = width.ToString();
            configs[ID].PropValue[1] = height.ToString();
            configs[ID].Shapes = GetShapeString(ID);
            WidgetHelper.ConfigSave(configs, true);

            return PlaceHolder;

        }

        /// <summary>
        /// Starts the slider at the image's current opacity, then binds the image's opacity to the
        /// slider's Value. The PropertyChanged handler persists each change to the config.
        /// </summary>
        public void SetSliderBinding(Control ctrl, Slider slider)
        {
            var bind = new Binding();
            bind.Source = slider;
            bind.Path = "Value";

            var imageWidget = ctrl.GetVisualChildren().FirstOrDefault() as Image;
            if (imageWidget != null)
            {
                slider.Value = imageWidget.Opacity;
                slider.PropertyChanged += Slider_PropertyChanged;
                imageWidget.Bind(Image.OpacityProperty, bind);
            }
        }

        /// <summary>
        /// Only an "Image" change is handled. Other properties, and any exception during the
        /// update, return the control unchanged.
        /// </summary>
        public Control UpdateProperty(int ID, Control ctrl, Property prop)
        {
            try
            {
                if (prop.Name == "Image")
                {
                    Image widgetImage = ctrl.GetVisualChildren().FirstOrDefault() as Image;
                    if (widgetImage != null)
                        widgetImage.Source = LoadBitmapOrDefault(prop.Value);

                    var configs = App.ViewModel?.WidgetConfigs;
                    // Render compares this path with its cache, so the next paint reloads the
                    // bitmap.
                    configs[ID].PropValue[3] = prop.Value;
                    configs[ID].Shapes = GetShapeString(ID);
                    WidgetHelper.ConfigSave(configs, true);

                    return ctrl;
                }
                else
                {
                    return ctrl;
                }

            }
            catch (Exception)
            {
                return ctrl;
            }

        }
        /// <summary>
        /// Always resizes the control and its image, with Fill stretch so the image covers the new
        /// rectangle. Position is converted and saved only when `isResized` is false and a config
        /// list exists.
        /// </summary>
        public Control UpdateRect(int ID, Control ctrl, Rect rect, bool isResized)
        {
            if (ctrl != null)
            {
                ctrl.Width = rect.Width;
                ctrl.Height = rect.Height;

                Image imageWidget = ctrl.GetVisualChildren().FirstOrDefault() as Image;

                var configs = App.ViewModel?.WidgetConfigs;
                if (imageWidget != null && configs != null)
                {                
                    imageWidget.Width = ctrl.Width;
                    imageWidget.Height = ctrl.Height;
                    imageWidget.Stretch = Stretch.Fill;

                    if (!isResized)
                    {
                        var container = App.ViewModel?.MediaElement;

                        double originalWidth = container.OriginalWidth > 0 ? container.OriginalWidth : container.NaturalVideoWidth;
                        double originalHeight = container.OriginalHeight > 0 ? container.OriginalHeight : container.NaturalVideoHeight;

                        double scale = Math.Min(
                            container.Bounds.Width / originalWidth,
                            container.Bounds.Height / originalHeight);

                        // Offsets are the letterbox margins around the fitted video, and the
                        // position becomes a percentage of the video frame. Example: container
                        // 1000×600 and video 1920×1080 give scale 0.5208, offsetX 0 and offsetY
                        // 18.75. A rect at (250, 300) then yields X = 25 and Y = 281.25·100/562.5
                        // = 50.
                        double offsetX = (container.Bounds.Width - originalWidth * scale) / 2;
                        double offsetY = (container.Bounds.Height - originalHeight * scale) / 2;

                        // rect.Left / rect.Top은 컨테이너 내 위치
                        double newX = (rect.Left - offsetX) * 100 / originalWidth / scale;
                        double newY = (rect.Top - offsetY) * 100 / originalHeight / scale;

                        configs[ID].Rate = scale;
                        configs[ID].X = newX;
                        configs[ID].Y = newY;
                        configs[ID].PropValue[0] = rect.Width.ToString();
                        configs[ID].PropValue[1] = rect.Height.ToString();
                        configs[ID].Shapes = GetShapeString(ID);
                        WidgetHelper.ConfigSave(configs, true);
                    }
                }

            }

            return ctrl;
        }

        /// <summary>
        /// Fires for every slider property, so it filters for Value. It writes the new opacity to
        /// slot 2 of this widget's row, rebuilds shapes and saves on each change.
        /// </summary>
        private void Slider_PropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property.Name == "Value")
            {
                double? newValue = (double?)e.NewValue;
                var configs = App.ViewModel?.WidgetConfigs;
                configs[_id].PropValue[2] = newValue.ToString();
                configs[_id].Shapes = GetShapeString(_id);
                WidgetHelper.ConfigSave(configs, true);
            }
        }

        /// <summary>
        /// Builds the single shape entry "image,path,width,height,#AAFFFFFF", where AA is opacity ×
        /// 255 truncated to two hex digits. Opacity 0.5 gives 127, which is "7F". Numbers in the
        /// entry are formatted invariantly, while the slots are parsed with the current culture.
        /// </summary>
        private List<string> GetShapeString(int ID)
        {
            var configs = App.ViewModel?.WidgetConfigs;

            var shapeValue = new List<string>();
            double width = double.Parse(configs[ID].PropValue[0]);
            double height = double.Parse(configs[ID].PropValue[1]);
            double opacity = double.Parse(configs[ID].PropValue[2]);
            string image = configs[ID].PropValue[3];
            string strOpacity = $"{(int)(opacity * 255):X2}";
            string RGBValue = $"#{strOpacity}FFFFFF";
            shapeValue.Add(FormattableString.Invariant($"image,{image},{width},{height},{RGBValue}"));

            return shapeValue;
        }

        private Bitmap GetRenderBitmap(string sourcePath)
        {
            // Paths compare case-insensitively. A null request with nothing cached also matches,
            // and returns the empty cache without loading.
            if (string.Equals(_renderSourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))
                return _renderBitmap;

            _renderBitmap?.Dispose();
            // The cell count is set before loading, so Render picks its mode from the same source.
            _stickerFrames = DesktopStickers.FrameCount(sourcePath);
            if (DesktopStickers.IsSticker(sourcePath))
            {
                // The sticker image is converted to an Avalonia bitmap, and the loader's own
                // object is disposed when the block ends.
                using var bitmap = DesktopStickers.Load(sourcePath);
                _renderBitmap = bitmap == null ? null : DesktopStickers.ToAvalonia(bitmap);
            }
            else
                _renderBitmap = LoadBitmapOrDefault(sourcePath);
            _renderSourcePath = sourcePath;
            return _renderBitmap;
        }

        /// <summary>
        /// Tries the resolved file first. If that fails to decode, or nothing resolves, it falls
        /// back to the embedded preview image. Null is returned only when both fail.
        /// </summary>
        internal static Bitmap LoadBitmapOrDefault(string sourcePath, string baseDirectory = null)
        {
            var resolvedPath = ResolveImagePath(sourcePath, baseDirectory: baseDirectory);
            if (resolvedPath != null)
            {
                try
                {
                    return new Bitmap(resolvedPath);
                }
                catch
                {
                    // A broken/missing asset must not make the widget panel or renderer fail.
                }
            }

            try
            {
                using var fallback = OpenEmbeddedDefaultImage();
                return fallback == null ? null : new Bitmap(fallback);
            }
            catch
            {
                return null;
            }
        }

        internal static Stream OpenEmbeddedDefaultImage()
        {
            var assembly = typeof(ImageWidget).Assembly;
            // Matches by suffix because manifest names carry a namespace prefix. The first match
            // is taken.
            var resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(".Assets.Widgets.Image.preview.png", StringComparison.OrdinalIgnoreCase));
            return resource == null ? null : assembly.GetManifestResourceStream(resource);
        }

        /// <summary>
        /// Lookup order: an existing fully qualified path; then root plus the relative path; then
        /// root/Assets for paths under "Widgets"; then the bundled preview under root; otherwise
        /// null.
        /// </summary>
        internal static string ResolveImagePath(string sourcePath, string baseDirectory = null)
        {
            var searchRoot = JalneTro.Classes.DesktopDistribution.IsMacAppStore
                // The App Store bundle places payload under Contents/Resources, while
                // the renderer's AppContext base points at Contents/MacOS.
                ? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources"))
                : AppContext.BaseDirectory;
            // A non-blank `baseDirectory` replaces the install root for every lookup, including
            // the default.
            var root = string.IsNullOrWhiteSpace(baseDirectory) ? searchRoot : baseDirectory;
            // Strips surrounding whitespace and quotes as persisted in config values.
            var requested = sourcePath?.Trim().Trim('"');
            if (!string.IsNullOrWhiteSpace(requested))
            {
                try
                {
                    if (Path.IsPathFullyQualified(requested))
                        return File.Exists(requested) ? Path.GetFullPath(requested) : null;

                    // Leading dots and separators are removed, so "./Widgets/a.png" and
                    // "../Widgets/a.png" both become "Widgets/a.png". Separators are normalised
                    // for the current OS.
                    var relative = requested
                        .TrimStart('.', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                    var candidate = Path.Combine(root, relative);
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);

                    if (relative.StartsWith($"Widgets{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                    {
                        var assetCandidate = Path.Combine(root, "Assets", relative);
                        if (File.Exists(assetCandidate)) return Path.GetFullPath(assetCandidate);
                    }
                }
                catch
                {
                    // Treat invalid persisted paths as missing and fall through to defaults.
                }
            }

            // The same preview asset that `OpenEmbeddedDefaultImage` looks for, here resolved on
            // disk.
            string[] defaults = [root, "Assets", "Widgets", "Image", "preview.png"];
            var fallback = Path.Combine(defaults);
            return File.Exists(fallback) ? Path.GetFullPath(fallback) : null;
        }
    }

    /// <summary>
    /// Draws a widget scene's marks on an Avalonia drawing context; the "image"
    /// operation draws the bitmap that the caller supplies.
    /// </summary>
    internal static class SharedWidgetDrawing
    {
        /// <summary>
        /// Turns "#AARRGGBB" into "#RRGGBBAA", so "#80FF0000" becomes "#FF000080". Strings of any
        /// other length are returned unchanged.
        /// </summary>
        public static string CssColor(string argb)
        {
            if (argb.Length != 9) return argb;
            return "#" + argb.Substring(3, 6) + argb.Substring(1, 2);
        }

        private static IBrush Brush(string color)
        {
            // Nine-character scene colours are "#RRGGBBAA" and are rotated to Avalonia's
            // "#AARRGGBB". "#0B1528EC" becomes "#EC0B1528".
            if (color.Length == 9) color = "#" + color.Substring(7, 2) + color.Substring(1, 6);
            return SolidColorBrush.Parse(color);
        }

        /// <summary>
        /// Keyed by array reference, so a route's geometry is built once per parameter array and
        /// dropped with it. An equal but new array is rebuilt.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<double[], StreamGeometry>
            RouteGeometries = new();

        /// <summary>
        /// Route layout: p[0] is the pen width read in DrawScene, p[1..2] is the start point, then
        /// groups of four (control, end) for each quadratic segment, and a final point for a line.
        /// With nine values there is one curve from p[3..6] and a line to (p[7], p[8]).
        /// </summary>
        private static StreamGeometry BuildRoute(double[] p)
        {
            var geometry = new StreamGeometry();
            using var geometryContext = geometry.Open();
            geometryContext.BeginFigure(new Point(p[1], p[2]), false);
            for (var i = 3; i < p.Length - 2; i += 4)
                geometryContext.QuadraticBezierTo(
                    new Point(p[i], p[i + 1]), new Point(p[i + 2], p[i + 3]), true);
            geometryContext.LineTo(new Point(p[^2], p[^1]), true);
            geometryContext.EndFigure(false);
            return geometry;
        }

        public static void Draw(DrawingContext ctx, WidgetFrame frame, Bitmap bitmap = null, bool estimatedSpeed = false)
        {
            Scene scene = WidgetScene.Build(frame);
            // Adds a dark rounded banner and a centred "ESTIMATED" label over a non-empty scene.
            // For a 400×200 frame the mark height is min(40, 32) = 32, the width 236.8 and the
            // left 81.6.
            if (estimatedSpeed && scene.Marks.Count > 0)
            {
                var markHeight = Math.Min(frame.Width / 10, frame.Height * 0.16);
                var markWidth = markHeight * 7.4;
                var markLeft = (frame.Width - markWidth) / 2;
                scene.Marks.Add(new Mark("round", [markLeft, 0, markWidth, markHeight * 1.45, markHeight * 0.25],
                    "#0B1528EC", null, 0, "left", null));
                scene.Marks.Add(new Mark("text", [frame.Width / 2, markHeight * 0.16, 700],
                    "#FFE7B2", "ESTIMATED", markHeight, "centerTop", null));
            }
            DrawScene(ctx, scene, bitmap);
        }

        public static void DrawScene(DrawingContext ctx, Scene scene, Bitmap bitmap = null)
        {
            // Marks paint in list order, so later marks cover earlier ones.
            foreach (var m in scene.Marks)
            {
                var p = m.P;

                var fillBrush = Brush(m.Color);
                // A gradient runs bottom to top, from Color to Gradient. Both colours must parse
                // as solid brushes for the casts.
                if (m.Gradient != null)
                {
                    var g = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(0, 0, RelativeUnit.Relative)
                    };
                    g.GradientStops.Add(new GradientStop(((ISolidColorBrush)fillBrush).Color, 0));
                    g.GradientStops.Add(new GradientStop(((ISolidColorBrush)Brush(m.Gradient)).Color, 1));
                    fillBrush = g;
                }

                // Parameter layouts: line is x1,y1,x2,y2,width. Rect and round are x,y,w,h, with
                // round adding a radius and roundStroke adding a radius then a width. Circle is
                // cx,cy,r, and circleStroke adds a width. Image is x,y,w,h,opacity. Triangle is
                // three points plus an outline width.
                switch (m.Op)
                {
                    case "line":
                        ctx.DrawLine(new Pen(fillBrush, p[4], lineJoin: PenLineJoin.Miter),
                            new Point(p[0], p[1]), new Point(p[2], p[3]));
                        break;
                    case "rect":
                        ctx.DrawRectangle(fillBrush, null, new Rect(p[0], p[1], p[2], p[3]));
                        break;
                    case "round":
                        ctx.DrawRectangle(fillBrush, null, new Rect(p[0], p[1], p[2], p[3]), p[4], p[4]);
                        break;
                    case "roundStroke":
                        ctx.DrawRectangle(null, new Pen(fillBrush, p[5], lineJoin: PenLineJoin.Miter),
                            new Rect(p[0], p[1], p[2], p[3]), p[4], p[4]);
                        break;
                    case "circle":
                        ctx.DrawEllipse(fillBrush, null, new Point(p[0], p[1]), p[2], p[2]);
                        break;
                    case "circleStroke":
                        ctx.DrawEllipse(null, new Pen(fillBrush, p[3], lineJoin: PenLineJoin.Miter),
                            new Point(p[0], p[1]), p[2], p[2]);
                        break;
                    case "arc":
                        // Arc is cx,cy,r,start°,sweep°,width. A near-zero sweep draws nothing.
                        // Angles use screen axes, so start −90 with sweep 90 runs clockwise from
                        // the top to the right. Sweeps over 180 set the large-arc flag.
                        if (Math.Abs(p[4]) < 0.00001) break;
                        var arc = new StreamGeometry();
                        using (var arcContext = arc.Open())
                        {
                            var arcStart = p[3] * Math.PI / 180;
                            var arcEnd = (p[3] + p[4]) * Math.PI / 180;
                            arcContext.BeginFigure(new Point(p[0] + p[2] * Math.Cos(arcStart), p[1] + p[2] * Math.Sin(arcStart)), false);
                            arcContext.ArcTo(new Point(p[0] + p[2] * Math.Cos(arcEnd), p[1] + p[2] * Math.Sin(arcEnd)),
                                new Size(p[2], p[2]), 0, Math.Abs(p[4]) > 180, p[4] >= 0 ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
                            arcContext.EndFigure(false);
                        }
                        ctx.DrawGeometry(null, new Pen(fillBrush, p[5], lineJoin: PenLineJoin.Miter) { LineCap = PenLineCap.Round }, arc);
                        break;
                    case "image":
                        // Image marks are skipped when no bitmap is supplied. p[4] is the opacity.
                        if (bitmap == null) break;
                        using (ctx.PushOpacity(p[4]))
                            ctx.DrawImage(bitmap, new Rect(p[0], p[1], p[2], p[3]));
                        break;
                    case "route":
                        ctx.DrawGeometry(null, new Pen(fillBrush, p[0], lineJoin: PenLineJoin.Miter), RouteGeometries.GetValue(p, BuildRoute));
                        break;
                    case "polygon":
                        var polygon = new StreamGeometry();
                        using (var polygonContext = polygon.Open())
                        {
                            polygonContext.BeginFigure(new Point(p[0], p[1]), true);
                            // Polygon points come in x,y pairs; the figure is closed and filled
                            // with no outline.
                            for (var i = 2; i < p.Length; i += 2)
                                polygonContext.LineTo(new Point(p[i], p[i + 1]), true);
                            polygonContext.EndFigure(true);
                        }
                        ctx.DrawGeometry(fillBrush, null, polygon);
                        break;
                    case "triangle":
                        var tri = new StreamGeometry();
                        using (var tc = tri.Open())
                        {
                            tc.BeginFigure(new Point(p[0], p[1]), true);
                            tc.LineTo(new Point(p[2], p[3]), true);
                            tc.LineTo(new Point(p[4], p[5]), true);
                            tc.EndFigure(true);
                        }
                        // Triangles get a white outline whose width is p[6].
                        ctx.DrawGeometry(fillBrush, new Pen(Brushes.White, p[6], lineJoin: PenLineJoin.Miter), tri);
                        break;
                    case "text":
                        var tf = new FormattedText(
                            m.Text ?? "",
                            CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            new Typeface("avares://JalneTro/Assets/WidgetFonts#Inter",
                                FontStyle.Normal, p[2] >= 700 ? FontWeight.Bold : p[2] >= 600 ? FontWeight.SemiBold : FontWeight.Normal, FontStretch.Normal),
                            Math.Max(1, m.Font),
                            fillBrush);
                        var x = p[0];
                        var y = p[1];
                        // Align's prefix sets horizontal anchoring: "center" centres on p[0] and
                        // "right" ends there. "center" or a "Center" suffix centres vertically, so
                        // "centerTop" hangs the text below p[1]. A p[2] of 700 or more is bold,
                        // and 600 or more semibold.
                        if (m.Align.StartsWith("center")) x -= tf.Width / 2;
                        else if (m.Align.StartsWith("right")) x -= tf.Width;
                        if (m.Align == "center" || m.Align.EndsWith("Center")) y -= tf.Height / 2;
                        ctx.DrawText(tf, new Point(x, y));
                        break;
                }
            }
        }
    }
}
