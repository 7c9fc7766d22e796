/*
 * Tests the schema migrator against real, throwaway PostgreSQL databases. TestPg builds superuser
 * connection strings from environment variables and creates and drops databases by name. Each test
 * seeds a database as needed, writes a version.txt and SQL scripts into a temp folder, runs
 * MigrateAsync, and then reads back the _schema_version rows and the tables.
 */
using Catalog.DatabaseSetup;
using Dapper;
using Npgsql;
using Xunit;

namespace RecorderService.Tests;

/// <summary>
/// Finds the test PostgreSQL on loopback through TEST_PG_PORT and TEST_PG_PASSWORD and makes
/// throwaway databases there.
/// </summary>
internal static class TestPg
{
    /// <summary>
    /// An unset TEST_PG_PORT falls back to the standard PostgreSQL port 5432.
    /// </summary>
    public static int Port => int.Parse(Environment.GetEnvironmentVariable("TEST_PG_PORT") ?? "5432");
    public static string Password => Environment.GetEnvironmentVariable("TEST_PG_PASSWORD") ?? "postgres";

    /// <summary>
    /// Without an argument this connects to the "postgres" database, which CREATE and DROP DATABASE
    /// need because a database can't be dropped while connected to it.
    /// </summary>
    public static string AdminConnectionString(string database = "postgres") =>
        new NpgsqlConnectionStringBuilder
        {
            Host = "localhost",
            Port = Port,
            Username = "postgres",
            Password = Password,
            Database = database
        }.ConnectionString;

    /// <summary>
    /// "N" formats the GUID as 32 hex digits without dashes. With a 13-character prefix such as
    /// "migrator_test" the name is 46 characters long, under PostgreSQL's 63-byte identifier limit.
    /// </summary>
    public static string NewDatabaseName(string prefix) => $"{prefix}_{Guid.NewGuid():N}";

    public static async Task CreateDatabaseAsync(string name)
    {
        await using var conn = new NpgsqlConnection(AdminConnectionString());
        // CREATE DATABASE takes no parameters, so the name is quoted into the text; names come
        // from NewDatabaseName.
        await conn.ExecuteAsync($"CREATE DATABASE \"{name}\"");
    }

