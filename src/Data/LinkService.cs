using System.Collections.Generic;
using System.Linq;
using EstimationHelper.Models;

namespace EstimationHelper.Data;

/// <summary>
/// 明細行のリンクの規則・コピー処理。
///
/// リンク先の行 (プログラム上は LinkSourceId を持つ側) が、リンク元の行から列単位で値をコピーする。
///   - リンクの連鎖は不可 (リンク元をリンク先にできない、リンク先をリンク元にできない)
///   - 保存済みの明細行だけがリンクできる (小計行・階層行は不可)
/// </summary>
public static class LinkService
{
    /// <summary>既定のリンク対象列 = 対象列 (LinkFields.All) 全部。</summary>
    public const LinkFields DefaultFields = LinkFields.All;

    /// <summary>この行をリンク「元」にできるか。</summary>
    public static bool CanBeSource(EstimateNode node, out string reason)
    {
        reason = string.Empty;
        if (node.Id <= 0) { reason = "保存されていない行はリンクできません。"; return false; }
        if (node.IsSubtotal) { reason = "小計行はリンクできません。"; return false; }
        if (!node.IsLeaf) { reason = "階層行はリンクできません。明細行を選択してください。"; return false; }
        if (node.IsLinkTarget) { reason = "リンク先の行をリンク元にはできません (リンクの連鎖は不可)。"; return false; }
        return true;
    }

    /// <summary>
    /// この行をリンク先にできるか + リンク対象として適したペアか。
    /// <paramref name="source"/> はリンク元候補の行。
    /// <paramref name="allNodes"/> はこの時点のエディタ内の全行 (リンクの連鎖を調べるため)。
    /// </summary>
    public static bool CanLink(EstimateNode target, EstimateNode source, IReadOnlyList<EstimateNode> allNodes, out string reason)
    {
        reason = string.Empty;
        if (target.Id == source.Id)
        {
            reason = "同じ行同士はリンクできません。";
            return false;
        }
        if (target.Id <= 0) { reason = "保存されていない行はリンクできません。"; return false; }
        if (target.IsSubtotal) { reason = "小計行はリンクできません。"; return false; }
        if (!target.IsLeaf) { reason = "階層行はリンクできません。明細行を選択してください。"; return false; }

        if (IsSource(target.Id, allNodes))
        {
            reason = "この行はリンク元です。リンク元をリンク先にはできません (リンクの連鎖は不可)。";
            return false;
        }
        if (source.IsLinkTarget)
        {
            reason = "リンク元に指定した行がリンク先です。リンクの連鎖はできません。";
            return false;
        }
        return true;
    }

    /// <summary>既に他の行が <paramref name="id"/> をリンク元にしているかどうか (連鎖の向きを判定)。</summary>
    public static bool IsSource(long id, IReadOnlyList<EstimateNode> allNodes)
        => allNodes.Any(n => n.LinkSourceId == id);

    /// <summary>
    /// リンク元として参照されている行 Id の集合を返す。
    /// </summary>
    public static HashSet<long> CollectSourceIds(IEnumerable<EstimateNode> nodes)
    {
        HashSet<long> sources = [];
        foreach (EstimateNode n in nodes)
            if (n.LinkSourceId is { } sourceId) sources.Add(sourceId);
        return sources;
    }

    /// <summary>
    /// <paramref name="sourceId"/> の行をリンク元に持つ行を返す。SortOrder 順 (同順なら Id 順)。
    /// </summary>
    public static List<EstimateNode> TargetsOf(long sourceId, IReadOnlyList<EstimateNode> allNodes)
        => allNodes.Where(n => n.LinkSourceId == sourceId)
                   .OrderBy(n => n.SortOrder)
                   .ThenBy(n => n.Id)
                   .ToList();

    /// <summary>
    /// リンク元 <paramref name="source"/> の <paramref name="fields"/> で有効になった列を、
    /// リンク先 <paramref name="target"/> の対応する列へコピーする。
    /// 列ごとのコピー処理は <see cref="LinkFieldCatalog"/> の列定義に従う。
    /// </summary>
    public static void CopyFields(EstimateNode source, EstimateNode target, LinkFields fields)
    {
        foreach (LinkFieldInfo field in LinkFieldCatalog.All)
        {
            if ((fields & field.Flag) != 0)
                field.Copy(source, target);
        }
    }
}
