/*
 * Checks database setup against a running PostgreSQL server. A first setup on a new name creates
 * the database, and also the catalog role if it was missing; the built connection string then
 * connects, and a second setup on the same name creates nothing. A theory checks the error text
 * for a rejected password and for a port with no server behind it.
 */
using System.Net;
using System.Net.Sockets;
using Catalog.DatabaseSetup;
using Dapper;
using Npgsql;
using Xunit;

namespace RecorderService.Tests;

public class DatabaseInitializerTests
{
    [Fact]
    public async Task SetupWithPassword_CreatesDatabaseAndRole_ThenReportsTheyExist()
    {
        var db = TestPg.NewDatabaseName("initializer_test");
        await using var admin = new NpgsqlConnection(TestPg.AdminConnectionString());
        // Read before setup because it decides both the expected UserCreated flag and message, and
        // whether cleanup drops the role.
        var roleExisted = await admin.ExecuteScalarAsync<bool>(
            "SELECT EXISTS(SELECT 1 FROM pg_roles WHERE rolname = @user)",
            new { user = DatabaseInitializer.CatalogUser });
        var initializer = new DatabaseInitializer();
        try
        {
            var first = await initializer.SetupWithPasswordAsync(db, TestPg.Password, TestPg.Port);

            Assert.True(first.Success, first.Error);
            Assert.True(first.DatabaseCreated);
            Assert.Equal(!roleExisted, first.UserCreated);
            Assert.Equal(
                roleExisted ? $"Created database '{db}'" : $"Created user 'catalog' and database '{db}'",
                first.Message);
            Assert.True(await initializer.TryConnectAsync(DatabaseInitializer.BuildConnectionString(db, TestPg.Port)));

            // Setup on an existing database must still succeed, but it creates nothing and only
            // reports that the database exists.
            var second = await initializer.SetupWithPasswordAsync(db, TestPg.Password, TestPg.Port);

            Assert.True(second.Success, second.Error);
            Assert.False(second.UserCreated || second.DatabaseCreated);
            Assert.Equal($"Database '{db}' already exists", second.Message);
        }
        finally
        {
            // The database is dropped in finally, so it is removed even when an assertion fails.
            await TestPg.DropDatabaseAsync(db);
            if (!roleExisted)
            {
                // Another test may have given the role a database meanwhile; then it stays.
                try { await admin.ExecuteAsync($"DROP ROLE IF EXISTS {DatabaseInitializer.CatalogUser}"); }
                catch (PostgresException) { }
            }
        }
    }

    /// <summary>
    /// A wrong password and an empty one both get the password message.
    /// </summary>
    [Theory]
    [InlineData("not-the-password", "PostgreSQL requires a password for the postgres user.")]
    [InlineData("", "PostgreSQL requires a password for the postgres user.")]
    [InlineData(null, "Cannot connect to PostgreSQL. Is the service running?")]
    public async Task Setup_NamesAWrongPasswordOrAStoppedServer(string? password, string expected)
    {
        // A null password stands for the right one sent to a loopback port where nothing listens.
        var port = password == null ? FreeLoopbackPort() : TestPg.Port;

        var result = await new DatabaseInitializer().SetupWithPasswordAsync(
            TestPg.NewDatabaseName("initializer_test"), password ?? TestPg.Password, port);

        Assert.False(result.Success);
        Assert.Equal(expected, result.Error);
    }

    /// <summary>
    /// Port 0 makes the OS pick a free loopback port, and stopping the listener releases it, so the
    /// setup finds nothing listening there.
    /// </summary>
    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
