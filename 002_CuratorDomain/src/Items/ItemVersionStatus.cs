namespace Curator.Domain.Items;

public enum ItemVersionStatus
{
    /// <summary>
    /// Processing stages in order; only Enriched and Failed count as final.
    /// </summary>
    Pending,
    Embedded,
    Attached,
    Extracted,
    Enriched,
    Failed
}