    public static async Task DropDatabaseAsync(string name)
    {
        await using var conn = new NpgsqlConnection(AdminConnectionString());
        // IF EXISTS lets a database that was never created pass, and FORCE ends connections still
        // open to it.
        await conn.ExecuteAsync($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
    }
}

public class SchemaMigratorTests : IAsyncLifetime
{
    /// <summary>
    /// Every database this instance creates, so DisposeAsync can drop them all.
    /// </summary>
    private readonly List<string> _databases = new();
    private readonly string _sqlDir = Directory.CreateTempSubdirectory("schema-migrator-").FullName;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var db in _databases)
            await TestPg.DropDatabaseAsync(db);
        Directory.Delete(_sqlDir, recursive: true);
    }

    /// <summary>
    /// The optional setup SQL runs on the new database before the migrator sees it. The connection
    /// string returned points at that database.
    /// </summary>
    private async Task<string> NewDatabaseAsync(string setupSql = "")
    {
        var db = TestPg.NewDatabaseName("migrator_test");
        await TestPg.CreateDatabaseAsync(db);
        _databases.Add(db);
        if (setupSql.Length > 0)
        {
            await using var conn = new NpgsqlConnection(TestPg.AdminConnectionString(db));
            await conn.ExecuteAsync(setupSql);
        }
        return TestPg.AdminConnectionString(db);
    }

    private void WriteSql(string version, params (string Name, string Sql)[] scripts)
    {
        // version.txt holds the target version; the scripts are written beside it under the names
        // the migrator looks for.
        File.WriteAllText(Path.Combine(_sqlDir, "version.txt"), version + "\n");
        foreach (var (name, sql) in scripts)
            File.WriteAllText(Path.Combine(_sqlDir, name), sql);
    }

    private const string VersionTableSql =
        "CREATE TABLE _schema_version (version int PRIMARY KEY, script_name text, applied_at timestamptz DEFAULT now());";

    private static async Task<List<(int Version, string ScriptName)>> VersionsAsync(string connStr)
    {
        await using var conn = new NpgsqlConnection(connStr);
        // COALESCE turns a null script_name into an empty string so each row maps to an (int,
        // string) tuple.
        var rows = await conn.QueryAsync<(int, string)>(
            "SELECT version, COALESCE(script_name, '') FROM _schema_version ORDER BY version");
        return rows.ToList();
    }

    private static async Task<bool> TableExistsAsync(string connStr, string table)
    {
        await using var conn = new NpgsqlConnection(connStr);
        return await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS(SELECT 1 FROM information_schema.tables WHERE table_schema = 'public' AND table_name = @table)",
            new { table });
    }

    [Fact]
    public async Task FreshDatabase_IsInitializedByFullScript_AndRecorded()
    {
        var connStr = await NewDatabaseAsync();
        // The psql meta-command line must be dropped before the script reaches the server.
        WriteSql("2", ("full_2.sql", $"\\echo creating schema\n{VersionTableSql}\nCREATE TABLE note (id int);\n"));

        // The database is empty, so the migrator runs the full script for the target version and
        // records it.
        var result = await new SchemaMigrator().MigrateAsync(connStr, _sqlDir);

        Assert.True(result.Success, result.Error);
        // The previous version is 0 because there was no version table.
        Assert.Equal((0, 2), (result.PreviousVersion, result.CurrentVersion));
        Assert.Equal(new[] { (2, "full_2.sql") }, await VersionsAsync(connStr));
        Assert.True(await TableExistsAsync(connStr, "note"));
    }

    [Fact]
    public async Task LowerVersion_IsUpgradedStepByStep_AndEachStepRecorded()
    {
        // The database is seeded at version 1, so reaching 3 takes migrate_1_to_2 and then
        // migrate_2_to_3.
        var connStr = await NewDatabaseAsync(
            VersionTableSql + "INSERT INTO _schema_version (version, script_name) VALUES (1, 'full_1.sql');");
        // The second step alters the table the first creates, so they must run in order.
        WriteSql("3",
            ("migrate_1_to_2.sql", "CREATE TABLE note (id int);"),
            ("migrate_2_to_3.sql", "ALTER TABLE note ADD COLUMN body text;"));

        var result = await new SchemaMigrator().MigrateAsync(connStr, _sqlDir);

        Assert.True(result.Success, result.Error);
        Assert.Equal((1, 3), (result.PreviousVersion, result.CurrentVersion));
        Assert.Equal(
            new[] { (1, "full_1.sql"), (2, "migrate_1_to_2.sql"), (3, "migrate_2_to_3.sql") },
            await VersionsAsync(connStr));
    }

    [Fact]
    public async Task MissingMigrateScript_StopsBeforeAnyChange()
    {
        var connStr = await NewDatabaseAsync(
            VersionTableSql + "INSERT INTO _schema_version (version, script_name) VALUES (1, 'full_1.sql');");
        // The target is 3, but only the 1→2 script exists. The migrator must refuse before it runs
        // even that one, so "note" stays absent and the version stays 1.
        WriteSql("3", ("migrate_1_to_2.sql", "CREATE TABLE note (id int);"));

        var result = await new SchemaMigrator().MigrateAsync(connStr, _sqlDir);

        Assert.False(result.Success);
        Assert.Contains("migrate_2_to_3.sql", result.Error);
        Assert.Equal(1, result.CurrentVersion);
        Assert.False(await TableExistsAsync(connStr, "note"));
        Assert.Equal(new[] { (1, "full_1.sql") }, await VersionsAsync(connStr));
    }

    [Fact]
    public async Task TablesWithoutVersionTable_AreRefused()
    {
        // A database with a table but no version table is refused, and the full script is not run
        // on it.
        var connStr = await NewDatabaseAsync("CREATE TABLE legacy (id int);");
        WriteSql("1", ("full_1.sql", VersionTableSql));

        var result = await new SchemaMigrator().MigrateAsync(connStr, _sqlDir);

        Assert.False(result.Success);
        Assert.Contains("no _schema_version table", result.Error);
        Assert.False(await TableExistsAsync(connStr, "_schema_version"));
    }

    [Fact]
    public async Task InvalidVersionFile_IsRefused()
    {
        // The version is not an integer; no scripts are written.
        WriteSql("two");

        // The database is never created, so nothing can change if the file were accepted.
        var connStr = TestPg.AdminConnectionString(TestPg.NewDatabaseName("never_created"));
        var result = await new SchemaMigrator().MigrateAsync(connStr, _sqlDir);

        Assert.False(result.Success);
        Assert.Equal("Invalid version in version.txt: two", result.Error);
    }
}
