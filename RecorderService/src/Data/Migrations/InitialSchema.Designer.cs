using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RecorderService.Data;

#nullable disable

namespace RecorderService.Data.Migrations
{
    [DbContext(typeof(RecorderDbContext))]
    [Migration("20260127070058_InitialSchema")]
    public partial class InitialSchema
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("RecorderService.Data.Entities.Chunk", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("AudioSpeedupPath")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)")
                        .HasColumnName("audiospeeduppath");

                    b.Property<double?>("DurationSeconds")
                        .HasColumnType("double precision")
                        .HasColumnName("durationseconds");

                    b.Property<string>("FailReason")
                        .HasColumnType("text")
                        .HasColumnName("failreason");

                    b.Property<long?>("FileSizeBytes")
                        .HasColumnType("bigint")
                        .HasColumnName("filesizebytes");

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

                    b.Property<int?>("ServerId")
                        .HasColumnType("integer")
                        .HasColumnName("serverid");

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

                    b.HasIndex("ServerId")
                        .HasFilter("serverid IS NOT NULL");

                    b.HasIndex("SessionId");

                    b.HasIndex("SourceRecordingId");

                    b.HasIndex("SourceRecordingId", "Sequence")
                        .IsUnique();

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

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)")
                        .HasColumnName("type");

                    b.HasKey("Id");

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

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("profile", (string)null);
                });

            modelBuilder.Entity("RecorderService.Data.Entities.ProfileDevice", b =>
                {
                    b.Property<int>("ProfileId")
                        .HasColumnType("integer")
                        .HasColumnName("profileid");

                    b.Property<int>("DeviceId")
                        .HasColumnType("integer")
                        .HasColumnName("deviceid");

                    b.Property<string>("Config")
                        .HasColumnType("jsonb")
                        .HasColumnName("config");

                    b.HasKey("ProfileId", "DeviceId");

                    b.HasIndex("DeviceId");

                    b.ToTable("profiledevice", (string)null);
                });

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

                    b.Property<int>("TotalPausedSeconds")
                        .HasColumnType("integer")
                        .HasColumnName("totalpausedseconds");

                    b.Property<DateTime?>("UploadedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("uploadedat");

                    b.HasKey("Id");

                    b.HasIndex("ProfileId");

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

                    b.Property<string>("Config")
                        .HasColumnType("text")
                        .HasColumnName("config");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("createdat");

                    b.Property<int?>("DeviceId")
                        .HasColumnType("integer")
                        .HasColumnName("deviceid");

                    b.Property<bool>("IsOverlay")
                        .HasColumnType("boolean")
                        .HasColumnName("isoverlay");

                    b.Property<bool>("IsPrimary")
                        .HasColumnType("boolean")
                        .HasColumnName("isprimary");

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

            modelBuilder.Entity("RecorderService.Data.Entities.Chunk", b =>
                {
                    b.HasOne("RecorderService.Data.Entities.Session", "Session")
                        .WithMany("Chunks")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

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
                    b.HasOne("RecorderService.Data.Entities.Profile", "Profile")
                        .WithMany("Sessions")
                        .HasForeignKey("ProfileId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Profile");
                });

            modelBuilder.Entity("RecorderService.Data.Entities.SourceRecording", b =>
                {
                    b.HasOne("RecorderService.Data.Entities.Device", "Device")
                        .WithMany("SourceRecordings")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("RecorderService.Data.Entities.Session", "Session")
                        .WithMany("SourceRecordings")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Device");

                    b.Navigation("Session");
                });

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
#pragma warning restore 612, 618
        }
    }
}
