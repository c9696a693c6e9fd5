/*
 * Brings the database schema up to date by applying pending EF Core migrations through a scoped
 * CuratorDbContext. It logs either the count already applied or the names about to be applied, and
 * blocks the caller until migration finishes.
 */
using Curator.Data;

using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Services;

/// <summary>
/// Applies pending EF Core migrations synchronously.
/// </summary>
public static class DatabaseInitializer
{
	/// <summary>Migrates the database (scoped DbContext) and logs the applied migrations.</summary>
	public static void Migrate(IServiceProvider services)
	{
		using var scope = services.CreateScope();
		var logger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(DatabaseInitializer));
		using var db = scope.ServiceProvider.GetRequiredService<CuratorDbContext>();

		// The pending list is taken first, so an up-to-date database returns early without calling
		// Migrate.
		var pending = db.Database.GetPendingMigrations().ToList();
		if (pending.Count == 0)
		{
			logger.LogInformation("Database up to date ({Count} migrations applied).", db.Database.GetAppliedMigrations().Count());
			return;
		}

		logger.LogInformation("Applying {Count} pending migrations: {Migrations}.", pending.Count, String.Join(", ", pending));
		db.Database.Migrate();
		logger.LogInformation("Migrations applied.");
	}
}
