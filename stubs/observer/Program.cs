// Stand-in for the test network's observer\elvaro-layer1.exe, which can't be had here: key
// custody, signing and replay for WalletVault, with only the verbs, options and JSON fields that
// WalletVault uses. Keys are Ed25519 (BouncyCastle); the keystore is AES-256-CBC under a
// PBKDF2-SHA256 key with an HMAC-SHA256 tag, so a wrong passphrase fails.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElvaroStubs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ElvaroObserver;

internal static class Program
{
    private const string Usage = "Usage: elvaro-layer1 wallet <create|address|verify-passphrase|sign-req|sign-tx|sign-job|balance> [--option value]...";

    private static int Main(string[] args)
    {
        try
        {
            if (args.Length < 2 || args[0] != "wallet") throw new ArgumentException(Usage);
            var options = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length)
                    throw new ArgumentException($"Unknown wallet option '{args[i]}'.\n{Usage}");
                options[args[i].Substring(2)] = args[i + 1];
            }
            var result = Run(args[1], new Options(options));
            Console.Out.Write(JsonSerializer.Serialize(result, Chain.Json));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private sealed class Options(Dictionary<string, string> values)
    {
        private readonly HashSet<string> used = new();

        public string Get(string name) => Find(name) ?? throw new ArgumentException($"Missing --{name}.\n{Usage}");

        public string? Find(string name)
        {
            used.Add(name);
            return values.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>Refuses any option the verb did not read.</summary>
        public void CheckAllUsed()
        {
            var unknown = values.Keys.FirstOrDefault(k => !used.Contains(k));
            if (unknown is not null) throw new ArgumentException($"Unknown wallet option '--{unknown}'.\n{Usage}");
        }
    }

    private static object Run(string verb, Options o)
    {
        switch (verb)
        {
            case "create":
            {
                var path = o.Get("keystore");
                var network = o.Find("network") ?? "elvaro-testnet-2";
                o.CheckAllUsed();
                if (File.Exists(path)) throw new InvalidOperationException($"Keystore already exists: {path}");
                var passphrase = ReadPassphrase();
                var seed = new byte[32];
                new SecureRandom().NextBytes(seed);
                var key = new Ed25519PrivateKeyParameters(seed, 0);
                File.WriteAllText(path, JsonSerializer.Serialize(Keystore.Seal(seed, Chain.AddressOf(key), network, passphrase), Chain.Json));
                return new { network, address = Chain.AddressOf(key), keystore = path, recovery_backup = "elvaro-recovery-v1:" + Chain.ToHex(seed) };
            }
            case "address":
            {
                var ks = Keystore.Load(o.Get("keystore"));
                o.CheckAllUsed();
                return new { network = ks.Network, address = ks.Address };
            }
            case "verify-passphrase":
            {
                var ks = Keystore.Load(o.Get("keystore"));
                o.CheckAllUsed();
                ks.Open(ReadPassphrase());
                return new { network = ks.Network, address = ks.Address };
            }
            case "sign-req":
            {
                var ks = Keystore.Load(o.Get("keystore"));
                string method = o.Get("method"), path = o.Get("path"), timestamp = o.Get("timestamp"), bodySha = o.Get("body-sha256");
                o.CheckAllUsed();
                var key = ks.Open(ReadPassphrase());
                return new { pubkey = ks.Address, timestamp, signature = Chain.Sign(key, Chain.RequestMessage(method, path, timestamp, bodySha)) };
            }
            case "sign-job":
            {
                var ks = Keystore.Load(o.Get("keystore"));
                string jobId = o.Get("job-id"), output = o.Get("output");
                o.CheckAllUsed();
                var key = ks.Open(ReadPassphrase());
                return new { solver_address = ks.Address, job_id = jobId, signature = Chain.Sign(key, Chain.JobMessage(jobId, output)) };
            }
            case "sign-tx":
                return SignTx(o);
            case "balance":
                return Balance(o);
            default:
                throw new ArgumentException(Usage);
        }
    }

    private static object SignTx(Options o)
    {
        var ks = Keystore.Load(o.Get("keystore"));
        var genesis = JsonSerializer.Deserialize<Genesis>(File.ReadAllBytes(o.Get("genesis")), Chain.Json)!;
        var kind = o.Find("kind") ?? "transfer";
        var tx = new ChainTx
        {
            ChainId = genesis.ChainId,
            Kind = kind,
            From = ks.Address,
            FeeNanos = Chain.TxBurnFeeNanos,
            Nonce = ulong.Parse(o.Get("nonce"), NumberStyles.None, CultureInfo.InvariantCulture),
        };
        switch (kind)
        {
            case "transfer":
                tx.To = o.Get("to");
                tx.AmountNanos = Chain.ParseElvaro(o.Get("amount"));
                if (!Chain.IsHex(tx.To, 64)) throw new ArgumentException("--to must be a 64-hex address.");
                break;
            case "validator_bond":
                tx.ValidatorId = tx.To = o.Get("validator-id");
                tx.Endpoint = o.Get("endpoint");
                tx.AmountNanos = Chain.ParseElvaro(o.Get("bond"));
                tx.OwnershipSig = o.Get("ownership-sig");
                break;
            case "validator_unbond" or "validator_unjail":
                tx.ValidatorId = tx.To = o.Get("validator-id");
                tx.Endpoint = o.Find("endpoint") ?? "";
                break;
            default:
                throw new ArgumentException($"Unknown transaction kind '{kind}'.");
        }
        var outPath = o.Get("out");
        o.CheckAllUsed();
        tx.SignWith(ks.Open(ReadPassphrase()));
        File.WriteAllText(outPath, JsonSerializer.Serialize(tx, Chain.Json));
        return new
        {
            txid = tx.Txid,
            chain_id = tx.ChainId,
            kind = tx.Kind,
            from = tx.From,
            to = tx.To,
            amount_nanos = tx.AmountNanos,
            amount_elvaro = Chain.FormatNanos(tx.AmountNanos),
            fee_nanos = tx.FeeNanos,
            fee_elvaro = Chain.FormatNanos(tx.FeeNanos),
            nonce = tx.Nonce,
            out_path = outPath,
        };
    }

    /// <summary>Replays store.json over genesis.json, checking the hash chain and every
    /// signature, and reports the chain state and one account's balance, nonce and newest
    /// history first.</summary>
    private static object Balance(Options o)
    {
        var chain = new Chain(File.ReadAllBytes(o.Get("genesis")));
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllBytes(o.Get("store")), Chain.Json)!;
        var address = o.Get("address").Trim().ToLowerInvariant();
        int limit = int.Parse(o.Find("limit") ?? "50", NumberStyles.None, CultureInfo.InvariantCulture);
        o.CheckAllUsed();
        if (store.GenesisHash != chain.GenesisHash) throw new InvalidDataException("Store was not built on this genesis.json.");
        chain.Replay(store);
        var account = chain.AccountOf(address);
        return new
        {
            chain_id = chain.Genesis.ChainId,
            height = chain.Height,
            tip_hash = chain.TipHash,
            state_root = chain.StateRoot(),
            total_emitted_nanos = chain.EmittedNanos,
            total_burned_nanos = chain.BurnedNanos,
            circulating_nanos = chain.EmittedNanos - chain.BurnedNanos,
            account = new
            {
                address,
                balance_nanos = account.Balance,
                balance_elvaro = Chain.FormatNanos(account.Balance),
                nonce = account.Nonce,
                history = Enumerable.Reverse(account.History).Take(limit).Select(h => new
                {
                    height = h.Height,
                    kind = h.Kind,
                    direction = h.Direction,
                    txid = h.Txid,
                    counterparty = h.Counterparty,
                    amount_nanos = h.AmountNanos,
                    fee_nanos = h.FeeNanos,
                }),
            },
        };
    }

