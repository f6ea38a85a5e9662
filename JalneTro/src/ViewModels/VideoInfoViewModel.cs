/*
 * Holds one video's file and stream details for data binding through ViewModelBase notifications.
 * Every setter stores its value and notifies its own name. Setters behind a formatted text
 * (duration, file size, creation date, bit rate) also notify that derived property so its binding
 * recomputes. The formatted texts are computed from the raw values on each read, never stored.
 */
using Alvilix.ME.Common;
using System;
using System.Windows;
using JalneTro.Classes;


namespace JalneTro.ViewModels;

    internal class VideoInfoViewModel : ViewModelBase
    {
    #region Properties
    private string fileName;
    private TimeSpan duration;
    private DateTime dateCreated;
    private string filePath;
    private long fileSizeBytes;

    private string videoCodec;
    private long videoBitrate;
    private string videoPixelFormat;
    private string videoFramerate;
    private string videoResolution;


    private bool hasTelemetry;
    public string FileName
    {
        get => fileName;
        set
        {
            fileName = value;
            NotifyPropertyChanged(nameof(FileName));
        }
    }
    public string FilePath
    {
        get => filePath;
        set
        {
            filePath = value;
            NotifyPropertyChanged(nameof(FilePath));
        }
    }

    public TimeSpan Duration
    {
        get => duration;
        set
        {
            duration = value;
            NotifyPropertyChanged(nameof(Duration));
                // DurationText is derived from Duration, so it must be re-announced here or bound
                // text would keep showing the old value.
                NotifyPropertyChanged(nameof(DurationText));
            }
    }

    public long FileSizeBytes
    {
        get => fileSizeBytes;
        set
        {
            fileSizeBytes = value;
            NotifyPropertyChanged(nameof(FileSizeBytes));
            NotifyPropertyChanged(nameof(FileSizeText));
        }
    }

    public string DurationText => Backend.FormatTime(Duration.TotalSeconds, true);

    public string FileSizeText
    {
        get
        {
            double size = FileSizeBytes;

            // File sizes use 1024-based units with up to two decimals: 1,610,612,736 bytes shows
            // as 1.5 GB, 5,242,880 as 5 MB.
            if (size >= (1024.0 * 1024 * 1024))
                return $"{size / (1024.0 * 1024 * 1024):0.##} GB";

            if (size >= (1024.0 * 1024))
                return $"{size / (1024.0 * 1024):0.##} MB";

            // Anything under 1 MB, zero included, falls through to KB: 512 bytes shows as 0.5 KB,
            // 0 as 0 KB.
            return $"{size / 1024.0:0.##} KB";
        }
    }

    public string BitRateString
    {
        get
        {
            // Unlike file size, bit rate uses 1000-based units: 800,000 shows as 800 Kbps with no
            // decimals, 2,500,000 as 2.5 Mbps, and 999,999 rounds to 1000 Kbps.
            if (BitRate < 1000000)
                return $"{(double)BitRate / 1000:0} Kbps";
            else
                return $"{(double)BitRate / 1000000:0.##} Mbps";
        }
    }

    public string VideoCodec
    {
        get => videoCodec;
        set
        {
            videoCodec = value;
            NotifyPropertyChanged(nameof(VideoCodec));
        }
    }

    public DateTime DateCreated
    {
        get => dateCreated;
        set
        {
            dateCreated = value;
            NotifyPropertyChanged(nameof(DateCreated));
            NotifyPropertyChanged(nameof(CreationDateText));
        }
    }

    public string CreationDateText => DateCreated.ToString("MMM d, yyyy, HH:mm"); // e.g. "Sep 26, 2025, 15:52"

    public string Resolution
    {
        get => videoResolution;
        set
        {
            videoResolution = value;
            NotifyPropertyChanged(nameof(Resolution));
        }
    }

    public string FrameRate
    {
        get => videoFramerate;
        set
        {
            videoFramerate = value;
            NotifyPropertyChanged(nameof(FrameRate));
        }
    }

    public long BitRate
    {
        get => videoBitrate;
        set
        {
            videoBitrate = value;
            NotifyPropertyChanged(nameof(BitRate));
            NotifyPropertyChanged(nameof(BitRateString)); // keep UI in sync
        }
    }

    public string PixelFormat
    {
        get => videoPixelFormat;
        set
        {
            videoPixelFormat = value;
            NotifyPropertyChanged(nameof(PixelFormat));
        }
    }

    public bool HasTelemetry
    {
        get => hasTelemetry;
        set { hasTelemetry = value; NotifyPropertyChanged(nameof(HasTelemetry)); }
    }

    #endregion

    /// <summary>
    /// Fields keep their defaults until the setters fill them, so FileSizeText then reads 0 KB and
    /// BitRateString 0 Kbps.
    /// </summary>
    public VideoInfoViewModel() { }
}
