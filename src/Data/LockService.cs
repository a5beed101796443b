/*
 * Implements advisory locks as rows in app_locks, one row per resource string, because Write
 * upserts on resource. TryAcquire checks and writes inside one serializable transaction and
 * records each success in the in-memory _held set. Heartbeat then refreshes heartbeat_at for every
 * resource in that set. Release and ReleaseAll remove entries from both the set and the table.
 * Get, GetAll and GetEstimateLocks drop rows whose heartbeat is older than StaleAfter, while
 * PeekEstimate returns the raw row. SQLite errors are swallowed: TryAcquire then reports success,
 * and the read methods return null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

/// <summary>
/// 編集の排他制御 (アドバイザリロック)。
///
/// app_locks テーブルにロックを記録し、ハートビートが <see cref="StaleAfter"/> の間
/// 更新されなければ失効扱いにする。ロックは対象単位に分かれている:
/// <para>• "estimate:{id}" — 見積単位の編集ロック</para>
/// <para>• "master" — マスタの編集</para>
/// <para>• "options" — オプション設定の編集</para>
///
/// 保持しているリソースはすべて <see cref="Heartbeat"/> が延長するので、
/// 画面が開いている間はロックが切れない。
/// </summary>
public static class LockService
{
    /// <summary>このアプリの起動セッション識別子 (再起動すると変わる)。</summary>
    public static readonly string SessionId = Guid.NewGuid().ToString("N");

    /// <summary>失効閾値。この時間ハートビートの更新が無ければ孤立ロックとみなす。</summary>
    public static TimeSpan StaleAfter { get; set; } = TimeSpan.FromMinutes(5);

    public const string MasterResource = "master";
    public const string OptionsResource = "options";

    /// <summary>
    /// GetEstimateLocks strips this same "estimate:" prefix to recover the id, so the two must
    /// agree; for example, 42 becomes "estimate:42".
    /// </summary>
    public static string EstimateResource(long estimateId) => $"estimate:{estimateId}";

    /// <summary>
    /// Resources this process believes it owns. Only Heartbeat refreshes these rows, so a resource
    /// missing from this set will go stale. It is always accessed under a lock on itself.
    /// </summary>
    private static readonly HashSet<string> _held = new(StringComparer.Ordinal);

    /// <summary>
    /// Now and ParseUtc share this format with second precision. A stored string in any other
    /// format parses to DateTime.MinValue.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    // ===================================================================
    // 取得・解放
    // ===================================================================

    /// <summary>
    /// <paramref name="resource"/> のロックを取得する。他セッションのロックが失効していれば奪取する。
    /// </summary>
    public static bool TryAcquire(string resource, out LockInfo? heldBy)
    {
        heldBy = null;
        try
        {
            using SqliteConnection conn = Database.OpenConnection();
            using SqliteTransaction tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            // The read and the later write use the same serializable transaction, so the check and
            // the takeover happen in one step.
            LockInfo? existing = Read(conn, tx, resource);
            // Acquisition proceeds when there is no row, when the row is this session's own (which
            // resets acquired_at), or when it is stale. For example, a heartbeat 6 minutes old
            // with StaleAfter at 5 minutes counts as stale and is overwritten.
            if (existing != null && !existing.IsMine && !IsStale(existing))
            {
                heldBy = existing;
                return false;
            }
            Write(conn, tx, resource);
            tx.Commit();
            // The resource is added only after the commit succeeds, so Heartbeat never extends a
            // row that was not written.
            lock (_held) _held.Add(resource);
            return true;
        }
        catch (SqliteException)
        {
            // If the error occurs before the commit, the caller gets true with heldBy null, but
            // the resource is not in _held.
            return true; // ロック用のテーブル操作は失敗より継続を優先
        }
    }

    public static void Release(string resource)
    {
        // Removing from _held first stops heartbeats even if the DELETE fails, so the row will go
        // stale after StaleAfter.
        lock (_held) _held.Remove(resource);
        try
        {
            using SqliteConnection conn = Database.OpenConnection();
            using SqliteCommand cmd = conn.CreateCommand();
            // The session filter keeps this from deleting a row that another session has since
            // taken over.
            cmd.CommandText = "DELETE FROM app_locks WHERE resource=$r AND session_id=$s";
            cmd.Parameters.AddWithValue("$r", resource);
            cmd.Parameters.AddWithValue("$s", SessionId);
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException) { }
    }

    /// <summary>ロックを強制的に外す。相手のセッション状況は問わない。</summary>
    public static bool ForceRelease(string resource)
    {
        lock (_held) _held.Remove(resource);
        try
        {
            using SqliteConnection conn = Database.OpenConnection();
            using SqliteCommand cmd = conn.CreateCommand();
            // There is no session filter, so another session's row is deleted too. That session's
            // later heartbeats match no row and do not recreate it.
            cmd.CommandText = "DELETE FROM app_locks WHERE resource=$r";
            cmd.Parameters.AddWithValue("$r", resource);
            // Returns true only if a row existed; it returns false when there is no row or on an
            // error.
            return cmd.ExecuteNonQuery() > 0;
        }
        catch (SqliteException) { return false; }
    }

    public static bool ForceReleaseEstimate(long estimateId) => ForceRelease(EstimateResource(estimateId));

    /// <summary>状態表示用に覗く (所有者は変えない、失効判定もしない)。</summary>
    public static LockInfo? PeekEstimate(long estimateId)
    {
        try
        {
            using SqliteConnection conn = Database.OpenConnection();
            // Reads without a transaction and without the stale check, so an expired owner is
            // still returned.
            return Read(conn, null, EstimateResource(estimateId));
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>このセッションが保持している全ロックを解放する（アプリ終了時）。</summary>
    public static void ReleaseAll()
    {
        string[] keys;
        // The snapshot and clear happen under the lock, and the deletes run afterwards.
        lock (_held) { keys = _held.ToArray(); _held.Clear(); }
        foreach (string k in keys) Release(k);
    }

    /// <summary>
    /// 保持中の全ロックのハートビートを延長する。
    /// heartbeat_at だけ動かし acquired_at は触らない。
    /// </summary>
    public static void Heartbeat()
    {
        string[] keys;
        // The copy lets database work run without holding the lock. A resource released meanwhile
        // just gets an UPDATE that matches nothing.
        lock (_held) { keys = _held.ToArray(); }
        // This must be called more often than StaleAfter, or other sessions may take over the
        // locks.
        if (keys.Length == 0) return;
        try
        {
            using SqliteConnection conn = Database.OpenConnection();
            foreach (string k in keys)
            {
                using SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE app_locks SET heartbeat_at=$h WHERE resource=$r AND session_id=$s";
                cmd.Parameters.AddWithValue("$h", Now());
                cmd.Parameters.AddWithValue("$r", k);
                // The session filter means a lock already taken over is not extended.
                cmd.Parameters.AddWithValue("$s", SessionId);
                cmd.ExecuteNonQuery();
            }
        }
        catch (SqliteException) { }
    }

    // ===================================================================
    // 汎用プリミティブ (どのリソースでも使える)
    // ===================================================================

    /// <summary>リソースの現在のロック情報。未取得・失効は <c>null</c>。</summary>
    public static LockInfo? Get(string resource)
    {
        try
        {
            using SqliteConnection conn = Database.OpenConnection();
            LockInfo? info = Read(conn, null, resource);
            // A stale row is reported as absent, the same as a missing one.
            return info == null || IsStale(info) ? null : info;
        }
        catch (SqliteException) { return null; }
    }

    /// <summary><see cref="TryAcquire(string, out LockInfo?)"/> の見積用ラッパ。</summary>
    public static bool TryAcquireEstimate(long estimateId, out LockInfo? heldBy)
        => TryAcquire(EstimateResource(estimateId), out heldBy);

    /// <summary><see cref="Release(string)"/> の見積用ラッパ。</summary>
    public static void ReleaseEstimate(long estimateId) => Release(EstimateResource(estimateId));

    /// <summary><see cref="Get(string)"/> の見積用ラッパ。</summary>
    public static LockInfo? GetEstimate(long estimateId) => Get(EstimateResource(estimateId));

    /// <summary>有効な見積ロックを resource の estimate_id で引けるマップにして返す。</summary>
    public static Dictionary<long, LockInfo> GetEstimateLocks()
    {
        var map = new Dictionary<long, LockInfo>();
        foreach (LockInfo info in GetAll())
        {
            // Resources with a non-numeric suffix after the prefix are skipped.
            if (info.Resource.StartsWith("estimate:", StringComparison.Ordinal)
                && long.TryParse(info.Resource.AsSpan("estimate:".Length), out long id))
                map[id] = info;
        }
        return map;
    }

    /// <summary>有効な全ロック (失効したものは除く)。</summary>
    public static List<LockInfo> GetAll()
    {
        var list = new List<LockInfo>();
        try
        {
            using SqliteConnection conn = Database.OpenConnection();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT resource, owner_user, owner_machine, session_id, acquired_at, heartbeat_at FROM app_locks";
            using SqliteDataReader r = cmd.ExecuteReader();
            // An error partway through reading is caught, so the list may be partial.
            while (r.Read())
            {
                LockInfo info = FromReader(r);
                if (!IsStale(info)) list.Add(info);
            }
        }
        catch (SqliteException) { }
        return list;
    }

    // ===================================================================
    // 内部
    // ===================================================================

    private static bool IsStale(LockInfo info)
        => DateTime.UtcNow - info.HeartbeatAtUtc > StaleAfter;

    /// <summary>
    /// tx may be null for reads outside a transaction. Because resource is the upsert key, at most
    /// one row is read.
    /// </summary>
    private static LockInfo? Read(SqliteConnection conn, SqliteTransaction? tx, string resource)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT resource, owner_user, owner_machine, session_id, acquired_at, heartbeat_at
            FROM app_locks WHERE resource=$r
            """;
        cmd.Parameters.AddWithValue("$r", resource);
        using SqliteDataReader r = cmd.ExecuteReader();
        return r.Read() ? FromReader(r) : null;
    }

    /// <summary>
    /// The upsert replaces every column, including acquired_at, so a takeover or re-acquire
    /// restarts the acquisition time.
    /// </summary>
    private static void Write(SqliteConnection conn, SqliteTransaction? tx, string resource)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO app_locks (resource, owner_user, owner_machine, session_id, acquired_at, heartbeat_at)
            VALUES ($r, $u, $m, $s, $a, $h)
            ON CONFLICT(resource) DO UPDATE SET
                owner_user=$u, owner_machine=$m, session_id=$s, acquired_at=$a, heartbeat_at=$h
            """;
        string now = Now();
        cmd.Parameters.AddWithValue("$r", resource);
        cmd.Parameters.AddWithValue("$u", Environment.UserName);
        cmd.Parameters.AddWithValue("$m", Environment.MachineName);
        cmd.Parameters.AddWithValue("$s", SessionId);
        cmd.Parameters.AddWithValue("$a", now);
        cmd.Parameters.AddWithValue("$h", now);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Column positions must match the column order in both SELECT statements.
    /// </summary>
    private static LockInfo FromReader(SqliteDataReader r) => new()
    {
        Resource = r.GetString(0),
        User = r.GetString(1),
        Machine = r.GetString(2),
        SessionId = r.GetString(3),
        AcquiredAtUtc = ParseUtc(r.GetString(4)),
        HeartbeatAtUtc = ParseUtc(r.GetString(5)),
    };

    private static string Now() => DateTime.UtcNow.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unparseable text yields MinValue, which IsStale treats as expired, so such a row can be
    /// taken over.
    /// </summary>
    private static DateTime ParseUtc(string s)
        => DateTime.TryParseExact(s, TimeFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime result) ? result : DateTime.MinValue;
}
