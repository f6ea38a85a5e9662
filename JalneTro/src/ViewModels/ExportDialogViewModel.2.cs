/*
 * Backs the export dialog. It builds the list of output formats, adding the encoder-dependent ones
 * only when ExportCapabilities reports support, and then selects the first entry. Choosing a
 * format that the current account plan does not allow is ignored. A successful choice re-raises
 * the dependent description, hint and chroma-colour visibility. The file name and folder setters
 * throw DataValidationException on empty input, which Avalonia bindings show as a validation error
 * instead of storing the value.
 */
using Avalonia.Data;
using Avalonia.Media.Imaging;
using Newtonsoft.Json;
using JalneTro.Classes;
using System.Collections.ObjectModel;
using JalneTro.Exporter;

namespace JalneTro.ViewModels;

/// <summary>
/// One selectable export format. ToString returns Name, so list controls display the name when no
/// template is given.
/// </summary>
internal sealed record ExportTypeOption(ExportOutputKind Kind, string Name, string Description)
{
    /// <summary>
    /// Evaluated on every read against the current account grant. Video with widgets and the
    /// project package are always allowed. Every other kind needs the "export.advanced" permission.
    /// </summary>
    public bool IsEnabled => Kind == ExportOutputKind.VideoWithWidgets ||
                             Kind == ExportOutputKind.ProjectPackage ||
                             JalneTro.Accounts.PlanAccess.Has(Classes.CloudAccountClient.Current.CurrentGrant, "export.advanced");
    public override string ToString() => Name;
}

internal class ExportDialogViewModel : ViewModelBase
{
    public ObservableCollection<ExportTypeOption> OutputTypes { get; } = [];
    string selectedFolder;
    string exportFileName;
    string newFileName;
    string duration;
    string errMsg;
    ExportTypeOption selectedOutput;

    public ExportDialogViewModel()
    {
        OutputTypes.Add(new(ExportOutputKind.VideoWithWidgets,
                            "Video with widgets",
                            "Finished MP4 containing the edited video, audio and telemetry widgets."));
        // The PNG sequence and the transparent MOV are only offered when PNG encoding is
        // available.
        if (ExportCapabilities.SupportsPng)
        {
            OutputTypes.Add(new(ExportOutputKind.TransparentPngSequence,
                                "PNG image sequence",
                                "Lossless full video frames with telemetry widgets. Creates one PNG per edited frame."));
            OutputTypes.Add(new(ExportOutputKind.TransparentMov,
                                "Transparent MOV (PNG)",
                                "Recommended single-file alpha export with lossless PNG-compressed frames."));
        }
        if (ExportCapabilities.SupportsWebMAlpha)
        {
            OutputTypes.Add(new(ExportOutputKind.TransparentWebM,
                                "Transparent WebM",
                                "Compact VP9 alpha video. Verify compatibility with the destination editor."));
        }
        if (ExportCapabilities.SupportsProRes4444)
        {
            OutputTypes.Add(new(ExportOutputKind.ProRes4444,
                                "ProRes 4444",
                                "High-end editing format with alpha. Excellent quality and very large files."));
        }
        OutputTypes.Add(new(ExportOutputKind.ChromaOverlay,
                            "Chroma overlay",
                            "Telemetry-only MP4 on a keyable color background."));
        OutputTypes.Add(new(ExportOutputKind.OverlayWithAlphaMatte,
                            "Overlay + alpha matte",
                            "Two compatible MP4 files: the color overlay and a grayscale transparency matte."));
        OutputTypes.Add(new(ExportOutputKind.ProjectPackage,
                            "JalneTro project",
                            "Reusable project data for reopening and re-exporting later."));
        // The first entry is always Video with widgets, which IsEnabled always allows, so this
        // initial selection is never rejected.
        SelectedOutput = OutputTypes[0];
    }

    public ExportTypeOption SelectedOutput
    {
        get => selectedOutput;
        set
        {
            // A null value passes this check and clears the selection. A disabled option returns
            // early, which keeps the previous selection and raises no notification.
            if (value?.IsEnabled == false)
                return;

            selectedOutput = value;
            NotifyPropertyChanged(nameof(SelectedOutput));
            // OutputDescription, ShowChromaColor and ExportHint are computed from SelectedOutput,
            // so they must be re-raised here or bound views would show stale values.
            NotifyPropertyChanged(nameof(OutputDescription));
            NotifyPropertyChanged(nameof(ShowChromaColor));
            NotifyPropertyChanged(nameof(ExportHint));
        }
    }

    public string OutputDescription => SelectedOutput?.Description ?? string.Empty;
    public bool ShowChromaColor => SelectedOutput?.Kind == ExportOutputKind.ChromaOverlay;
    /// <summary>
    /// A null selection yields a null Kind, which falls to the default "Ready to export." text, as
    /// do the formats not listed.
    /// </summary>
    public string ExportHint => SelectedOutput?.Kind switch
    {
        ExportOutputKind.TransparentPngSequence => "A new folder will contain one composited PNG for every edited video frame.",
        ExportOutputKind.OverlayWithAlphaMatte => "Two synchronized MP4 files will be created.",
        ExportOutputKind.ProjectPackage => "Saves editing data and portable image assets; source videos remain referenced.",
        _ => "Ready to export."
    };

    public string ExportFileName
    {
        get => exportFileName;
        set
        {
            exportFileName = value;
            NotifyPropertyChanged(nameof(ExportFileName));
        }
    }

    /// <summary>
    /// Plain auto-property: changes made in code raise no notification, so bound views only see
    /// values set through the binding itself.
    /// </summary>
    public string ChromaColor { get; set; } = "#00FF00";

    public string NewFileName
    {
        get => newFileName;
        set
        {
            // The throw happens before assignment, so the last valid name stays stored.
            if (string.IsNullOrEmpty(value))
                throw new DataValidationException("This field is required");

            newFileName = value;
            NotifyPropertyChanged(nameof(NewFileName));
        }
    }

    public string SelectedFolder
    {
        get => selectedFolder;
        set
        {
            // Same rule as NewFileName: an empty folder is rejected and the previous folder is
            // kept.
            if (string.IsNullOrEmpty(value))
                throw new DataValidationException("This field is required");

            selectedFolder = value;
            NotifyPropertyChanged(nameof(SelectedFolder));
        }
    }

    /// <summary>
    /// A display string only; it is stored as given without parsing or validation.
    /// </summary>
    public string Duration
    {
        get => duration;
        set
        {
            duration = value;
            NotifyPropertyChanged(nameof(Duration));
        }
    }

    public string ErrorMessage
    {
        get => errMsg;
        set
        {
            errMsg = value;
            NotifyPropertyChanged(nameof(ErrorMessage));
        }
    }
}
