namespace Curator.Domain.Stories;

/// <summary>
/// UI entry point that started a manual merge.
/// </summary>
public enum ManualMergeOrigin
{
    /// The absorbed story's toolbar Merge button.
    Story,
    /// The feed row's Quick merge button.
    Quick
}
