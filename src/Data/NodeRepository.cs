/*
 * Reads and writes estimate rows in SQLite and keeps linked rows' copied columns in step with
 * their sources. Reads share one SELECT with an extra child-exists column, and writes bind every
 * column of Cols by position. Insert, Restore, Update, SetLink and all reads go through Run, which
 * uses the open transaction set by InTransaction when there is one. A batch of such calls inside
 * InTransaction therefore sees its own uncommitted rows and commits as one. Delete,
 * UpdatePlacements and ClearLinksFrom open their own connections.
 */
using EstimationHelper.Models;
using Microsoft.Data.Sqlite;

namespace EstimationHelper.Data;

/// <summary>
/// 見積の行（estimate_nodes）の読み書き。
/// ルートは parent_id が NULL の行で、その子孫が見積本体。
/// リンク先の行は link_source_id と link_fields を持ち、リンク元の該当列の値を写して持つ。
/// </summary>
public class NodeRepository
{
    /// <summary>id 以外の列（EstimateNode のプロパティ順）。</summary>
    private static readonly string[] Cols =
    [
        "parent_id", "level", "sort_order", "name", "unit", "quantity", "estimate_unit_price", "actual_unit",
        "specification", "remarks", "execution_remarks", "tax_rate", "actual_quantity", "actual_unit_price",
        "estimate_id", "customer_id", "issue_date", "delivery_date", "submission_date", "billing_date",
        "project_location", "memo", "cover_validity_date", "cover_remarks", "cover_validity_is_date",
        "cover_validity_text", "conditions_text", "skip_conditions_print", "link_source_id", "link_fields",
        "is_hierarchy", "is_subtotal", "is_expense", "scale_by_quantity",
    ];

    /// <summary>
    /// Columns are read by position: 0 is id, 1 to 34 follow Cols, and 35 is this EXISTS flag read
    /// as HasChildren, so Cols, Bind and Query must keep the same order.
    /// </summary>
    private static readonly string SelectSql =
        $"SELECT id, {string.Join(", ", Cols)}, EXISTS(SELECT 1 FROM estimate_nodes c WHERE c.parent_id = n.id) FROM estimate_nodes n";

    /// <summary>
    /// Id breaks ties between equal sort orders, so the order is stable.
    /// </summary>
    private const string OrderSql = " ORDER BY n.sort_order, n.id";

    /// <summary>
    /// Parameter names are the column names with a "$" prefix, matching what Bind adds.
    /// </summary>
    private static readonly string ParamList = string.Join(", ", Cols.Select(c => "$" + c));

    /// <summary><see cref="InTransaction"/> の間だけ持つトランザクション。</summary>
    private SqliteTransaction? _tx;

    /// <summary>配下（自身を含む）の id を集める再帰 CTE。$root から辿る。</summary>
    private const string SubtreeCte =
        "WITH RECURSIVE sub(id) AS (SELECT $root UNION ALL SELECT e.id FROM estimate_nodes e JOIN sub ON e.parent_id = sub.id) ";

    /// <summary>全見積の全行（HasChildren 付き）。</summary>
    public List<EstimateNode> GetAll() => Query(SelectSql + OrderSql);

    /// <summary>見積のルート行。</summary>
    public List<EstimateNode> GetRoots() => Query(SelectSql + " WHERE n.parent_id IS NULL" + OrderSql);

    /// <summary>直下の子行。</summary>
    public List<EstimateNode> GetChildren(long id) => Query(SelectSql + " WHERE n.parent_id = $p" + OrderSql, ("$p", id));

    /// <summary>ルートとその子孫すべて。</summary>
    public List<EstimateNode> GetSubtreeOf(long rootId)
        => Query(SubtreeCte + SelectSql + " WHERE n.id IN (SELECT id FROM sub)" + OrderSql, ("$root", rootId));

