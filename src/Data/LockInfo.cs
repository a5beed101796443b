/*
 * Holds one row of the app_locks table as LockService reads it: the owner's user, machine and
 * session, plus UTC timestamps. The derived properties compare the row with the current process's
 * session and environment. Idle measures the time since the last heartbeat.
 */
using System;

namespace EstimationHelper.Data;

/// <summary>app_locks の1行分のロック情報。</summary>
public sealed class LockInfo
{
    public string Resource { get; init; } = string.Empty;
    public string User { get; init; } = string.Empty;
    public string Machine { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    /// <summary>
    /// When LockService cannot parse a stored timestamp it gets DateTime.MinValue, which makes Idle
    /// enormous.
    /// </summary>
    public DateTime AcquiredAtUtc { get; init; }
    public DateTime HeartbeatAtUtc { get; init; }

    /// <summary>このセッションが保持しているロックか。</summary>
    public bool IsMine => SessionId == LockService.SessionId;

    /// <summary>同じ端末・同じユーザーの別セッションが保持しているロックか。</summary>
    public bool IsSameComputer
        => !IsMine
           && string.Equals(Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
           && string.Equals(User, Environment.UserName, StringComparison.OrdinalIgnoreCase);

    /// <summary>最後のハートビートからの経過時間。</summary>
    public TimeSpan Idle => DateTime.UtcNow - HeartbeatAtUtc;

    public string Owner => User + " (" + Machine + ")";

    public string Describe() => $"{Owner}  開始 {AcquiredAtUtc.ToLocalTime():yyyy/MM/dd HH:mm}";
}
