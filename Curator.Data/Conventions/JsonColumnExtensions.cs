/*
 * Tags a string property as holding JSON; EntityConventions reads the tag and adds a json_valid
 * check constraint.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Curator.Data.Conventions;

public static class JsonColumnExtensions
{
    public static PropertyBuilder<string> IsJson(this PropertyBuilder<string> builder) =>
        builder.HasAnnotation(EntityConventions.JsonAnnotation, true);
}
