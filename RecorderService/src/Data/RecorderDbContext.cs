/*
 * Maps the recorder entities to PostgreSQL with EF Core. It sets the keys, unique indexes, delete
 * rules and the JSON column, then lowercases every table and column name.
 */
using Microsoft.EntityFrameworkCore;
using RecorderService.Data.Entities;

namespace RecorderService.Data;

public class RecorderDbContext : DbContext
{
    public RecorderDbContext(DbContextOptions<RecorderDbContext> options) : base(options)
    {
    }

    public DbSet<Device> Devices => Set<Device>();
    public DbSet<Profile> Profiles => Set<Profile>();
    public DbSet<ProfileDevice> ProfileDevices => Set<ProfileDevice>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<SourceRecording> SourceRecordings => Set<SourceRecording>();
    public DbSet<Chunk> Chunks => Set<Chunk>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A DeviceId must be unique only within its Type, so the same id may appear under two
        // types.
        modelBuilder.Entity<Device>().HasIndex(d => new { d.Type, d.DeviceId }).IsUnique();
        modelBuilder.Entity<Profile>().HasIndex(p => p.Name).IsUnique();

        // The composite key allows each device to be linked to a given profile only once.
        modelBuilder.Entity<ProfileDevice>().HasKey(pd => new { pd.ProfileId, pd.DeviceId });
        // PostgreSQL rejects a Config that is not valid JSON.
        modelBuilder.Entity<ProfileDevice>().Property(pd => pd.Config).HasColumnType("jsonb");

        modelBuilder.Entity<Session>().HasIndex(s => s.Status);
        // Deleting a profile keeps its sessions and sets their ProfileId to null.
        modelBuilder.Entity<Session>()
            .HasOne(s => s.Profile).WithMany(p => p.Sessions).OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<SourceRecording>()
            .HasOne(sr => sr.Device).WithMany(d => d.SourceRecordings).OnDelete(DeleteBehavior.SetNull);

        // The composite unique index would otherwise stand in for the plain SourceRecordingId index.
        modelBuilder.Entity<Chunk>().HasIndex(c => c.SourceRecordingId);
        modelBuilder.Entity<Chunk>().HasIndex(c => new { c.SourceRecordingId, c.Sequence }).IsUnique();
        // The filter is raw SQL, so it uses the lowercased column name set below.
        modelBuilder.Entity<Chunk>().HasIndex(c => c.ServerId).HasFilter("serverid IS NOT NULL");

        // Tables and columns are the lowercased entity and property names.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // For example, SourceRecording becomes the table "sourcerecording" and
            // SourceRecordingId becomes the column "sourcerecordingid".
            modelBuilder.Entity(entity.ClrType).ToTable(entity.ClrType.Name.ToLowerInvariant());
            foreach (var property in entity.GetProperties())
                property.SetColumnName(property.Name.ToLowerInvariant());
        }
    }
}
