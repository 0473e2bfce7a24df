/*
 * Loads the printer settings from a JSON file once, caches them, and writes changes back through a
 * temporary file, like StoreReceiptTextStore beside it. Save refuses an employee who may not edit
 * the settings and settings that fail Validate; a file that cannot be written throws, so the
 * settings page can say so.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>This till's printer settings, kept in a local JSON file.</summary>
public sealed class PrinterSettingsStore(string path, ILogger<PrinterSettingsStore>? logger = null)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly Lock _lock = new();
    private PrinterSettings? _current;

    public PrinterSettings Current
    {
        get
        {
            using var _ = _lock.EnterScope();
            return _current ??= Load();
        }
    }

    public void Save(PrinterSettings settings, Employee? employee)
    {
        if (!PrinterSettings.CanEdit(employee))
        {
            throw new UnauthorizedAccessException("Only an Owner or Manager can change the printer settings.");
        }

        if (settings.Validate() is { } invalid)
        {
            throw new ArgumentException(invalid, nameof(settings));
        }

        using var _ = _lock.EnterScope();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var staged = path + ".tmp";
        File.WriteAllText(staged, JsonSerializer.Serialize(settings, Json));
        File.Move(staged, path, overwrite: true);
        _current = settings;
    }

    private PrinterSettings Load()
    {
        try
        {
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<PrinterSettings>(File.ReadAllText(path), Json) ?? new PrinterSettings();
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Printer settings at {Path} couldn't be read", path);
        }

        return new PrinterSettings();
    }
}
