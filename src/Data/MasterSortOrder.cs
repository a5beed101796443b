/*
 * Writes sort orders to, or deletes rows from, a master table named by the caller, each batch on
 * one connection in one transaction. One command is prepared and its parameters are rebound for
 * every item, and the batch is committed only after all rows have run.
 */
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

/// <summary>マスタ 4 表（m_customer / m_material / m_unit_price / m_unit）の並び順保存と一括削除。</summary>
public static class MasterSortOrder
{
    /// <summary>表示順をまとめて保存する（1 トランザクション）。</summary>
    public static void Save(string table, IEnumerable<(long Id, int SortOrder)> items)
    {
        using var con = Database.OpenConnection();
        using var tx = con.BeginTransaction();
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // The table name goes into the SQL text as given; only the order and id are bound as
        // parameters. An id with no row changes nothing.
        cmd.CommandText = $"UPDATE {table} SET sort_order=$o WHERE id=$id";
        var pO = cmd.Parameters.Add("$o", SqliteType.Integer);
        var pId = cmd.Parameters.Add("$id", SqliteType.Integer);
        foreach (var (id, order) in items)
        {
            pO.Value = order;
            pId.Value = id;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>選んだ行をまとめて削除する（1 トランザクション）。</summary>
    public static void DeleteMany(string table, IEnumerable<long> ids)
    {
        using var con = Database.OpenConnection();
        using var tx = con.BeginTransaction();
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"DELETE FROM {table} WHERE id=$id";
        var pId = cmd.Parameters.Add("$id", SqliteType.Integer);
        foreach (long id in ids)
        {
            pId.Value = id;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
}
