/*
 * Loads the receipt wording from a JSON file once, caches it, and writes changes back through a
 * temporary file. One lock guards both the cache and the file, so a read and a save never
 * interleave.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>Per-store receipt wording, kept in a local JSON file rather than on the server catalog, so a
/// sync can't overwrite it.</summary>
public sealed class StoreReceiptTextStore(string path, ILogger<StoreReceiptTextStore>? logger = null)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly Lock _lock = new();
    private StoreReceiptText? _current;

    public StoreReceiptText Current
    {
        get
        {
            using var _ = _lock.EnterScope();
            // Load runs under the lock, so concurrent first reads read the file once; a missing or
            // unreadable file caches Empty, and the file isn't read again.
            return _current ??= Load();
        }
    }

    public void Save(StoreReceiptText text)
    {
        using var _ = _lock.EnterScope();

        // Unchanged wording isn't written again.
        if (_current == text)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The JSON is written whole to a side file and then moved over the target, so the
            // target never holds a half-written file from this save.
            var staged = path + ".tmp";
            File.WriteAllText(staged, JsonSerializer.Serialize(text, Json));
            File.Move(staged, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep the value in memory; the next save tries the disk again.
            logger?.LogWarning(ex, "Store receipt text could not be saved to {Path}", path);
        }

        _current = text;
    }

    private StoreReceiptText Load()
    {
        try
        {
            if (File.Exists(path))
            {
                // A file holding the JSON literal null deserialises to null and is treated as
                // empty wording.
                return JsonSerializer.Deserialize<StoreReceiptText>(File.ReadAllText(path), Json) ?? StoreReceiptText.Empty;
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Store receipt text at {Path} couldn't be read", path);
        }

        return StoreReceiptText.Empty;
    }
}
