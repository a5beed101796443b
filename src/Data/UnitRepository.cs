/*
 * Reads and writes the unit master table with one connection per call, storing null names and
 * remarks as empty strings. Unlike the unit price list, rows are ordered plainly by sort order,
 * then name, then id, so order 0 sorts first. Sort-order saves and multi-row deletes are handed to
 * MasterSortOrder with the table name.
 */
using EstimationHelper.Models;
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

public class UnitRepository
{
    public List<UnitMaster> GetAll()
    {
        using var cn = Database.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT id, name, sort_order, remarks FROM m_unit ORDER BY sort_order, name, id";
        using var r = cmd.ExecuteReader();
        var list = new List<UnitMaster>();
        // Each row becomes one UnitMaster. An empty table gives an empty list, not null.
        while (r.Read())
            list.Add(new UnitMaster
            {
                Id = r.GetInt64(0), Name = r.GetString(1), SortOrder = r.GetInt32(2),
                Remarks = r.GetString(3),
            });
        return list;
    }

    /// <summary>単位マスタへ新規登録する。</summary>
    public long Insert(UnitMaster m)
    {
        using var cn = Database.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO m_unit (name, sort_order, remarks)
VALUES ($n, $s, $r);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", m.Name ?? string.Empty);
        cmd.Parameters.AddWithValue("$s", m.SortOrder);
        cmd.Parameters.AddWithValue("$r", m.Remarks ?? string.Empty);
        // The insert and the select run as one batch. The new rowid is both assigned to m.Id and
        // returned.
        m.Id = (long)cmd.ExecuteScalar()!;
        return m.Id;
    }

    public void Update(UnitMaster m)
    {
        using var cn = Database.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
UPDATE m_unit SET name=$n, sort_order=$s, remarks=$r WHERE id=$id";
        // Only the row whose id equals m.Id changes, and the id itself is not updated.
        cmd.Parameters.AddWithValue("$id", m.Id);
        cmd.Parameters.AddWithValue("$n", m.Name ?? string.Empty);
        cmd.Parameters.AddWithValue("$s", m.SortOrder);
        cmd.Parameters.AddWithValue("$r", m.Remarks ?? string.Empty);
        cmd.ExecuteNonQuery();
    }

    // 表示順の一括保存（m_unit.sort_order）
    public void UpdateSortOrders(System.Collections.Generic.IEnumerable<(long Id, int SortOrder)> items)
        => MasterSortOrder.Save("m_unit", items);

    // 複数選択の一括削除
    public void DeleteMany(System.Collections.Generic.IEnumerable<long> ids)
        => MasterSortOrder.DeleteMany("m_unit", ids);

    public void Delete(long id)
    {
        using var cn = Database.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Deleting an absent id does nothing.
        cmd.CommandText = "DELETE FROM m_unit WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
