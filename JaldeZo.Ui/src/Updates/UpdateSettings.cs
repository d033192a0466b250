using System;
using System.IO;
using System.Text.Json;
using JaldeZo.Ui.Logging;
namespace JaldeZo.Ui.Updates;
/// <summary>
/// Where the update manifest URL comes from. Precedence is deliberately boring and explicit:
/// 1. the <c>JALDEZO_UPDATE_MANIFEST_URL</c> environment variable — tests and CI;
/// 2. <c>settings.json</c> under the local application data folder — an operator overriding one machine;
/// 3. <see cref="DefaultManifestUrl"/> — the one URL actually served to customers.
///
/// There is <b>no</b> build-time baking of the URL and <b>no</b> runtime fallback to another host:
/// both end in a stale binary offering the wrong channel.
/// </summary>
public static class UpdateSettings {
  public const string DefaultManifestUrl
    = "https://updates.example/jaldezo/version.json";

  public const string SettingsKey = "updateManifestUrl";

  public static string DefaultSettingsPath() => Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "JaldeZo", "settings.json");

  /// <summary>
  /// Overrides are honoured only when allowOverride is true; otherwise the built-in URL is returned
  /// without reading the environment or the settings file.
  /// </summary>
  public static string ResolveManifestUrl(
    Func<string, string?> getEnvironmentVariable,
    string settingsFilePath,
    IAppLogger logger,
    bool allowOverride) {
    ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
    ArgumentNullException.ThrowIfNull(logger);

    // Checked before touching the environment or disk, so a locked-down run never logs
    // settings-file warnings.
    if (!allowOverride) {
      return DefaultManifestUrl;
    }

    var env = getEnvironmentVariable("JALDEZO_UPDATE_MANIFEST_URL");
    // A blank or whitespace-only variable counts as unset and falls through to the settings file
    // rather than yielding an empty URL.
    if (!string.IsNullOrWhiteSpace(env)) {
      return env.Trim();
    }

    // A missing, unreadable or malformed file yields null here, so the default URL is the answer
    // on every failure path.
    var fromSettings = ReadFromSettingsFile(settingsFilePath, logger);
    return !string.IsNullOrWhiteSpace(fromSettings) ? fromSettings.Trim() : DefaultManifestUrl;
  }

  private static string? ReadFromSettingsFile(string path, IAppLogger logger) {
    try {
      if (!File.Exists(path)) {
        return null;
      }

      // Only a JSON object with a string-valued key is accepted; an array root, a number value or
      // a JSON null all read as "no override".
      using var document = JsonDocument.Parse(File.ReadAllText(path));
      return document.RootElement.ValueKind == JsonValueKind.Object
          && document.RootElement.TryGetProperty(SettingsKey, out var value)
          && value.ValueKind == JsonValueKind.String
        ? value.GetString()
        : null;
    } catch (Exception ex) when (
      ex is IOException or UnauthorizedAccessException or JsonException) {
      // Only I/O, access and parse failures are absorbed; any other exception still propagates to
      // the caller.
      logger.Warn($"No se pudo leer la configuración local '{path}'.", ex);
      return null;
    }
  }
}
