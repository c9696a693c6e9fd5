/*
 * Data shapes for search responses. A result carries a semantic flag and a list of hits, and each
 * hit carries its record fields, keyword and semantic flags and a numeric score.
 */
namespace Curator.Server.Controllers;

/// <summary>A ranked hit, already projected to its transport contract.</summary>
public class SearchHitDto
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public string? Summary { get; set; }
    public DateTime LastActivityAt { get; set; }
    public int ItemCount { get; set; }

    public bool Keyword { get; set; }

    public bool Semantic { get; set; }

    public double Score { get; set; }
}

public class SearchResultDto
{
    public bool Semantic { get; set; }

    public List<SearchHitDto> Items { get; set; } = new();
}
