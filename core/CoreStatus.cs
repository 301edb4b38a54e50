namespace Kerosine.Core;

/// <summary>A failure as the core reports it; Kind is an <c>err_*</c> key without the prefix.</summary>
public sealed class CoreError
{
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class CoreException : Exception
{
    public string Kind { get; }

    public CoreException(CoreError error) : this(error.Kind, error.Message) { }

    public CoreException(string kind, string message) : base(message) => Kind = kind;
}

/// <summary>The tunnel as the core sees it. A new instance is the blank, disconnected status.</summary>
public sealed class CoreStatus
{
    /// <summary>"connecting", "connected", "reconnecting", "disconnecting", "error"; anything else is disconnected.</summary>
    public string State { get; set; } = "disconnected";
    public CoreError? Error { get; set; }
    public CoreStats Stats { get; set; } = new();
    public long LatencyMs { get; set; }
}

/// <summary>Cumulative counters in bytes since the tunnel started.</summary>
public sealed class CoreStats
{
    public bool Running { get; set; }
    public long ProxyUpload { get; set; }
    public long ProxyDownload { get; set; }
    public long DirectUpload { get; set; }
    public long DirectDownload { get; set; }
    public long UptimeMs { get; set; }
}
