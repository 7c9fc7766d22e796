/*
 * Creates the local PostgreSQL role and database for the catalog, and builds connection strings
 * that log in as that role. TryAutoSetupAsync first connects as the postgres user on localhost
 * with no password. If that fails on a system other than Windows, it runs a psql script as the
 * postgres OS user through sudo. SetupWithPasswordAsync takes only the first path, using an admin
 * password it is given. Both paths create the role and the database only when they are missing,
 * and they report the outcome as a SetupResult instead of throwing. The static CatalogPassword is
 * read both when the role is created and by BuildConnectionString, so it has to be set before
 * either runs.
 */
using System.Diagnostics;
using Dapper;
using Npgsql;

namespace Catalog.DatabaseSetup;

public class DatabaseInitializer
{
    public const string CatalogUser = "catalog";
    /// <summary>
    /// The catalog role's password: the role is created with it and connects with it. Each
    /// installation sets its own (the recorder's Recorder:DatabasePassword setting).
    /// </summary>
    public static string CatalogPassword { get; set; } = "Catalog1";

    /// <summary>
    /// Any failure to open returns false without a reason, including a malformed connection string
    /// or an unreachable server.
    /// </summary>
    public async Task<bool> TryConnectAsync(string connectionString)
    {
        try
        {
            await using var conn = new NpgsqlConnection(connectionString);
            await conn.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The port reaches only the direct attempt; the sudo fallback ignores it. For example, on
    /// Linux with peer authentication the passwordless login fails, and then sudo is tried.
    /// </summary>
    public async Task<SetupResult> TryAutoSetupAsync(string databaseName, int? port = null)
    {
        var result = await TrySetupWithPostgresAsync(databaseName, password: null, port);
        if (result.Success)
            return result;

        if (!OperatingSystem.IsWindows())
        {
            result = await TrySetupViaSudoAsync(databaseName);
            if (result.Success)
                return result;
        }

        return SetupResult.Fail("Automatic setup failed. Please provide PostgreSQL admin credentials.");
    }

    public async Task<SetupResult> SetupWithPasswordAsync(string databaseName, string postgresPassword, int? port = null)
    {
        return await TrySetupWithPostgresAsync(databaseName, postgresPassword, port);
    }

    /// <summary>
    /// Connects to the maintenance database postgres with a 5-second timeout, so an absent server
    /// fails quickly. A null password is sent as an empty one.
    /// </summary>
    private async Task<SetupResult> TrySetupWithPostgresAsync(string databaseName, string? password, int? port = null)
    {
        try
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = "localhost",
                Database = "postgres",
                Username = "postgres",
                Password = password ?? string.Empty,
                Timeout = 5
            };

            if (port.HasValue)
                builder.Port = port.Value;

            var connStr = builder.ConnectionString;

            await using var conn = new NpgsqlConnection(connStr);
            await conn.OpenAsync();

            var userCreated = false;
            // CREATE USER fails if the role already exists, so the role is checked first and
            // creation is skipped when it is found.
            var exists = await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM pg_roles WHERE rolname = @user)",
                new { user = CatalogUser });

