namespace Alvilix.Metrics;

/// <summary>
/// Estimated speeds within a gap between two recorded GPS samples.
/// Start and End are recordable seconds. Per-frame values are obtained by
/// piecewise-linear interpolation over <see cref="Speeds"/>.
/// </summary>
public sealed record EstimatedSpeedGap(
	double Start,
	double End,
	double[] Speeds)
{
	public const double MaximumSeconds = 5.0;

	internal bool IsValid =>
		double.IsFinite(Start) &&
		double.IsFinite(End) &&
		End > Start &&
		(End - Start) <= MaximumSeconds &&
		Speeds is { Length: >= 3 and <= 24 } &&
		Speeds.All(static speed => double.IsFinite(speed) && speed is >= 0 and <= 400);

	/// <summary>
	/// Piecewise-linearly interpolated speed (km/hr) at a recordable second.
	/// </summary>
	internal double SpeedAt(double seconds)
	{
		var position = (seconds - Start) / (End - Start) * (Speeds.Length - 1);
		// Clamping makes seconds == End use the last pair with fraction 1, yielding the last
		// speed. Example: 4 speeds over 2–4 s, at 3 s position is 1.5.
		var leftIndex = Math.Min((int)position, Speeds.Length - 2);

		return Speeds[leftIndex] +
			(Speeds[leftIndex + 1] - Speeds[leftIndex]) * (position - leftIndex);
	}
}
