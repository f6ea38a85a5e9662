/*
 * Immutable value pairing a highlight kind and source time with display text and a strength.
 */
using System;

namespace JalneTro.Models;

public sealed record TelemetryHighlight(TelemetryHighlightKind Kind, TimeSpan SourceTime, string Label, string Description, Double Strength);
