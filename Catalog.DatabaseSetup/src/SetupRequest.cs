/*
 * Carries the optional postgres admin password for one setup attempt.
 */
namespace Catalog.DatabaseSetup;

public class SetupRequest
{
    public string? PostgresPassword { get; set; }
}
