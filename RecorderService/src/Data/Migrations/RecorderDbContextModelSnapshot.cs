/*
 * Describes the PostgreSQL schema that EF Core expects for RecorderDbContext. It covers six tables
 * (chunk, device, profile, profiledevice, session and sourcerecording) with their columns, keys,
 * indexes and relationships. When a new migration is added, EF Core compares this model with the
 * one built from the current context and emits only the difference, so a hand edit here changes
 * what the next migration contains. BuildModel works in three passes: first each entity's columns,
 * key, indexes and table; then foreign keys with their delete behaviour; last the collection
 * navigations on the principal side. Entities and properties are named by strings rather than CLR
 * types, so this model does not depend on the current entity classes compiling.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RecorderService.Data;

#nullable disable

namespace RecorderService.Data.Migrations;

/// <summary>
/// The attribute ties this snapshot to RecorderDbContext, and the migrations tooling uses it to
/// pick which snapshot to compare when a migration is added for that context.
/// </summary>
[DbContext(typeof(RecorderDbContext))]
class RecorderDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
        // A maximum identifier length of 63 matches PostgreSQL's limit, so longer generated names
        // for keys and indexes are shortened to fit.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.0")
            .HasAnnotation("Relational:MaxIdentifierLength", 63);

        // Sets identity-by-default as the model-wide strategy, so key columns use GENERATED BY
        // DEFAULT AS IDENTITY and an insert may still supply an explicit id.
        NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

        // Every property in this pass maps to a column with an explicit all-lowercase name, so
        // renaming a C# property keeps the column only if that name string is kept.
        modelBuilder.Entity("RecorderService.Data.Entities.Chunk", b =>
        {
            // ValueGeneratedOnAdd together with the identity call below means an insert sends no
            // id, and EF Core reads the value the database assigned back into the entity.
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            // Path columns are nullable and capped at 500 characters, and PostgreSQL rejects an
            // insert or update whose string is longer rather than truncating it.
            b.Property<string>("AudioSpeedupPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("audiospeeduppath");

            // Nullable, so an unknown duration is stored as NULL, which is distinct from 0.
            b.Property<double?>("DurationSeconds")
                .HasColumnType("double precision")
                .HasColumnName("durationseconds");

            b.Property<string>("FailReason")
                .HasColumnType("text")
                .HasColumnName("failreason");

            b.Property<long?>("FileSizeBytes")
                .HasColumnType("bigint")
                .HasColumnName("filesizebytes");

            // Non-nullable bools become NOT NULL columns, so every row holds an explicit true or
            // false for each status flag.
            b.Property<bool>("IsFailed")
                .HasColumnType("boolean")
                .HasColumnName("isfailed");

            b.Property<bool>("IsOneFpsAvailable")
                .HasColumnType("boolean")
                .HasColumnName("isonefpsavailable");

            b.Property<bool>("IsOriginalAvailable")
                .HasColumnType("boolean")
                .HasColumnName("isoriginalavailable");

            b.Property<bool>("IsProcessed")
                .HasColumnType("boolean")
                .HasColumnName("isprocessed");

            b.Property<bool>("IsSpeedupAvailable")
                .HasColumnType("boolean")
                .HasColumnName("isspeedupavailable");

            b.Property<bool>("IsThumbnailGenerated")
                .HasColumnType("boolean")
                .HasColumnName("isthumbnailgenerated");

            b.Property<string>("MergedPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("mergedpath");

            b.Property<string>("MergedSpeedupPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("mergedspeeduppath");

            b.Property<string>("OneFpsPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("onefpspath");

            b.Property<string>("OriginalPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("originalpath");

            // timestamp with time zone columns map to DateTime, and Npgsql expects values with
            // Kind Utc when writing them.
            b.Property<DateTime?>("ProcessedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("processedat");

            b.Property<string>("ProcessedPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("processedpath");

            b.Property<DateTime>("RecordedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("recordedat");

            b.Property<int>("Sequence")
                .HasColumnType("integer")
                .HasColumnName("sequence");

            // ServerId has no relationship configured in this model, so it is a plain integer
            // column with no foreign key behind it.
            b.Property<int?>("ServerId")
                .HasColumnType("integer")
                .HasColumnName("serverid");

            // SessionId and SourceRecordingId are required, and the second pass below turns them
            // into foreign keys.
            b.Property<int>("SessionId")
                .HasColumnType("integer")
                .HasColumnName("sessionid");

            b.Property<int>("SourceRecordingId")
                .HasColumnType("integer")
                .HasColumnName("sourcerecordingid");

            b.Property<string>("SpeedupPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("speeduppath");

            b.Property<string>("ThumbnailPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("thumbnailpath");

            b.Property<DateTime?>("UploadedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("uploadedat");

            b.Property<string>("WaveformPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("waveformpath");

            b.Property<string>("WithAudioPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("withaudiopath");

            b.Property<string>("WithAudioSpeedupPath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("withaudiospeeduppath");

            b.HasKey("Id");

            // Partial index: rows with a NULL serverid get no entry, while a lookup such as
            // serverid = 5 implies the filter and can still use it.
            b.HasIndex("ServerId")
                .HasFilter("serverid IS NOT NULL");

            b.HasIndex("SessionId");

            b.HasIndex("SourceRecordingId");

            // Unique per source recording: inserting two rows with SourceRecordingId 7 and
            // Sequence 3 fails on the second insert, but Sequence 3 may repeat under recording 8.
            b.HasIndex("SourceRecordingId", "Sequence")
                .IsUnique();

            // A null schema leaves the table in the connection's default schema.
            b.ToTable("chunk", (string)null);
        });

        modelBuilder.Entity("RecorderService.Data.Entities.Device", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<DateTime>("CreatedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("createdat");

            // DeviceId here is a required string of up to 255 characters, separate from the
            // integer Id that other tables reference.
            b.Property<string>("DeviceId")
                .IsRequired()
                .HasMaxLength(255)
                .HasColumnType("character varying(255)")
                .HasColumnName("deviceid");

            b.Property<bool>("IsEnabled")
                .HasColumnType("boolean")
                .HasColumnName("isenabled");

            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(255)
                .HasColumnType("character varying(255)")
                .HasColumnName("name");

            // Type allows at most 20 characters and is the first column of the unique index below.
            b.Property<string>("Type")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("type");

            b.HasKey("Id");

            // Uniqueness covers the pair, so the same DeviceId string may appear under different
            // Type values but only once within a single Type.
            b.HasIndex("Type", "DeviceId")
                .IsUnique();

            b.ToTable("device", (string)null);
        });

        modelBuilder.Entity("RecorderService.Data.Entities.Profile", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<bool>("AutoMergeAudio")
                .HasColumnType("boolean")
                .HasColumnName("automergeaudio");

            b.Property<bool>("AutoMergeOverlay")
                .HasColumnType("boolean")
                .HasColumnName("automergeoverlay");

            // ChunkDurationSeconds, together with the bool option columns, also appears on
            // session.
            b.Property<int>("ChunkDurationSeconds")
                .HasColumnType("integer")
                .HasColumnName("chunkdurationseconds");

            b.Property<bool>("CompressRecording")
                .HasColumnType("boolean")
                .HasColumnName("compressrecording");

            b.Property<bool>("Create32xSpeedup")
                .HasColumnType("boolean")
                .HasColumnName("create32xspeedup");

            b.Property<bool>("CreateOneFpsVersion")
                .HasColumnType("boolean")
                .HasColumnName("createonefpsversion");

            b.Property<bool>("CreateWaveform")
                .HasColumnType("boolean")
                .HasColumnName("createwaveform");

            b.Property<DateTime>("CreatedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("createdat");

            b.Property<string>("Description")
                .HasColumnType("text")
                .HasColumnName("description");

            // No index or constraint covers IsDefault, so the schema itself puts no limit on how
            // many profiles carry it.
            b.Property<bool>("IsDefault")
                .HasColumnType("boolean")
                .HasColumnName("isdefault");

            b.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(255)
                .HasColumnType("character varying(255)")
                .HasColumnName("name");

            b.Property<bool>("ProcessWhileRecording")
                .HasColumnType("boolean")
                .HasColumnName("processwhilerecording");

            b.Property<bool>("StoreOriginal")
                .HasColumnType("boolean")
                .HasColumnName("storeoriginal");

            b.HasKey("Id");

            // Profile names are unique across the whole table.
            b.HasIndex("Name")
                .IsUnique();

            b.ToTable("profile", (string)null);
        });

        // Link table between profile and device, keyed by the pair of ids with no surrogate id.
        modelBuilder.Entity("RecorderService.Data.Entities.ProfileDevice", b =>
        {
            b.Property<int>("ProfileId")
                .HasColumnType("integer")
                .HasColumnName("profileid");

            b.Property<int>("DeviceId")
                .HasColumnType("integer")
                .HasColumnName("deviceid");

            // jsonb makes PostgreSQL parse the string on write and reject text that is not valid
            // JSON, unlike the text Config on sourcerecording.
            b.Property<string>("Config")
                .HasColumnType("jsonb")
                .HasColumnName("config");

            // The primary key leads with ProfileId, so its index also serves lookups by profile,
            // and the separate DeviceId index below serves lookups by device.
            b.HasKey("ProfileId", "DeviceId");

            b.HasIndex("DeviceId");

            b.ToTable("profiledevice", (string)null);
        });

        // Session holds its own column for each option that profile has, so those values stay with
        // the session even after its profile is deleted and ProfileId is set to NULL.
        modelBuilder.Entity("RecorderService.Data.Entities.Session", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<bool>("AutoMergeAudio")
                .HasColumnType("boolean")
                .HasColumnName("automergeaudio");

            b.Property<bool>("AutoMergeOverlay")
                .HasColumnType("boolean")
                .HasColumnName("automergeoverlay");

            b.Property<int>("ChunkDurationSeconds")
                .HasColumnType("integer")
                .HasColumnName("chunkdurationseconds");

            b.Property<bool>("CompressRecording")
                .HasColumnType("boolean")
                .HasColumnName("compressrecording");

            b.Property<bool>("Create32xSpeedup")
                .HasColumnType("boolean")
                .HasColumnName("create32xspeedup");

            b.Property<bool>("CreateOneFpsVersion")
                .HasColumnType("boolean")
                .HasColumnName("createonefpsversion");

            b.Property<bool>("CreateWaveform")
                .HasColumnType("boolean")
                .HasColumnName("createwaveform");

            b.Property<DateTime>("CreatedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("createdat");

            b.Property<string>("Description")
                .HasColumnType("text")
                .HasColumnName("description");

            b.Property<DateTime?>("EndedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("endedat");

            b.Property<DateTime?>("PausedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("pausedat");

            b.Property<DateTime?>("PostProcessedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("postprocessedat");

            b.Property<string>("PostProcessingError")
                .HasColumnType("text")
                .HasColumnName("postprocessingerror");

            // PostProcessingStatus and Status are required strings of at most 20 characters, so an
            // empty value must be written as a string, not NULL.
            b.Property<string>("PostProcessingStatus")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("postprocessingstatus");

            b.Property<bool>("ProcessWhileRecording")
                .HasColumnType("boolean")
                .HasColumnName("processwhilerecording");

            b.Property<int?>("ProfileId")
                .HasColumnType("integer")
                .HasColumnName("profileid");

            b.Property<int?>("ServerId")
                .HasColumnType("integer")
                .HasColumnName("serverid");

            b.Property<DateTime>("StartedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("startedat");

            b.Property<string>("Status")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("status");

            b.Property<bool>("StoreOriginal")
                .HasColumnType("boolean")
                .HasColumnName("storeoriginal");

            // Non-nullable integer, so every session row stores a value, 0 included.
            b.Property<int>("TotalPausedSeconds")
                .HasColumnType("integer")
                .HasColumnName("totalpausedseconds");

            b.Property<DateTime?>("UploadedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("uploadedat");

            b.HasKey("Id");

            b.HasIndex("ProfileId");

            // Indexing Status lets queries filter sessions by state without scanning the whole
            // table.
            b.HasIndex("Status");

            b.ToTable("session", (string)null);
        });

        modelBuilder.Entity("RecorderService.Data.Entities.SourceRecording", b =>
        {
            b.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

            b.Property<string>("BasePath")
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("basepath");

            // Plain text, so the database accepts any string here without checking it as JSON.
            b.Property<string>("Config")
                .HasColumnType("text")
                .HasColumnName("config");

            b.Property<DateTime>("CreatedAt")
                .HasColumnType("timestamp with time zone")
                .HasColumnName("createdat");

            // Nullable, because the relationship below sets it to NULL when its device is deleted.
            b.Property<int?>("DeviceId")
                .HasColumnType("integer")
                .HasColumnName("deviceid");

            b.Property<bool>("IsOverlay")
                .HasColumnType("boolean")
                .HasColumnName("isoverlay");

            b.Property<bool>("IsPrimary")
                .HasColumnType("boolean")
                .HasColumnName("isprimary");

            // A required double stored as double precision, so a row always has an offset, 0
            // included.
            b.Property<double>("OffsetSeconds")
                .HasColumnType("double precision")
                .HasColumnName("offsetseconds");

            b.Property<int>("SessionId")
                .HasColumnType("integer")
                .HasColumnName("sessionid");

            b.Property<string>("SourceName")
                .HasMaxLength(255)
                .HasColumnType("character varying(255)")
                .HasColumnName("sourcename");

            b.Property<string>("SourceType")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("sourcetype");

            b.Property<string>("Status")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("status");

            b.HasKey("Id");

            b.HasIndex("DeviceId");

            b.HasIndex("SessionId");

            b.ToTable("sourcerecording", (string)null);
        });

        // Second pass: relationships, configured after every entity and its key columns exist in
        // the model.
        modelBuilder.Entity("RecorderService.Data.Entities.Chunk", b =>
        {
            // Required and cascading, so deleting a session deletes its chunks in the database
            // directly.
            b.HasOne("RecorderService.Data.Entities.Session", "Session")
                .WithMany("Chunks")
                .HasForeignKey("SessionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Chunks also cascade from their source recording, which itself cascades from the
            // session, so a session delete reaches chunks by two paths, and PostgreSQL accepts
            // that.
            b.HasOne("RecorderService.Data.Entities.SourceRecording", "SourceRecording")
                .WithMany("Chunks")
                .HasForeignKey("SourceRecordingId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Session");

            b.Navigation("SourceRecording");
        });

        modelBuilder.Entity("RecorderService.Data.Entities.ProfileDevice", b =>
        {
            // Both sides cascade, so deleting either a device or a profile removes its link rows
            // and the Config stored on them.
            b.HasOne("RecorderService.Data.Entities.Device", "Device")
                .WithMany("ProfileDevices")
                .HasForeignKey("DeviceId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("RecorderService.Data.Entities.Profile", "Profile")
                .WithMany("ProfileDevices")
                .HasForeignKey("ProfileId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Device");

            b.Navigation("Profile");
        });

        modelBuilder.Entity("RecorderService.Data.Entities.Session", b =>
        {
            // Optional with SetNull and no IsRequired, so deleting a profile keeps its sessions
            // and clears their ProfileId.
            b.HasOne("RecorderService.Data.Entities.Profile", "Profile")
                .WithMany("Sessions")
                .HasForeignKey("ProfileId")
                .OnDelete(DeleteBehavior.SetNull);

            b.Navigation("Profile");
        });

        modelBuilder.Entity("RecorderService.Data.Entities.SourceRecording", b =>
        {
            // SetNull keeps a source recording and its chunks when its device is deleted, leaving
            // DeviceId NULL.
            b.HasOne("RecorderService.Data.Entities.Device", "Device")
                .WithMany("SourceRecordings")
                .HasForeignKey("DeviceId")
                .OnDelete(DeleteBehavior.SetNull);

            // Required and cascading: deleting a session removes its source recordings, and
            // through them their chunks.
            b.HasOne("RecorderService.Data.Entities.Session", "Session")
                .WithMany("SourceRecordings")
                .HasForeignKey("SessionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Device");

            b.Navigation("Session");
        });

        // Third pass: the inverse collection navigations, whose string names have to match the
        // collection properties on the entity classes.
        modelBuilder.Entity("RecorderService.Data.Entities.Device", b =>
        {
            b.Navigation("ProfileDevices");

            b.Navigation("SourceRecordings");
        });

        modelBuilder.Entity("RecorderService.Data.Entities.Profile", b =>
        {
            b.Navigation("ProfileDevices");

            b.Navigation("Sessions");
        });

        modelBuilder.Entity("RecorderService.Data.Entities.Session", b =>
        {
            b.Navigation("Chunks");

            b.Navigation("SourceRecordings");
        });

        modelBuilder.Entity("RecorderService.Data.Entities.SourceRecording", b =>
        {
            b.Navigation("Chunks");
        });
    }
}
