/*
 * Backs the export dialog. It builds the list of output formats once, in the constructor, and adds
 * the alpha-capable formats only when the matching ExportCapabilities flag is set. It then selects
 * the first entry. The SelectedOutput setter refuses options whose IsEnabled is false, which
 * depends on the signed-in plan. It also raises change notifications for the description, chroma
 * and hint properties derived from it. The file-name and folder setters reject empty input by
 * throwing a binding validation exception.
 */
using Alvilix.ME.Common;
using Avalonia.Data;
using Avalonia.Media.Imaging;
using ReactiveUI;
using JalneTro.Accounts;
using JalneTro.Classes;
using JalneTro.Exporter;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;

namespace JalneTro.ViewModels
{
    internal class ExportDialogViewModel : ViewModelBase  
    {
        string selectedFolder;
        string exportFileName;
        string newFileName;
        string duration;
        string errMsg;
        /// <summary>
        /// Holds either null or an option whose IsEnabled was not false when it was set; the setter
        /// enforces this.
        /// </summary>
        ExportTypeOption selectedOutput;

        public ObservableCollection<ExportTypeOption> OutputTypes { get; } = new();

        public ExportDialogViewModel()
        {
            // The order of adds is the order shown. Four entries are added unconditionally (this
            // one, chroma, overlay + matte and project), so the list has between four and eight
            // items.
            OutputTypes.Add(new ExportTypeOption(
                ExportOutputKind.VideoWithWidgets,
                "Video with widgets",
                "Finished MP4 containing the edited video, audio and telemetry widgets."));
            // The PNG sequence and the PNG-compressed MOV share one capability flag, so either
            // both appear or neither does.
            if (ExportCapabilities.SupportsPng)
            {
                OutputTypes.Add(new ExportTypeOption(
                    ExportOutputKind.TransparentPngSequence,
                    "PNG image sequence",
                    "Lossless full video frames with telemetry widgets. Creates one PNG per edited frame."));
                OutputTypes.Add(new ExportTypeOption(
                    ExportOutputKind.TransparentMov,
                    "Transparent MOV (PNG)",
                    "Recommended single-file alpha export with lossless PNG-compressed frames."));
            }

            if (ExportCapabilities.SupportsWebMAlpha)
            {
                OutputTypes.Add(new ExportTypeOption(
                    ExportOutputKind.TransparentWebM,
                    "Transparent WebM",
                    "Compact VP9 alpha video. Verify compatibility with the destination editor."));
            }

            if (ExportCapabilities.SupportsProRes4444)
            {
                OutputTypes.Add(new ExportTypeOption(
                    ExportOutputKind.ProRes4444,
                    "ProRes 4444",
                    "High-end editing format with alpha. Excellent quality and very large files."));
            }
            OutputTypes.Add(new ExportTypeOption(
                ExportOutputKind.ChromaOverlay,
                "Chroma overlay",
                "Telemetry-only MP4 on a keyable color background."));
            OutputTypes.Add(new ExportTypeOption(
                ExportOutputKind.OverlayWithAlphaMatte,
                "Overlay + alpha matte",
                "Two compatible MP4 files: the color overlay and a grayscale transparency matte."));
            OutputTypes.Add(new ExportTypeOption(
                ExportOutputKind.ProjectPackage,
                "JalneTro project",
                "Reusable project data for reopening and re-exporting later."));
            // Assigned through the setter, not the field, so the derived properties get notified.
            // Index 0 is always VideoWithWidgets, which IsEnabled always accepts, so this initial
            // selection never gets rejected.
            SelectedOutput = OutputTypes[0];
        }

        public ExportTypeOption SelectedOutput
        {
            get => selectedOutput;
            set
            {
                // A disabled option is ignored without any notification, so the previous selection
                // stays. Null passes this check (null?.IsEnabled is null, not false), and the
                // derived properties then fall back to their defaults.
                if (value?.IsEnabled == false) return;
                selectedOutput = value;
                NotifyPropertyChanged();
                // These three properties have no setters of their own and are computed from
                // SelectedOutput, so they must be raised here or bound views would keep showing
                // stale values.
                NotifyPropertyChanged(nameof(OutputDescription));
                NotifyPropertyChanged(nameof(ShowChromaColor));
                NotifyPropertyChanged(nameof(ExportHint));
            }
        }

        public string OutputDescription => SelectedOutput?.Description ?? string.Empty;
        public string ChromaColor { get; set; } = "#00FF00";
        /// <summary>
        /// True only for ChromaOverlay, including when SelectedOutput is null (then false).
        /// </summary>
        public bool ShowChromaColor => SelectedOutput?.Kind == ExportOutputKind.ChromaOverlay;

        /// <summary>
        /// Kinds not listed, and a null selection, fall to the default arm, "Ready to export."
        /// </summary>
        public string ExportHint => SelectedOutput?.Kind switch
        {
            ExportOutputKind.TransparentPngSequence => "A new folder will contain one composited PNG for every edited video frame.",
            ExportOutputKind.OverlayWithAlphaMatte => "Two synchronized MP4 files will be created.",
            ExportOutputKind.ProjectPackage => "Saves editing data and portable image assets; source videos remain referenced.",
            _ => "Ready to export."
        };
        /// <summary>
        /// Unlike NewFileName and SelectedFolder, this accepts null or empty values without
        /// validation.
        /// </summary>
        public string ExportFileName
        {
            get => exportFileName;
            set
            {
                exportFileName = value;
                NotifyPropertyChanged(nameof(ExportFileName));
            }
        }
        public string NewFileName
        {
            get => newFileName;
            set
            {
                // Throwing in the setter turns the message into a binding validation error. The
                // backing field keeps its old value and no change notification fires.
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
                // Same rule as NewFileName: null or empty is refused before the field changes.
                if (string.IsNullOrEmpty(value))
                    throw new DataValidationException("This field is required");
                selectedFolder = value;
                NotifyPropertyChanged(nameof(SelectedFolder));
            }
        }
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
    /// <summary>
    /// A record, so two options with equal Kind, Name and Description compare equal.
    /// </summary>
    internal sealed record ExportTypeOption(ExportOutputKind Kind, string Name, string Description)
    {
        /// <summary>
        /// Evaluated on every read against the current account grant. For example, without the
        /// "export.advanced" permission, only VideoWithWidgets and ProjectPackage are selectable,
        /// and the setter above ignores the rest.
        /// </summary>
        public bool IsEnabled =>
            Kind is ExportOutputKind.VideoWithWidgets or ExportOutputKind.ProjectPackage ||
            PlanAccess.Has(CloudAccountClient.Current.CurrentGrant, "export.advanced");

        /// <summary>
        /// Lets list controls without an item template display the option's Name.
        /// </summary>
        public override string ToString() => Name;
    }
}
