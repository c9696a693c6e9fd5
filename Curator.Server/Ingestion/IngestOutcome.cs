using System.ComponentModel.DataAnnotations;

namespace Curator.Server.Ingestion;

// How ingestion settled an item: created or versioned content, skipped as unchanged,
// or rejected with a report.
public enum IngestOutcome { Created, Versioned, Unchanged, Rejected }
