/*
 * Reads and writes the unit price master table, opening a new database connection for each call.
 * Prices are decimal in the model but are stored and read as double, and null text fields are
 * written as empty strings. Bulk sort-order saves and multi-row deletes go through the shared
 * MasterSortOrder helper with this table's name.
 */
using EstimationHelper.Models;
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

public class UnitPriceRepository
{
    public List<UnitPriceMaster> GetAll()
    {
        using var cn = Database.OpenConnection();
        using var cmd = cn.CreateCommand();
        // The leading (sort_order = 0) term puts rows with a nonzero order first and rows with
        // order 0 last. For example, orders 0, 2, 1 list as 1, 2, 0. Ties are broken by code, then
        // by id.
        cmd.CommandText = "SELECT id, code, name, unit, unit_price, remarks, sort_order FROM m_unit_price " +
                          "ORDER BY (sort_order = 0), sort_order, code, id";
        using var r = cmd.ExecuteReader();
        var list = new List<UnitPriceMaster>();
        // Columns are read by position, so the reader indexes must match the SELECT order.
        while (r.Read())
            list.Add(new UnitPriceMaster
            {
                Id = r.GetInt64(0), Code = r.GetString(1), Name = r.GetString(2),
                Unit = r.GetString(3), UnitPrice = (decimal)r.GetDouble(4),
                Remarks = r.GetString(5), SortOrder = r.GetInt32(6),
            });
        return list;
    }

    public long Insert(UnitPriceMaster m)
    {
        using var cn = Database.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO m_unit_price (code, name, unit, unit_price, remarks, sort_order)
VALUES ($c, $n, $u, $p, $r, $o);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$c", m.Code ?? string.Empty);
        cmd.Parameters.AddWithValue("$n", m.Name ?? string.Empty);
        cmd.Parameters.AddWithValue("$u", m.Unit ?? string.Empty);
        // The price is stored as a double, and GetAll casts it back to decimal.
        cmd.Parameters.AddWithValue("$p", (double)m.UnitPrice);
        cmd.Parameters.AddWithValue("$r", m.Remarks ?? string.Empty);
        cmd.Parameters.AddWithValue("$o", m.SortOrder);
        // The batch ends with last_insert_rowid(). ExecuteScalar returns that value, and the code
        // also writes it back into m.Id.
        m.Id = (long)cmd.ExecuteScalar()!;
        return m.Id;
    }

    public void Update(UnitPriceMaster m)
    {
        using var cn = Database.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
UPDATE m_unit_price SET code=$c, name=$n, unit=$u, unit_price=$p, remarks=$r, sort_order=$o WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", m.Id);
        cmd.Parameters.AddWithValue("$c", m.Code ?? string.Empty);
        cmd.Parameters.AddWithValue("$n", m.Name ?? string.Empty);
        cmd.Parameters.AddWithValue("$u", m.Unit ?? string.Empty);
        cmd.Parameters.AddWithValue("$p", (double)m.UnitPrice);
        cmd.Parameters.AddWithValue("$r", m.Remarks ?? string.Empty);
        cmd.Parameters.AddWithValue("$o", m.SortOrder);
        // An id with no matching row updates nothing and raises no error.
        cmd.ExecuteNonQuery();
    }

    // 表示順の一括保存（m_unit_price.sort_order）
    public void UpdateSortOrders(System.Collections.Generic.IEnumerable<(long Id, int SortOrder)> items)
        => MasterSortOrder.Save("m_unit_price", items);

    // 複数選択の一括削除
    public void DeleteMany(System.Collections.Generic.IEnumerable<long> ids)
        => MasterSortOrder.DeleteMany("m_unit_price", ids);

    public void Delete(long id)
    {
        using var cn = Database.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM m_unit_price WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
