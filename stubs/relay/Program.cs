// Stand-in for the test network's Relay, which can't be had here: the HTTP paths that WalletApi
// calls, answered from an in-memory chain that starts at the fixed genesis.json beside it. Each
// accepted change is a new block, hash-chained to the one before. Sign-in is a plain stand-in:
// any non-empty username and password get a fresh token.
// Usage: elvaro-relay PORT [--corrupt-snapshot]   (listens on http://127.0.0.1:PORT/)
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using ElvaroStubs;
using Org.BouncyCastle.Crypto.Parameters;

namespace ElvaroRelay;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("Usage: elvaro-relay PORT [--corrupt-snapshot]");
            return 2;
        }
        var dir = AppContext.BaseDirectory;
        var relay = new Relay(File.ReadAllBytes(Path.Combine(dir, "genesis.json")),
            new Ed25519PrivateKeyParameters(Chain.FromHex(File.ReadAllText(Path.Combine(dir, "treasury.key")).Trim()), 0),
            corruptSnapshot: args.Contains("--corrupt-snapshot"));
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"ELVARO relay stand-in on http://127.0.0.1:{port}/ (height {relay.Chain.Height})");
        while (true)
        {
            var context = listener.GetContext();
            try { relay.Handle(context); }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
        }
    }
}

internal sealed class RelayError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

internal sealed class Relay
{
    private const int StarterCap = 10;
    private static readonly ulong FaucetNanos = 5 * Chain.Nanos;
    private static readonly ulong StarterRewardNanos = Chain.Nanos / 2;
    public static readonly string WorkerAddress = Chain.Sha256Hex(Encoding.UTF8.GetBytes("ELVARO stand-in One-Chat worker"));
    public static readonly string CheckerAddress = Chain.Sha256Hex(Encoding.UTF8.GetBytes("ELVARO stand-in One-Chat checker"));
    public static readonly string BurnAddress = new('0', 64);

    private readonly byte[] genesisBytes;
    private readonly Ed25519PrivateKeyParameters treasury;
    private readonly bool corruptSnapshot;
    private readonly HashSet<string> tokens = new();
    private readonly Dictionary<string, DateTime> faucetClaims = new();
    private readonly Dictionary<string, long[]> openJobs = new();
    private readonly Dictionary<string, int> starterSolved = new();
    private readonly Random random = new();
    private int jobsSettled;
    private int jobCounter;
    private (ulong Height, byte[] Bytes)? snapshot;

    public Chain Chain { get; }

    public Relay(byte[] genesisBytes, Ed25519PrivateKeyParameters treasury, bool corruptSnapshot)
    {
        this.genesisBytes = genesisBytes;
        this.treasury = treasury;
        this.corruptSnapshot = corruptSnapshot;
        Chain = new Chain(genesisBytes);
        if (Chain.AddressOf(treasury) != Chain.Genesis.Treasury) throw new InvalidDataException("treasury.key does not match genesis.json.");
    }

