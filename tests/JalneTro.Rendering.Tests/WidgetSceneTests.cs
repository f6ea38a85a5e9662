/*
 * Pins the drawing output of the widget scene builder and the timing of text and widget
 * animations. Each test builds a frame record and asks WidgetScene.Build for a Scene. It then
 * reads the Marks back by op, colour or text, so the expected values are scene pixel coordinates,
 * colours and label strings. Pure helpers, elapsed-time formatting and compass naming, and the two
 * animation evaluators are called directly with chosen times. The tests share no state.
 */
using JalneTro.Rendering;

namespace JalneTro.Rendering.Tests;

public class WidgetSceneTests
{
    /// <summary>
    /// Collects the text of text marks in one colour, in draw order. White is the default because
    /// these frames draw labels and readings in white, so text in other colours is left out.
    /// </summary>
    static string[] Texts(Scene scene, string color = "#FFFFFF") =>
        [.. scene.Marks.Where(m => m.Op == "text" && m.Color == color).Select(m => m.Text!)];

    [Fact]
    public void Speedometer_scene_fills_its_arc_and_labels_the_reading()
    {
        var scene = WidgetScene.Build(new WidgetFrame(Value: 50, Width: 400, Height: 400));
        Assert.Equal((400.0, 400.0), (scene.Width, scene.Height));
        // The value arc is the only mark in this colour. Only its points from index 3 on are
        // compared; the first three are not checked.
        var value = scene.Marks.Single(m => m.Color == "#50a0ffdc");
        Assert.Equal([100, 130, 24], value.P[3..]);
        // Tick labels come first, then the reading and its unit, all in white.
        Assert.Equal(["0", "25", "50", "75", "100", "50", "KM/H"], Texts(scene));
    }

    [Fact]
    public void Digital_speedometer_lights_the_segments_of_each_digit()
    {
        var scene = WidgetScene.Build(new WidgetFrame("Digital Speedometer", "Flat", "MPH", Value: 100, Width: 240, Height: 86));
        var segments = scene.Marks.Where(m => m.Op == "polygon").ToArray();
        // 100 KM/H is 62 MPH: "6" lights six segments and "2" five.
        Assert.Equal(14, segments.Length);
        // Unlit segments are drawn too, in another colour. The pattern therefore lists all seven
        // segments of each digit in draw order, T for lit and F for unlit.
        Assert.Equal("TFTTTTT" + "TTFTTFT", string.Concat(segments.Select(m => m.Color == "#FFFFFF" ? 'T' : 'F')));
    }

    [Fact]
    public void Speed_chart_fills_up_to_the_marker_between_plot_points()
    {
        var chart = WidgetScene.Build(new WidgetFrame("Speed Chart", Color: "#112233", Value: 42, Marker: [0.5, 0],
            Plot: [[0, 0], [0.4, 0.2], [0.6, 0.6], [1, 1]], Width: 150, Height: 100));
        var fill = chart.Marks.First(m => m.Op == "polygon");
        // The chart spans x 40..134 and y 76..16, so the marker at 0.5 cuts the fill at height 0.4.
        Assert.Equal(("#11223340", 87.0, 52.0), (fill.Color, fill.P[6], fill.P[7]));
        // Unlike Texts, this reads text of every colour: the axis labels, then the reading.
        Assert.Equal(["0", "25", "50", "75", "100", "42"], chart.Marks.Where(m => m.Op == "text").Select(m => m.Text));
    }

    /// <summary>
    /// The value is in metres. 12340 m is 12.34 km, shown as 12.3 KM, and 2000 m is 1.24 mi, shown
    /// as 1.2 MILES. The altimeter keeps feet: 2000 × 3.28084 = 6561.68, shown as 6561.7 FT. A NaN
    /// reading shows a dash with the base unit. The [1..] slice drops the first white text.
    /// </summary>
    [Theory]
    [InlineData("Total Distance", "M", 12340, "12.3", "KM")]
    [InlineData("Total Distance", "FT", 2000, "1.2", "MILES")]
    [InlineData("Digital Altimeter", "FT", 2000, "6561.7", "FT")]
    [InlineData("Total Distance", "M", double.NaN, "—", "M")]
    public void Readouts_switch_to_the_larger_unit(string kind, string units, double value, string number, string unit) =>
        Assert.Equal(number + " " + unit, string.Join(" ", Texts(WidgetScene.Build(
            new WidgetFrame(kind, Units: units, Value: value, Width: 240, Height: 86)))[1..]));

