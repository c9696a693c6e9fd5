/*
 * Marks a thread as open or closed.
 */
namespace Curator.Domain.Threads;

public enum ThreadStatus
{
    Open,
    Closed
}
