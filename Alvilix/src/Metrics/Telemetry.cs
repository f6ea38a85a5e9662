/*
 * Holds the telemetry track for one video as a process-wide singleton and turns a playback
 * position into current speed, altitude and heading. SetupTelemetryAsync finds a .gpx file named
 * after the video and reads the origin and sync offset from a JSON file at the same base path.
 * LoadGPX then parses the track, smooths altitude and loads cached speed estimates. During
 * playback, Compute is called once per frame or ComputeAt is called to seek; both map video time
 * to track time by adding EffectiveSyncOffset and reuse a cached sample index. Reset must run
 * before another video is set up, since setup does nothing while a track is loaded.
 */
using System.Globalization;
using Alvilix.MP4Reader;

namespace Alvilix.Metrics;

public sealed class Telemetry
{
    private string currentGPXFile;
    private string currentVideoFile;
    private List<KLV> telemetry;
    private GpxParser parser;
    private double? _totalDistance;
    private double? _maxSpeed;
    private double? _maxAltitude;
    private double? _minAltitude;
    private TimeSpan? _currentTime;
    internal bool UsesEmbeddedMediaClock => useEmbeddedMediaClock;
    private int _currentTelemetryIndex;
    private bool useEmbeddedMediaClock;
    private EstimatedSpeedFile estimatedSpeed;
    public TelemetryOrigin Origin { get; set; }
    public TimeSpan SyncOffset { get; private set; }
    /// <summary>
    /// The offset applies only to these origins, the imported tracks (GPX, FIT, Strava) among them.
    /// Embedded and None always use zero.
    /// </summary>
    public TimeSpan EffectiveSyncOffset => Origin is TelemetryOrigin.GoPro
        or TelemetryOrigin.Dji or TelemetryOrigin.DjiEnhanced or TelemetryOrigin.Gpx
        or TelemetryOrigin.Fit or TelemetryOrigin.Strava
        ? SyncOffset
        : TimeSpan.Zero;

