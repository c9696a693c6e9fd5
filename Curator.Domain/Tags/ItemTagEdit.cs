/*
 * Logs one addition or removal of a tag on an item, with the actor and the time.
 */
namespace Curator.Domain.Tags;

public class ItemTagEdit : Entity
{
    public long ItemId { get; set; }
    public long TagId { get; set; }
    public Tag Tag { get; set; } = null!;
    public TagEditAction Action { get; set; }
    public string Actor { get; set; } = null!;
    public DateTime At { get; set; }
}
