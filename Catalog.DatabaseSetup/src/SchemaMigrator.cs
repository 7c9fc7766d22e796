/*
 * Moves a PostgreSQL database's schema up to the version in sqlDir/version.txt by running SQL
 * files and recording each step in _schema_version. A database with no tables is built in one step
 * from full_N.sql. A database at version k goes through migrate_k_to_(k+1).sql and each following
 * step up to the target, and every file is checked for existence before any of them runs. Problems
 * found before a script runs come back as a failed MigrationResult. Exceptions thrown by a script
 * or a version insert propagate to the caller.
 */
using Dapper;
using Npgsql;

namespace Catalog.DatabaseSetup;

public class SchemaMigrator
{
    /// <summary>
    /// Fail reports the previous version as both versions and puts the error text in both Message
    /// and Error.
    /// </summary>
    public record MigrationResult(bool Success, int PreviousVersion, int CurrentVersion, string Message, string? Error = null)
    {
        public static MigrationResult Ok(int prev, int cur, string message) =>
            new(true, prev, cur, message);

        public static MigrationResult Fail(int prev, string error) =>
            new(false, prev, prev, error, error);

        public static MigrationResult NoOp(int version, string message) =>
            new(true, version, version, message);
    }

    public async Task<MigrationResult> MigrateAsync(string connectionString, string sqlDir)
    {
        if (!Directory.Exists(sqlDir))
            return MigrationResult.Fail(0, $"SQL directory not found: {sqlDir}");

        var versionFile = Path.Combine(sqlDir, "version.txt");
        if (!File.Exists(versionFile))
            return MigrationResult.Fail(0, $"version.txt not found in {sqlDir}");

        // Trim tolerates a trailing newline. A target below 1, such as "0", is rejected.
        var versionText = (await File.ReadAllTextAsync(versionFile)).Trim();
        if (!int.TryParse(versionText, out var targetVersion) || targetVersion < 1)
            return MigrationResult.Fail(0, $"Invalid version in version.txt: {versionText}");

        await using var conn = new NpgsqlConnection(connectionString);
        try
        {
            await conn.OpenAsync();
        }
        catch (Exception ex)
        {
            return MigrationResult.Fail(0, $"Cannot connect to database: {ex.Message}");
        }

        // Only tables in the public schema are considered, both here and in the table count below.
        var hasVersionTable = await conn.ExecuteScalarAsync<bool>(
            """
            SELECT EXISTS(
                SELECT 1 FROM information_schema.tables
                WHERE table_schema = 'public' AND table_name = '_schema_version'
            )
            """);

        int currentVersion = 0;
        if (hasVersionTable)
        {
            // COALESCE turns an empty version table into version 0.
            currentVersion = await conn.ExecuteScalarAsync<int>(
                "SELECT COALESCE(MAX(version), 0) FROM _schema_version");
        }
        else
        {
            // Without a version table, any existing base table blocks migration. This keeps the
            // full script from running over an unrecorded schema.
            var existingTables = await conn.ExecuteScalarAsync<int>(
                """
                SELECT count(*) FROM information_schema.tables
                  WHERE table_schema = 'public' AND table_type = 'BASE TABLE'
                """);

            if (existingTables > 0)
            {
                return MigrationResult.Fail(0,
                    "Database has existing tables but no _schema_version table. Baseline the database first by creating _schema_version and inserting the current version.");
            }
        }

        if (currentVersion == targetVersion)
            return MigrationResult.NoOp(currentVersion, $"Already at version {currentVersion}");

        if (currentVersion > targetVersion)
            return MigrationResult.Fail(currentVersion,
                $"Database is at version {currentVersion}, newer than target {targetVersion}");

        // Only a database with no version table takes the full-script path. If the version table
        // exists but is empty, the version is 0 and migration starts at migrate_0_to_1.sql. The
        // full script must create _schema_version, because the insert right after it depends on
        // that table.
        if (currentVersion == 0 && !hasVersionTable)
        {
            var fullScript = Path.Combine(sqlDir, $"full_{targetVersion}.sql");
            if (!File.Exists(fullScript))
                return MigrationResult.Fail(0, $"Full script not found: full_{targetVersion}.sql");

            var sql = await File.ReadAllTextAsync(fullScript);
            await ExecuteSqlScript(conn, sql);

            await conn.ExecuteAsync(
                "INSERT INTO _schema_version (version, script_name) VALUES (@ver, @name)",
                new { ver = targetVersion, name = $"full_{targetVersion}.sql" });

            return MigrationResult.Ok(0, targetVersion, $"Initialized at version {targetVersion}");
        }

        // Checks every step first so a missing file fails before anything runs. For example, going
        // from 2 to 4 needs migrate_2_to_3.sql and migrate_3_to_4.sql.
        for (int v = currentVersion + 1; v <= targetVersion; v++)
        {
            var migrateScript = Path.Combine(sqlDir, $"migrate_{v - 1}_to_{v}.sql");
            if (!File.Exists(migrateScript))
                return MigrationResult.Fail(currentVersion,
                    $"Missing migration script: migrate_{v - 1}_to_{v}.sql");
        }

        var startVersion = currentVersion;
        for (int v = currentVersion + 1; v <= targetVersion; v++)
        {
            var migrateScript = Path.Combine(sqlDir, $"migrate_{v - 1}_to_{v}.sql");
            var sql = await File.ReadAllTextAsync(migrateScript);
            await ExecuteSqlScript(conn, sql);

            // Each version is recorded right after its script, so if a later step throws, the
            // table still shows the last completed version.
            await conn.ExecuteAsync(
                "INSERT INTO _schema_version (version, script_name) VALUES (@ver, @name)",
                new { ver = v, name = $"migrate_{v - 1}_to_{v}.sql" });

            currentVersion = v;
        }

        return MigrationResult.Ok(startVersion, currentVersion,
            $"Upgraded from version {startVersion} to {currentVersion}");
    }

    /// <summary>
    /// Removes psql meta-command lines the server would reject, then sends the rest as one
    /// multi-statement command with a 120-second timeout. Only lines starting with \set or \echo
    /// followed by a space, or with \gexec, are dropped. Other backslash commands pass through
    /// unchanged.
    /// </summary>
    private static async Task ExecuteSqlScript(NpgsqlConnection conn, string sql)
    {
        var lines = sql.Split('\n');
        var filtered = new List<string>();
        foreach (var line in lines)
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("\\set ") || trimmed.StartsWith("\\echo ") || trimmed.StartsWith("\\gexec"))
                continue;
            filtered.Add(line);
        }
        var filteredSql = string.Join('\n', filtered);

        await using var cmd = new NpgsqlCommand(filteredSql, conn);
        cmd.CommandTimeout = 120;
        await cmd.ExecuteNonQueryAsync();
    }
}