    /// <summary>The first line of stdin, where WalletVault writes the passphrase.</summary>
    private static string ReadPassphrase()
    {
        var line = Console.In.ReadLine();
        if (string.IsNullOrEmpty(line)) throw new ArgumentException("A passphrase is required on stdin.");
        return line;
    }
}

/// <summary>The keystore file: the address in the clear, the 32-byte seed sealed under the
/// passphrase.</summary>
internal sealed class Keystore
{
    private const int Iterations = 20_000;

    public string Format { get; set; } = "ELVARO-KEYSTORE-V1";
    public string Network { get; set; } = "";
    public string Address { get; set; } = "";
    public string Salt { get; set; } = "";
    public string Iv { get; set; } = "";
    public string Ciphertext { get; set; } = "";
    public string Mac { get; set; } = "";

    public static Keystore Load(string path) =>
        JsonSerializer.Deserialize<Keystore>(File.ReadAllBytes(path), Chain.Json) ?? throw new InvalidDataException("Empty keystore.");

    public static Keystore Seal(byte[] seed, string address, string network, string passphrase)
    {
        var ks = new Keystore { Network = network, Address = address };
        var salt = new byte[16];
        var iv = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); rng.GetBytes(iv); }
        var (encKey, macKey) = DeriveKeys(passphrase, salt);
        using var aes = Aes.Create();
        using var enc = aes.CreateEncryptor(encKey, iv);
        var ciphertext = enc.TransformFinalBlock(seed, 0, seed.Length);
        ks.Salt = Chain.ToHex(salt);
        ks.Iv = Chain.ToHex(iv);
        ks.Ciphertext = Chain.ToHex(ciphertext);
        ks.Mac = Chain.ToHex(Tag(macKey, iv, ciphertext));
        return ks;
    }

    /// <summary>The signing key, once the passphrase's tag matches.</summary>
    public Ed25519PrivateKeyParameters Open(string passphrase)
    {
        var (encKey, macKey) = DeriveKeys(passphrase, Chain.FromHex(Salt));
        var iv = Chain.FromHex(Iv);
        var ciphertext = Chain.FromHex(Ciphertext);
        if (Chain.ToHex(Tag(macKey, iv, ciphertext)) != Mac)
            throw new CryptographicException("Wrong passphrase: keystore MAC check failed.");
        using var aes = Aes.Create();
        using var dec = aes.CreateDecryptor(encKey, iv);
        var key = new Ed25519PrivateKeyParameters(dec.TransformFinalBlock(ciphertext, 0, ciphertext.Length), 0);
        if (Chain.AddressOf(key) != Address) throw new CryptographicException("Keystore address does not match its key.");
        return key;
    }

    private static (byte[] EncKey, byte[] MacKey) DeriveKeys(string passphrase, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(passphrase), salt, Iterations, HashAlgorithmName.SHA256);
        var bytes = kdf.GetBytes(64);
        return (bytes.Take(32).ToArray(), bytes.Skip(32).ToArray());
    }

    private static byte[] Tag(byte[] macKey, byte[] iv, byte[] ciphertext)
    {
        using var hmac = new HMACSHA256(macKey);
        return hmac.ComputeHash(iv.Concat(ciphertext).ToArray());
    }
}
