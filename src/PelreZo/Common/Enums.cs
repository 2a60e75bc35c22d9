using System.Text.Json.Serialization;

namespace PelreZo.Common
{
    public enum AgentMode
    {
        Integrated = 0,
        Signalr = 1,
        Polling = 2,
    }

    public enum ArchitectureType
    {
        Unknown = 0,
        x86 = 1,
        x64 = 2,
        Arm32 = 3,
        Arm64 = 4
    }

    /// <summary>
    /// Serialized by name through JsonStringEnumConverter, so renaming a member changes the JSON
    /// text while renumbering does not.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AudioFileNormalization
    {
        Off = 0,
        /// <summary>
        /// Dynamics & Volumn.  Suitable for Music.  High Dynamic Range
        /// </summary>
        Music = 1,
        /// <summary>
        /// Limited Range.  Suitable for broadcast radio/TV 
        /// </summary>
        Broadcast = 2,
        /// <summary>
        /// Reduced Range. Suitable for voice/podcasts
        /// </summary>
        Voice = 3,
    }
    
    /// <summary>
    /// Members after Off take implicit values 1 to 3, so inserting one shifts any value stored as a
    /// number; JSON uses the names.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AudioNormalizationMode
    {
        Off = 0,
        NightMode,
        Cinema,
        Standard
    }

    public enum CreditsFrameType
    {
        PureBlack = 0,
        BlackWithCredits = 1,
        Other = 2
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum FileCompleteAction
    {
        KeepOriginal = 0,
        DeleteFile = 1,
        DeleteFolder = 2,
    }

    public enum FileTypeMode
    {
        Custom = 0,
        Video = 1,
        Audio = 2,
        Image = 3,
        ComicBook = 4,
        AudioBook = 5,
        EBook = 6,
        /// <summary>
        /// Any sits at 99, apart from the media types, which leaves room for more types without
        /// renumbering it.
        /// </summary>
        Any = 99
    }

    public enum FilesSortBy
    {
        /// <summary>
        /// Numbering starts at 1, so a default or zero value matches no sort order.
        /// </summary>
        Size = 1,
        SizeDesc = 2,
        Savings = 3,
        SavingsDesc = 4,
        Time = 5,
        TimeDesc = 6
    }

    public enum FlowFieldType
    {
        String = 0,
        Number = 1,
        Boolean = 2, 
        Directory = 3,
        Select = 4,
        OutputPath = 5,
        Slider = 6,
        /// <summary>
        /// NumberPercent is 31 rather than 7; the numeric value is what gets stored, so it must
        /// stay as it is.
        /// </summary>
        NumberPercent = 31
    }

    
    public enum FlowType
    {
        Standard = 0,
        Failure = 1,
        SubFlow = 2,
        FileDrop = 3
    }

    
    public enum HttpMethod
    {
        Get = 0,
        Post = 1,
        Put = 2,
        Delete = 3
    }

    public enum KeyDataType
    {
        /// <summary>
        /// Zero is not defined here, so a default instance holds no named member.
        /// </summary>
        MetaInfo = 1
    }

    /// <summary>
    /// Bit flags indicating which PelreZo features are licensed for use
    /// </summary>
    [Flags]
    public enum LicenseFlags
    {
        /// <summary>
        /// Each member is a single bit, so several licences combine with bitwise OR; zero means no
        /// bit is set and cannot be tested with HasFlag.
        /// </summary>
        NotLicensed = 0,
        ExternalDatabase = 1,
        AutoUpdates = 2,
        Dashboards = 4,
        Revisions = 8,
        Tasks = 16,
        Webhooks = 32,
        ProcessingOrder = 64,
        Enterprise = 128,
        FileServer = 256,
        UserSecurity = 512,
        SingleSignOn = 1024,
        AccessControl = 2048,
        Auditing = 4096,
        Reporting = 8192,
        /// <summary>
        /// The next feature must take 32768; reusing a lower power of two would make two features
        /// indistinguishable.
        /// </summary>
        FileDrop = 16384
    }

    public enum LicenseStatus
    {
        /// <summary>
        /// Unlicensed is negative and Revoked is 4, skipping 3, so code must not assume a
        /// contiguous range or use the values as indexes.
        /// </summary>
        Unlicensed = -1,
        Invalid = 0,
        Valid = 1,
        Expired = 2,
        Revoked = 4
    }
    
