using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>
/// The dev map's tiles: OpenStreetMap basemap tiles, fetched in the background and kept on
/// disk, and the chart tiles <see cref="Sectionals"/> has built. A frame asks for its tiles
/// between BeginFrame and EndFrame; a tile that arrives later marks the map changed, so the
/// owner draws it again.
/// </summary>
public sealed class MapTiles
{
	// Tiles kept in memory beyond those the last frame drew.
	const int MaxCached = 256;

	readonly object _gate = new();
	readonly Dictionary<(int Z, int X, int Y), SKBitmap> _basemap = [];
	readonly Dictionary<(int Z, int X, int Y), SKBitmap?> _charts = [];
	readonly HashSet<(int Z, int X, int Y)> _fetching = [];
	readonly HashSet<(int Z, int X, int Y)> _failed = [];
	readonly HashSet<(int Z, int X, int Y)> _used = [];
	readonly SemaphoreSlim _downloads = new(4);
	readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
	readonly string _dir;
	string[]? _chartFolders;
	bool _changed, _frameCharted;

	public MapTiles()
	{
		_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeMex", "tiles", "osm");
		_http.DefaultRequestHeaders.UserAgent.ParseAdd("RalmeNo/1.0 (https://cydemex.com)");
	}

	/// <summary>Chart tiles are drawn over the basemap where they exist.</summary>
	public bool UseSectional { get; set; }

	/// <summary>True when the last frame drew at least one chart tile.</summary>
	public bool SectionalShown { get; private set; }

	/// <summary>Why basemap tiles are missing, or null while they arrive.</summary>
	public string? Problem { get; private set; }

	public void BeginFrame()
	{
		lock (_gate)
		{
			_used.Clear();
			_frameCharted = false;
		}
	}

	public void EndFrame()
	{
		lock (_gate)
		{
			SectionalShown = _frameCharted;
			Trim(_basemap);
			Trim(_charts);
		}
	}

	void Trim<T>(Dictionary<(int Z, int X, int Y), T> cache)
	{
		if (cache.Count <= MaxCached) return;
		foreach (var key in cache.Keys.Where(k => !_used.Contains(k)).ToList())
		{
			cache.Remove(key);
			if (cache.Count <= MaxCached) break;
		}
	}

	/// <summary>True once since the last call when a tile arrived or the charts were reloaded.</summary>
	public bool TakeChanged()
	{
		lock (_gate)
		{
			var changed = _changed;
			_changed = false;
			return changed;
		}
	}

	/// <summary>Look for chart tiles again: the chart set changed or a chart finished building.</summary>
	public void ReloadSectionals()
	{
		lock (_gate)
		{
			_chartFolders = null;
			_charts.Clear();
			_changed = true;
		}
	}

	/// <summary>The chart tile at z/x/y from the built charts of the current set, or null.</summary>
	public SKBitmap? GetSectional(int z, int x, int y)
	{
		if (!UseSectional || !Wrap(z, ref x, y)) return null;
		var key = (z, x, y);
		lock (_gate)
		{
			_used.Add(key);
			if (!_charts.TryGetValue(key, out var tile))
			{
				_chartFolders ??= Sectionals.BuiltFolders().ToArray();
				foreach (var folder in _chartFolders)
				{
					var path = Path.Combine(folder, z.ToString(), x.ToString(), y + ".png");
					if (File.Exists(path) && SKBitmap.Decode(path) is { } decoded)
					{
						tile = decoded;
						break;
					}
				}
				_charts[key] = tile;
			}
			if (tile != null) _frameCharted = true;
			return tile;
		}
	}

	/// <summary>The basemap tile at z/x/y: from memory or disk, else fetched in the background
	/// and null for now. A tile that failed to fetch is not asked for again.</summary>
	public SKBitmap? Get(int z, int x, int y)
	{
		if (!Wrap(z, ref x, y)) return null;
		var key = (z, x, y);
		lock (_gate)
		{
			_used.Add(key);
			if (_basemap.TryGetValue(key, out var tile)) return tile;
			if (_failed.Contains(key) || _fetching.Contains(key)) return null;
			var path = TilePath(key);
			if (File.Exists(path))
			{
				if (SKBitmap.Decode(path) is { } decoded)
				{
					_basemap[key] = decoded;
					return decoded;
				}
				try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
			}
			_fetching.Add(key);
		}
		_ = Fetch(key);
		return null;
	}

	async Task Fetch((int Z, int X, int Y) key)
	{
		await _downloads.WaitAsync().ConfigureAwait(false);
		try
		{
			var bytes = await _http.GetByteArrayAsync($"https://tile.openstreetmap.org/{key.Z}/{key.X}/{key.Y}.png").ConfigureAwait(false);
			var tile = SKBitmap.Decode(bytes) ?? throw new InvalidDataException("the server did not send an image");
			lock (_gate)
			{
				_basemap[key] = tile;
				Problem = null;
				_changed = true;
			}
			try
			{
				var path = TilePath(key);
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// Not kept on disk: it is fetched again next session.
			}
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException)
		{
			lock (_gate)
			{
				_failed.Add(key);
				Problem = "Map tiles could not be downloaded: " + ex.Message;
				_changed = true;
			}
		}
		finally
		{
			lock (_gate) _fetching.Remove(key);
			_downloads.Release();
		}
	}

	string TilePath((int Z, int X, int Y) key)
		=> Path.Combine(_dir, key.Z.ToString(), key.X.ToString(), key.Y + ".png");

	// Columns wrap around the world; rows above or below it have no tile.
	static bool Wrap(int z, ref int x, int y)
	{
		if (z < 0 || z > 18) return false;
		int n = 1 << z;
		if (y < 0 || y >= n) return false;
		x = (x % n + n) % n;
		return true;
	}
}
