namespace JalneTro.Rendering;

/// <summary>One drawing operation: an op name, its numeric parameters and its paint.</summary>
public record Mark(
    string Op,
    double[] P,
    string Color,
    string? Text = null,
    double Font = 0,
    string Align = "left",
    string? Gradient = null);
