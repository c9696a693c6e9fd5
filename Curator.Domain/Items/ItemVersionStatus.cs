/*
 * Lists the processing states of an ItemVersion; only Enriched and Failed are final.
 */
namespace Curator.Domain.Items;

public enum ItemVersionStatus
{
    Pending,
    Embedded,
    Attached,
    Extracted,
    Enriched,
    Failed
}
