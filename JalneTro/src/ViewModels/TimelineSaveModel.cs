using JalneTro.Models;
using JalneTro.Rendering;

namespace JalneTro.ViewModels;

/// <summary>
/// Данные для сохранения проекта
/// </summary>
public class TimelineSaveModel
{
    /// <summary>
    /// Null means no story plan was active when the project was saved.
    /// </summary>
    public StoryPlan? ActiveStoryPlan { get; set; }
    /// <summary>
    /// Lists start empty, so a saved file that lacks these keys loads with empty lists rather than
    /// null.
    /// </summary>
    public List<TrackSaveModel> Tracks { get; set; } = new();
    public TimeSpan Playhead { get; set; } // Сохраняем позицию плей-хэда
    public List<Segment> VideoCutSegments { get; set; } = new();
    /// <summary>
    /// Есть ли переходы между клипами при склейке видео.
    /// </summary>
    public List<CutTransition> CutTransitions { get; set; } = [];

    public TimeSpan TotalDuration { get; set; } // Сохраняем общую длину
    public bool InitialTotalDurationSet { get; set; } // Флаг, что расчет длительности завершен
    /// <summary>
    /// Both histories are stored with the project, so undo and redo still work after reloading.
    /// </summary>
    public List<TimelineSnapshot> UndoHistory { get; set; } = new(); // История для Undo
    public List<TimelineSnapshot> RedoHistory { get; set; } = new(); // История для Redo
    // Сохраняем план времени (настройки матрицы), чтобы он подтянулся при загрузке
    public TelemetrySpeedPlan? ActiveSpeedPlan { get; set; }
}

public class TrackSaveModel
{
    public string Name { get; set; } = "";
    public List<ClipSaveModel> Clips { get; set; } = new();
    public bool IsBaseVideo { get; set; }
    public double Height { get; set; }
}

public class ClipSaveModel
{
    public string Name { get; set; } = "";
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public TimeSpan Duration { get; set; }
    public TimeSpan MaxDuration { get; set; }
    /// <summary>
    /// Clips saved without a colour load as white.
    /// </summary>
    public string ColorHex { get; set; } = "#FFFFFF";
    public ClipAudioSettings? Audio { get; set; }
    public string? WidgetId { get; set; }
    public VideoEffectSettings? VideoEffect { get; set; } = null;
    public bool IsSelected { get; set; }
    public TimeSpan OriginalDuration { get; set; }
    /// <summary>
    /// Nullable, unlike SourceDuration, so a missing source start stays distinct from zero.
    /// </summary>
    public TimeSpan? SourceStart { get; set; } 
    public TimeSpan SourceDuration { get; set; }
}
