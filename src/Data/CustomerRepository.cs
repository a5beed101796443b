/*
 * Reads and writes customer rows in the SQLite table m_customer. GetAll, Insert, Update and Delete
 * each open their own connection and dispose it before returning. Insert and Update store null
 * text fields as empty strings and an empty honorific as 御中. Bulk sort-order saves and multi-row
 * deletes are passed to MasterSortOrder along with the table name.
 */
using EstimationHelper.Models;
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

public class CustomerRepository
{
    public List<Customer> GetAll()
    {
        using var con = Database.OpenConnection();
        using var cmd = con.CreateCommand();
        // (sort_order = 0) is 1 for zero and 0 otherwise, so unordered rows sort last. For
        // example, sort orders 2, 0, 1 come back as 1, 2, 0, with ties broken by name and then id.
        cmd.CommandText = "SELECT id, name, postal_code, address, tel, honorific, remarks, sort_order FROM m_customer ORDER BY (sort_order = 0), sort_order, name, id";
        using var r = cmd.ExecuteReader();
        var list = new List<Customer>();
        while (r.Read())
        {
            // GetString reads each text column as a non-null string, which matches the empty
            // strings the writes store in place of null.
            list.Add(new Customer
            {
                Id = r.GetInt64(0),
                Name = r.GetString(1),
                PostalCode = r.GetString(2),
                Address = r.GetString(3),
                Tel = r.GetString(4),
                Honorific = r.GetString(5),
                Remarks = r.GetString(6),
                SortOrder = r.GetInt32(7)
            });
        }
        return list;
    }

    public long Insert(Customer c)
    {
        using var con = Database.OpenConnection();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
INSERT INTO m_customer (name, postal_code, address, tel, honorific, remarks, sort_order)
VALUES ($n, $pc, $a, $t, $h, $r, $o);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", c.Name ?? string.Empty);
        cmd.Parameters.AddWithValue("$pc", c.PostalCode ?? string.Empty);
        cmd.Parameters.AddWithValue("$a", c.Address ?? string.Empty);
        cmd.Parameters.AddWithValue("$t", c.Tel ?? string.Empty);
        cmd.Parameters.AddWithValue("$h", string.IsNullOrEmpty(c.Honorific) ? "御中" : c.Honorific);
        cmd.Parameters.AddWithValue("$r", c.Remarks ?? string.Empty);
        cmd.Parameters.AddWithValue("$o", c.SortOrder);
        // The batch runs the INSERT and then SELECT last_insert_rowid() on the same connection, so
        // the scalar is the new row's id. SQLite integers come back as Int64, hence the cast to
        // long, and the id is also written back into c.
        c.Id = (long)cmd.ExecuteScalar()!;
        return c.Id;
    }

    public void Update(Customer c)
    {
        using var con = Database.OpenConnection();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
UPDATE m_customer SET name=$n, postal_code=$pc, address=$a, tel=$t, honorific=$h, remarks=$r, sort_order=$o WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", c.Id);
        cmd.Parameters.AddWithValue("$n", c.Name ?? string.Empty);
        cmd.Parameters.AddWithValue("$pc", c.PostalCode ?? string.Empty);
        cmd.Parameters.AddWithValue("$a", c.Address ?? string.Empty);
        cmd.Parameters.AddWithValue("$t", c.Tel ?? string.Empty);
        cmd.Parameters.AddWithValue("$h", string.IsNullOrEmpty(c.Honorific) ? "御中" : c.Honorific);
        cmd.Parameters.AddWithValue("$r", c.Remarks ?? string.Empty);
        cmd.Parameters.AddWithValue("$o", c.SortOrder);
        // An id that matches no row updates nothing, and no error is raised because the
        // affected-row count is not checked.
        cmd.ExecuteNonQuery();
    }

    public void UpdateSortOrders(IEnumerable<(long Id, int SortOrder)> items) =>
        MasterSortOrder.Save("m_customer", items);

    public void DeleteMany(IEnumerable<long> ids) =>
        MasterSortOrder.DeleteMany("m_customer", ids);

    public void Delete(long id)
    {
        using var con = Database.OpenConnection();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM m_customer WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        // Deleting an id that does not exist does nothing and raises no error.
        cmd.ExecuteNonQuery();
    }
}
