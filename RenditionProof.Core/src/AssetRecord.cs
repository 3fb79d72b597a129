namespace RenditionProof.Core;

/// <summary>
/// One discovered file of the master or a rendition, filled in as the scan hashes, probes and
/// analyzes it.
/// </summary>
public sealed class AssetRecord
{
    public string SourceId { get; set; } = string.Empty;

    public string? Locale { get; set; }

    public bool IsMaster { get; set; }

    public string FullPath { get; set; } = string.Empty;

    public string RelativePath { get; set; } = string.Empty;

    public AssetKind Kind { get; set; }

    public long SizeBytes { get; set; }

    public string Sha256 { get; set; } = string.Empty;

    public MediaInfo? Media { get; set; }

    public string? ProbeError { get; set; }

    public AudioAnalysisRecord? AudioAnalysis { get; set; }

    public string? AudioAnalysisError { get; set; }

    public VoiceActivityResult? VoiceActivity { get; set; }

    public string? VoiceActivityError { get; set; }
}

public sealed class MediaInfo
{
    public double? DurationSeconds { get; set; }

    public List<MediaStreamInfo> Streams { get; set; } = [];
}

public sealed class MediaStreamInfo
{
    public string? CodecType { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    public string? FrameRate { get; set; }

    public string? Language { get; set; }
}

public sealed class ProbeResult
{
    public bool Success { get; set; }

    public MediaInfo? Media { get; set; }

    public string? Error { get; set; }
}

public sealed class AudioProxyResult
{
    public bool Success { get; set; }

    public string? Path { get; set; }

    public string? Error { get; set; }

    public bool CacheHit { get; set; }
}

public sealed class AudioAnalysisRecord
{
    public int SampleRate { get; set; }

    public int Channels { get; set; }

    public long Frames { get; set; }

    public double DurationSeconds { get; set; }

    public double PeakDbFs { get; set; }

    public long ClippedSampleCount { get; set; }

    public double ClippedSamplePercent { get; set; }

    public double MaxSilenceSeconds { get; set; }

    public double HeadSilenceSeconds { get; set; }

    public double TailSilenceSeconds { get; set; }

    public List<double> ChannelRmsDbFs { get; set; } = [];

    public double ChannelBalanceDb { get; set; }

    public string ProxyPath { get; set; } = string.Empty;

    public bool ProxyCacheHit { get; set; }
}

public sealed class VoiceActivityResult
{
    public string? ModelVersion { get; set; }

    public List<VoiceActivitySegment> Segments { get; set; } = [];
}

public sealed record VoiceActivitySegment(double StartSeconds, double EndSeconds, double Confidence);
