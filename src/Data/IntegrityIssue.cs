namespace EstimationHelper.Data;

/// <summary>整合性チェックで見つかった 1 行ぶんの問題（保存されたレベルと木の上の深さ）。</summary>
public sealed record IntegrityIssue(long Id, string Name, IntegrityKind Kind, int StoredLevel, int ActualDepth);
