using System.Collections.Generic;

namespace JalneTro.Rendering;

/// <summary>
/// A platform-neutral drawing list. Pure and deterministic: a <see cref="WidgetFrame"/>
/// maps to exactly one mark list.
/// </summary>
public record Scene(double Width, double Height, List<Mark> Marks);
