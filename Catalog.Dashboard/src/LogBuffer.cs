using System.Threading.Channels;

namespace Catalog.Dashboard;

/// <summary>
/// Thread-safe ring buffer that stores recent log lines and supports tailing.
/// Captures Console output and serves it via the /api/logs endpoints.
/// </summary>
public class LogBuffer {
  /// <summary>
  /// Fixed-size ring. Once full, each Add overwrites the oldest line.
  /// </summary>
  private readonly string[] _lines;
  private int _head; // next write position
  private int _count; // number of lines stored
  private readonly object _lock = new();
  private readonly List<Subscription> _subscribers = new();

  private record Subscription(
    ChannelReader<string> Reader,
    ChannelWriter<string> Writer
  );

  /// <summary>
  /// Create a new log buffer with the given maximum capacity
  /// </summary>
  /// <param name="capacity">Maximum number of lines to retain</param>
  public LogBuffer(int capacity = 10_000) {
    _lines = new string[capacity];
  }

  /// <summary>
  /// Add a line to the buffer and notify all subscribers
  /// </summary>
  /// <param name="line">The log line to add</param>
  public void Add(string line) {
    lock (_lock) {
      _lines[_head] = line;
      // Example with capacity 3: after adding a, b, c, d the slots hold d, b, c and head is 1.
      _head = (_head + 1) % _lines.Length;
      if (_count < _lines.Length) _count++;

      // Notify subscribers
      for (int i = _subscribers.Count - 1; i >= 0; i--) {
        // A full channel drops its oldest line instead of failing, so TryWrite fails only for a
        // completed channel. Such subscribers are removed here. Walking backwards keeps indices
        // valid across RemoveAt.
        if (!_subscribers[i].Writer.TryWrite(line)) {
          // Remove closed subscribers
          _subscribers.RemoveAt(i);
        }
      }
    }
  }

  /// <summary>
  /// Get a snapshot of all stored lines in order
  /// </summary>
  /// <returns>Array of log lines from oldest to newest</returns>
  public string[] GetSnapshot() {
    lock (_lock) {
      var result = new string[_count];
      // The oldest line sits count slots behind head. With capacity 3, head 1 and count 3, start
      // is (1 - 3 + 3) % 3 = 1, giving b, c, d.
      int start = (_head - _count + _lines.Length) % _lines.Length;
      for (int i = 0; i < _count; i++) {
        result[i] = _lines[(start + i) % _lines.Length];
      }
      return result;
    }
  }

  /// <summary>
  /// Subscribe to new log lines as they arrive
  /// </summary>
  /// <returns>ChannelReader that emits new log lines</returns>
  public ChannelReader<string> Subscribe() {
    // Each subscriber has its own queue of 1000 lines. A slow reader loses its oldest unread lines
    // rather than blocking Add.
    var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(1000) {
      FullMode = BoundedChannelFullMode.DropOldest,
      SingleWriter = false,
      SingleReader = true
    });

    lock (_lock) {
      _subscribers.Add(new Subscription(channel.Reader, channel.Writer));
    }

    return channel.Reader;
  }

  /// <summary>
  /// Unsubscribe from log lines
  /// </summary>
  /// <param name="reader">The reader to unsubscribe</param>
  public void Unsubscribe(ChannelReader<string> reader) {
    lock (_lock) {
      for (int i = _subscribers.Count - 1; i >= 0; i--) {
        if (_subscribers[i].Reader == reader) {
          // Completing the writer ends the reader's ReadAllAsync loop.
          _subscribers[i].Writer.TryComplete();
          _subscribers.RemoveAt(i);
          break;
        }
      }
    }
  }
}
