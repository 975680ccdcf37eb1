using System;
using System.IO;
using System.Text;
using ThunderScreen.Logic.Errors;

namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Settings under <c>%APPDATA%\ThunderScreen\settings.json</c>. Corrupt or
/// missing files degrade to defaults with visible status, and the corrupt file is set
/// aside rather than silently erased.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private readonly string _path;
    private readonly Action<string, Exception?> _log;
    /// <summary>
    /// Load, Save and the set-aside rename share one lock so a save cannot race a load that is
    /// moving the file.
    /// </summary>
    private readonly object _gate = new();

    public static string DefaultPath { get; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ThunderScreen", "settings.json");

    public JsonSettingsStore(string path, Action<string, Exception?>? log = null)
    {
        // The path is fixed at construction; DefaultPath is only a suggestion and is not used
        // unless the caller passes it.
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _log = log ?? ((_, _) => { });
    }

    public string Path
        => _path;

    public AppSettings Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_path))
            {
                _log("No settings file yet; using defaults", null);
                return new AppSettings();
            }

            try
            {
                // Every failure, including an I/O error while reading, is handled as corruption,
                // so an unreadable but valid file is also set aside.
                var settings = AppSettingsSerializer.Deserialize(File.ReadAllText(_path, Encoding.UTF8));
                _log("Settings loaded from " + _path, null);
                return settings;
            }
            catch (Exception exception)
            {
                // The file is renamed before defaults are returned, so the next save writes a new
                // file and the damaged copy is kept for inspection.
                _log("Settings file is corrupt (" + HResultFormatter.Format(exception.HResult) +
                     "); using defaults", exception);
                SetAside();
                return new AppSettings();
            }
        }
    }

    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            try
            {
                // GetDirectoryName returns null only for a root path, which the "!" assumes a
                // settings file path never is.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);

                // Atomic replace: write a sibling then move it over the target
                // (same-volume move is atomic on NTFS). A crash mid-save leaves the
                // previous file intact.
                var partial = _path + ".tmp";
                // The UTF-8 BOM is left off so the file holds plain JSON text; reading with UTF-8
                // handles it either way.
                File.WriteAllText(partial, AppSettingsSerializer.Serialize(settings),
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                File.Move(partial, _path, overwrite: true);
            }
            catch (Exception exception)
            {
                // Save failures are logged but not rethrown, so a caller cannot tell from this
                // method whether the file was written.
                _log("Could not save settings (" + HResultFormatter.Format(exception.HResult) + ")", exception);
            }
        }
    }

    /// <summary>Rename an unreadable file aside instead of deleting it.</summary>
    private void SetAside()
    {
        try
        {
            // Only one set-aside copy is kept; a second corrupt load overwrites the earlier
            // settings.bad.json.
            var side = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_path)!, "settings.bad.json");
            File.Move(_path, side, overwrite: true);
            _log("Corrupt settings saved as " + side, null);
        }
        catch (Exception exception)
        {
            // A failed rename is only logged, so the corrupt file stays in place and is hit again
            // on the next load.
            _log("Could not rename the corrupt settings file", exception);
        }
    }
}
