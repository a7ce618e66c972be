namespace Veltevik.Stream;

/// <summary>
/// A fixed number of slots, each holding a value built once on first use and reused after.
/// </summary>
public sealed class ReuseSlots<T> where T : class
{
  private readonly T?[] _slots;

  /// <summary>Fresh values ever built, and the reuses that avoided one.</summary>
  public int Created { get; private set; }
  public int Reused { get; private set; }

  public ReuseSlots(int count)
  {
    if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
    _slots = new T?[count];
  }

  /// <summary>Number of slots allocated.</summary>
  public int Count => _slots.Length;

  /// <summary>The slot's value, built once on first use. Created and Reused tell a pool that
  /// held apart from one that built a value per call.</summary>
  public T Get(int slot, Func<T> create)
  {
    if (slot < 0 || slot >= _slots.Length) throw new ArgumentOutOfRangeException(nameof(slot));
    var held = _slots[slot];
    if (held is not null) { Reused++; return held; }
    var fresh = create();
    _slots[slot] = fresh;
    Created++;
    return fresh;
  }

  /// <summary>Drops every value, first handing each to <paramref name="release"/>.</summary>
  public void Clear(Action<T>? release = null)
  {
    for (int slot = 0; slot < _slots.Length; slot++)
    {
      var value = _slots[slot];
      if (value is null) continue;
      release?.Invoke(value);
      _slots[slot] = null;
    }
  }
}

/// <summary>
/// One delegate per native object pointer and slot, built once and reused.
/// </summary>
public sealed class DelegateCache
{
  private readonly object _gate = new();
  private readonly Dictionary<(nint Obj, int Slot), Delegate> _fns = new();

  /// <summary>How many delegates were built.</summary>
  public int Created { get; private set; }

  public T Get<T>(nint obj, int slot, Func<nint, T> create) where T : Delegate
  {
    var key = (obj, slot);
    lock (_gate)
    {
      if (_fns.TryGetValue(key, out var held) && held is T typed) return typed;
      var fresh = create(obj);
      _fns[key] = fresh;
      Created++;
      return fresh;
    }
  }
}

/// <summary>
/// Live counts of encoder surfaces and textures, and how often a surface was reused,
/// reported as one line.
/// </summary>
public static class EncoderCounts
{
  private static int _surfaces;
  private static int _reused;
  private static int _textures;

  public static void Surface() => Interlocked.Increment(ref _surfaces);
  public static void ReleaseSurface() => Drain(ref _surfaces);
  public static void Reuse() => Interlocked.Increment(ref _reused);
  public static void Texture() => Interlocked.Increment(ref _textures);
  public static void ReleaseTexture() => Drain(ref _textures);

  /// <summary>Decrements the count without letting it go below zero.</summary>
  private static void Drain(ref int count)
  {
    int before;
    do
    {
      before = Volatile.Read(ref count);
      if (before <= 0) return;
    }
    while (Interlocked.CompareExchange(ref count, before - 1, before) != before);
  }

  public static string Line() =>
    "amfSurfaces=" + Volatile.Read(ref _surfaces)
      + " amfReused=" + Volatile.Read(ref _reused)
      + " d3dTextures=" + Volatile.Read(ref _textures);
}
