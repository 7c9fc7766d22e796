using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace RecorderService.Data.Migrations
{
    public partial class InitialSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tables are created parents first, since each foreign key needs its principal table:
            // device and profile before profiledevice, session before sourcerecording, and
            // sourcerecording before chunk. Identity by default still lets an insert supply its
            // own id.
            migrationBuilder.CreateTable(
                name: "device",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    type = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    deviceid = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    isenabled = table.Column<bool>(type: "boolean", nullable: false),
                    createdat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_device", x => x.id);
                });

            // The same settings appear again as columns of session, so a session does not depend
            // on its profile row for them.
            migrationBuilder.CreateTable(
                name: "profile",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    description = table.Column<string>(type: "text", nullable: true),
                    isdefault = table.Column<bool>(type: "boolean", nullable: false),
                    processwhilerecording = table.Column<bool>(type: "boolean", nullable: false),
                    createonefpsversion = table.Column<bool>(type: "boolean", nullable: false),
                    create32xspeedup = table.Column<bool>(type: "boolean", nullable: false),
                    createwaveform = table.Column<bool>(type: "boolean", nullable: false),
                    storeoriginal = table.Column<bool>(type: "boolean", nullable: false),
                    compressrecording = table.Column<bool>(type: "boolean", nullable: false),
                    chunkdurationseconds = table.Column<int>(type: "integer", nullable: false),
                    automergeoverlay = table.Column<bool>(type: "boolean", nullable: false),
                    automergeaudio = table.Column<bool>(type: "boolean", nullable: false),
                    createdat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_profile", x => x.id);
                });

            // There is no id column; the pair of foreign keys is the whole key.
            migrationBuilder.CreateTable(
                name: "profiledevice",
                columns: table => new
                {
                    profileid = table.Column<int>(type: "integer", nullable: false),
                    deviceid = table.Column<int>(type: "integer", nullable: false),
                    config = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    // The key order is profileid then deviceid, which serves lookups by profile.
                    // Lookups by device use the separate deviceid index.
                    table.PrimaryKey("PK_profiledevice", x => new { x.profileid, x.deviceid });
                    // Deleting a device removes its links to profiles.
                    table.ForeignKey(
                        name: "FK_profiledevice_device_deviceid",
                        column: x => x.deviceid,
                        principalTable: "device",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a profile removes its device links. config is jsonb, so PostgreSQL
                    // rejects text that is not valid JSON.
                    table.ForeignKey(
                        name: "FK_profiledevice_profile_profileid",
                        column: x => x.profileid,
                        principalTable: "profile",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "session",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    profileid = table.Column<int>(type: "integer", nullable: true),
                    description = table.Column<string>(type: "text", nullable: true),
                    startedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    endedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    pausedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    totalpausedseconds = table.Column<int>(type: "integer", nullable: false),
                    status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    processwhilerecording = table.Column<bool>(type: "boolean", nullable: false),
                    createonefpsversion = table.Column<bool>(type: "boolean", nullable: false),
                    create32xspeedup = table.Column<bool>(type: "boolean", nullable: false),
                    createwaveform = table.Column<bool>(type: "boolean", nullable: false),
                    storeoriginal = table.Column<bool>(type: "boolean", nullable: false),
                    compressrecording = table.Column<bool>(type: "boolean", nullable: false),
                    chunkdurationseconds = table.Column<int>(type: "integer", nullable: false),
                    automergeoverlay = table.Column<bool>(type: "boolean", nullable: false),
                    automergeaudio = table.Column<bool>(type: "boolean", nullable: false),
                    serverid = table.Column<int>(type: "integer", nullable: true),
                    uploadedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    createdat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_session", x => x.id);
                    // SetNull keeps sessions when their profile is deleted, with profileid
                    // cleared.
                    table.ForeignKey(
                        name: "FK_session_profile_profileid",
                        column: x => x.profileid,
                        principalTable: "profile",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                });

            // offsetseconds is double precision, so fractional offsets are kept.
            migrationBuilder.CreateTable(
                name: "sourcerecording",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    sessionid = table.Column<int>(type: "integer", nullable: false),
                    deviceid = table.Column<int>(type: "integer", nullable: true),
                    sourcetype = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    sourcename = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    basepath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    offsetseconds = table.Column<double>(type: "double precision", nullable: false),
                    status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    config = table.Column<string>(type: "text", nullable: true),
                    isprimary = table.Column<bool>(type: "boolean", nullable: false),
                    isoverlay = table.Column<bool>(type: "boolean", nullable: false),
                    createdat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sourcerecording", x => x.id);
                    // Deleting a device keeps its recordings and clears their deviceid.
                    table.ForeignKey(
                        name: "FK_sourcerecording_device_deviceid",
                        column: x => x.deviceid,
                        principalTable: "device",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a session removes its source recordings, and through them their
                    // chunks.
                    table.ForeignKey(
                        name: "FK_sourcerecording_session_sessionid",
                        column: x => x.sessionid,
                        principalTable: "session",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The boolean flags are not null and have no default in the schema, so every insert
            // must supply them.
            migrationBuilder.CreateTable(
                name: "chunk",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    sessionid = table.Column<int>(type: "integer", nullable: false),
                    sourcerecordingid = table.Column<int>(type: "integer", nullable: false),
                    sequence = table.Column<int>(type: "integer", nullable: false),
                    originalpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    processedpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    onefpspath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    thumbnailpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    speeduppath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    waveformpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    audiospeeduppath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    mergedpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    mergedspeeduppath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    withaudiopath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    withaudiospeeduppath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    durationseconds = table.Column<double>(type: "double precision", nullable: true),
                    filesizebytes = table.Column<long>(type: "bigint", nullable: true),
                    isoriginalavailable = table.Column<bool>(type: "boolean", nullable: false),
                    isprocessed = table.Column<bool>(type: "boolean", nullable: false),
                    isonefpsavailable = table.Column<bool>(type: "boolean", nullable: false),
                    isthumbnailgenerated = table.Column<bool>(type: "boolean", nullable: false),
                    isspeedupavailable = table.Column<bool>(type: "boolean", nullable: false),
                    isfailed = table.Column<bool>(type: "boolean", nullable: false),
                    failreason = table.Column<string>(type: "text", nullable: true),
                    recordedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    processedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    serverid = table.Column<int>(type: "integer", nullable: true),
                    uploadedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_chunk", x => x.id);
                    // Chunks are reached from session both directly and through sourcerecording.
                    // PostgreSQL accepts these two cascade paths, and either one deletes the
                    // chunk.
                    table.ForeignKey(
                        name: "FK_chunk_session_sessionid",
                        column: x => x.sessionid,
                        principalTable: "session",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_chunk_sourcerecording_sourcerecordingid",
                        column: x => x.sourcerecordingid,
                        principalTable: "sourcerecording",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Partial index: rows with a null serverid are left out. A query can use this index
            // only when its condition implies serverid is not null.
            migrationBuilder.CreateIndex(
                name: "IX_chunk_serverid",
                table: "chunk",
                column: "serverid",
                filter: "serverid IS NOT NULL");

            // PostgreSQL does not index foreign key columns by itself. This index and the other
            // single-column foreign key indexes serve joins and the cascading deletes.
            migrationBuilder.CreateIndex(
                name: "IX_chunk_sessionid",
                table: "chunk",
                column: "sessionid");

            migrationBuilder.CreateIndex(
                name: "IX_chunk_sourcerecordingid",
                table: "chunk",
                column: "sourcerecordingid");

            // A duplicate sequence within one source recording fails the insert. The same number
            // may repeat across different recordings.
            migrationBuilder.CreateIndex(
                name: "IX_chunk_sourcerecordingid_sequence",
                table: "chunk",
                columns: new[] { "sourcerecordingid", "sequence" },
                unique: true);

            // Unique as a pair, so the same deviceid may appear once for each type.
            migrationBuilder.CreateIndex(
                name: "IX_device_type_deviceid",
                table: "device",
                columns: new[] { "type", "deviceid" },
                unique: true);

            // Uniqueness compares the exact text, so names that differ only in case are both
            // allowed.
            migrationBuilder.CreateIndex(
                name: "IX_profile_name",
                table: "profile",
                column: "name",
                unique: true);

            // Lets a device delete find its profile links without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_profiledevice_deviceid",
                table: "profiledevice",
                column: "deviceid");

            migrationBuilder.CreateIndex(
                name: "IX_session_profileid",
                table: "session",
                column: "profileid");

            // Not unique; it serves filtering sessions by status.
            migrationBuilder.CreateIndex(
                name: "IX_session_status",
                table: "session",
                column: "status");

            migrationBuilder.CreateIndex(
                name: "IX_sourcerecording_deviceid",
                table: "sourcerecording",
                column: "deviceid");

            migrationBuilder.CreateIndex(
                name: "IX_sourcerecording_sessionid",
                table: "sourcerecording",
                column: "sessionid");
        }
    }
}
