/*
 * Tracks which SQLite file the app uses and opens connections to it. Each connection goes through
 * Connect, which, the first time a path is opened in this process, creates the folder, runs the
 * schema script and records the path in _prepared. Open changes the current path only after a
 * connection succeeds, SwitchTo adds checks and bookkeeping around Open, and WithDatabase swaps
 * the path for the length of one call. CurrentPath falls back to DefaultPath until a file is
 * chosen.
 */
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

/// <summary>
/// いま使っているデータファイル（SQLite）。
/// 新しいファイルは最初に開いたときに表を作る。
/// </summary>
public static class Database
{
    /// <summary>既定のデータファイル（LocalApplicationData\建築見積ヘルパー\estimation.db）。</summary>
    public static string DefaultPath => Path.Combine(AppPaths.DataFolder, "estimation.db");

    /// <summary>
    /// Null until Open or the first read of CurrentPath sets it.
    /// </summary>
    private static string? _currentPath;

    /// <summary>表を用意済みのファイル（起動中に一度だけ確かめる）。</summary>
    private static readonly HashSet<string> _prepared = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>いま使っているデータファイルのフルパス。</summary>
    public static string CurrentPath => _currentPath ??= DefaultPath;

    /// <summary>いまのデータファイルへの接続を開く（無ければ作り、表を用意する）。</summary>
    public static SqliteConnection OpenConnection() => Connect(CurrentPath);

    /// <summary>いま使うデータファイルを切り替える（新しいファイルなら表を作る）。</summary>
    public static void Open(string path)
    {
        // The full path is the key in _prepared, so relative and absolute forms of one file share
        // a single entry.
        string full = Path.GetFullPath(path);
        // Connecting first creates or prepares the file; if that throws, the current path is left
        // as it was.
        Connect(full).Dispose();
        _currentPath = full;
    }

    /// <summary>
    /// データベース接続の切り替え: 見積のデータファイルか確かめ、このセッションの使用中の印を外してから
    /// 切り替え、使ったファイルの一覧に載せる。読めないファイルなら何も変えずに例外。
    /// </summary>
    public static void SwitchTo(string path)
    {
        // Inspect throws for a file that is not app data before locks are released or the path
        // changes.
        BackupService.Inspect(path);
        LockService.ReleaseAll();
        Open(path);
        DatabaseRegistry.Add(path);
    }

    /// <summary>空のデータファイルを新しく作る（いまのファイルは切り替えない）。</summary>
    public static void CreateNew(string path)
    {
        // Refuses an existing file; without this check Connect would just open it.
        if (File.Exists(path))
            throw new IOException($"同じ名前のファイルが既にあります。\n{path}");
        Connect(Path.GetFullPath(path)).Dispose();
    }

    /// <summary>
    /// <paramref name="path"/> をいまのファイルにして <paramref name="func"/> を実行し、元のファイルに戻す。
    /// </summary>
    public static T WithDatabase<T>(string path, Func<T> func)
    {
        // Saves the field itself, not CurrentPath, so a null previous value brings back the
        // default fallback afterwards.
        string? previous = _currentPath;
        _currentPath = Path.GetFullPath(path);
        try
        {
            return func();
        }
        finally
        {
            _currentPath = previous;
        }
    }

