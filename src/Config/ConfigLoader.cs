/*
 * Reads the server configuration from a JSON file, using defaults when the file is absent or holds
 * JSON null, and validates whatever it returns. Saving creates the parent folder and writes
 * indented JSON with a trailing newline.
 */
using System.Text.Json;
using ValneRo.Http;

namespace ValneRo.Config;

// ConfigLoader 读写 server.json。
public static class ConfigLoader
{
    public static ServerConfig Load(string path)
    {
        var cfg = File.Exists(path)
            ? JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path), JsonOptions.Compact) ?? ServerConfig.Default()
            : ServerConfig.Default();
        cfg.Validate();
        return cfg;
    }

    public static void Save(string path, ServerConfig cfg)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(cfg, JsonOptions.Indented) + "\n");
    }
}
