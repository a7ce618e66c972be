namespace Veltevik.Stream;

/// <summary>
/// Keeps the stream log files from filling the user's disk. A file that would grow past
/// MaxBytes is moved aside and a fixed number of older files is kept.
/// </summary>
public static class RollingLog
{
  /// <summary>The live file is moved aside when a write would take it past this many bytes.</summary>
  public const int MaxBytes = 1_000_000;

  /// <summary>How many moved-aside files are kept beside the live file.</summary>
  public const int Keep = 8;

  /// <summary>
  /// Appends one line to the file at <paramref name="path"/>, rotating first when the line
  /// would not fit.
  /// </summary>
  public static void Append(string path, string line)
  {
    // A line the caller already terminated is not given a second terminator.
    string text = line.EndsWith('\n') ? line : line + Environment.NewLine;
    int bytes = System.Text.Encoding.UTF8.GetByteCount(text);
    Rotate(path, bytes);
    File.AppendAllText(path, text);
  }

  /// <summary>
  /// Moves the live file aside when admitting <paramref name="incomingBytes"/> more
  /// would take it past MaxBytes. The file ending in .8 is deleted, .7 becomes .8, and so
  /// on down to .1, and the live file becomes .1, so the oldest lines are the ones that go.
  /// </summary>
  public static void Rotate(string path, int incomingBytes)
  {
    if (!File.Exists(path)) return;
    if (new FileInfo(path).Length + incomingBytes <= MaxBytes) return;
    string last = path + "." + Keep;
    if (File.Exists(last)) File.Delete(last);
    for (int n = Keep - 1; n >= 1; n--)
    {
      string from = path + "." + n, to = path + "." + (n + 1);
      if (File.Exists(from)) File.Move(from, to);
    }
    File.Move(path, path + ".1");
  }
}
