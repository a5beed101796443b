/*
 * Reads and writes m_material rows as MaterialMaster objects through SQLite. Each method opens its
 * own connection from Database.OpenConnection and disposes it before returning, so calls share no
 * connection state. Insert and Update both fill parameters through Bind, and GetAll reads the same
 * columns back by position. Sort-order saving and bulk delete go to MasterSortOrder with this
 * table's name.
 */
using Microsoft.Data.Sqlite;
using EstimationHelper.Models;

namespace EstimationHelper.Data;

public class MaterialRepository
{
    public List<MaterialMaster> GetAll()
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Within a trade and category, (sort_order = 0) is 0 for set orders and 1 for unset ones,
        // so orders 2, 0, 1 come back as 1, 2, 0; code and id break ties.
        cmd.CommandText = @"
SELECT id, code, trade, category, name, spec, unit, unit_price, supplier, remarks, sort_order
FROM m_material ORDER BY trade, category, (sort_order = 0), sort_order, code, id";
        using var r = cmd.ExecuteReader();
        var list = new List<MaterialMaster>();
        // UnitPrice is stored as REAL, so it passes through double and keeps only double
        // precision.
        while (r.Read())
            list.Add(new MaterialMaster
            {
                Id = r.GetInt64(0), Code = r.GetString(1), Trade = r.GetString(2), Category = r.GetString(3),
                Name = r.GetString(4), Spec = r.GetString(5), Unit = r.GetString(6), UnitPrice = (decimal)r.GetDouble(7),
                Supplier = r.GetString(8), Remarks = r.GetString(9), SortOrder = r.GetInt32(10)
            });
        return list;
    }

    public long Insert(MaterialMaster m)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // last_insert_rowid() runs in the same command on the same connection, so it returns this
        // insert's id, which is also written back onto m.
        cmd.CommandText = @"
INSERT INTO m_material (code, trade, category, name, spec, unit, unit_price, supplier, remarks, sort_order)
VALUES ($c, $t, $g, $n, $sp, $u, $p, $s, $r, $o);
SELECT last_insert_rowid();";
        Bind(cmd, m);
        m.Id = (long)cmd.ExecuteScalar()!;
        return m.Id;
    }

    public void Update(MaterialMaster m)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
UPDATE m_material
SET code=$c, trade=$t, category=$g, name=$n, spec=$sp, unit=$u, unit_price=$p, supplier=$s, remarks=$r,
    sort_order=$o
WHERE id=$id";
        // Parameters match by name, so adding $id before Bind is fine; an id with no row updates
        // nothing and raises no error.
        cmd.Parameters.AddWithValue("$id", m.Id);
        Bind(cmd, m);
        cmd.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand cmd, MaterialMaster m)
    {
        // Null strings are stored as empty text, so GetAll's GetString calls don't meet NULL in
        // rows written here.
        cmd.Parameters.AddWithValue("$c", m.Code ?? "");
        cmd.Parameters.AddWithValue("$t", m.Trade ?? "");
        cmd.Parameters.AddWithValue("$g", m.Category ?? "");
        cmd.Parameters.AddWithValue("$n", m.Name ?? "");
        cmd.Parameters.AddWithValue("$sp", m.Spec ?? "");
        cmd.Parameters.AddWithValue("$u", m.Unit ?? "");
        cmd.Parameters.AddWithValue("$p", (double)m.UnitPrice);
        cmd.Parameters.AddWithValue("$s", m.Supplier ?? "");
        cmd.Parameters.AddWithValue("$r", m.Remarks ?? "");
        cmd.Parameters.AddWithValue("$o", m.SortOrder);
    }

    public void UpdateSortOrders(IEnumerable<(long Id, int SortOrder)> items)
        => MasterSortOrder.Save("m_material", items);

    public void DeleteMany(IEnumerable<long> ids) => MasterSortOrder.DeleteMany("m_material", ids);

    /// <summary>
    /// 工種/区分（と並び順）を一括保存。
    /// items: (Id, Trade, Category, SortOrder)
    /// </summary>
    public void UpdateGrouping(IEnumerable<(long Id, string Trade, string Category, int SortOrder)> items)
    {
        // One transaction covers every item: if a statement throws, Commit is skipped and
        // disposing tx rolls back all changes. The single command is reused by resetting its
        // parameter values.
        using var conn = Database.OpenConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE m_material SET trade=$t, category=$g, sort_order=$o WHERE id=$id";
        var pT = cmd.Parameters.Add("$t", SqliteType.Text);
        var pG = cmd.Parameters.Add("$g", SqliteType.Text);
        var pO = cmd.Parameters.Add("$o", SqliteType.Integer);
        var pId = cmd.Parameters.Add("$id", SqliteType.Integer);
        foreach (var (id, trade, cat, order) in items)
        {
            pT.Value = trade ?? "";
            pG.Value = cat ?? "";
            pO.Value = order;
            pId.Value = id;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
    public void Delete(long id)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM m_material WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
