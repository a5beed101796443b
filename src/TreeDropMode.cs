/*
 * Three drop positions relative to the target node, numbered from 0, with Into as the default
 * value.
 */
namespace EstimationHelper;

/// <summary>ツリーへのドロップ位置。</summary>
public enum TreeDropMode
{
    Into = 0,
    Before = 1,
    After = 2,
}