    /// <summary>
    /// Zero, negative and NaN sizes all count as no size.
    /// </summary>
    [Theory]
    [InlineData(0, 100)]
    [InlineData(100, -1)]
    [InlineData(double.NaN, 100)]
    public void Frames_without_a_size_build_an_empty_scene(double width, double height) =>
        Assert.Empty(WidgetScene.Build(new WidgetFrame(Width: width, Height: height)).Marks);

    /// <summary>
    /// A maximum of zero empties the scene, just as a missing size does.
    /// </summary>
    [Fact]
    public void Gauge_without_a_positive_maximum_draws_nothing() =>
        Assert.Empty(WidgetScene.Build(new WidgetFrame(Max: 0)).Marks);

    /// <summary>
    /// Negative times clamp to zero, and tenths are cut rather than rounded: 75.46 gives 15.4, not
    /// 15.5. From one hour up the format switches to hours and drops the tenths.
    /// </summary>
    [Theory]
    [InlineData(-5, "00:00.0")]
    [InlineData(75.46, "01:15.4")]
    [InlineData(3725, "01:02:05")]
    public void Elapsed_time_formats(double seconds, string text) =>
        Assert.Equal(text, WidgetScene.FormatElapsed(TimeSpan.FromSeconds(seconds)));

    /// <summary>
    /// There are eight 45° sectors centred on the cardinals. −30 wraps to 330 (NW), 725 wraps to 5
    /// (N), and the 22.5 boundary falls to NE.
    /// </summary>
    [Theory]
    [InlineData(-30, "NW")]
    [InlineData(350, "N")]
    [InlineData(22.5, "NE")]
    [InlineData(180, "S")]
    [InlineData(725, "N")]
    public void Compass_names_each_sector(double heading, string name) =>
        Assert.Equal(name, WidgetScene.CompassCardinal(heading));

    [Fact]
    public void Compass_rounds_before_wrapping_and_says_when_heading_is_missing()
    {
        // 359.6 rounds to 360 before wrapping to 0, so it reads 000 and N rather than 360. Two
        // spaces separate the degrees from the name.
        Assert.Contains("000°  N", Texts(WidgetScene.Build(new WidgetFrame("Compass", "Flat", Value: 359.6, Width: 300, Height: 100))));
        // Text of any colour is searched here.
        Assert.Contains("GPS HEADING UNAVAILABLE",
            WidgetScene.Build(new WidgetFrame("Compass", Value: double.NaN, Width: 300, Height: 100)).Marks.Select(m => m.Text));
    }

    [Fact]
    public void Gps_path_needs_two_points_and_smooths_through_midpoints()
    {
        Assert.DoesNotContain(WidgetScene.Build(new WidgetFrame("GPS Path", Plot: [[0, 0]], Width: 100, Height: 100)).Marks,
            m => m.Op == "route");
        // PlotInPixels takes the points as scene pixels, so the route values can be read off
        // directly.
        var route = WidgetScene.Build(new WidgetFrame("GPS Path", Plot: [[0, 0], [10, 20], [30, 40]], PlotInPixels: true,
            Width: 100, Height: 100)).Marks.Single(m => m.Op == "route");
        // After the leading value comes the first point. Then the middle point (10, 20) acts as a
        // control toward the midpoint (20, 30) between it and the last point, and the route ends
        // at the last point (30, 40).
        Assert.Equal([2, 0, 0, 10, 20, 20, 30, 30, 40], route.P);
        // The circle style draws a colour without a #RRGGBB triple in white.
        Assert.Contains(WidgetScene.Build(new WidgetFrame("GPS Path", "Circle", Color: "White", Plot: [[0, 0], [10, 20], [30, 40]],
            Marker: [10, 20], PlotInPixels: true, Width: 100, Height: 100)).Marks, m => m.Op == "route" && m.Color.StartsWith("#FFFFFF"));
    }

    [Fact]
    public void Image_is_fitted_and_centred_with_clamped_opacity()
    {
        // A 400 × 200 image fitted into 100 × 100 scales by 0.25 to 100 × 50 and is centred at y =
        // (100 − 50) / 2 = 25. The opacity of 3 is clamped to 1.
        var image = WidgetScene.Build(new WidgetFrame("Image", ImageWidth: 400, ImageHeight: 200, ImageOpacity: 3,
            Width: 100, Height: 100)).Marks.Single();
        Assert.Equal([0, 25, 100, 50, 1], image.P);
        // A NaN image size draws nothing.
        Assert.Empty(WidgetScene.Build(new WidgetFrame("Image", ImageWidth: double.NaN, ImageHeight: 1)).Marks);
    }

