using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace RecorderService.Data;

/// <summary>
/// EF Core design-time factory for RecorderDbContext.
/// Only used by the dotnet ef CLI (Add-Migration, database update).
/// </summary>
public class RecorderDbContextFactory : IDesignTimeDbContextFactory<RecorderDbContext>
{
    /// <summary>
    /// The EF Core tools call this at design time instead of building the app host, so the context
    /// gets its options here; args come from the CLI.
    /// </summary>
    public RecorderDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<RecorderDbContext>();
        optionsBuilder.UseNpgsql("Host=localhost;Database=catalog_recorder;Username=catalog;Password=<password>"); // Local database for development

        // Requires a RecorderDbContext constructor that accepts
        // DbContextOptions<RecorderDbContext>.
        return new RecorderDbContext(optionsBuilder.Options);
    }
}
