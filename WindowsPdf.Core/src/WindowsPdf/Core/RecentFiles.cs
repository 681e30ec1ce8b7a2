/*
 * Keeps a capped, newest-first list of opened document paths in a JSON file and rewrites the file
 * after every change. Load and save failures are absorbed so the list only ever degrades to empty
 * or unsaved.
 */
using System.Text.Json;

namespace WindowsPdf.Core;

/// <summary>The most-recent document list, newest first and capped at twelve. Persisted as a
/// plain string array in the roaming app data folder, so the schema is trivial and forever readable.</summary>
public sealed class RecentFiles
{
    public const int Limit = 12;
    private readonly string _file;
    private List<string> _paths = [];

    public RecentFiles(string? directory = null)
    {
        // Core stays WinUI-free, hence the Environment call rather than ApplicationData.Current
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppIdentity.Publisher);
        // When no directory is given, the file sits in a folder named after AppIdentity.Publisher
        // under the roaming application data folder.
        _file = Path.Combine(directory, "recent.json");
        try
        {
            // A missing file leaves the list empty.
            if (File.Exists(_file))
                _paths = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_file)) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            _paths = []; // a damaged or unreadable list is an empty list, never a startup failure
        }
    }

    /// <summary>Newest-first, already-existing paths only.</summary>
    public IReadOnlyList<string> Paths => [.. _paths.Where(File.Exists)];

    /// <summary>Moves the file (case-insensitively) to the front and saves.</summary>
    public void Add(string path)
    {
        // Paths are normalised to absolute form, so relative and full spellings of one file count
        // as one entry.
        path = Path.GetFullPath(path);
        _paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _paths.Insert(0, path);
        // Once the list goes past the cap, the oldest entries are dropped; for example, 13 entries
        // lose the one at index 12.
        if (_paths.Count > Limit) _paths.RemoveRange(Limit, _paths.Count - Limit);
        Save();
    }

    /// <summary>Drops the file (case-insensitively) from the list and saves.</summary>
    public void Remove(string path)
    {
        path = Path.GetFullPath(path);
        if (_paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) > 0) Save();
    }

    public void Clear()
    {
        _paths.Clear();
        // Clearing also writes an empty array, so the history stays empty after a restart.
        Save();
    }

    /// <summary>A history is a nicety, never a startup failure — even a write the
    /// filesystem refuses is swallowed, like the load above.</summary>
    private void Save()
    {
        try
        {
            // The folder is created on each save because the constructor only reads from it.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_paths));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
