/*
 * Marks a claim as supported or as no longer supported.
 */
namespace Curator.Domain.Stories;

public enum ClaimStatus
{
    Supported,
    NoLongerSupported
}
