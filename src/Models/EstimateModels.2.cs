namespace EstimationHelper.Models;

/// <summary>表示順を保存できるマスタ行。</summary>
public interface IMasterSortable
{
    long Id { get; }
    int SortOrder { get; set; }
}

/// <summary>行同士をつなぐ同期対象の項目。</summary>
[System.Flags]
public enum LinkFields
{
    None = 0,
    Name = 1,
    Specification = 2,
    Quantity = 4,
    Unit = 8,
    EstimateUnitPrice = 16,
    Remarks = 32,
    ActualQuantity = 64,
    ActualUnit = 128,
    ActualUnitPrice = 256,
    ExecutionRemarks = 512,
    EstimateSide = Name | Specification | Quantity | Unit | EstimateUnitPrice | Remarks,
    ActualSide = ActualQuantity | ActualUnit | ActualUnitPrice | ExecutionRemarks,
    All = EstimateSide | ActualSide,
}

/// <summary>印刷テキストの水平配置。</summary>
public enum PrintTextAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}
