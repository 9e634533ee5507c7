/*
 * Describes a backup as a JSON manifest, written indented and read back with default serializer
 * options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeZa.WPF.Services.Backup;

public record BackupManifest(string CreatedAt, string AppVersion, string DbName, string WorkMode)
{
    static readonly JsonSerializerOptions _opts = new() { WriteIndented = true };
    public string ToJson() => JsonSerializer.Serialize(this, _opts);
    public static BackupManifest? FromJson(string json)
    {
        // Malformed JSON yields null instead of throwing, so callers must handle a null manifest.
        try { return JsonSerializer.Deserialize<BackupManifest>(json); }
        catch (JsonException) { return null; }
    }
}