            if (!exists)
            {
                // Identifiers and passwords cannot be bound as parameters in DDL, so they are spliced
                // in directly, the password as a quoted literal.
                await conn.ExecuteAsync($"CREATE USER {CatalogUser} WITH PASSWORD '{CatalogPassword.Replace("'", "''")}' CREATEDB");
                userCreated = true;
            }

            // Doubling embedded double quotes keeps the whole name one quoted identifier, so a"b
            // becomes "a""b". A null name stays null.
            var quotedName = databaseName?.Replace("\"", "\"\"");

            var dbCreated = false;
            // The lookup uses the unquoted name, because pg_database stores names without quotes.
            exists = await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM pg_database WHERE datname = @db)",
                new { db = databaseName });

            if (!exists)
            {
                await conn.ExecuteAsync(
                    $"CREATE DATABASE \"{quotedName}\" OWNER {CatalogUser}");
                dbCreated = true;
            }
            else
            {
                // For an existing database the owner is left as it is; the catalog role is only
                // granted privileges on it.
                await conn.ExecuteAsync(
                    $"GRANT ALL PRIVILEGES ON DATABASE \"{quotedName}\" TO {CatalogUser}");
            }

            var message = (userCreated, dbCreated) switch
            {
                (true, true) => $"Created user '{CatalogUser}' and database '{databaseName}'",
                (true, false) => $"Created user '{CatalogUser}', database '{databaseName}' already exists",
                (false, true) => $"Created database '{databaseName}'",
                _ => $"Database '{databaseName}' already exists"
            };

            return SetupResult.Ok(message, userCreated, dbCreated);
        }
        catch (NpgsqlException ex) when (ex.Message.Contains("password authentication failed") ||
                                          ex.Message.Contains("No password has been provided"))
        {
            return SetupResult.Fail("PostgreSQL requires a password for the postgres user.");
        }
        catch (NpgsqlException ex) when (ex.Message.Contains("Failed to connect"))
        {
            return SetupResult.Fail("Cannot connect to PostgreSQL. Is the service running?");
        }
        catch (Exception ex)
        {
            return SetupResult.Fail($"Database setup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the setup script through psql as the postgres OS user. psql uses its default
    /// connection, because no port or host is passed.
    /// </summary>
    private async Task<SetupResult> TrySetupViaSudoAsync(string databaseName)
    {
        try
        {
            // literalName goes inside single-quoted SQL literals. identifierInLiteral is first
            // quoted as an identifier and then escaped as a literal, because the CREATE DATABASE
            // text is itself a string that gexec executes.
            var literalName = databaseName?.Replace("'", "''");
            var identifierInLiteral = databaseName?.Replace("\"", "\"\"").Replace("'", "''");

            // The DO block creates the role only if it is absent. The SELECT returns a CREATE
            // DATABASE statement only when the database is missing, and gexec runs each returned
            // row, so nothing runs when the database already exists.
            var sql = $"""
                DO $$
                BEGIN
                    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '{CatalogUser}') THEN
                        CREATE USER {CatalogUser} WITH PASSWORD '{CatalogPassword.Replace("'", "''")}' CREATEDB;
                        RAISE NOTICE 'user created';
                    END IF;
                END
                $$;

                SELECT 'CREATE DATABASE "{identifierInLiteral}" OWNER {CatalogUser}'
                WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = '{literalName}')\gexec
                """;

            var psi = new ProcessStartInfo
            {
                FileName = "sudo",
                // psql takes gexec only in a script, not in -c beside SQL, so the script goes to
                // its stdin, stopping at the first error.
                ArgumentList = { "-u", "postgres", "psql", "-v", "ON_ERROR_STOP=1" },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            // Process.Start can return null when no new process was started.
            if (process == null)
                return SetupResult.Fail("Failed to start sudo process");
            await process.StandardInput.WriteAsync(sql);
            // Closing stdin signals end of input, so psql finishes the script and exits instead of
            // waiting.
            process.StandardInput.Close();

            await process.WaitForExitAsync();

            // psql prints the notice on stderr, and the tag of the CREATE DATABASE that gexec ran on
            // stdout.
            var output = await process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            // With ON_ERROR_STOP set, exit code 0 means every statement succeeded. The created
            // flags are inferred from the printed text.
            if (process.ExitCode == 0)
                return SetupResult.Ok($"Database '{databaseName}' set up via sudo",
                    error.Contains("user created"), output.Contains("CREATE DATABASE"));

            return SetupResult.Fail($"sudo psql failed: {error}");
        }
        catch (Exception ex)
        {
            return SetupResult.Fail($"sudo setup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the current CatalogPassword. Without a port the builder leaves the Npgsql default in
    /// place.
    /// </summary>
    public static string BuildConnectionString(string databaseName, int? port = null)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = "localhost",
            Database = databaseName,
            Username = CatalogUser,
            Password = CatalogPassword
        };

        if (port.HasValue)
            builder.Port = port.Value;

        return builder.ConnectionString;
    }
}