    /// <summary>行を追加し、振られた id を <paramref name="n"/> に入れて返す。</summary>
    public long Insert(EstimateNode n) => Run((con, tx) =>
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // last_insert_rowid runs in the same command on the same connection, so it returns this
        // row's id.
        cmd.CommandText = $"INSERT INTO estimate_nodes ({string.Join(", ", Cols)}) VALUES ({ParamList}); SELECT last_insert_rowid();";
        Bind(cmd, n);
        n.Id = (long)cmd.ExecuteScalar()!;
        return n.Id;
    });

    /// <summary>削除した行を同じ id のまま入れ直す（元に戻す用）。</summary>
    public void Restore(EstimateNode n) => Run((con, tx) =>
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // Putting the id back lets rows whose parent_id or link_source_id hold that id find it
        // again.
        cmd.CommandText = $"INSERT INTO estimate_nodes (id, {string.Join(", ", Cols)}) VALUES ($id, {ParamList})";
        cmd.Parameters.AddWithValue("$id", n.Id);
        Bind(cmd, n);
        return cmd.ExecuteNonQuery();
    });

    /// <summary>行を保存する。この行がリンク元なら、リンク先の該当列にも同じ値を写す。</summary>
    public void Update(EstimateNode n) => InTransaction(() => Run((con, tx) =>
    {
        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            // The whole row is overwritten from n, so n must hold current values for every column,
            // not only the edited ones.
            cmd.CommandText = $"UPDATE estimate_nodes SET {string.Join(", ", Cols.Select(c => $"{c}=${c}"))} WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", n.Id);
            Bind(cmd, n);
            cmd.ExecuteNonQuery();
        }
        // Rows that link directly to n get its linked columns; a row linked to one of those is not
        // refreshed by this call.
        CopyLinkedColumns(con, tx, n, "link_source_id=$k", n.Id);
        return 0;
    }));

    /// <summary>行を配下ごと削除する。消えた行をリンク元にしていた行はリンクが外れる（値は残る）。</summary>
    public void Delete(long id)
    {
        using var con = Database.OpenConnection();
        using var tx = con.BeginTransaction();
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // Each statement re-runs the CTE, so unlinking must come first: once the rows are deleted,
        // sub would hold only the root id. Page settings of any root in the subtree are deleted
        // too.
        cmd.CommandText =
            SubtreeCte + "UPDATE estimate_nodes SET link_source_id=NULL, link_fields=0 WHERE link_source_id IN (SELECT id FROM sub) AND id NOT IN (SELECT id FROM sub);"
            + SubtreeCte + "DELETE FROM page_settings WHERE estimate_root_id IN (SELECT id FROM sub);"
            + SubtreeCte + "DELETE FROM estimate_nodes WHERE id IN (SELECT id FROM sub);";
        cmd.Parameters.AddWithValue("$root", id);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>親・レベル・並び順をまとめて書き換える（整合性の修復など）。</summary>
    public void UpdatePlacements(IEnumerable<(long Id, long? ParentId, int Level, int SortOrder)> items)
    {
        using var con = Database.OpenConnection();
        using var tx = con.BeginTransaction();
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE estimate_nodes SET parent_id=$p, level=$l, sort_order=$o WHERE id=$id";
        // One prepared command is reused, with its parameters rebound for each item.
        var pP = cmd.Parameters.Add("$p", SqliteType.Integer);
        var pL = cmd.Parameters.Add("$l", SqliteType.Integer);
        var pO = cmd.Parameters.Add("$o", SqliteType.Integer);
        var pId = cmd.Parameters.Add("$id", SqliteType.Integer);
        foreach (var (id, parentId, level, sort) in items)
        {
            // A null parent is written as NULL, which makes the row a root.
            pP.Value = (object?)parentId ?? DBNull.Value;
            pL.Value = level;
            pO.Value = sort;
            pId.Value = id;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// リンクを設定する（<paramref name="sourceId"/> が null なら外す）。
    /// 設定したときは、リンク元の <paramref name="fields"/> の列をリンク先へ写す。
    /// </summary>
    public void SetLink(long targetId, long? sourceId, LinkFields fields) => InTransaction(() => Run((con, tx) =>
    {
        // The source is read inside the same transaction; if sourceId is given but no row has it,
        // source is null and the target's link is cleared as if null were passed.
        EstimateNode? source = sourceId is { } s ? Query(SelectSql + " WHERE n.id = $s", ("$s", s)).FirstOrDefault() : null;
        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE estimate_nodes SET link_source_id=$s, link_fields=$f WHERE id=$id";
            cmd.Parameters.AddWithValue("$s", source != null ? source.Id : DBNull.Value);
            cmd.Parameters.AddWithValue("$f", source != null ? (int)fields : 0);
            cmd.Parameters.AddWithValue("$id", targetId);
            cmd.ExecuteNonQuery();
        }
        // The copy filters on the link_fields just written, so only the chosen columns change.
        if (source != null) CopyLinkedColumns(con, tx, source, "id=$k", targetId);
        return 0;
    }));

    /// <summary><paramref name="sourceId"/> をリンク元にしている行のリンクをすべて外す（値は残る）。</summary>
    public void ClearLinksFrom(long sourceId)
    {
        using var con = Database.OpenConnection();
        using var cmd = con.CreateCommand();
        // Runs outside any open transaction; the copied values stay on the rows.
        cmd.CommandText = "UPDATE estimate_nodes SET link_source_id=NULL, link_fields=0 WHERE link_source_id=$s";
        cmd.Parameters.AddWithValue("$s", sourceId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// <paramref name="where"/> に当たるリンク先の行へ、リンク元 <paramref name="source"/> の値を
    /// その行の link_fields で選ばれた列だけ写す（列の定義は <see cref="LinkFieldCatalog"/>）。
    /// </summary>
    private static void CopyLinkedColumns(SqliteConnection con, SqliteTransaction? tx, EstimateNode source, string where, long key)
    {
        // Issues one UPDATE per catalog entry; the flag test in SQL skips rows whose link_fields
        // lack that entry's flag, and where must refer to the key as $k.
        foreach (LinkFieldInfo f in LinkFieldCatalog.All)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"UPDATE estimate_nodes SET {f.SqlColumn}=$v WHERE {where} AND (link_fields & {(int)f.Flag}) <> 0";
            cmd.Parameters.AddWithValue("$v", f.SqlValue(source));
            cmd.Parameters.AddWithValue("$k", key);
            cmd.ExecuteNonQuery();
        }
    }

    private static void Bind(SqliteCommand cmd, EstimateNode n)
    {
        // The order must match Cols. Decimals are stored as double, and text columns given a
        // fallback become empty strings; other null values become DBNull below.
        object?[] values =
        [
            n.ParentId, n.Level, n.SortOrder, n.Name ?? "", n.Unit ?? "", (double)n.Quantity, (double)n.EstimateUnitPrice, n.ActualUnit ?? "",
            n.Specification ?? "", n.Remarks ?? "", n.ExecutionRemarks ?? "", (double)n.TaxRate, (double)n.ActualQuantity, (double)n.ActualUnitPrice,
            n.EstimateId, n.CustomerId, n.IssueDate, n.DeliveryDate, n.SubmissionDate, n.BillingDate,
            n.ProjectLocation ?? "", n.Memo ?? "", n.CoverValidityDate, n.CoverRemarks ?? "", n.CoverValidityIsDate,
            n.CoverValidityText ?? "", n.ConditionsText, n.SkipConditionsPrint, n.LinkSourceId, (int)n.LinkFields,
            n.IsHierarchy, n.IsSubtotal, n.IsExpense, n.ScaleByQuantity,
        ];
        for (int i = 0; i < Cols.Length; i++)
            cmd.Parameters.AddWithValue("$" + Cols[i], values[i] ?? DBNull.Value);
    }

    /// <summary>
    /// <paramref name="work"/> を 1 つのトランザクションで行う（行ごとに書き込みを確定させない）。
    /// その間の Insert / Restore / Update / SetLink / 読み出しは同じ接続を使う。入れ子は外側にまとまる。
    /// </summary>
    internal T InTransaction<T>(Func<T> work)
    {
        // A nested call runs inside the outer transaction and does not commit; only the outermost
        // call commits.
        if (_tx != null) return work();
        using var con = Database.OpenConnection();
        using var tx = con.BeginTransaction();
        _tx = tx;
        try
        {
            // If work throws, Commit is skipped and disposing the transaction rolls it back.
            T result = work();
            tx.Commit();
            return result;
        }
        finally
        {
            // Cleared in finally, so that after a failed batch later calls do not use the disposed
            // connection.
            _tx = null;
        }
    }

    /// <summary>まとめ中の接続、無ければ新しい接続で実行する。</summary>
    private T Run<T>(Func<SqliteConnection, SqliteTransaction?, T> f)
    {
        if (_tx != null) return f(_tx.Connection!, _tx);
        using var con = Database.OpenConnection();
        return f(con, null);
    }

    private List<EstimateNode> Query(string sql, params (string Name, object Value)[] args) => Run((con, tx) =>
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        using var r = cmd.ExecuteReader();
        var list = new List<EstimateNode>();
        while (r.Read())
        {
            // S and L map NULL to null, D reads a REAL as decimal, and B reads any nonzero integer
            // as true.
            string? S(int i) => r.IsDBNull(i) ? null : r.GetString(i);
            long? L(int i) => r.IsDBNull(i) ? null : r.GetInt64(i);
            decimal D(int i) => (decimal)r.GetDouble(i);
            bool B(int i) => r.GetInt64(i) != 0;
            // Indexes follow SelectSql; link_fields is read as an int and cast to the flags enum.
            list.Add(new EstimateNode
            {
                Id = r.GetInt64(0), ParentId = L(1), Level = r.GetInt32(2), SortOrder = r.GetInt32(3),
                Name = S(4) ?? "", Unit = S(5) ?? "", Quantity = D(6), EstimateUnitPrice = D(7), ActualUnit = S(8) ?? "",
                Specification = S(9) ?? "", Remarks = S(10) ?? "", ExecutionRemarks = S(11) ?? "", TaxRate = D(12),
                ActualQuantity = D(13), ActualUnitPrice = D(14), EstimateId = S(15), CustomerId = L(16),
                IssueDate = S(17), DeliveryDate = S(18), SubmissionDate = S(19), BillingDate = S(20),
                ProjectLocation = S(21) ?? "", Memo = S(22) ?? "", CoverValidityDate = S(23), CoverRemarks = S(24) ?? "",
                CoverValidityIsDate = B(25), CoverValidityText = S(26) ?? "", ConditionsText = S(27),
                SkipConditionsPrint = B(28), LinkSourceId = L(29), LinkFields = (LinkFields)r.GetInt32(30),
                IsHierarchy = B(31), IsSubtotal = B(32), IsExpense = B(33), ScaleByQuantity = B(34), HasChildren = B(35),
            });
        }
        return list;
    });
}
