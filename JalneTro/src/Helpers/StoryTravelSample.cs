/*
 * Pairs a time with a speed as one immutable value.
 */
namespace JalneTro.Helpers;

internal readonly record struct StoryTravelSample(double Time, double Speed);
