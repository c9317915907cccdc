/*
 * Holds the relay and explorer base URLs, the last username and a bearer token, read from and
 * written to JSON. Load tries a per-user file in the data directory, then a file in the app
 * directory, and otherwise returns defaults. SaveUser writes only the per-user path, so a saved
 * config wins on the next Load.
 */
using System.Text.Json;

namespace ZallaLor;

internal sealed class WalletConfig
{
    public const string DefaultRelayUrl = "https://relay.example";
    public const string DefaultExplorerUrl = "https://explorer.coin-network.example";

    public string RelayUrl { get; set; } = DefaultRelayUrl;
    public string ExplorerUrl { get; set; } = DefaultExplorerUrl;
    public string? LastUsername { get; set; }

    /// <summary>Bearer token from login/register. Stored in user-config.json (plain file; use OS profile perms).</summary>
    public string? AuthToken { get; set; }

    public static WalletConfig Load(string appDir, string dataDir)
    {
        // The order sets priority: the first file that parses with a non-blank RelayUrl is
        // returned.
        var candidates = new[]
        {
            Path.Combine(dataDir, "user-config.json"),
            Path.Combine(appDir, "testnet-config.json"),
        };
        foreach (var path in candidates)
        {
            if (!File.Exists(path)) continue;
            // A read or parse failure moves on to the next candidate instead of throwing.
            try
            {
                var json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<WalletConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
                if (cfg != null && !string.IsNullOrWhiteSpace(cfg.RelayUrl))
                {
                    var relay = cfg.RelayUrl!.Trim().TrimEnd('/');
                    var exp = string.IsNullOrWhiteSpace(cfg.ExplorerUrl)
                        ? DefaultExplorerUrl
                        : cfg.ExplorerUrl!.Trim().TrimEnd('/');
                    cfg.RelayUrl = relay;
                    cfg.ExplorerUrl = exp;
                    return cfg;
                }
            }
            catch
            {
                // try next candidate / defaults
            }
        }

        return new WalletConfig();
    }

    public void SaveUser(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, "user-config.json");
        // A uniquely named temp file moved over the target keeps a half-written user-config.json
        // from being left behind.
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }) + "\n");
        File.Move(tmp, path, overwrite: true);
    }
}
