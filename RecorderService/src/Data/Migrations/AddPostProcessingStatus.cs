using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RecorderService.Data.Migrations;

/// <inheritdoc />
public partial class AddPostProcessingStatus : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Stays null until post-processing finishes, including for sessions that existed before
        // this migration.
        migrationBuilder.AddColumn<DateTime>(
            name: "postprocessedat",
            table: "session",
            type: "timestamp with time zone",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "postprocessingerror",
            table: "session",
            type: "text",
            nullable: true);

        // Existing rows get an empty string, not pending, completed or failed, so code reading the
        // status must handle "" until those rows are backfilled. Twenty characters matches the
        // session status column.
        migrationBuilder.AddColumn<string>(
            name: "postprocessingstatus",
            table: "session",
            type: "character varying(20)",
            maxLength: 20,
            nullable: false,
            defaultValue: "");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "postprocessedat",
            table: "session");

        migrationBuilder.DropColumn(
            name: "postprocessingerror",
            table: "session");

        // Dropping these columns discards any recorded status, timestamp and error text.
        migrationBuilder.DropColumn(
            name: "postprocessingstatus",
            table: "session");
    }
}
