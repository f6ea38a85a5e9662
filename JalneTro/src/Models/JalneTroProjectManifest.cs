using System;
using System.Collections.Generic;
using JalneTro.ViewModels;
using Alvilix.Models;
using Alvilix.ME.Common;

namespace JalneTro.Models;

/// <summary>
/// Serializable representation of a full JalneTro edit.
/// </summary>
public sealed class JalneTroProjectManifest
{
    /// <summary>
    /// Set to 1 for new manifests so a loader can tell which layout it is reading.
    /// </summary>
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// The JalneTro release that saved this file.
    /// </summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// Not initialised here, so the default DateTime applies until the saver sets it.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    public int VideoRotationDegrees { get; set; }

    public string PrimaryVideoPath { get; set; } = string.Empty;

    /// <summary>
    /// Collections start empty rather than null, so a new manifest can be enumerated without
    /// checks.
    /// </summary>
    public List<string> SourceVideoPaths { get; set; } = new();

    public TimelineSaveModel Timeline { get; set; } = new();

    /// <summary>
    /// Widget settings of the edit.
    /// </summary>
    public List<WidgetConfig> Widgets { get; set; } = new();

    public MeasurementSystem MeasurementSystem { get; set; }

    public bool ShowHighlightMarkers { get; set; }

    /// <summary>
    /// GPX of the ride and the drone flight SRT. On save the package entry names, on load the
    /// extracted files; empty when nothing was bundled.
    /// </summary>
    public string TelemetryPath { get; set; } = string.Empty;

    public double TelemetryOffsetSeconds { get; set; }

    public string FlightTelemetryPath { get; set; } = string.Empty;

    public VideoFraming Framing { get; set; }
}
