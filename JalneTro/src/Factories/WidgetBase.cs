/*
 * Base for the overlay widgets placed over the video preview. It keeps each widget's entry in
 * App.ViewModel.WidgetConfigs in step with what is on screen: size, position, colour, unit, style
 * and opacity. After every change it rebuilds the config's Shapes list and saves all configs with
 * WidgetHelper.ConfigSave. SetWidgetProps must run first, because it sets _id and adds the
 * placeholder Rectangle that SetSliderBinding and UpdateRect look up. RefreshAnimation reads the
 * same config to show the widget's animation state at the playhead.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using System.Collections.ObjectModel;
using JalneTro.Models;
using System.Linq;
using JalneTro.Helpers;
using Avalonia.Data;
using System.Globalization;
using Alvilix.Models;
using Alvilix.Metrics;
using JalneTro.Rendering;

namespace JalneTro.Factories
{
    public abstract class WidgetBase : UserControl, IWidget
    {
        /// <summary>
        /// Index into App.ViewModel.WidgetConfigs. RefreshAnimation ignores out-of-range values,
        /// but the other members index with it directly.
        /// </summary>
        public int _id;
        /// <summary>
        /// Transparent canvas holding a single Rectangle whose size follows the widget and whose
        /// opacity is bound to a slider.
        /// </summary>
        public Canvas PlaceHolder { get; set; }
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public string Unit { get; set; }
        public string Style { get; set; }

        protected bool SubscribeToLiveFrames { get; }

        /// <summary>
        /// Telemetry of the export in progress; null in the live preview.
        /// </summary>
        internal Telemetry? ExportTelemetry { get; set; }

        /// <summary>
        /// The export telemetry while exporting, otherwise the shared instance.
        /// </summary>
        protected Telemetry TelemetrySource => ExportTelemetry ?? Telemetry.Instance;

        /// <summary>
        /// The entry/exit animation stored on the config.
        /// </summary>
        public static WidgetAnimation AnimationSettings(WidgetConfig config) => new(
            config.AnimationIn, config.AnimationOut, config.AnimationInDuration, config.AnimationOutDuration,
            config.AnimationInDirection, config.AnimationOutDirection);

        /// <summary>
        /// Applies the config's opacity and its animation at the playhead to the live widget, the
        /// way the export composes them (WidgetOverlay): opacity times animation opacity, offset
        /// by animation X/Y (fractions of the size) and scaled about the centre.
        /// </summary>
        public void RefreshAnimation()
        {
            // Returns without change when there are no configs or _id is out of range.
            var configs = App.ViewModel?.WidgetConfigs;
            if (configs == null || _id < 0 || _id >= configs.Count) return;
            var config = configs[_id];
            var timeline = App.ViewModel?.TL?.ViewModel;
            // Time comes from the timeline playhead, else the media element's frame position, else
            // zero.
            double time = (timeline?.Playhead ?? App.ViewModel?.MediaElement?.FramePosition ?? TimeSpan.Zero).TotalSeconds;
            // Picks the first visibility range containing the time, start inclusive and end
            // exclusive. With ranges [2,5) and [8,10), time 9 animates within 8 to 10. Time 6
            // matches no range and falls back to VisibleFromSeconds/VisibleUntilSeconds, then to 0
            // and the timeline length, or double.MaxValue if the length is unknown.
            var range = config.VisibilityRanges?.FirstOrDefault(r => time >= r.Start && time < r.End);
            double end = range?.End ?? config.VisibleUntilSeconds
                ?? (timeline != null && timeline.TotalDuration > TimeSpan.Zero ? timeline.TotalDuration.TotalSeconds : double.MaxValue);
            var state = WidgetAnimationEvaluator.Evaluate(new WidgetAnimationRequest(
                AnimationSettings(config), time, range?.Start ?? config.VisibleFromSeconds ?? 0, end));
            // A config without an opacity counts as fully opaque.
            SetPreviewOpacity(config, state.Opacity * (config.Opacity ?? 1));
            // An identity state clears the transform. Otherwise X and Y are fractions of the
            // current size, so X=0.25 on a 200 px wide widget shifts it by 50 px.
            RenderTransform = state.Scale == 1 && state.X == 0 && state.Y == 0 ? null : new TransformGroup
            {
                Children =
                {
                    new ScaleTransform(state.Scale, state.Scale),
                    new TranslateTransform(state.X * Bounds.Width, state.Y * Bounds.Height)
                }
            };
        }

        /// <summary>
        /// Sets the opacity the live preview shows the widget at.
        /// </summary>
        protected virtual void SetPreviewOpacity(WidgetConfig config, double opacity) => Opacity = opacity;

        public WidgetBase(bool subscribeToLiveFrames = true)
        {
            SubscribeToLiveFrames = subscribeToLiveFrames;
            PlaceHolder = new Canvas();
            PlaceHolder.Background = Brushes.Transparent;
        }
        /// <summary>
        /// Throws when no Width or Height property exists, because Find then returns null. Both
        /// sizes are raised to MinWidth and MinHeight. Scale is the letterbox fit of the video into
        /// the media element: a 960x600 element showing 1920x1080 video gives min(0.5, 0.556)=0.5.
        /// </summary>
        public void SetWidgetProps(int ID, ObservableCollection<Property> Props)
        {
            _id = ID;
            double Width = Convert.ToDouble(Props.ToList().Find(x => x.Name == "Width").Value);
            double Height = Convert.ToDouble(Props.ToList().Find(x => x.Name == "Height").Value);

            var vm = App.ViewModel;

            var MediaElement = vm?.MediaElement;

            if(Width < MinWidth)
            {
                Width = MinWidth;
            }

            if(Height < MinHeight)
            {
                Height = MinHeight;
            }

            double videoW = MediaElement.OriginalWidth > 0 ? MediaElement.OriginalWidth : MediaElement.NaturalVideoWidth;
            double videoH = MediaElement.OriginalHeight > 0 ? MediaElement.OriginalHeight : MediaElement.NaturalVideoHeight;
            double videoScale = Math.Min(MediaElement.Bounds.Width / videoW,
                                         MediaElement.Bounds.Height / videoH);
            double Scale = videoScale;

            // UNIT and Style values are comma lists whose last item is the index of the chosen
            // entry, so "km/h,mph,1" selects "mph".
            string[] units = Props.ToList()
                .Find(x => x.Name == "UNIT")?.Value
                .Split(',');

            string[] styles = Props.ToList()
                .Find(x => x.Name == "Style")?.Value
                .Split(',');

            if (units != null)
                Unit = units[int.Parse(units.Last())];

            if (styles != null)
                Style = styles[int.Parse(styles.Last())];


            PlaceHolder.Width = Width;
            PlaceHolder.Height = Height;

            Rectangle PlaceHolderRect = new Rectangle()
            {
                Width = Width,
                Height = Height,
                IsHitTestVisible = false
            };

            PlaceHolder.Children.Add(PlaceHolderRect);

            var ViewModel = vm?.WidgetConfigs;
            // PropValue slots 0 and 1 hold width and height as strings, and Rate holds the display
            // scale; GetShapeString reads these slots, so they are written before it is called.
            ViewModel[ID].Rate = Scale;
            ViewModel[ID].PropValue[0] = Width.ToString();
            ViewModel[ID].PropValue[1] = Height.ToString();
            ViewModel[ID].Shapes = GetShapeString(ID);

            WidgetHelper.ConfigSave(ViewModel);
        }
        /// <summary>
        /// The slider is seeded with the rectangle's current opacity before the handler is
        /// subscribed, so seeding does not write to the config. After that, the binding drives the
        /// rectangle's opacity and Slider_PropertyChanged stores the value.
        /// </summary>
        public void SetSliderBinding(Control ctrl, Slider slider)
        {
            Binding binding = new Binding();
            binding.Source = slider;
            binding.Path = "Value";
            Rectangle PlaceHolderRect = PlaceHolder.Children.OfType<Rectangle>().First();
            if (PlaceHolderRect != null)
            {
                slider.Value = PlaceHolderRect.Opacity;
                slider.PropertyChanged += Slider_PropertyChanged;
                PlaceHolderRect.Bind(Rectangle.OpacityProperty, binding);
            }
        }

        /// <summary>
        /// Every handled name writes a PropValue slot, rebuilds Shapes, saves and redraws. Unit and
        /// Image both use slot 3, while Style finds its slot by name, ignoring case; if there is no
        /// such slot, only the Style field and Shapes change. Any exception, such as an unparsable
        /// colour or a bad index, is swallowed and ctrl is returned unchanged.
        /// </summary>
        public Control UpdateProperty(int ID, Control ctrl, Property prop)
        {
            try
            {
                string Name = prop.Name;
                switch (Name)
                {
                    case "ForeColor":
                        // Colour names and hex strings parse alike; "Red" is stored as #FFFF0000.
                        IBrush ForeGround = new SolidColorBrush((Avalonia.Media.Color.Parse(prop.Value)), 1);
                        var foreColorConfigs = App.ViewModel?.WidgetConfigs;
                        // Slot 2 holds the colour as "#AARRGGBB".
                        foreColorConfigs[ID].PropValue[2] = ("#" + (((SolidColorBrush)ForeGround).Color).ToUInt32().ToString("X8"));
                        foreColorConfigs[ID].Shapes = GetShapeString(ID);
                        WidgetHelper.ConfigSave(foreColorConfigs);
                        this.InvalidateVisual();
                        return ctrl;
                    case "Unit":
                        string[] Units = prop.Value.Split(',');
                        Unit = Units[int.Parse(Units.Last())];
                        var unitConfigs = App.ViewModel?.WidgetConfigs;
                        unitConfigs[ID].PropValue[3] = (prop.Value);
                        unitConfigs[ID].Shapes = GetShapeString(ID);
                        WidgetHelper.ConfigSave(unitConfigs);
                        this.InvalidateVisual();
                        return ctrl;
                    case "Style":
                        string[] Style_ = prop.Value.Split(',');
                        Style = Style_[int.Parse(Style_.Last())];

                        // Update the matching Style property
                        var configs = App.ViewModel?.WidgetConfigs;
                        int styleIdx = configs[ID].PropName.FindIndex(name =>
                            string.Equals(name, "Style", StringComparison.OrdinalIgnoreCase));
                        if (styleIdx >= 0)
                        {
                            configs[ID].PropValue[styleIdx] = prop.Value;
                        }
                        configs[ID].Shapes = GetShapeString(ID);
                        WidgetHelper.ConfigSave(configs);
                        this.InvalidateVisual();
                        return ctrl;
                    case "Image":
                        var imageConfigs = App.ViewModel?.WidgetConfigs;
                        imageConfigs[ID].PropValue[3] = (prop.Value);
                        imageConfigs[ID].Shapes = GetShapeString(ID);
                        WidgetHelper.ConfigSave(imageConfigs);
                        this.InvalidateVisual();
                        return ctrl;
                    default:
                        return ctrl;

                }
            }
            catch
            {
                return ctrl;
            }

        }
        /// <summary>
        /// Sizes are raised to ctrl's minimums for both the control and the placeholder canvas.
        /// </summary>
        public Control UpdateRect(int ID, Control ctrl, Avalonia.Rect rect, bool isResized)
        {

            if (rect.Width < ctrl.MinWidth)
            {
                ctrl.Width = ctrl.MinWidth;
                PlaceHolder.Width = ctrl.MinWidth;
            }
            else
            {
                ctrl.Width = rect.Width;
                PlaceHolder.Width = rect.Width;
            }

            if (rect.Height < ctrl.MinHeight)
            {
                ctrl.Height = ctrl.MinHeight;
                PlaceHolder.Height = ctrl.MinHeight;
            }
            else
            {
                ctrl.Height = rect.Height;
                PlaceHolder.Height = rect.Height;
            }

            Rectangle PlaceHolderRect = PlaceHolder.Children.OfType<Rectangle>().First();

            if(PlaceHolderRect != null)
            {
                PlaceHolderRect.Width = rect.Width;
                PlaceHolderRect.Height = rect.Height;
            }
            

            // Only a move (isResized false) converts the rectangle into percentages of the video
            // frame and saves it. Example: a 1000x600 element showing 1920x1080 video gives scale
            // 0.5208, offsetX 0 and offsetY 18.75. A rect at left 250, top 159.375 is then stored
            // as X=25 and Y=25.
            if (isResized == false)
            {
                var MediaElement = App.ViewModel?.MediaElement;

                int videoW = MediaElement.OriginalWidth > 0 ? MediaElement.OriginalWidth : MediaElement.NaturalVideoWidth;
                int videoH = MediaElement.OriginalHeight > 0 ? MediaElement.OriginalHeight : MediaElement.NaturalVideoHeight;

                double Scale = Math.Min(MediaElement.Bounds.Width / videoW,
                                        MediaElement.Bounds.Height / videoH);

                double offsetX = (MediaElement.Bounds.Width - videoW * Scale) / 2;
                double offsetY = (MediaElement.Bounds.Height - videoH * Scale) / 2;

                double posX = ((rect.Left - offsetX) * 100 / videoW / Scale);
                double posY = ((rect.Top - offsetY) * 100 / videoH / Scale);

                var ViewModel = App.ViewModel?.WidgetConfigs;

                if (ViewModel != null)
                {
                    ViewModel[ID].Rate = Scale;
                    ViewModel[ID].X = posX;
                    ViewModel[ID].Y = posY;
                    // Width and height are stored in on-screen units, alongside the scale in Rate.
                    ViewModel[ID].PropValue[0] = (rect.Width).ToString();
                    ViewModel[ID].PropValue[1] = (rect.Height).ToString();
                    ViewModel[ID].Shapes = GetShapeString(ID);

                    WidgetHelper.ConfigSave(ViewModel);
                }
            }

            return ctrl;
        }
        /// <summary>
        /// Rounds to the nearest whole pixel and adds 0.5, so that one-pixel lines fall on pixel
        /// centres; (3.4, 7.6) becomes (3.5, 8.5). Math.Round rounds halves to even, so 2.5 becomes
        /// 2.5 and 3.5 becomes 4.5.
        /// </summary>
        public static Point Snap(Point p)
        {
            return new Point(
                Math.Round(p.X) + 0.5,
                Math.Round(p.Y) + 0.5
            );
        }
        private void Slider_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Reacts only to Value changes. A new value that is not a double is ignored, as is the
            // case where no configs are loaded.
            if (e.Property.Name == "Value")
            {
                double? OpacityValue = e.NewValue as double?;

                if(App.ViewModel?.WidgetConfigs != null && OpacityValue != null)
                {
                    App.ViewModel.WidgetConfigs[_id].Opacity = OpacityValue;
                    App.ViewModel.WidgetConfigs[_id].Shapes = GetShapeString(_id);

                    WidgetHelper.ConfigSave(App.ViewModel.WidgetConfigs);
                }               
            }
        }
        /// <summary>
        /// Reads width and height from PropValue slots 0 and 1 and the colour from slot 2. Image
        /// widgets always use opaque white. The result is one "rect,0,0,W,H,#AARRGGBB" entry; a
        /// 200x50 red widget gives "rect,0,0,200,50,#FFFF0000".
        /// </summary>
        private List<string> GetShapeString(int ID)
        {
            var ViewModel = App.ViewModel?.WidgetConfigs;

            double Width = double.Parse(ViewModel[ID].PropValue[0]);
            double Height = double.Parse(ViewModel[ID].PropValue[1]);
            string Color = ViewModel[ID].PropValue[2];

            if (ViewModel[ID].Type == "Image")
            {
                Color = "#ffffffff";
            }

            SolidColorBrush brush = SolidColorBrush.Parse(Color);

            var ShapeStrs = new List<string>(1);

            CultureInfo culture = CultureInfo.InvariantCulture;

            // Width and Height are formatted with the invariant culture above.
            ShapeStrs.Add($"rect,0,0,{Width.ToString(culture)},{Height.ToString(culture)},#{brush.Color.ToUInt32():X8}");

            return ShapeStrs;
        }
    }
}