    public enum MatchRange
    {
        Any = 0,
        GreaterThan = 1,
        LessThan = 2,
        Between = 3,
        NotBetween = 4,
        After = 5,
        Before = 6
    }

    public enum OperatingSystemType
    {
        Unknown = 0,
        Windows = 1,
        Linux = 2,
        Mac = 3,
        Docker = 4,
        FreeBsd = 5
    }

    public enum ProcessingLibraries
    {
        All = 0,
        Only = 1,
        AllExcept = 2
    }

    public enum ProcessingOrder
    {
        AsFound = 0,
        Random = 1,
        SmallestFirst = 2,
        LargestFirst = 3,
        NewestFirst = 4,
        OldestFirst = 5,
        Alphabetical = 6
    }

    public enum ProcessingPriority
    {
        /// <summary>
        /// Priorities are signed and centred on Normal at zero, so comparisons of the underlying
        /// value order them from lowest to highest.
        /// </summary>
        Lowest = -10,
        Low = -5,
        Normal = 0,
        High = 5,
        Highest = 10
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ResizeMode
    {
        Off = 0,
        Fill = 1,
        Contain = 2,
        Cover = 3,
        Pad = 4,
        Min = 5,
        Max = 6
    }

    public enum SecurityMode
    {
        Off = 0,
        Local = 1,
        OpenIdConnect = 2
    }

    public enum StatisticType
    {
        RunningTotals = 1,
        Heatmap = 2,
        StorageSaved = 3,
        Average = 4
    }

    /// <summary>
    /// Shares its member names with SubtitleType but not the Flags attribute; a single value is
    /// chosen here, never combined.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SubtitleDefaultTrack
    {
        /// <summary>
        /// No track is set as default
        /// </summary>
        None = 0,
        /// <summary>
        /// The first track is set as default
        /// </summary>
        First = 1,
        /// <summary>
        /// The first forced track is set as default
        /// </summary>
        Forced = 2
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SubtitleMode
    {
        Copy = 0,
        Process = 1,
        Remove = 2
    }

    /// <summary>
    /// Flags enum representing the types of subtitle tracks.
    /// </summary>
    [Flags]
    public enum SubtitleType
    {
        /// <summary>
        /// Standard subtitle track
        /// </summary>
        Standard = 1,
        
        /// <summary>
        /// Forced subtitle track, usually burned-in to a video or image
        /// </summary>
        Forced = 2,
        
        /// <summary>
        /// Subtitle track designed for the deaf or hard-of-hearing
        /// </summary>
        Sdh = 4,
    }

    public enum TaskType
    {
        Schedule = 0,
        FileAdded = 1,
        FileProcessing = 2,
        FileProcessed = 3,
        FileProcessSuccess = 4,
        /// <summary>
        /// Server update events start at 100, keeping them apart from the per-file events below.
        /// </summary>
        FileProcessFailed = 5,

        /// <summary>
        /// When a new PelreZo Update is available,
        /// {variable.msg} is the new version update available
        /// </summary>
        PelreZoServerUpdateAvailable = 100,
        /// <summary>
        /// When a FileFlow Server Update process is starting
        /// {variable.msg} is the version being updated to
        /// </summary>
        PelreZoServerUpdating = 101
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum VIdeoLargerFileStrategy
    {
        Accept = 0,
        TargetBitrate = 1,
        RemuxVideo= 2,
        KeepOriginal = 3,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum VideoBitrateMode
    {
        Fixed = 0,
        TotalSize = 1
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum VideoEncodingMethod
    {
        Quality = 0,
        Bitrate = 1,
        Optimized = 2,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum VideoLookupMethod
    {
        None = 0,
        Movie = 1,
        TVShow = 2
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum VideoOptimizeMode
    {
        Balanced = 0,
        FastScan = 1,
        Thorough = 2
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum VideoOptimizeQuality
    {
        Acceptable = 0,
        Fair = 1,
        Good = 2,
        Excellent = 3,
        Lossless = 4,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum VideoResolution
    {
        Automatic = 0,
        Sd = 1,
        Hd720p = 2,
        FullHd1080p = 3,
        Qhd1440p = 4,
        Uhd4k = 5
    }
    
}
