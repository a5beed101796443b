/*
 * Holds the shared enumerations used by the data layer. Each member has an explicit number, so
 * reordering the declarations does not change any member's value.
 */
namespace EstimationHelper.Data;

/// <summary>分類の連結方法。</summary>
public enum CategoryJoin
{
    None = 0,
    Space = 1,
    NewLine = 2,
}

/// <summary>差分の種類。</summary>
public enum DiffKind
{
    Added = 0,
    Removed = 1,
    Changed = 2,
}

/// <summary>整合性チェックで検出した問題の種類。</summary>
public enum IntegrityKind
{
    LevelMismatch = 0,
    TooDeep = 1,
}

/// <summary>マスタ CSV 取込時の行の扱い。</summary>
public enum MasterCsvAction
{
    Add = 0,
    Update = 1,
    Error = 2,
}

/// <summary>マスタの種類。</summary>
public enum MasterKind
{
    Material = 0,
    UnitPrice = 1,
    Unit = 2,
}

/// <summary>端数処理の方法。</summary>
public enum RoundMode
{
    HalfUp = 0,
    Floor = 1,
    Ceiling = 2,
}
