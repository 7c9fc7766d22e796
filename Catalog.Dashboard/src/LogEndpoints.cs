namespace Catalog.Dashboard;

/// <summary>
/// Extension methods for mapping log viewer endpoints
/// </summary>
public static class LogEndpoints {

  /// <summary>
  /// Map log viewer endpoints to the application
  /// </summary>
  /// <param name="app">The web application</param>
  /// <param name="buffer">The log buffer instance</param>
  /// <returns>The web application for chaining</returns>
  public static WebApplication MapLogEndpoints(this WebApplication app, LogBuffer buffer) {
    // GET /api/logs — returns all buffered log lines
    app.MapGet("/api/logs", (int? tail) => {
      var lines = buffer.GetSnapshot();
      // A missing or non-positive tail, or one at least as large as the line count, returns every
      // line. For example, tail 2 of 5 lines returns the last two.
      if (tail is > 0 && tail < lines.Length) {
        lines = lines[^(tail.Value)..];
      }
      return Results.Ok(new { lines, count = lines.Length });
    });

    // GET /api/logs/stream — SSE stream of live log lines
    app.MapGet("/api/logs/stream", async (HttpContext ctx, CancellationToken ct) => {
      ctx.Response.ContentType = "text/event-stream";
      ctx.Response.Headers.CacheControl = "no-cache";
      ctx.Response.Headers.Connection = "keep-alive";

      // Only lines added after this point are streamed. Earlier history comes from /api/logs.
      var reader = buffer.Subscribe();
      try {
        await foreach (var line in reader.ReadAllAsync(ct)) {
          // Each line is one SSE event. The flush pushes it out at once rather than waiting for
          // response buffering.
          await ctx.Response.WriteAsync($"data: {line}\n\n", ct);
          await ctx.Response.Body.FlushAsync(ct);
        }
      } catch (OperationCanceledException) {
        // Client disconnected
      } finally {
        // Runs on every exit so the buffer stops queuing lines for a gone client.
        buffer.Unsubscribe(reader);
      }
    });

    return app;
  }
}
