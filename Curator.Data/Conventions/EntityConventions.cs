/*
 * Runs once, when the EF model is finalized after all entity configurations, and applies naming
 * and constraints across every entity type. For each type it renames the root table and every
 * declared column through ToSnakeCase. It adds a unique PublicId index on root types deriving from
 * Entity. It then turns the JSON tag set by IsJson into a check constraint, named from the table
 * and column names after renaming.
 */
using System.Reflection;
using System.Text;
using Curator.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace Curator.Data.Conventions;

/// <summary>
/// Model-wide conventions: snake_case table/column names, a unique index on
/// <c>Entity.PublicId</c>, and a <c>json_valid</c> check constraint per property
/// flagged as a JSON column (via a model annotation — SQLite has no JSON type).
/// </summary>
public class EntityConventions : IModelFinalizingConvention
{
    /// <summary>
    /// Annotation key shared with JsonColumnExtensions.IsJson; only the boolean value true counts
    /// as tagged.
    /// </summary>
    internal const string JsonAnnotation = "Curator:Json";

    public void ProcessModelFinalizing(
        IConventionModelBuilder modelBuilder,
        IConventionContext<IConventionModelBuilder> context)
    {
        foreach (var entityType in modelBuilder.Metadata.GetEntityTypes())
        {
            // Only root types mapped to a table are renamed; derived types share their root's
            // table, and types with no table name are left alone.
            if (entityType.BaseType is null && entityType.GetTableName() is not null)
            {
                entityType.Builder.ToTable(ToSnakeCase(entityType.ClrType.Name));
            }

            foreach (var property in entityType.GetDeclaredProperties())
            {
                property.Builder.HasColumnName(ToSnakeCase(property.Name));
            }

            if (typeof(Entity).IsAssignableFrom(entityType.ClrType) && entityType.BaseType is null)
            {
                var publicId = entityType.FindProperty(nameof(Entity.PublicId));
                if (publicId is not null)
                {
                    // A convention builder can return null when a higher-precedence configuration
                    // blocks the index, hence the null-conditional call.
                    entityType.Builder.HasIndex(new[] { publicId })?.IsUnique(true);
                }
            }

            // This is read after renaming, so the constraint name uses the snake_case table name.
            var tableName = entityType.GetTableName();
            if (tableName is null)
            {
                continue;
            }

            foreach (var property in entityType.GetDeclaredProperties())
            {
                // Skips properties with no annotation or with a value other than true.
                if (property.FindAnnotation(JsonAnnotation)?.Value is not true)
                {
                    continue;
                }

                var columnName = property.GetColumnName();
                // Example: Source.Config gives the constraint CK_source_config_json, which checks
                // json_valid("config").
                entityType.AddCheckConstraint(
                    $"CK_{tableName}_{columnName}_json",
                    $"json_valid(\"{columnName}\")");
            }
        }
    }

    /// <summary>
    /// Lowercases each capital and puts an underscore before it when it follows a lowercase letter,
    /// or when it ends an acronym (the letter before it is a capital and the one after it is
    /// lowercase). Examples: PublicId gives public_id, and URLPath gives url_path, because only P
    /// has a capital before it and a lowercase letter after it.
    /// </summary>
    internal static string ToSnakeCase(string name)
    {
        var builder = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (char.IsUpper(ch))
            {
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }
}