    private static SqliteConnection Connect(string path)
    {
        bool prepared;
        // The lock covers only the set, so two threads could both run the schema once; CREATE ...
        // IF NOT EXISTS makes the repeat harmless.
        lock (_prepared) prepared = _prepared.Contains(path);
        if (!prepared) Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Pooling is off, so disposing a connection closes the file.
        var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        try
        {
            con.Open();
            if (!prepared)
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = Schema;
                cmd.ExecuteNonQuery();
                // The path is recorded only after the schema ran, so a failed run is tried again
                // on the next connect.
                lock (_prepared) _prepared.Add(path);
            }
        }
        catch
        {
            // On failure the connection is disposed before rethrowing, so callers never get a
            // half-opened one.
            con.Dispose();
            throw;
        }
        return con;
    }

    /// <summary>表の定義。金額・数量は REAL、真偽は 0/1 の INTEGER。</summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS estimate_nodes (
            id INTEGER PRIMARY KEY AUTOINCREMENT, parent_id INTEGER NULL,
            level INTEGER NOT NULL DEFAULT 1, sort_order INTEGER NOT NULL DEFAULT 0,
            name TEXT NOT NULL DEFAULT '', unit TEXT NOT NULL DEFAULT '',
            quantity REAL NOT NULL DEFAULT 0, estimate_unit_price REAL NOT NULL DEFAULT 0,
            actual_unit TEXT NOT NULL DEFAULT '', specification TEXT NOT NULL DEFAULT '',
            remarks TEXT NOT NULL DEFAULT '', execution_remarks TEXT NOT NULL DEFAULT '',
            tax_rate REAL NOT NULL DEFAULT 10,
            actual_quantity REAL NOT NULL DEFAULT 0, actual_unit_price REAL NOT NULL DEFAULT 0,
            estimate_id TEXT NULL, customer_id INTEGER NULL,
            issue_date TEXT NULL, delivery_date TEXT NULL, submission_date TEXT NULL, billing_date TEXT NULL,
            project_location TEXT NOT NULL DEFAULT '', memo TEXT NOT NULL DEFAULT '',
            cover_validity_date TEXT NULL, cover_remarks TEXT NOT NULL DEFAULT '',
            cover_validity_is_date INTEGER NOT NULL DEFAULT 0, cover_validity_text TEXT NOT NULL DEFAULT '',
            conditions_text TEXT NULL, skip_conditions_print INTEGER NOT NULL DEFAULT 0,
            link_source_id INTEGER NULL, link_fields INTEGER NOT NULL DEFAULT 0,
            is_hierarchy INTEGER NOT NULL DEFAULT 0, is_subtotal INTEGER NOT NULL DEFAULT 0,
            is_expense INTEGER NOT NULL DEFAULT 0, scale_by_quantity INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS ix_estimate_nodes_parent ON estimate_nodes (parent_id);
        CREATE INDEX IF NOT EXISTS ix_estimate_nodes_link ON estimate_nodes (link_source_id);
        CREATE TABLE IF NOT EXISTS m_customer (
            id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL DEFAULT '',
            postal_code TEXT NOT NULL DEFAULT '', address TEXT NOT NULL DEFAULT '', tel TEXT NOT NULL DEFAULT '',
            honorific TEXT NOT NULL DEFAULT '御中', remarks TEXT NOT NULL DEFAULT '', sort_order INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS m_material (
            id INTEGER PRIMARY KEY AUTOINCREMENT, code TEXT NOT NULL DEFAULT '',
            trade TEXT NOT NULL DEFAULT '', category TEXT NOT NULL DEFAULT '', name TEXT NOT NULL DEFAULT '',
            spec TEXT NOT NULL DEFAULT '', unit TEXT NOT NULL DEFAULT '', unit_price REAL NOT NULL DEFAULT 0,
            supplier TEXT NOT NULL DEFAULT '', remarks TEXT NOT NULL DEFAULT '', sort_order INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS m_unit_price (
            id INTEGER PRIMARY KEY AUTOINCREMENT, code TEXT NOT NULL DEFAULT '', name TEXT NOT NULL DEFAULT '',
            unit TEXT NOT NULL DEFAULT '', unit_price REAL NOT NULL DEFAULT 0,
            remarks TEXT NOT NULL DEFAULT '', sort_order INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS m_unit (
            id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL DEFAULT '',
            sort_order INTEGER NOT NULL DEFAULT 0, remarks TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS app_settings (key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE IF NOT EXISTS app_locks (
            resource TEXT PRIMARY KEY, owner_user TEXT NOT NULL, owner_machine TEXT NOT NULL,
            session_id TEXT NOT NULL, acquired_at TEXT NOT NULL, heartbeat_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS page_settings (estimate_root_id INTEGER PRIMARY KEY, json TEXT NOT NULL);
        """;
}
