/*
 * Outcome of a database setup attempt. Ok sets Success, Message and the created flags. Fail sets
 * Success to false and fills only Error, leaving Message null.
 */
namespace Catalog.DatabaseSetup;

public class SetupResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public bool UserCreated { get; set; }
    public bool DatabaseCreated { get; set; }

    public static SetupResult Ok(string? message = null, bool userCreated = false, bool databaseCreated = false) =>
        new() { Success = true, Message = message, UserCreated = userCreated, DatabaseCreated = databaseCreated };

    public static SetupResult Fail(string error) =>
        new() { Success = false, Error = error };
}
