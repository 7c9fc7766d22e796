using System.Text;

namespace Catalog.Dashboard;

/// <summary>
/// Custom TextWriter that wraps another TextWriter and captures output to a LogBuffer.
/// Adds timestamps to each line before writing.
/// </summary>
public class LogWriter : TextWriter {
  private readonly TextWriter _inner;
  private readonly LogBuffer? _buffer;
  /// <summary>
  /// True when the next visible character starts a line and needs a timestamp.
  /// </summary>
  private bool _atLineStart = true;
  private readonly object _lock = new();
  private readonly StringBuilder _currentLine = new();

  /// <summary>
  /// Create a new LogWriter
  /// </summary>
  /// <param name="inner">Underlying TextWriter to write to</param>
  /// <param name="buffer">Optional LogBuffer to capture lines</param>
  public LogWriter(TextWriter inner, LogBuffer? buffer = null) {
    _inner = inner;
    _buffer = buffer;
  }

  public override Encoding Encoding => _inner.Encoding;

  public override void Write(char value) {
    lock (_lock) {
      // The timestamp is written on the first real character of a line, so lone CR or LF
      // characters get none.
      if (_atLineStart && value != '\r' && value != '\n') {
        var ts = $"[{DateTime.Now:HH:mm:ss.fff}] ";
        _inner.Write(ts);
        _currentLine.Append(ts);
        _atLineStart = false;
      }

      _inner.Write(value);

      // '\r' still reaches the inner writer but is kept out of buffered lines, so CRLF output
      // stores clean text.
      if (value == '\n') {
        FlushLineToBuffer();
        _atLineStart = true;
      } else if (value != '\r') {
        _currentLine.Append(value);
      }
    }
  }

  public override void Write(string? value) {
    if (string.IsNullOrEmpty(value)) return;
    lock (_lock) {
      // Process char by char to handle newlines correctly
      foreach (var c in value) {
        // Each character goes through separately so embedded newlines each end a buffered line and
        // the next one gets its own timestamp.
        WriteCharUnlocked(c);
      }
    }
  }

  public override void WriteLine(string? value) {
    lock (_lock) {
      if (value != null) {
        foreach (var c in value) {
          WriteCharUnlocked(c);
        }
      }
      // Write newline
      _inner.WriteLine();
      // Always ends the line, even for a null value.
      FlushLineToBuffer();
      _atLineStart = true;
    }
  }

  public override void WriteLine() {
    lock (_lock) {
      _inner.WriteLine();
      FlushLineToBuffer();
      _atLineStart = true;
    }
  }

  /// <summary>Write a character without acquiring the lock (caller must hold it)</summary>
  private void WriteCharUnlocked(char value) {
    if (_atLineStart && value != '\r' && value != '\n') {
      var ts = $"[{DateTime.Now:HH:mm:ss.fff}] ";
      _inner.Write(ts);
      _currentLine.Append(ts);
      _atLineStart = false;
    }

    _inner.Write(value);

    if (value == '\n') {
      FlushLineToBuffer();
      _atLineStart = true;
    } else if (value != '\r') {
      _currentLine.Append(value);
    }
  }

  private void FlushLineToBuffer() {
    // Blank lines reach the console but are not added to the buffer.
    if (_buffer != null && _currentLine.Length > 0) {
      _buffer.Add(_currentLine.ToString());
    }
    _currentLine.Clear();
  }
}
