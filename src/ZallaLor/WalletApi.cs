/*
 * Wraps one relay server's HTTP API for the wallet: session login, unauthenticated status,
 * address, validator and snapshot reads, and posts of transactions, faucet claims, chat jobs and
 * starter-job solutions. Every request goes through SendAsync, which builds a fresh client,
 * attaches the bearer token from SessionToken when asked, turns error statuses into exceptions and
 * caps the body size. LoginAsync sets SessionToken, and the write paths clear it and retry without
 * it when the relay answers 401 or 403. Signing, keystore access and snapshot replay are handed to
 * WalletVault, with snapshot and genesis files cached in its sync-v2 folder. Response parsing
 * tolerates missing or differently named fields by falling back to defaults.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZallaLor;

/// <summary>Relay HTTP client (v1 login, v2 public reads and signed writes, snapshot sync).</summary>
internal sealed class WalletApi
{
    /// <summary>
    /// Upper bound for a snapshot download when the manifest gives no size, and the buffer cap set
    /// on every client.
    /// </summary>
    private const int MaxSnapshotBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Cap for ordinary API responses; status, snapshot manifest and genesis calls pass their own
    /// smaller limits.
    /// </summary>
    private const int MaxApiBytes = 1024 * 1024;

    /// <summary>
    /// Every endpoint is resolved against this with a rooted relative path such as
    /// "/v2/public/status", which under standard URI resolution replaces the whole path, so any
    /// path segment in the relay URL is dropped.
    /// </summary>
    private readonly Uri baseUri;
    /// <summary>
    /// When set, each request gets a handler from this factory in place of the default hardened
    /// one.
    /// </summary>
    private readonly Func<HttpMessageHandler>? handlerFactory;

    /// <summary>
    /// Set by LoginAsync and read by SendAsync on calls that attach auth; the retry paths set it to
    /// null after a 401 or 403.
    /// </summary>
    public string? SessionToken { get; set; }
    public string BaseUrl => baseUri.ToString().TrimEnd('/');

    public WalletApi(string relayUrl, Func<HttpMessageHandler>? handlerFactory = null)
    {
        // Accepts only absolute URLs that are HTTPS, or plain HTTP on a loopback host, and rejects
        // any user info, query or fragment, so requests cannot carry credentials or extra
        // parameters through the base address.
        if (!Uri.TryCreate(relayUrl.Trim(), UriKind.Absolute, out var normalized) ||
            (normalized.Scheme != Uri.UriSchemeHttps && (normalized.Scheme != Uri.UriSchemeHttp || !normalized.IsLoopback)) ||
            normalized.UserInfo.Length != 0 || normalized.Query.Length != 0 || normalized.Fragment.Length != 0)
            throw new ArgumentException("Server URL must be a valid HTTPS address (or loopback HTTP for local testing).");
        baseUri = normalized;
        this.handlerFactory = handlerFactory;
    }

    /// <summary>External URLs: HTTPS, or loopback HTTP for local dev.</summary>
    public static bool IsSafeExternalUrl(string? url)
    {
        // Null, empty and whitespace input all return false.
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var normalized)) return false;
        // Unlike the constructor, this does not reject user info, query or fragment; it checks
        // only scheme and loopback.
        return normalized.Scheme == Uri.UriSchemeHttps ||
               (normalized.Scheme == Uri.UriSchemeHttp && normalized.IsLoopback);
    }

    /// <summary>
    /// A new client and handler are built per request; SendAsync disposes the client, which also
    /// disposes the handler it was built with.
    /// </summary>
    private HttpClient CreateClient()
    {
        // The default handler does not follow redirects, so a 3xx reply counts as a non-success
        // status in SendAsync and throws. It also sends no cookies or machine credentials and
        // leaves bodies undecompressed, so the byte cap applies to the bytes actually sent.
        var handler = handlerFactory?.Invoke() ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            UseDefaultCredentials = false,
        };
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(25),
            MaxResponseContentBufferSize = MaxSnapshotBytes,
        };
    }

    /// <summary>
    /// Shared transport for every call: returns the raw body bytes of a 2xx response or throws. 401
    /// and 403 become UnauthorizedAccessException, which the callers' retry filters catch; other
    /// failures become InvalidOperationException. With attachAuth set but no token, the request
    /// goes out without auth unless requireAuth is true.
    /// </summary>
    private async Task<byte[]> SendAsync(HttpRequestMessage req, int maxBytes, bool attachAuth, bool requireAuth, CancellationToken ct)
    {
        // The token is trimmed before use, so a token with surrounding whitespace still forms a
        // valid Bearer header.
        if (attachAuth && !string.IsNullOrWhiteSpace(SessionToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken.Trim());
        else if (requireAuth)
            throw new InvalidOperationException("Not signed in (missing bearer token).");

        using var client = CreateClient();
        // ResponseHeadersRead lets the status and Content-Length be checked before the body is
        // read.
        using var resp = await client.SendAsync(
            req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // The error body is read in full with no size cap; the relay's own error or message text
        // becomes the exception message when present.
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var authBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new UnauthorizedAccessException(ExtractError(authBody) ?? "Invalid credentials or session expired.");
        }
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException(ExtractError(body) ?? $"Server returned HTTP {(int)resp.StatusCode}.");
        }
        // A declared Content-Length above the cap is rejected before any body bytes are read. A
        // missing or zero length skips this check, leaving the loop below to enforce the limit.
        if (resp.Content.Headers.ContentLength is > 0 and var cl && cl > maxBytes)
            throw new InvalidOperationException("Server response exceeded safety limit.");

        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[16 * 1024];
        int r;
        // Reads in 16 KiB chunks and checks the running total before each write, so a body with no
        // length or a wrong declared length still cannot grow past maxBytes.
        while ((r = await stream.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            // Example with maxBytes 65536: after four full 16 KiB reads the buffer holds exactly
            // 65536 bytes, which is allowed, and any further read of at least one byte throws.
            if (ms.Length + r > maxBytes)
                throw new InvalidOperationException("Server response exceeded safety limit.");
            ms.Write(buf, 0, r);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Returns the first string "error" property, then the first string "message" property, of a
    /// JSON object body. Otherwise it returns the trimmed raw body, or null for an empty or
    /// whitespace body.
    /// </summary>
    private static string? ExtractError(string? body)
    {
        try
        {
            // Parse failures, including an empty body, and a non-object root (where TryGetProperty
            // throws) are all swallowed by the catch and fall through to the raw-body return.
            using var doc = JsonDocument.Parse(body ?? "");
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString();
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString();
        }
        catch { /* ignore */ }
        return string.IsNullOrWhiteSpace(body) ? null : body.Trim();
    }

    /// <summary>
    /// Returns the fallback when the property is missing, is not a string, or is JSON null.
    /// </summary>
    private static string GetStringOr(JsonElement el, string prop, string fallback = "") =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? fallback) : fallback;

    /// <summary>
    /// Accepts either a JSON number or a numeric string. Example: 42 and "42" both give 42, while
    /// -1, 1.5 or "abc" give the fallback because they do not fit an unsigned integer.
    /// </summary>
    private static ulong GetUInt64Or(JsonElement el, string prop, ulong fallback = 0) =>
        el.TryGetProperty(prop, out var v) ? (v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out var u) ? u : (v.ValueKind == JsonValueKind.String && ulong.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var su) ? su : fallback)) : fallback;

    /// <summary>
    /// Same number-or-string rule as GetUInt64Or, limited to the Int32 range; larger values fall
    /// back.
    /// </summary>
    private static int GetInt32Or(JsonElement el, string prop, int fallback = 0) =>
        el.TryGetProperty(prop, out var v) ? (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var si) ? si : fallback)) : fallback;

    /// <summary>
    /// Only JSON numbers are read here; a numeric string gives the fallback.
    /// </summary>
    private static double GetDoubleOr(JsonElement el, string prop, double fallback = 0) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : fallback;

    /// <summary>
    /// The only v1 call that creates a session. The trimmed username is sent, while the password is
    /// sent exactly as given.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { username = username.Trim(), password });
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/testnet/v1/login"))
        { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // No auth is attached, so a stale token cannot affect login; a 401 here surfaces as
        // UnauthorizedAccessException with the relay's message.
        var bytes = await SendAsync(req, MaxApiBytes, attachAuth: false, requireAuth: false, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        // A missing "token" property throws KeyNotFoundException before SessionToken is touched,
        // so a failed login keeps the previous session.
        var token = root.GetProperty("token").GetString()!;
        // Later calls that attach auth pick up this token.
        SessionToken = token;
        return new LoginResponse(
            token,
            GetStringOr(root, "username", username.Trim()),
            GetStringOr(root, "grant_id", $"user-{username.Trim()}"),
            GetStringOr(root, "chain_id", "elvaro-testnet-2"),
            GetUInt64Or(root, "height"));
    }

    /// <summary>PUBLIC READ: GET /v2/public/status</summary>
    public async Task<RelayV2Status> FetchStatusV2Async(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "/v2/public/status"));
        // The status document is capped at 128 KiB, tighter than the general API cap.
        var bytes = await SendAsync(req, 131072, attachAuth: false, requireAuth: false, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;

        // Quorum
        string qStatus = "ONLINE";
        // These defaults are reported when the relay omits the quorum object: status "ONLINE" with
        // zero counts.
        int qOnline = 0, qActive = 0, qThresh = 0;
        string[] qOffline = Array.Empty<string>();
        if (root.TryGetProperty("quorum", out var q) && q.ValueKind == JsonValueKind.Object)
        {
            qStatus = GetStringOr(q, "status", "ONLINE");
            qOnline = GetInt32Or(q, "online");
            qActive = GetInt32Or(q, "active");
            qThresh = GetInt32Or(q, "threshold");
            if (q.TryGetProperty("offline_roles", out var offRoles) && offRoles.ValueKind == JsonValueKind.Array)
                qOffline = offRoles.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
        }

        // Supply
        ulong emitted = 0, burned = 0, circulating = 0, workPool = 0;
        // The nested supply object is preferred; older flat keys are read only when it is absent
        // or not an object.
        if (root.TryGetProperty("supply", out var s) && s.ValueKind == JsonValueKind.Object)
        {
            emitted = GetUInt64Or(s, "emitted_nanos");
            burned = GetUInt64Or(s, "burned_nanos");
            circulating = GetUInt64Or(s, "circulating_nanos");
            workPool = GetUInt64Or(s, "work_pool_nanos");
        }
        else
        {
            // fallback flat keys
            emitted = GetUInt64Or(root, "total_emitted_nanos");
            burned = GetUInt64Or(root, "total_burned_nanos");
            // Flat responses carry no circulating value, so it is derived and clamped at zero.
            // Example: emitted 10, burned 3 gives 7, while burned 12 gives 0 rather than wrapping.
            // The work pool stays 0 on this path.
            circulating = emitted >= burned ? emitted - burned : 0UL;
        }

        return new RelayV2Status(
            GetStringOr(root, "chain_id", "elvaro-testnet-2"),
            GetUInt64Or(root, "height"),
            GetUInt64Or(root, "epoch"),
            GetUInt64Or(root, "epoch_blocks_remaining"),
            GetStringOr(root, "tip_hash"),
            GetStringOr(root, "state_root"),
            new RelayV2Quorum(qStatus, qOnline, qActive, qThresh, qOffline),
            new RelayV2Supply(emitted, burned, circulating, workPool),
            GetInt32Or(root, "witness_count_24h"),
            GetInt32Or(root, "jobs_settled_total"),
            GetInt32Or(root, "open_jobs"),
            GetInt32Or(root, "mempool_pending"));
    }

    /// <summary>PUBLIC READ: GET /v2/public/address/{pubkey}</summary>
    public async Task<AddressV2Summary> FetchAddressV2Async(string pubkey, CancellationToken ct = default)
    {
        // Trimming and lowercasing happen before validation, so mixed-case input is accepted and
        // the lowercase form is used in the URL.
        var clean = pubkey.Trim().ToLowerInvariant();
        if (!WalletVault.IsValidHex(clean, 64))
            throw new ArgumentException("Address must be a 64-character lowercase hex public key.");
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, $"/v2/public/address/{clean}"));
        var bytes = await SendAsync(req, MaxApiBytes, attachAuth: false, requireAuth: false, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;

        // Recent txs
        var recentTxs = new List<AddressV2Tx>();
        // The first of the three keys that is present wins, even if it is not an array. In that
        // case, or when none is present, the default element is not an array and the history stays
        // empty.
        var txArr = root.TryGetProperty("transactions", out var t1) ? t1
                  : root.TryGetProperty("recent_txs", out var t2) ? t2
                  : root.TryGetProperty("history", out var t3) ? t3
                  : default;
        if (txArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in txArr.EnumerateArray())
            {
                recentTxs.Add(new AddressV2Tx(
                    GetUInt64Or(item, "height"),
                    GetStringOr(item, "txid"),
                    GetStringOr(item, "kind", "transfer"),
                    GetStringOr(item, "direction", "in"),
                    GetStringOr(item, "counterparty"),
                    GetUInt64Or(item, "amount_nanos"),
                    GetUInt64Or(item, "fee_burn_nanos", GetUInt64Or(item, "fee_nanos")),
                    GetStringOr(item, "ts_utc")));
            }
        }

        // Validator
        var vStatus = "none";
        string? vId = null;
        // A validator object takes precedence over a flat validator_status string; when neither is
        // present the status stays "none".
        if (root.TryGetProperty("validator", out var v) && v.ValueKind == JsonValueKind.Object)
        {
            vStatus = GetStringOr(v, "status", "active");
            vId = GetStringOr(v, "validator_id");
            // An empty validator_id is normalized to null, so callers can test for null alone.
            if (string.IsNullOrEmpty(vId)) vId = null;
        }
        else if (root.TryGetProperty("validator_status", out var vs) && vs.ValueKind == JsonValueKind.String)
        {
            vStatus = vs.GetString() ?? "none";
        }

        return new AddressV2Summary(
            GetStringOr(root, "address", clean),
            GetUInt64Or(root, "balance_nanos"),
            GetUInt64Or(root, "nonce"),
            GetUInt64Or(root, "bonded_nanos"),
            vStatus,
            vId,
            recentTxs);
    }

    /// <summary>PUBLIC READ: GET /v2/public/validators</summary>
    public async Task<List<ValidatorV2Info>> FetchValidatorsV2Async(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "/v2/public/validators"));
        var bytes = await SendAsync(req, MaxApiBytes, attachAuth: false, requireAuth: false, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        var list = new List<ValidatorV2Info>();
        // Accepts either a bare JSON array or an object wrapping it under "validators"; anything
        // else yields an empty list rather than an error.
        var arr = root.ValueKind == JsonValueKind.Array ? root
                : (root.TryGetProperty("validators", out var va) && va.ValueKind == JsonValueKind.Array ? va : default);
        if (arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                list.Add(new ValidatorV2Info(
                    GetStringOr(item, "validator_id"),
                    GetStringOr(item, "reward_address"),
                    GetStringOr(item, "endpoint"),
                    GetUInt64Or(item, "bonded_nanos"),
                    GetUInt64Or(item, "missed_rounds"),
                    GetStringOr(item, "status", "active"),
                    GetDoubleOr(item, "uptime_pct", 100.0)));
            }
        }
        return list;
    }

    /// <summary>PUBLIC READ: GET /v2/public/snapshot/latest</summary>
    public async Task<SnapshotV2Manifest> FetchLatestSnapshotV2Async(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "/v2/public/snapshot/latest"));
        // The manifest is capped at 64 KiB.
        var bytes = await SendAsync(req, 65536, attachAuth: false, requireAuth: false, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        return new SnapshotV2Manifest(
            GetStringOr(root, "chain_id", "elvaro-testnet-2"),
            GetUInt64Or(root, "height"),
            GetStringOr(root, "tip_hash"),
            GetStringOr(root, "snapshot_sha256"),
            GetStringOr(root, "snapshot_url", GetStringOr(root, "snapshot_path")),
            GetStringOr(root, "genesis_hash"),
            GetInt32Or(root, "snapshot_bytes", 0));
    }

    /// <summary>
    /// Full v2 sync: height/tip + balance, then optional snapshot download + SHA-256 verify +
    /// genesis + store.json replay via <see cref="WalletVault.QueryTestnetBalanceAsync"/> for verified history.
    /// </summary>
    public async Task<SyncV2Result> SyncVerifiedBalanceV2Async(
        WalletVault vault, string address, RelayV2Status? knownStatus = null, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // Passing a status fetched earlier skips a second status request; the address lookup
        // always runs and also validates the address format.
        var status = knownStatus ?? await FetchStatusV2Async(ct).ConfigureAwait(false);
        var addrSummary = await FetchAddressV2Async(address, ct).ConfigureAwait(false);

        // These stay null or 0 in the returned result when the manifest request fails.
        string? genesisPath = null;
        string? snapSha = null;
        int snapBytes = 0;

        // Best-effort snapshot verify + full replay path
        try
        {
            var snap = await FetchLatestSnapshotV2Async(ct).ConfigureAwait(false);
            snapSha = snap.SnapshotSha256;
            snapBytes = snap.SnapshotBytes;

            // Replay is attempted only when the vault is usable, the manifest names a snapshot
            // location, and the hash is exactly 64 hex characters.
            if (vault.Available && !string.IsNullOrWhiteSpace(snap.SnapshotUrl) &&
                WalletVault.IsValidHex(snap.SnapshotSha256, 64))
            {
                // Absolute snapshot URLs are used as given; relative ones are resolved against the
                // relay base.
                var snapUri = Uri.TryCreate(snap.SnapshotUrl, UriKind.Absolute, out var absSnap)
                    ? absSnap : new Uri(baseUri, snap.SnapshotUrl);
                // Only the host name is compared, case-insensitively; a snapshot on another host
                // is skipped and the relay-reported figures are returned.
                if (snapUri.Host.Equals(baseUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    using var sReq = new HttpRequestMessage(HttpMethod.Get, snapUri);
                    // The declared snapshot size, when present, becomes the hard byte cap, so a
                    // body larger than declared throws in SendAsync and falls to the generic
                    // catch.
                    var sBytes = await SendAsync(sReq,
                        snap.SnapshotBytes > 0 ? snap.SnapshotBytes : MaxSnapshotBytes,
                        attachAuth: false, requireAuth: false, ct).ConfigureAwait(false);
                    // The hash is computed over the exact bytes received and compared
                    // case-insensitively, so an uppercase hash in the manifest still matches.
                    var actualSha = Convert.ToHexStringLower(SHA256.HashData(sBytes));
                    // The catch filter below matches on the "SHA-256 mismatch" text, so this
                    // message must keep that phrase for a mismatch to reach the caller.
                    if (!string.Equals(actualSha, snap.SnapshotSha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Snapshot integrity check failed (SHA-256 mismatch).");

                    var syncDir = Path.Combine(vault.VaultDirectory, "sync-v2");
                    Directory.CreateDirectory(syncDir);
                    var storePath = Path.Combine(syncDir, "store.json");
                    // store.json is overwritten on every successful download, before genesis is
                    // checked.
                    await File.WriteAllBytesAsync(storePath, sBytes, ct).ConfigureAwait(false);
                    snapBytes = sBytes.Length;

                    // genesis: try cached then download
                    var genesisCandidate = Path.Combine(syncDir, "genesis.json");
                    // A cached genesis.json is reused without re-downloading; it is fetched here
                    // without a bearer token.
                    if (!File.Exists(genesisCandidate))
                    {
                        try
                        {
                            using var gReq = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "/v2/public/genesis"));
                            var gBytes = await SendAsync(gReq, 256 * 1024, false, false, ct).ConfigureAwait(false);
                            await File.WriteAllBytesAsync(genesisCandidate, gBytes, ct).ConfigureAwait(false);
                        }
                        catch { /* genesis optional */ }
                    }
                    // Without a genesis file, no replay happens and the method falls through to
                    // the relay-reported result, which still reports the downloaded size but the
                    // manifest's hash.
                    if (File.Exists(genesisCandidate))
                    {
                        genesisPath = genesisCandidate;
                        // The 25 is passed to the vault's replay query; how it is used is decided
                        // there.
                        var verified = await vault.QueryTestnetBalanceAsync(storePath, genesisCandidate, address, 25, ct).ConfigureAwait(false);
                        var histV2 = verified.History.Select(h => new AddressV2Tx(
                            h.Height, h.TxId ?? "", h.Kind, h.Direction, h.Counterparty ?? "",
                            h.AmountNanos, h.FeeNanos, "")).ToList();
                        sw.Stop();
                        // On the replay path, chain id, height, tip, balance, nonce and burned
                        // supply come from the local replay, while bond and validator status still
                        // come from the relay's address summary.
                        return new SyncV2Result(
                            ChainId: verified.ChainId,
                            Height: verified.Height,
                            TipHash: verified.TipHash,
                            Address: verified.Address,
                            BalanceNanos: verified.BalanceNanos,
                            Nonce: verified.Nonce,
                            BondedNanos: addrSummary.BondedNanos,
                            ValidatorStatus: addrSummary.ValidatorStatus,
                            TotalBurnedNanos: verified.TotalBurnedNanos,
                            History: histV2,
                            CryptographicallyReplayed: true,
                            GenesisPath: genesisPath,
                            SnapshotSha256: actualSha,
                            SnapshotBytes: sBytes.Length,
                            VerifyMs: sw.ElapsedMilliseconds);
                    }
                }
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("SHA-256 mismatch", StringComparison.OrdinalIgnoreCase))
        {
            // Every other failure in the snapshot block, including a body over the declared size
            // or a failed replay, goes to the catch below and yields the relay-reported result
            // with CryptographicallyReplayed false.
            throw; // hostile tampering signal must surface
        }
        catch { /* snapshot unavailable — trusted status only */ }

        // The fallback result mixes relay status (chain, height, tip, burned supply) with the
        // relay's address summary, and marks CryptographicallyReplayed false.
        sw.Stop();
        return new SyncV2Result(
            ChainId: status.ChainId,
            Height: status.Height,
            TipHash: status.TipHash,
            Address: addrSummary.Address,
            BalanceNanos: addrSummary.BalanceNanos,
            Nonce: addrSummary.Nonce,
            BondedNanos: addrSummary.BondedNanos,
            ValidatorStatus: addrSummary.ValidatorStatus,
            TotalBurnedNanos: status.Supply.BurnedNanos,
            History: addrSummary.RecentTxs,
            CryptographicallyReplayed: false,
            GenesisPath: genesisPath,
            SnapshotSha256: snapSha,
            SnapshotBytes: snapBytes,
            VerifyMs: sw.ElapsedMilliseconds);
    }

    /// <summary>AUTH WRITE: POST /v2/tx/submit, response <c>{txid, accepted, mempool_size}</c>.</summary>
    public async Task<TxSubmitV2Result> SubmitSignedTxV2Async(string signedTxJson, CancellationToken ct = default)
    {
        // The relay's JSON response is read after whichever attempt succeeds; the signed body
        // itself is forwarded unchanged.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/v2/tx/submit"))
        { Content = new StringContent(signedTxJson, Encoding.UTF8, "application/json") };
        byte[] bytes;
        try
        {
            // The bearer token is attached when present, but a missing token does not block
            // submission.
            bytes = await SendAsync(req, MaxApiBytes, attachAuth: true, requireAuth: false, ct).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException) when (!string.IsNullOrWhiteSpace(SessionToken))
        {
            SessionToken = null;
            // A new request message is built for the retry because the first one has already been
            // sent.
            using var retry = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/v2/tx/submit"))
            { Content = new StringContent(signedTxJson, Encoding.UTF8, "application/json") };
            bytes = await SendAsync(retry, MaxApiBytes, attachAuth: false, requireAuth: false, ct).ConfigureAwait(false);
        }

        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        return new TxSubmitV2Result(
            GetStringOr(root, "txid"),
            root.TryGetProperty("accepted", out var acc) ? acc.GetBoolean() : true,
            GetInt32Or(root, "mempool_size", 0));
    }

    /// <summary>Sync nonce then sign locally and submit via v2 (Bearer attached if present).</summary>
    public async Task<TxSubmitV2Result> SendElvaroV2Async(
        WalletVault vault, string keystorePath, string passphrase, string toAddress, string amountElvaro,
        CancellationToken ct = default)
    {
        // The address comes from the keystore, so the balance sync and the signature refer to the
        // same key.
        var (_, address) = await vault.ReadAddressAsync(keystorePath, ct).ConfigureAwait(false);
        // The sync supplies the nonce for signing; a snapshot hash mismatch raised there stops the
        // send before anything is signed.
        var sync = await SyncVerifiedBalanceV2Async(vault, address, null, ct).ConfigureAwait(false);
        // The genesis file from replay is reused when present; otherwise it is downloaded or read
        // from the sync-v2 cache.
        var genesisPath = sync.GenesisPath ?? await EnsureGenesisFileAsync(vault, ct).ConfigureAwait(false);
        var signed = await vault.SignTransactionAsync(
            keystorePath, genesisPath, toAddress.Trim().ToLowerInvariant(), amountElvaro.Trim(), sync.Nonce, passphrase, ct).ConfigureAwait(false);
        var res = await SubmitSignedTxV2Async(signed.TxJson, ct).ConfigureAwait(false);
        // When the relay returns no txid, the id computed locally at signing time is reported
        // instead.
        return string.IsNullOrEmpty(res.TxId) ? res with { TxId = signed.TxId } : res;
    }

    public async Task<TxSubmitV2Result> SubmitValidatorBondAsync(
        WalletVault vault, string keystorePath, string passphrase, ValidatorBondRequest request, CancellationToken ct = default)
    {
        // Unlike a transfer, no balance sync runs first; the genesis file is the only chain input
        // passed to signing here.
        var genesisPath = await EnsureGenesisFileAsync(vault, ct).ConfigureAwait(false);
        var signed = await vault.SignValidatorBondAsync(keystorePath, genesisPath, request, passphrase, ct).ConfigureAwait(false);
        var res = await SubmitSignedTxV2Async(signed.TxJson, ct).ConfigureAwait(false);
        return string.IsNullOrEmpty(res.TxId) ? res with { TxId = signed.TxId } : res;
    }

    public async Task<TxSubmitV2Result> SubmitValidatorLifecycleAsync(
        WalletVault vault, string keystorePath, string passphrase, ValidatorActionRequest request, CancellationToken ct = default)
    {
        // Same sequence as SubmitValidatorBondAsync: genesis, local signature, v2 submit, then
        // local txid fallback.
        var genesisPath = await EnsureGenesisFileAsync(vault, ct).ConfigureAwait(false);
        var signed = await vault.SignValidatorLifecycleAsync(keystorePath, genesisPath, request, passphrase, ct).ConfigureAwait(false);
        var res = await SubmitSignedTxV2Async(signed.TxJson, ct).ConfigureAwait(false);
        return string.IsNullOrEmpty(res.TxId) ? res with { TxId = signed.TxId } : res;
    }

    /// <summary>
    /// Returns the cached sync-v2/genesis.json when present; otherwise tries the v2 path, then the
    /// v1 path, and writes the first body that downloads.
    /// </summary>
    private async Task<string> EnsureGenesisFileAsync(WalletVault vault, CancellationToken ct)
    {
        var syncDir = Path.Combine(vault.VaultDirectory, "sync-v2");
        Directory.CreateDirectory(syncDir);
        var genesisPath = Path.Combine(syncDir, "genesis.json");
        // An existing file is returned as is, without checking its contents.
        if (File.Exists(genesisPath)) return genesisPath;

        foreach (var gPath in new[] { "/v2/public/genesis", "/testnet/v1/genesis" })
        {
            try
            {
                using var gReq = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, gPath));
                // Unlike the sync path, this download attaches the bearer token when one exists.
                var gBytes = await SendAsync(gReq, 256 * 1024, attachAuth: true, requireAuth: false, ct).ConfigureAwait(false);
                await File.WriteAllBytesAsync(genesisPath, gBytes, ct).ConfigureAwait(false);
                return genesisPath;
            }
            catch { /* try next path */ }
        }
        // Reached only when both genesis endpoints fail.
        throw new InvalidOperationException("Could not download genesis.json from Relay v2 to sign locally.");
    }

    /// <summary>POST a JSON body; prefer Bearer session, else sign body with Ed25519 wire headers.</summary>
    private async Task<byte[]> SendSignedPostV2Async(
        string requestPath, string jsonBody, WalletVault? vault, string? keystorePath,
        string? passphrase, CancellationToken ct)
    {
        // Decides between three modes: bearer when a session exists, Ed25519 headers when
        // keystore, path and passphrase are all given, or a plain unauthenticated post.
        bool hasSession = !string.IsNullOrWhiteSpace(SessionToken);
        bool canSign = vault != null && !string.IsNullOrEmpty(keystorePath) && !string.IsNullOrEmpty(passphrase);

        // A bearer rejection with signing available clears the session and re-sends with Ed25519
        // headers. Without signing available the UnauthorizedAccessException reaches the caller
        // and the token is kept.
        if (hasSession)
        {
            try
            {
                return await PostAsync(useBearer: true, useEd25519: false).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) when (canSign)
            {
                SessionToken = null;
                return await PostAsync(useBearer: false, useEd25519: true).ConfigureAwait(false);
            }
        }
        // With no session, the post is signed when possible and otherwise sent with no
        // authentication at all.
        return await PostAsync(useBearer: false, useEd25519: canSign).ConfigureAwait(false);

        // Each call builds a fresh request and, when signing, a fresh signature, so a retry gets
        // its own timestamp.
        async Task<byte[]> PostAsync(bool useBearer, bool useEd25519)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, requestPath))
            { Content = new StringContent(jsonBody, Encoding.UTF8, "application/json") };
            if (useEd25519 && vault != null && !string.IsNullOrEmpty(keystorePath) && !string.IsNullOrEmpty(passphrase))
            {
                // The vault signs over the method, the request path and the exact JSON body, so
                // the body passed to StringContent must be the same string that was signed.
                var (pub, ts, sig) = await vault.SignApiRequestAsync(keystorePath, "POST", requestPath, jsonBody, passphrase, ct).ConfigureAwait(false);
                // TryAddWithoutValidation adds the custom headers without format checks and does
                // not throw on them.
                req.Headers.TryAddWithoutValidation("X-ELVARO-Pubkey", pub);
                req.Headers.TryAddWithoutValidation("X-ELVARO-Timestamp", ts);
                req.Headers.TryAddWithoutValidation("X-ELVARO-Signature", sig);
            }
            // useBearer doubles as attachAuth, so the bearer header and the Ed25519 headers are
            // not sent on the same attempt.
            return await SendAsync(req, MaxApiBytes, useBearer, requireAuth: false, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Claim the starter airdrop via /v2/faucet/claim.</summary>
    public async Task<FaucetClaimResult> ClaimFaucetV2Async(
        WalletVault vault, string keystorePath, string passphrase, CancellationToken ct = default)
    {
        var (_, address) = await vault.ReadAddressAsync(keystorePath, ct).ConfigureAwait(false);
        // The body carries the lowercased, trimmed keystore address.
        var reqJson = JsonSerializer.Serialize(new { address = address.Trim().ToLowerInvariant() });
        var bytes = await SendSignedPostV2Async("/v2/faucet/claim", reqJson, vault, keystorePath, passphrase, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        // The txid falls back to "pending", and the explorer link fallback below is built from
        // that same value.
        var txid = GetStringOr(root, "txid", "pending");
        return new FaucetClaimResult(
            GetStringOr(root, "address", address),
            GetStringOr(root, "amount_elvaro", "5"),
            txid,
            root.TryGetProperty("on_chain", out var oc) && oc.ValueKind == JsonValueKind.True,
            GetStringOr(root, "explorer_tx_url", $"https://scan.ledger.example/#tx/{txid}"),
            GetStringOr(root, "next_eligible_utc", ""));
    }

    public async Task<OneChatResult> SubmitOneChatAsync(
        string prompt, string requesterAddress, string simulateFault = "none",
        WalletVault? vault = null, string? keystorePath = null, string? passphrase = null,
        CancellationToken ct = default)
    {
        // Empty and whitespace prompts are rejected before any request is made.
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("Enter a prompt or pick one of the 6 verifiable skill chips.");

        // Only the two named fault modes pass through; any other value, including unknown names,
        // is sent as "none".
        var fault = simulateFault is "invalid-output" or "timeout" ? simulateFault : "none";
        var body = JsonSerializer.Serialize(new
        {
            prompt = prompt.Trim(),
            requester = requesterAddress.Trim().ToLowerInvariant(),
            simulate_fault = fault
        });

        // Authentication follows SendSignedPostV2Async: session first, then an Ed25519 signature
        // when keystore details are given.
        var bytes = await SendSignedPostV2Async("/v2/chat/submit", body, vault, keystorePath, passphrase, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;

        var steps = new List<OneChatStep>();
        if (root.TryGetProperty("steps", out var st) && st.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in st.EnumerateArray())
            {
                // Each step accepts either of two field names for its label and its detail.
                var stepName = GetStringOr(el, "step", GetStringOr(el, "name", "step"));
                var stepStatus = GetStringOr(el, "status", "ok");
                var detail = GetStringOr(el, "detail", GetStringOr(el, "summary", ""));
                // Durations are read as unsigned and cast to long.
                var durMs = (long)GetUInt64Or(el, "duration_ms", 0);
                steps.Add(new OneChatStep(stepName, stepStatus, detail, durMs));
            }
        }

        var verifiedOutput = "";
        if (root.TryGetProperty("verified_output", out var vo))
            verifiedOutput = vo.ValueKind == JsonValueKind.String ? vo.GetString() ?? "" : JsonSerializer.Serialize(vo, new JsonSerializerOptions { WriteIndented = true });

        // When the receipt object is missing, a settled receipt with zero amounts, conservation
        // true and no txids is reported.
        var receipt = new OneChatReceipt("settled", 0, 0, 0, 0, 0, 0, true, Array.Empty<string>());
        if (root.TryGetProperty("receipt", out var rc) && rc.ValueKind == JsonValueKind.Object)
        {
            var txids = rc.TryGetProperty("txids", out var t) && t.ValueKind == JsonValueKind.Array
                ? t.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
                : Array.Empty<string>();
            var workerPayout = GetUInt64Or(rc, "worker_payout_nanos");
            var checkerReward = GetUInt64Or(rc, "checker_reward_nanos");
            var refund = GetUInt64Or(rc, "refund_nanos");
            var penalty = GetUInt64Or(rc, "penalty_comp_nanos");
            var burned = GetUInt64Or(rc, "burned_nanos");
            // When the relay omits total_locked_nanos, it is taken as worker payout plus refund
            // plus penalty plus burned, leaving out the checker reward. Example: 100, 0, 0 and 5
            // give 105.
            var locked = GetUInt64Or(rc, "total_locked_nanos", workerPayout + refund + penalty + burned);
            // A missing conservation_ok counts as true; a present one must be a JSON boolean or
            // GetBoolean throws.
            var conserved = !rc.TryGetProperty("conservation_ok", out var cons) || cons.GetBoolean();
            receipt = new OneChatReceipt(
                GetStringOr(rc, "outcome", "settled"),
                workerPayout,
                checkerReward,
                refund,
                penalty,
                burned,
                locked,
                conserved,
                txids);
        }

        // Relay-supplied explorer URLs are preferred; otherwise one URL is built per receipt txid.
        var explorer = root.TryGetProperty("explorer_tx_urls", out var exp) && exp.ValueKind == JsonValueKind.Array
            ? exp.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
            : receipt.TxIds.Select(tx => $"https://scan.ledger.example/tx/{tx}").ToArray();

        return new OneChatResult(
            GetStringOr(root, "job_id", "job-v2"),
            GetStringOr(root, "skill", "unknown"),
            GetStringOr(root, "tier", "bonded"),
            GetStringOr(root, "summary", ""),
            GetStringOr(root, "status", receipt.Outcome),
            fault,
            steps,
            verifiedOutput,
            receipt,
            explorer);
    }

    /// <summary>
    /// Arrays of up to four items are shown in full; longer ones show the first two, an ellipsis
    /// and the last. Example: [5, 3, 9, 1, 7] becomes "[5, 3, ..., 7]".
    /// </summary>
    private static string PreviewArray(long[] arr)
    {
        if (arr.Length <= 4) return "[" + string.Join(", ", arr) + "]";
        return $"[{arr[0]}, {arr[1]}, ..., {arr[^1]}]";
    }

    /// <summary>
    /// Fetches an open starter job, solves it by sorting its input, signs the solution in the
    /// vault, and submits it for the reward, all against the v2 endpoints or the v1 ones.
    /// </summary>
    public async Task<FaucetWorkResult> ClaimFaucetAsync(
        WalletVault vault, string keystorePath, string passphrase, CancellationToken ct = default)
    {
        // Records which job list answered, so the submit goes to the matching v1 or v2 path.
        bool isV2 = true;
        byte[] jBytes;
        using (var jReq = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "/v2/jobs/open?tier=starter")))
        {
            try
            {
                jBytes = await SendAsync(jReq, MaxApiBytes, attachAuth: true, requireAuth: false, ct).ConfigureAwait(false);
            }
            catch
            {
                isV2 = false;
                using var jReq1 = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "/testnet/v1/jobs"));
                jBytes = await SendAsync(jReq1, MaxApiBytes, attachAuth: true, requireAuth: false, ct).ConfigureAwait(false);
            }
        }

        using var jDoc = JsonDocument.Parse(jBytes);
        FaucetJob? starter = null;

        // A response without a "jobs" array leaves starter null, which throws below.
        if (jDoc.RootElement.TryGetProperty("jobs", out var jobs) && jobs.ValueKind == JsonValueKind.Array)
        {
            foreach (var job in jobs.EnumerateArray())
            {
                // A job with no tier field counts as a starter job.
                var tier = GetStringOr(job, "tier", "starter");
                if (tier != "starter") continue;
                // Jobs without an input array are skipped; the first qualifying job is taken and
                // the loop stops.
                if (!job.TryGetProperty("input", out var inArr) || inArr.ValueKind != JsonValueKind.Array) continue;
                starter = new FaucetJob(
                    GetStringOr(job, "job_id", GetStringOr(job, "id")),
                    "starter",
                    inArr.EnumerateArray().Select(x => x.GetInt64()).ToArray(),
                    GetStringOr(job, "reward_elvaro", "0.5"));
                break;
            }
        }

        if (starter == null)
        {
            throw new InvalidOperationException(
                "No starter faucet tasks available right now; try again in a few seconds.");
        }

        var sw = Stopwatch.StartNew();
        // The input is cloned before sorting so the unsorted original is still available for the
        // preview.
        var sorted = (long[])starter.Input.Clone();
        Array.Sort(sorted);

        // The vault signs the job id together with the sorted output; the returned address is used
        // as both worker id and public key in the body.
        var (addressB64, witnessB64) = await vault.SignJobSolutionAsync(
            keystorePath, starter.Id, sorted, passphrase, ct).ConfigureAwait(false);

        // The elapsed time covers only sorting and signing, not the network calls.
        sw.Stop();

        var submitPath = isV2
            ? $"/v2/jobs/{starter.Id}/submit"
            : $"/testnet/v1/jobs/{starter.Id}/submit";

        var submitBody = JsonSerializer.Serialize(new
        {
            worker_id = addressB64,
            address_pubkey = addressB64,
            output_sorted = sorted,
            witness_signature = witnessB64,
        });

        byte[] rBytes;
        using (var jReq = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, submitPath))
        {
            Content = new StringContent(submitBody, Encoding.UTF8, "application/json"),
        })
        {
            try
            {
                rBytes = await SendAsync(jReq, MaxApiBytes, attachAuth: true, requireAuth: false, ct).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) when (isV2 && !string.IsNullOrWhiteSpace(SessionToken))
            {
                SessionToken = null;
                using var retry = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, submitPath))
                {
                    Content = new StringContent(submitBody, Encoding.UTF8, "application/json"),
                };
                rBytes = await SendAsync(retry, MaxApiBytes, attachAuth: false, requireAuth: false, ct).ConfigureAwait(false);
            }
        }

        using var rDoc = JsonDocument.Parse(rBytes);
        // Prefers payout_txid, then txid, then the literal "pending".
        var payoutTx = GetStringOr(rDoc.RootElement, "payout_txid", GetStringOr(rDoc.RootElement, "txid", "pending"));

        return new FaucetWorkResult(
            starter.Id,
            starter.Input.Length,
            PreviewArray(starter.Input),
            PreviewArray(sorted),
            sw.ElapsedMilliseconds,
            starter.RewardElvaro,
            payoutTx);
    }

    /// <summary>
    /// Converts an integer count of nanos to a decimal string with 9 fractional digits and no
    /// trailing zeros.
    /// </summary>
    public static string FormatNanos(ulong nanos)
    {
        const ulong scale = 1_000_000_000UL;
        ulong whole = nanos / scale;
        ulong frac = nanos % scale;
        // Whole amounts have no decimal point. Example: 2_000_000_000 gives "2", and 0 gives "0".
        if (frac == 0) return whole.ToString(CultureInfo.InvariantCulture);
        // D9 pads the fraction to nine digits before the zeros are trimmed. Example: 1_500_000_000
        // gives "1.5", and 1_000_000_001 gives "1.000000001".
        return $"{whole}.{frac.ToString("D9", CultureInfo.InvariantCulture).TrimEnd('0')}";
    }
}