    /// <summary>
    /// Slide-up in and fade out, each 0.3 s, on a 2 s caption. The offset eases from 0.06 to 0.03
    /// halfway through the slide and reaches 0 after it. At 0.075 s before the end, alpha is 0.075
    /// / 0.3 = 0.25.
    /// </summary>
    [Theory]
    [InlineData(0, 1.0, 0.06)]
    [InlineData(0.15, 1.0, 0.03)]
    [InlineData(1, 1.0, 0.0)]
    [InlineData(1.925, 0.25, 0.0)]
    public void Text_animation_slides_in_and_fades_out_over_time(double elapsed, double alpha, double offset)
    {
        var pose = new TextAnimation("slide-up", "fade").Pose(elapsed, 2 - elapsed, 2);
        Assert.Equal(alpha, pose.Alpha, 9);
        Assert.Equal(offset, pose.Offset, 9);
    }

    [Fact]
    public void Text_animation_ramps_fit_half_a_short_caption_and_pulse_dims()
    {
        // A 0.4 s caption fits only half of itself into each ramp. The 0.3 s fade therefore
        // shrinks to 0.2 s, and 0.1 s in gives alpha 0.5.
        Assert.Equal(0.5, TextAnimation.Evaluate("fade", "none", "none", 0.3, 0.1, 0.3, 0.4).Alpha, 9);
        Assert.Equal(0.6, TextAnimation.Evaluate("none", "none", "pulse", 0.3, 0.5, 1.5, 2).Alpha, 9);
        // With replaces only the named phase, so the result equals a record built with that phase
        // set.
        Assert.Equal(new TextAnimation(Loop: "pulse"), new TextAnimation().With(TextAnimationPhase.Loop, "pulse"));
    }

    /// <summary>
    /// The clip runs from 10 to 12 s with slide in and fade out. Before the clip, opacity is 0. At
    /// 0.15 s in, the 0.3 s ramp is halfway, giving 0.5. At 0.075 s before the end the ramp is at t
    /// = 0.25, and 0.15625 = 3t² − 2t³, an eased fade rather than the linear 0.25. At the clip end
    /// opacity is 0 again. Scale stays 1 and X stays 0 throughout.
    /// </summary>
    [Theory]
    [InlineData(1.0, 0.0, 1.0, 0.0)]
    [InlineData(10.15, 0.5, 1.0, 0.09)]
    [InlineData(11.925, 0.15625, 1.0, 0.0)]
    [InlineData(12.0, 0.0, 1.0, 0.0)]
    public void Widget_animation_follows_kept_time(double time, double opacity, double scale, double y)
    {
        var state = WidgetAnimationEvaluator.Evaluate(new(new WidgetAnimation("slide", "fade"), time, 10, 12));
        Assert.Equal((opacity, scale, 0, y), (Math.Round(state.Opacity, 9), state.Scale, state.X, Math.Round(state.Y, 9)));
    }

    [Fact]
    public void Widget_animation_skips_cuts_and_shortens_ramps_on_short_clips()
    {
        var fade = new WidgetAnimation("fade", "none");
        // The cut 10.0-10.2 is not footage, so 10.35 is 0.15 s into the 0.3 s fade.
        Assert.Equal(0.5, WidgetAnimationEvaluator.Evaluate(new(fade, 10.35, 10, 12, Cuts: [new(10, 10.2)])).Opacity, 9);
        // 0.4 s kept with 0.3 s in and out: each ramp lasts 0.2 s.
        Assert.Equal(0.5, WidgetAnimationEvaluator.Evaluate(new(new WidgetAnimation("zoom", "zoom"), 10.1, 10, 10.4)).Opacity, 9);
        // A time outside the clip, with no effects set, yields the default state.
        Assert.Equal(new WidgetAnimationState(), WidgetAnimationEvaluator.Evaluate(new(new WidgetAnimation(), 99, 10, 12)));
    }

    /// <summary>
    /// An unknown effect, an unknown direction, a 0.05 s duration and a NaN duration are each
    /// refused. The 0.3 s rows show that this duration passes when everything else is valid.
    /// </summary>
    [Theory]
    [InlineData("spin", "up", 0.3)]
    [InlineData("fade", "sideways", 0.3)]
    [InlineData("fade", "up", 0.05)]
    [InlineData("fade", "up", double.NaN)]
    public void Widget_animation_rejects_unknown_settings(string effect, string direction, double duration) =>
        Assert.Throws<ArgumentException>(() => new WidgetAnimation(effect, InDirection: direction, InDuration: duration).Validate());
}