    /// <summary>
    /// The offset is limited to seven days either way. It is applied under the shared lock because
    /// the speed-estimate cache is keyed on the offset and must be reloaded. Clearing the current
    /// time and index makes the next lookup start from the new offset with a fresh binary search.
    /// The event is raised after the lock is released.
    /// </summary>
    public void SetSyncOffset(TimeSpan offset)
    {
        if (offset.Duration() > TimeSpan.FromDays(7))
            throw new ArgumentOutOfRangeException(nameof(offset));
        lock (instancelock)
        {
            SyncOffset = offset;
            LoadSpeedEstimates();
            _currentTime = null;
            _currentTelemetryIndex = 0;
        }
        OnStaticValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Inverse of the lookup in UpdateCurrentPoint: track time is the video position plus the
    /// offset, so a sample's video time is its track time minus the offset.
    /// </summary>
    public TimeSpan GetVideoTime(KLV point) => PointTime(point) - EffectiveSyncOffset;

    public TimeSpan GetVideoTime(DateTime timestamp)
    {
        // An exact timestamp match is searched for only on the media clock, so that the sample's
        // own media time can be used.
        KLV sample = useEmbeddedMediaClock
            ? telemetry?.Find(sample => sample.Time == timestamp)
            : null;
        if (sample == null)
        {
            // Without a match, the result is measured from the first sample. If there is no track
            // or the first sample has no time, the difference is zero and the result is just minus
            // the offset.
            var firstTimestamp = telemetry?.FirstOrDefault()?.Time;
            return timestamp - (firstTimestamp ?? timestamp) - EffectiveSyncOffset;
        }
        return GetVideoTime(sample);
    }

    private TimeSpan PointTime(int index) => PointTime(telemetry[index]);

    /// <summary>
    /// On the media clock, a sample's time is its MediaTime in seconds. Otherwise it is the
    /// wall-clock distance from the first sample, so a sample at 10:00:05 after a first sample at
    /// 10:00:00 gives 5 s. A sample with no time counts as zero.
    /// </summary>
    private TimeSpan PointTime(KLV point) => useEmbeddedMediaClock && point.MediaTime is { } mediaTime
        ? TimeSpan.FromSeconds(mediaTime)
        : (point.Time ?? telemetry[0].Time ?? DateTime.MinValue) - (telemetry[0].Time ?? DateTime.MinValue);

    public event EventHandler OnStaticValuesChanged;

    public static Telemetry Instance
    {
        get
        {
            // Double-checked creation under the shared lock, so concurrent first calls build only
            // one instance.
            if (instance == null)
                lock (instancelock)
                    if (instance == null)
                        instance = new Telemetry();
            return instance;
        }
    }

    public List<KLV> TelemetryData => telemetry;

    public TimeSpan VideoDuration {get; set;}
    public DateTime VideoCreationTime { get; set; }

    public TimeSpan? FrameTime { get; set; }
    public bool HasTelemetry => telemetry != null && telemetry.Count > 0;

    public double? CurrentSpeed { get; private set; }
    public double? CurrentAltitude { get; private set; }
    public double? CurrentHeading { get; private set; }

    public double? MaxAltitude
    {
        get
        {
            if (parser != null)
            {
                // The extremes are read from the parser once and cached until Reset. Without a
                // parser, 0 is returned and nothing is cached.
                if (!_maxAltitude.HasValue) _maxAltitude = parser.GetMaxAltitude();
                return _maxAltitude.Value;
            }
            return 0;
        }
    }

    public double? MinAltitude
    {
        get
        {
            if (parser != null)
            {
                if (!_minAltitude.HasValue) _minAltitude = parser.GetMinAltitude();
                return _minAltitude.Value;
            }
            return 0;
        }
    }

    public double MaxSpeed
    {
        get
        {
            if (parser != null)
            {
                // Embedded speed samples, when present, take precedence over the parser's maximum.
                // Either value is rounded to one decimal, so 12.34 becomes 12.3. LoadGPX clears
                // this cache for each new track.
                if (!_maxSpeed.HasValue)
                    _maxSpeed = embeddedSpeeds.Length == 0
                        ? Math.Round(parser.GetMaxSpeed(), 1)
                        : Math.Round(embeddedSpeeds.Max(point => point.Speed), 1);
                return _maxSpeed.Value;
            }
            return 0;
        }
    }

    public double TotalDistance
    {
        get
        {
            if (parser != null)
            {
                if(!_totalDistance.HasValue)_totalDistance = parser.GetTotalDinstance();
                return _totalDistance.Value;
            }
            return 0;
        }
    }

    /// <summary>
    /// Combines the date part of VideoCreationTime with the first sample's time of day down to
    /// milliseconds. It gives midnight when that sample has no time and MinValue when there is no
    /// track.
    /// </summary>
    private DateTime GetStartTime => telemetry != null && telemetry.Count > 0
        ? new DateTime(
            VideoCreationTime.Year,
            VideoCreationTime.Month,
            VideoCreationTime.Day,
            telemetry.First()?.Time?.TimeOfDay.Hours ?? 0,
            telemetry.First()?.Time?.TimeOfDay.Minutes ?? 0,
            telemetry.First()?.Time?.TimeOfDay.Seconds ?? 0,
            telemetry.First()?.Time?.TimeOfDay.Milliseconds ?? 0
            )
        : DateTime.MinValue;

    private TimeSpan? CurrentTime 
    { 
        get {
            // Position on the track timeline, not the video timeline. It starts lazily at the
            // offset, which corresponds to video position zero.
            if (_currentTime.HasValue) return _currentTime.Value;
            _currentTime = EffectiveSyncOffset;
            return _currentTime.Value;
        }
        set
        {
            _currentTime = value;
        } 
    }

    private async Task<TelemetryOrigin> GetGpxOrgin(string filePath)
    {
        // The offset is cleared first, so a missing, unreadable or out-of-range value leaves zero.
        SyncOffset = TimeSpan.Zero;
        try
        {
            if (File.Exists(filePath))
            {
                const string telemetryOrigin = nameof(TelemetryOrigin);
                var json = await File.ReadAllTextAsync(filePath);
                var node = System.Text.Json.Nodes.JsonNode.Parse(json)?.AsObject();
                // The offset is parsed with the invariant culture and is accepted only when it is
                // finite and within seven days.
                if (double.TryParse(
                    node?["TelemetryOffsetSeconds"]?.ToString(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var offsetSeconds) && double.IsFinite(offsetSeconds)
                    && Math.Abs(offsetSeconds) <= TimeSpan.FromDays(7).TotalSeconds)
                    SyncOffset = TimeSpan.FromSeconds(offsetSeconds);
                // A missing origin key, a missing file or any parse failure all fall back to
                // Embedded.
                return node != null && node[telemetryOrigin] != null
                    ? Enum.Parse<TelemetryOrigin>(node[telemetryOrigin].ToString())
                    : TelemetryOrigin.Embedded;
            }
        }
        catch
        {

        }
        return TelemetryOrigin.Embedded;
    }

    public async Task SetupTelemetryAsync(string resxBasePath, string videoFilePath)
    {
        // Runs only while no track is loaded. For "ride.mp4" it looks for "ride.gpx" under the
        // base path and reads settings from "ride" with no extension.
        if (File.Exists(videoFilePath) && telemetry == null)
        {
            var video = new FileInfo(videoFilePath);
            var videoFileNameWithoutExtension = video.Name.Remove(
                video.Name.LastIndexOf("."), video.Extension.Length
                );
            var gpxFile = Path.Combine(resxBasePath, videoFileNameWithoutExtension) + ".gpx";
            if (File.Exists(gpxFile))
            {
                var origin = await GetGpxOrgin(Path.Combine(resxBasePath, videoFileNameWithoutExtension));
                currentGPXFile = gpxFile;
                currentVideoFile = videoFilePath;
                Origin = origin;
                LoadGPX();
                // An empty parse result marks the origin as None so that the imported-track offset
                // no longer applies.
                if (!HasTelemetry) Origin = TelemetryOrigin.None;
                CurrentTime = EffectiveSyncOffset;
            }
        }
    }

    public void Compute()
    {
        lock (instancelock)
        {
            // Needs FrameTime set. Each call shows the point at the current time, then advances
            // the time by one frame, for example 1/30 s at 30 fps.
            if (telemetry != null && FrameTime != null)
            {
                UpdateCurrentPoint(CurrentTime ?? EffectiveSyncOffset);
                CurrentTime = CurrentTime + FrameTime;
            }
        }
    }

    public void ComputeAt(TimeSpan videoPosition)
    {
        lock (instancelock)
        {
            if (telemetry == null || telemetry.Count == 0) return;
            // Absolute seek: the video position is shifted onto the track timeline before the
            // lookup.
            var target = videoPosition + EffectiveSyncOffset;
            UpdateCurrentPoint(target);
            CurrentTime = target;
        }
    }

    private void UpdateCurrentPoint(TimeSpan targetTime)
    {
        if (telemetry == null || telemetry.Count == 0) return;
        // On the media clock, positions before the first sample or after the last show only
        // embedded speed, which may itself be null there, and clear the other values.
        if (useEmbeddedMediaClock && (targetTime < PointTime(0)
            || targetTime > PointTime(telemetry.Count - 1)))
        {
            CurrentSpeed = embeddedSpeeds.Length == 0 ? null : EmbeddedSpeedAt(targetTime.TotalSeconds);
            CurrentAltitude = null;
            CurrentHeading = null;
            IsCurrentSpeedEstimated = false;
            return;
        }
        // Sequential playback only ever moves forward, so a linear step is cheap. A jump
        // backwards, or a stale index past the end, falls back to binary search.
        if (_currentTelemetryIndex >= telemetry.Count || PointTime(_currentTelemetryIndex) > targetTime)
            _currentTelemetryIndex = FindTelemetryIndex(targetTime);
        else
            while (_currentTelemetryIndex < telemetry.Count - 1 && PointTime(_currentTelemetryIndex) < targetTime) _currentTelemetryIndex++;

        var point = telemetry[_currentTelemetryIndex];
        // On the media clock, the index lands on the first sample at or after the target. Speed is
        // taken from the sample before it, so a value holds until the next sample arrives.
        var previous = useEmbeddedMediaClock && _currentTelemetryIndex > 0
            && PointTime(_currentTelemetryIndex) > targetTime
            ? telemetry[_currentTelemetryIndex - 1]
            : point;
        CurrentSpeed = embeddedSpeeds.Length == 0
            ? previous.GroundSpeed
            : EmbeddedSpeedAt(targetTime.TotalSeconds);
        // Estimated gaps are keyed on video time, so the offset is removed. Inside a gap the
        // estimate overwrites the speed set just above.
        ApplyEstimatedSpeed((targetTime - EffectiveSyncOffset).TotalSeconds);
        CurrentAltitude = point.Alt;
        CurrentHeading = CalculateHeading(_currentTelemetryIndex);
    }

    /// <summary>
    /// Needs a non-empty array sorted by Time. It returns the speed of the last sample at or before
    /// the time. With times 0, 1, 2 and time 1.5, middle 1 moves low to 1, middle 2 moves high to
    /// 1, and speed[1] is returned. Rounding middle upwards keeps low = middle from looping
    /// forever.
    /// </summary>
    private double? EmbeddedSpeedAt(double time)
    {
        if (time < embeddedSpeeds[0].Time || time > embeddedSpeeds[^1].Time)
            return null;
        var low = 0;
        var high = embeddedSpeeds.Length - 1;
        while (low < high)
        {
            var middle = low + (high - low + 1) / 2;
            if (embeddedSpeeds[middle].Time <= time)
                low = middle;
            else
                high = middle - 1;
        }
        return embeddedSpeeds[low].Speed;
    }

    private double? CalculateHeading(int currentIndex)
    {
        if (telemetry == null || currentIndex <= 0 || currentIndex >= telemetry.Count)
            return null;

        var currentPoint = telemetry[currentIndex];
        var previousIndex = currentIndex - 1;

        // Earlier samples with identical coordinates are skipped, so a stopped rider keeps the
        // bearing of the last real movement instead of getting 0.
        while (previousIndex >= 0 && telemetry[previousIndex].Lat == currentPoint.Lat && telemetry[previousIndex].Lon == currentPoint.Lon)
            previousIndex--;

        if (previousIndex < 0)
            return null;

        var prevPoint = telemetry[previousIndex];

        var prevLat = prevPoint.Lat * Math.PI / 180;
        var currLat = currentPoint.Lat * Math.PI / 180;
        var deltaLon = (currentPoint.Lon - prevPoint.Lon) * Math.PI / 180;

        // Initial great-circle bearing from the previous distinct point. Atan2 gives -180 to 180
        // degrees, and the shift maps, for example, -90 to 270 (due west).
        var y = Math.Sin(deltaLon) * Math.Cos(currLat);
        var x = Math.Cos(prevLat) * Math.Sin(currLat) - Math.Sin(prevLat) * Math.Cos(currLat) * Math.Cos(deltaLon);

        var heading = Math.Atan2(y, x) * 180 / Math.PI;
        return (heading + 360) % 360;
    }

    /// <summary>
    /// Lower-bound search: returns the first index whose time is at or after the target, or the
    /// last index when every sample is earlier. With times 0, 1, 2 and target 1.5 it returns 2. It
    /// assumes ascending sample times.
    /// </summary>
    private int FindTelemetryIndex(TimeSpan targetTime)
    {
        if (telemetry == null || telemetry.Count == 0) return 0;

        int left = 0;
        int right = telemetry.Count - 1;

        while (left < right)
        {
            int mid = left + (right - left) / 2;
            var midTime = PointTime(mid);
            if (midTime < targetTime)
                left = mid + 1;
            else
                right = mid;
        }

        return left;
    }

    public void ResetTiming(TimeSpan? time)
    {
        // A null position means the start of the video. The index is found by binary search so the
        // next Compute needs no stepping.
        CurrentTime = (time ?? TimeSpan.Zero) + EffectiveSyncOffset;
        _currentTelemetryIndex = FindTelemetryIndex(CurrentTime.Value);
    }

    public void Reset()
    {
        // Clears every piece of per-video state, including the loaded track, which lets
        // SetupTelemetryAsync load the next video.
        _currentTime = null;
        SyncOffset = TimeSpan.Zero;
        _totalDistance = null;
        _maxAltitude = null;
        _minAltitude = null;
        _maxSpeed = null;
        _currentTelemetryIndex = 0;
        CurrentSpeed = null;
        CurrentAltitude = null;
        estimatedSpeed = null;
        embeddedSpeeds = [];
        useEmbeddedMediaClock = false;
        IsCurrentSpeedEstimated = false;
        currentVideoFile = null;
        currentGPXFile = null;
        CurrentHeading = null;
        parser = null;
        telemetry = null;
        Origin = TelemetryOrigin.None;
    }

    public void LoadGPX()
    {
        // The embedded reader is passed as a fallback only for the Embedded origin. The path is
        // captured in a local so the delegate does not depend on later field changes.
        string embeddedVideoPath = Origin == TelemetryOrigin.Embedded ? currentVideoFile : null;
        parser = new GpxParser(
            currentGPXFile,
            true,
            fallbackTelemetryProvider: embeddedVideoPath == null
                ? null
                : () => MP4MetadataReader.ReadEmbeddedTelemetry(embeddedVideoPath));
        telemetry = parser.GetTelemetryData();
        embeddedSpeeds = parser.EmbeddedSpeedSamples;
        _maxSpeed = null;
        // The media clock is used only when every sample has a finite, non-negative MediaTime and
        // the times strictly increase. The linear step and both binary searches rely on this
        // ascending order.
        useEmbeddedMediaClock = Origin == TelemetryOrigin.Embedded
            && telemetry.Count > 0
            && telemetry.All(point => point.MediaTime is { } mediaTime && double.IsFinite(mediaTime) && mediaTime >= 0)
            && telemetry.Zip(telemetry.Skip(1)).All(pair => pair.First.MediaTime < pair.Second.MediaTime);
        _currentTelemetryIndex = 0;
        SmoothAltitude(telemetry, severity: 10);
        // Estimates are loaded after the track because the cache key includes the current file
        // paths and offset.
        LoadSpeedEstimates();
        OnStaticValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void SmoothAltitude(List<KLV> src, int severity = 1)
    {
        if (src == null || src.Count < 2 || severity < 1)
            return;
        // Prefix sums give each window average in constant time. They are taken from the raw
        // altitudes before any writes, so already-smoothed values never feed later windows.
        double[] prefix = new double[src.Count + 1];
        for (int i = 0; i < src.Count; i++)
        {
            prefix[i + 1] = prefix[i] + src[i].Alt;
        }
        // Index 0 is left unchanged. Each later sample becomes the mean of indexes i-severity
        // through i+severity-1, clipped to the list. With severity 10 and i = 3 that is indexes
        // 0..12, a count of 13.
        for (int i = 1; i < src.Count; i++)
        {
            int left = Math.Max(0, i - severity);
            int right = Math.Min(src.Count, i + severity);
            int count = right - left;
            src[i].Alt = (prefix[right] - prefix[left]) / count;
        }
    }
    public bool IsCurrentSpeedEstimated { get; private set; }
    public int EstimatedSpeedGapCount => estimatedSpeed?.Gaps.Length ?? 0;

    private (double Time, double Speed)[] embeddedSpeeds = [];
    /// <summary>
    /// Serialized as the JSON speed-estimate cache. The file sizes, write ticks and offset identify
    /// the inputs the gaps were computed for.
    /// </summary>
    private sealed record EstimatedSpeedFile(
        long VideoBytes,
        long VideoWriteTicks,
        long GpsBytes,
        long GpsWriteTicks,
        double Offset,
        EstimatedSpeedGap[] Gaps)
    {
        internal bool Matches(SpeedEnhancementSource source) =>
            VideoBytes == source.VideoBytes && VideoWriteTicks == source.VideoWriteTicks &&
            GpsBytes == source.GpsBytes && GpsWriteTicks == source.GpsWriteTicks &&
            Offset == source.Offset;
    }

    public SpeedEnhancementSource GetSpeedEnhancementSource() =>
        SpeedEnhancementSource.Read(currentVideoFile, currentGPXFile, EffectiveSyncOffset.TotalSeconds);

    public bool SetSpeedEstimates(SpeedEnhancementSource source, EstimatedSpeedGap[] gaps)
    {
        lock (instancelock)
        {
            // Gaps computed for a source that no longer equals the current one are refused, so a
            // stale background result cannot replace the live estimates.
            if (source != GetSpeedEnhancementSource())
                return false;
            // An empty result removes the cache file rather than storing an empty list.
            if (gaps.Length == 0)
            {
                File.Delete(source.CachePath);
                estimatedSpeed = null;
                IsCurrentSpeedEstimated = false;
                return true;
            }

            var file = new EstimatedSpeedFile(
                source.VideoBytes,
                source.VideoWriteTicks,
                source.GpsBytes,
                source.GpsWriteTicks,
                source.Offset,
                gaps);
            // The cache is written to a uniquely named temporary file and then moved over the
            // cache path, so readers never see a half-written file. The finally block removes the
            // temporary file when the move did not happen.
            var temporaryPath = source.CachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(file));
                File.Move(temporaryPath, source.CachePath, true);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            estimatedSpeed = file;
            return true;
        }
    }

    private void LoadSpeedEstimates()
    {
        // Estimates are cleared first, so any early return or caught failure leaves none.
        estimatedSpeed = null;
        IsCurrentSpeedEstimated = false;
        try
        {
            var source = GetSpeedEnhancementSource();
            // Cache files larger than 4 << 20 bytes (4 MiB) are ignored.
            if (source == null || !File.Exists(source.CachePath) ||
                new FileInfo(source.CachePath).Length > 4 << 20)
                return;
            using var stream = File.OpenRead(source.CachePath);
            var file = System.Text.Json.JsonSerializer.Deserialize<EstimatedSpeedFile>(stream);
            // A file is accepted only when it matches the current source, every gap is valid, and
            // the gaps are sorted without overlap. ApplyEstimatedSpeed's binary search depends on
            // that order.
            if (file?.Gaps != null && file.Matches(source) &&
                file.Gaps.All(gap => gap?.IsValid == true) &&
                file.Gaps.Zip(file.Gaps.Skip(1)).All(pair => pair.First.End <= pair.Second.Start))
                estimatedSpeed = file;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                              System.Text.Json.JsonException or ArgumentException)
        {
        }
    }

    private void ApplyEstimatedSpeed(double seconds)
    {
        IsCurrentSpeedEstimated = false;
        var gaps = estimatedSpeed?.Gaps;
        if (gaps == null) return;
        var low = 0;
        var high = gaps.Length;
        // Finds the first gap whose End is after the time, then checks that it starts before the
        // time. With gaps 10–20 and 30–40, a time of 15 is estimated and a time of 25 is not.
        while (low < high)
        {
            var value = low + (high - low) / 2;
            if (gaps[value].End <= seconds)
                low = value + 1;
            else
                high = value;
        }
        if (low < gaps.Length && gaps[low].Start < seconds)
        {
            CurrentSpeed = gaps[low].SpeedAt(seconds);
            IsCurrentSpeedEstimated = true;
        }
    }

    /// <summary>
    /// One static lock guards both singleton creation and the instance's playback and estimate
    /// state.
    /// </summary>
    private static readonly object instancelock = new object();
    private static Telemetry instance = null;

}