    public void Handle(HttpListenerContext context)
    {
        var req = context.Request;
        string body;
        using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        int status = 200;
        byte[] answer;
        try
        {
            lock (this) answer = Route(req, body);
        }
        catch (Exception ex)
        {
            status = ex is RelayError re ? re.Status : 400;
            answer = Json(new { error = ex.Message });
        }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = answer.Length;
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }

    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Chain.Json);

    private byte[] Route(HttpListenerRequest req, string body)
    {
        string path = req.Url!.AbsolutePath, method = req.HttpMethod;
        var auth = req.Headers["Authorization"];
        bool bearer = false;
        if (!string.IsNullOrEmpty(auth) && path != "/testnet/v1/login")
        {
            var token = auth!.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
            if (!tokens.Contains(token)) throw new RelayError(401, "Invalid or expired session token.");
            bearer = true;
        }

        if (method == "POST" && path == "/testnet/v1/login") return Login(body);
        if (method == "GET" && path == "/v2/public/status") return Status();
        if (method == "GET" && path.StartsWith("/v2/public/address/", StringComparison.Ordinal)) return Address(path.Substring("/v2/public/address/".Length));
        if (method == "GET" && path == "/v2/public/validators") return Json(new { chain_id = Chain.Genesis.ChainId, validators = Chain.Validators.Values.Select(ValidatorJson) });
        if (method == "GET" && path == "/v2/public/genesis") return genesisBytes;
        if (method == "GET" && path == "/v2/public/snapshot/latest") return SnapshotManifest(req.Url!.GetLeftPart(UriPartial.Authority));
        if (method == "GET" && path == $"/v2/public/snapshot/{Chain.Height}.json")
        {
            if (!corruptSnapshot) return Snapshot();
            // Fault injection for the wallet's tamper check: the served bytes no longer match the
            // manifest's hash.
            var bytes = (byte[])Snapshot().Clone();
            bytes[bytes.Length / 2] ^= 0x01;
            return bytes;
        }
        if (method == "POST" && path == "/v2/tx/submit") return SubmitTx(body);
        if (method == "POST" && path == "/v2/faucet/claim") return ClaimFaucet(req, body, bearer);
        if (method == "GET" && path == "/v2/jobs/open") return OpenJobs();
        if (method == "POST" && path.StartsWith("/v2/jobs/", StringComparison.Ordinal) && path.EndsWith("/submit", StringComparison.Ordinal))
            return SubmitJob(path.Substring(9, path.Length - 9 - 7), body);
        if (method == "POST" && path == "/v2/chat/submit") return OneChat.Submit(this, body, Requester(req, body, bearer, "requester"));
        throw new RelayError(404, $"Not found: {method} {path}");
    }

    private byte[] Login(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var user = doc.RootElement.TryGetProperty("username", out var u) ? u.GetString() : null;
        var pass = doc.RootElement.TryGetProperty("password", out var p) ? p.GetString() : null;
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass)) throw new RelayError(401, "Username and password are required.");
        var token = Chain.ToHex(Guid.NewGuid().ToByteArray()) + Chain.ToHex(Guid.NewGuid().ToByteArray());
        tokens.Add(token);
        return Json(new { token, username = user, grant_id = "user-" + user, chain_id = Chain.Genesis.ChainId, height = Chain.Height });
    }

    private byte[] Status()
    {
        int active = Chain.Validators.Values.Count(v => Chain.StatusOf(v) == "active");
        var since = DateTime.UtcNow.AddDays(-1);
        return Json(new
        {
            schema = "ELVARO-API-V2",
            chain_id = Chain.Genesis.ChainId,
            height = Chain.Height,
            epoch = Chain.Epoch,
            epoch_blocks_remaining = (Chain.Epoch + 1) * Chain.BlocksPerEpoch - Chain.Height,
            tip_hash = Chain.TipHash,
            state_root = Chain.StateRoot(),
            // 2f+1 of the active validators; every active validator of the stand-in is online.
            quorum = new { status = active > 0 ? "ONLINE" : "HALTED", online = active, active, threshold = active * 2 / 3 + 1, offline_roles = Array.Empty<string>() },
            supply = new
            {
                emitted_nanos = Chain.EmittedNanos,
                burned_nanos = Chain.BurnedNanos,
                circulating_nanos = Chain.EmittedNanos - Chain.BurnedNanos,
                work_pool_nanos = Chain.AccountOf(Chain.Genesis.Treasury).Balance,
            },
            // Every block is witnessed once: the count is the blocks of the last 24 hours.
            witness_count_24h = Chain.Blocks.Count(b => DateTime.Parse(b.Timestamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) > since),
            jobs_settled_total = jobsSettled,
            open_jobs = openJobs.Count,
            mempool_pending = 0,
        });
    }

    private byte[] Address(string address)
    {
        if (!Chain.IsHex(address, 64)) throw new RelayError(400, "Address must be 64 lowercase hex.");
        var account = Chain.AccountOf(address);
        var owned = Chain.Validators.Values.Where(v => v.OwnerAddress == address).ToList();
        var stamps = Chain.Blocks.ToDictionary(b => b.Height, b => b.Timestamp);
        return Json(new
        {
            chain_id = Chain.Genesis.ChainId,
            address,
            balance_nanos = account.Balance,
            nonce = account.Nonce,
            bonded_nanos = owned.Aggregate(0UL, (sum, v) => sum + v.BondedNanos),
            validator = owned.Count == 0 ? null : new { status = Chain.StatusOf(owned[^1]), validator_id = owned[^1].ValidatorId },
            recent_txs = Enumerable.Reverse(account.History).Take(50).Select(h => new
            {
                height = h.Height, txid = h.Txid, kind = h.Kind, direction = h.Direction, counterparty = h.Counterparty,
                amount_nanos = h.AmountNanos, fee_nanos = h.FeeNanos, ts_utc = stamps[h.Height],
            }),
        });
    }

    private object ValidatorJson(ValidatorRecord v) => new
    {
        validator_id = v.ValidatorId,
        reward_address = v.OwnerAddress,
        endpoint = v.Endpoint,
        bonded_nanos = v.BondedNanos,
        missed_rounds = v.MissedRounds,
        status = Chain.StatusOf(v),
        activation_height = v.ActivationHeight,
        uptime_pct = 100.0,
    };

    /// <summary>store.json of the current height, built once per height.</summary>
    private byte[] Snapshot()
    {
        if (snapshot is not { } s || s.Height != Chain.Height)
        {
            var store = new Store { ChainId = Chain.Genesis.ChainId, GenesisHash = Chain.GenesisHash, Blocks = Chain.Blocks };
            snapshot = s = (Chain.Height, JsonSerializer.SerializeToUtf8Bytes(store, Chain.Json));
        }
        return s.Bytes;
    }

    /// <summary>The snapshot_url is absolute: Mono reads a bare "/v2/..." as a file path.</summary>
    private byte[] SnapshotManifest(string origin)
    {
        var bytes = Snapshot();
        return Json(new
        {
            chain_id = Chain.Genesis.ChainId,
            height = Chain.Height,
            tip_hash = Chain.TipHash,
            state_root = Chain.StateRoot(),
            snapshot_sha256 = Chain.Sha256Hex(bytes),
            snapshot_url = $"{origin}/v2/public/snapshot/{Chain.Height}.json",
            genesis_hash = Chain.GenesisHash,
            snapshot_bytes = bytes.Length,
        });
    }

    /// <summary>Puts one transaction into a new block on the tip. Apply checks it before it
    /// changes anything, so a rejected one leaves the state as it was.</summary>
    public Block Commit(ChainTx tx)
    {
        var block = new Block
        {
            Height = Chain.Height + 1,
            PrevHash = Chain.TipHash,
            Timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            Txs = new List<ChainTx> { tx },
        };
        block.Hash = block.ComputeHash();
        Chain.Append(block);
        return block;
    }

    /// <summary>A payout from the treasury, signed with its key at its next nonce.</summary>
    public ChainTx TreasuryTx(string kind, string to, ulong amountNanos)
    {
        var tx = new ChainTx
        {
            ChainId = Chain.Genesis.ChainId, Kind = kind, From = Chain.Genesis.Treasury, To = to, AmountNanos = amountNanos,
            Nonce = Chain.AccountOf(Chain.Genesis.Treasury).Nonce,
        };
        tx.SignWith(treasury);
        return tx;
    }

    private byte[] SubmitTx(string body)
    {
        var tx = JsonSerializer.Deserialize<ChainTx>(body, Chain.Json) ?? throw new RelayError(400, "Empty transaction.");
        if (tx.From == Chain.Genesis.Treasury) throw new RelayError(400, "Treasury transactions are not accepted here.");
        Commit(tx);
        return Json(new { txid = tx.Txid, accepted = true, mempool_size = 0, height = Chain.Height });
    }

    /// <summary>The address a write is for: with a known bearer token, the one the body names;
    /// otherwise the X-ELVARO-Pubkey that signed method, path, timestamp and body hash within
    /// five minutes.</summary>
    private static string Requester(HttpListenerRequest req, string body, bool bearer, string field)
    {
        using var doc = JsonDocument.Parse(body);
        var named = doc.RootElement.TryGetProperty(field, out var a) ? a.GetString()?.Trim().ToLowerInvariant() ?? "" : "";
        if (bearer) return named;
        string? pub = req.Headers["X-ELVARO-Pubkey"], ts = req.Headers["X-ELVARO-Timestamp"], sig = req.Headers["X-ELVARO-Signature"];
        if (pub is null || ts is null || sig is null) throw new RelayError(401, "Sign the request (X-ELVARO-* headers) or send a bearer token.");
        if (!long.TryParse(ts, NumberStyles.None, CultureInfo.InvariantCulture, out var ms) ||
            Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) > 300_000)
            throw new RelayError(401, "Request timestamp is outside the 5 minute window.");
        var message = Chain.RequestMessage(req.HttpMethod, req.Url!.AbsolutePath, ts, Chain.Sha256Hex(Encoding.UTF8.GetBytes(body)));
        if (!Chain.Verify(pub, message, sig)) throw new RelayError(401, "Invalid request signature.");
        if (named.Length > 0 && named != pub) throw new RelayError(403, "The request is signed by another address.");
        return pub;
    }

    private byte[] ClaimFaucet(HttpListenerRequest req, string body, bool bearer)
    {
        var address = Requester(req, body, bearer, "address");
        if (!Chain.IsHex(address, 64)) throw new RelayError(400, "Address must be 64 lowercase hex.");
        if (faucetClaims.TryGetValue(address, out var last) && DateTime.UtcNow < last.AddDays(1))
            throw new RelayError(429, $"Faucet cooldown: next 5 ELVARO claim after {last.AddDays(1):u}.");
        var tx = TreasuryTx("faucet", address, FaucetNanos);
        Commit(tx);
        faucetClaims[address] = DateTime.UtcNow;
        return Json(new { address, amount_elvaro = Chain.FormatNanos(FaucetNanos), txid = tx.Txid, on_chain = true, next_eligible_utc = DateTime.UtcNow.AddDays(1).ToString("u", CultureInfo.InvariantCulture) });
    }

    /// <summary>The open starter jobs: lists of 8 to 16 random integers to sort. One is made
    /// whenever none is open.</summary>
    private byte[] OpenJobs()
    {
        if (openJobs.Count == 0)
        {
            var input = Enumerable.Range(0, random.Next(8, 17)).Select(_ => (long)random.Next(-1000, 1000)).ToArray();
            openJobs[$"starter-{++jobCounter:D4}"] = input;
        }
        return Json(new { jobs = openJobs.Select(j => new { job_id = j.Key, tier = "starter", input = j.Value, reward_elvaro = Chain.FormatNanos(StarterRewardNanos) }) });
    }

    /// <summary>Pays a starter job whose output is its input sorted and whose witness is the
    /// solver's signature of job id and output, up to StarterCap jobs an address.</summary>
    private byte[] SubmitJob(string jobId, string body)
    {
        if (!openJobs.TryGetValue(jobId, out var input)) throw new RelayError(404, $"Job {jobId} is not open.");
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var solver = root.GetProperty("address_pubkey").GetString() ?? "";
        var output = root.GetProperty("output_sorted").EnumerateArray().Select(e => e.GetInt64()).ToArray();
        var witness = root.GetProperty("witness_signature").GetString() ?? "";
        if (!output.SequenceEqual(input.OrderBy(x => x))) throw new RelayError(400, "Output is not the job's input sorted.");
        var canonical = string.Join(",", output.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        if (!Chain.Verify(solver, Chain.JobMessage(jobId, canonical), witness)) throw new RelayError(400, "Invalid witness signature.");
        starterSolved.TryGetValue(solver, out var solved);
        if (solved >= StarterCap) throw new RelayError(429, $"Starter cap reached ({StarterCap}/{StarterCap}) for this address.");
        var tx = TreasuryTx("job_reward", solver, StarterRewardNanos);
        Commit(tx);
        openJobs.Remove(jobId);
        starterSolved[solver] = solved + 1;
        jobsSettled++;
        return Json(new { job_id = jobId, accepted = true, payout_txid = tx.Txid, reward_elvaro = Chain.FormatNanos(StarterRewardNanos) });
    }

    public void CountSettledJob() => jobsSettled++;
}
