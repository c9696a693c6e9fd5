/*
 * Records how an item joined a story: new story, similarity, adjudication or manual.
 */
namespace Curator.Domain.Stories;

public enum AttachMethod
{
    New,
    Similarity,
    Adjudicated,
    Manual
}
