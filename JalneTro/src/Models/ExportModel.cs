using Alvilix.ME.Common;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Alvilix.FF.Foundation;
using ReactiveUI;
using JalneTro.Helpers;
using JalneTro.ViewModels;

namespace JalneTro.Models
{
    /// <summary>
    /// Bindable state of one export job; the cancel and show-in-folder commands read its status and
    /// output path.
    /// </summary>
    public class ExportModel : ViewModelBase
    {

        private double _percentage;
        private ExportStatus _status;
        private string _statusMessage;
        private FileLauncherService launcherService = new FileLauncherService();

        public ExportModel()
        {
            // The cancel command is enabled only while the status is InProgress.
            CancelCommand = new DelegateCommand(x => CancelExport(), x => IsInProgress);
            // Always enabled; whether the file exists is left to the launcher service.
            ShowInFolderCommand = new DelegateCommand(x => launcherService.ShowInFolder(OutputPath), x => true);
        }

        /// <summary>
        /// Export identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Underlying export process identifier
        /// </summary>
        public int ProcessId { get; set; }
        
        /// <summary>
        /// Export status
        /// </summary>
        public ExportStatus Status
        {
            get => _status;
            set
            {
                // The setter raises no notification for Status itself, only for the properties
                // derived from it.
                _status = value;
                NotifyPropertyChanged(nameof(IsInProgress));
                NotifyPropertyChanged(nameof(IsFinished));
                NotifyPropertyChanged(nameof(IsFailed));
                NotifyPropertyChanged(nameof(StatusString));
                NotifyPropertyChanged(nameof(StatusColor));
                // CanCancel and CanShowInFolder depend on Status, so they must be re-notified here
                // or bound buttons keep a stale state.
                NotifyPropertyChanged(nameof(CanCancel));
                NotifyPropertyChanged(nameof(CanShowInFolder));
                NotifyPropertyChanged(nameof(CanShare));
            }
        }
        
        /// <summary>
        /// Export progress percentage
        /// </summary>
        public double Percentage
        {
            get => _percentage;
            set
            {
                // Clamps to 0..100, so 130 is stored as 100 and -5 as 0.
                var clampedValue = Math.Max(0, Math.Min(100, value));

                // A clamped value equal to the stored one raises no notifications.
                if (Math.Abs(_percentage - clampedValue) < double.Epsilon)
                {
                    return;
                }

                _percentage = clampedValue;
                NotifyPropertyChanged(nameof(Percentage));
                // These derived values depend only on Status, so re-notifying them here just makes
                // bindings read them again.
                NotifyPropertyChanged(nameof(CanCancel));
                NotifyPropertyChanged(nameof(CanShowInFolder));
                NotifyPropertyChanged(nameof(StatusColor));
            }
        }

        /// <summary>
        /// String representation of current export status
        /// </summary>
        public string StatusString => GetStatusString(Status);
        
        /// <summary>
        /// Color of current export status
        /// </summary>
        public string StatusColor => GetStatusColor(Status);
        
        /// <summary>
        /// Why the export failed, shown once it is no longer in progress
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyPropertyChanged(nameof(StatusMessage));
            }
        }

        /// <summary>
        /// Export display name
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Path to exported file
        /// </summary>
        public string OutputPath { get; set; }

        /// <summary>
        /// Gets a value indicating whether or not export process is in progress
        /// </summary>
        public bool IsInProgress => Status == ExportStatus.InProgress;

        /// <summary>
        /// Gets a value indicating whether or not export process is finished
        /// </summary>
        public bool IsFinished => Status == ExportStatus.Finished;

        /// <summary>
        /// Gets a value indicating whether or not export process is failed
        /// </summary>
        public bool IsFailed => Status == ExportStatus.Fail ||
                                Status == ExportStatus.Error;

        /// <summary>
        /// Gets a value indicating whether or not export process can be cancelled
        /// </summary>
        public bool CanCancel => IsInProgress;
        
        /// <summary>
        /// Gets a value indicating whether or not export result can be shown in filesystem
        /// </summary>
        public bool CanShowInFolder => IsFinished && File.Exists(OutputPath);

        /// <summary>
        /// Only a finished MP4 can be shared (DesktopSharingClient uploads MP4 files).
        /// </summary>
        public bool CanShare => IsFinished && File.Exists(OutputPath)
            && string.Equals(Path.GetExtension(OutputPath), ".mp4", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Cancels ongoing video export process
        /// </summary>
        public ICommand CancelCommand { get; set; }
        
        /// <summary>
        /// Shows export output file in OS file manager
        /// </summary>
        public ICommand ShowInFolderCommand { get; set; }

        /// <summary>
        /// Cancel ongoing export process
        /// </summary>
        public event EventHandler OnCancellationRequested;

        /// <summary>
        /// Request export cancellation
        /// </summary>
        private void CancelExport()
        {
            // Guards against a repeated request once the job has left InProgress.
            if (!IsInProgress)
                return;

            // Subscribers are told before the status changes, so they still see IsInProgress as
            // true.
            OnCancellationRequested?.Invoke(this, EventArgs.Empty);
            // The status becomes Cancelled whatever the handlers do, and this also disables the
            // cancel command.
            Status = ExportStatus.Cancelled;
        }

        /// <summary>
        /// Get string representation for given export status
        /// </summary>
        /// <param name="status">Enum value</param>
        /// <returns>String representation</returns>
        private string GetStatusString(ExportStatus status)
        {
            // Returned for any status not matched below.
            var statusString = "Unknown status";

            switch (status)
            {
                case ExportStatus.InProgress:
                    statusString = "In Progress";
                    break;
                case ExportStatus.Finished:
                    statusString = "Finished";
                    break;
                case ExportStatus.Error:
                case ExportStatus.Fail:
                    statusString = "Failed";
                    break;
                case ExportStatus.Cancelled:
                    statusString = "Cancelled";
                    break;
            }

            return statusString;
        }
        
        /// <summary>
        /// Get color for given export status
        /// </summary>
        /// <param name="status">Enum value</param>
        /// <returns>Hex color string</returns>
        private string GetStatusColor(ExportStatus status)
        {
            // Cancelled and unmatched statuses get this default color, the same as Finished.
            var statusString = "#17212B";

            switch (status)
            {
                case ExportStatus.InProgress:
                    statusString = "#1e4169";
                    break;
                case ExportStatus.Finished:
                    statusString = "#17212B";
                    break;
                case ExportStatus.Error:
                case ExportStatus.Fail:
                    statusString = "#401303";
                    break;
            }

            return statusString;
        }
    }
}
