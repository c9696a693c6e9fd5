using Microsoft.EntityFrameworkCore.Migrations;

namespace Curator.Data.Migrations {
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <summary>
        /// Up applies no operations, so running it only records the migration as applied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
