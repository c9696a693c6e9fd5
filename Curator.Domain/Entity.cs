/*
 * Base type giving each subclass a numeric Id and a time-ordered public Guid.
 */
namespace Curator.Domain;

public abstract class Entity
{
    public long Id { get; set; }
    public Guid PublicId { get; set; } = Guid.CreateVersion7();
}
