/*
 * Keeps a desktop wallet's keys and signing behind an external command-line executable, and stores
 * a per-user encrypted passphrase blob for each keystore. Each signing or wallet action validates
 * its input locally, builds an argument list and passes the passphrase (and any recovery text) on
 * standard input through RunElvaroAsync. RunElvaroAsync parses the child's JSON output, and the
 * caller maps it into a result record. Transaction signers also have the child write the signed
 * transaction to a uniquely named file in VaultDirectory, which is then read back. VaultDirectory
 * holds the unlock blobs and these transaction files, and is created on demand before any write.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZallaLor;

/// <summary>
/// Local desktop key custody. Sensitive operations invoke the local elvaro-layer1.exe
/// and pass the passphrase only through stdin.
/// </summary>
sealed class WalletVault
{
    /// <summary>
    /// Lower bound that ValidateBondRequest enforces on the parsed bond amount.
    /// </summary>
    public const ulong MinValidatorBondNanos = 10_000_000_000UL; // 10 ELVARO, matches consensus minimum
    /// <summary>
    /// Reported as the fee on bond and lifecycle results instead of a value read from the child's
    /// output.
    /// </summary>
    public const ulong TxBurnFeeNanos = 1_000_000UL;               // 0.001 ELVARO burn fee

    /// <summary>
    /// Both paths are made absolute once here, so later relative working-directory changes do not
    /// move the executable or the vault.
    /// </summary>
    public WalletVault(string elvaroLayer1Exe, string vaultDirectory)
    {
        ExePath = Path.GetFullPath(elvaroLayer1Exe);
        VaultDirectory = Path.GetFullPath(vaultDirectory);
    }

    public string ExePath { get; }
    public string VaultDirectory { get; }
    /// <summary>
    /// Re-checked on every call, so the executable can be added or removed while the app runs, and
    /// RunElvaroAsync throws when it is absent.
    /// </summary>
    public bool Available => File.Exists(ExePath);

    public string[] ListKeystores()
    {
        // A vault that has not been created yet reads as empty instead of throwing.
        if (!Directory.Exists(VaultDirectory)) return Array.Empty<string>();
        // Only the top level is searched, and ordinal case-insensitive sorting gives the list a
        // stable order regardless of file system order.
        return Directory.GetFiles(VaultDirectory, "*.keystore.json", SearchOption.TopDirectoryOnly)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Maps a keystore to its unlock blob name from a SHA-256 of the lower-cased absolute path, so
    /// different spellings or casings of one path share one blob.
    /// </summary>
    private string DpapiPath(string keystorePath)
    {
        var full = Path.GetFullPath(keystorePath);
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToLowerInvariant())));
        // Keeps the first 16 hex characters (64 bits) of the hash, giving names such as unlock-<16
        // hex>.dpapi inside VaultDirectory.
        return Path.Combine(VaultDirectory, "unlock-" + hash[..16] + ".dpapi");
    }

    public void SaveWindowsUnlock(string keystorePath, string passphrase)
    {
        Directory.CreateDirectory(VaultDirectory);
        // The keystore path is passed along with the passphrase, and TryLoadWindowsUnlock passes
        // the same path back when unprotecting.
        var blob = WindowsDpapiVault.ProtectForCurrentUser(passphrase, keystorePath);
        var dest = DpapiPath(keystorePath);
        // Writing to a unique temp name and then moving it over the destination means a crash
        // mid-write never leaves a truncated blob at the real name.
        var tmp = dest + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(tmp, blob);
            File.Move(tmp, dest, overwrite: true);
        }
        finally
        {
            // Only deletes the temp file when the move did not happen, so a failed write leaves no
            // stray file behind.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    public bool HasWindowsUnlock(string keystorePath) => File.Exists(DpapiPath(keystorePath));

    /// <summary>
    /// Returns null both when no blob exists and when unprotecting fails for any reason, so callers
    /// cannot tell the two apart and should fall back to asking for the passphrase.
    /// </summary>
    public string? TryLoadWindowsUnlock(string keystorePath)
    {
        var blob = DpapiPath(keystorePath);
        if (!File.Exists(blob)) return null;
        try { return WindowsDpapiVault.UnprotectForCurrentUser(File.ReadAllBytes(blob), keystorePath); }
        catch { return null; }
    }

    public void ForgetWindowsUnlock(string keystorePath)
    {
        var blob = DpapiPath(keystorePath);
        if (File.Exists(blob)) File.Delete(blob);
    }

    /// <summary>
    /// Accepts only lowercase hex digits of exactly the given length, and null or empty input is
    /// false, which is why callers lower-case before checking.
    /// </summary>
    public static bool IsValidHex(string? value, int exactLen) =>
        !string.IsNullOrEmpty(value)
        && value.Length == exactLen
        && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Accepts only a numeric IP address with a port in 1..65535, so host names are rejected, and
    /// an address given without a port parses with port 0 and fails the range check.
    /// </summary>
    public static bool TryValidateNumericEndpoint(string endpoint, out string normalized, out string error)
    {
        normalized = "";
        error = "";
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            error = "Validator endpoint is required (e.g. 203.0.113.10:4210).";
            return false;
        }
        if (!IPEndPoint.TryParse(endpoint.Trim(), out var ep) || ep.Port is < 1 or > IPEndPoint.MaxPort)
        {
            error = "Endpoint must be a valid numeric IPv4 or [IPv6]:port (e.g. 203.0.113.10:4210).";
            return false;
        }
        // IPEndPoint.ToString produces a canonical form, for example an IPv6 address comes back in
        // brackets before the port, and this form is what gets passed to the executable.
        normalized = ep.ToString();
        return true;
    }

    /// <summary>
    /// Converts a decimal text amount to whole nanos at 1,000,000,000 per unit, using the invariant
    /// culture so a comma never acts as the decimal point.
    /// </summary>
    public static bool TryParseElvaroToNanos(string? elvaroText, out ulong nanos, out string error)
    {
        nanos = 0;
        error = "";
        if (string.IsNullOrWhiteSpace(elvaroText))
        {
            error = "Amount is required.";
            return false;
        }
        // AllowDecimalPoint alone rejects signs, exponents and group separators, and zero is
        // refused along with negatives.
        if (!decimal.TryParse(elvaroText.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount <= 0m)
        {
            error = "Enter a valid positive ELVARO amount.";
            return false;
        }
        // Worked example: "1.5" gives 1,500,000,000, while "0.0000000001" gives 0.1 nanos, which
        // is not whole and is rejected.
        var nanoscale = amount * 1_000_000_000m;
        // Rejects fractional nanos and anything too large for ulong before the cast, so the cast
        // cannot overflow.
        if (nanoscale != decimal.Truncate(nanoscale) || nanoscale > ulong.MaxValue)
        {
            error = "Amount must have at most 9 decimal places.";
            return false;
        }
        nanos = (ulong)nanoscale;
        return true;
    }

    /// <summary>
    /// Checks run in order and the first failure throws ArgumentException with a user-facing
    /// message, so the out values are only usable when the method returns.
    /// </summary>
    public static void ValidateBondRequest(ValidatorBondRequest req, out ulong bondNanos, out string normalizedEndpoint)
    {
        // The ID is lower-cased before checking, so uppercase hex input is accepted here and sent
        // lower-cased by SignValidatorBondAsync.
        if (!IsValidHex(req.ValidatorId.Trim().ToLowerInvariant(), 64))
            throw new ArgumentException("Validator ID must be a 64-character lowercase hex Ed25519 public key.");
        if (!TryValidateNumericEndpoint(req.Endpoint, out normalizedEndpoint, out var endpointError))
            throw new ArgumentException(endpointError);
        if (!TryParseElvaroToNanos(req.BondElvaro, out bondNanos, out var parseError))
            throw new ArgumentException(parseError);
        // 10 ELVARO equals 10,000,000,000 nanoELVARO, at 1,000,000,000 nanos per ELVARO.
        if (bondNanos < MinValidatorBondNanos)
            throw new ArgumentException("Minimum validator bond on elvaro-testnet-2 is 10 ELVARO (10,000,000,000 nanoELVARO).");
        if (!IsValidHex(req.OwnershipSignature.Trim().ToLowerInvariant(), 128))
            throw new ArgumentException("Ownership signature must be a 128-character lowercase hex Ed25519 signature proving validator key custody.");
    }

    /// <summary>
    /// Runs the executable once and returns its standard output as a JSON document that the caller
    /// must dispose, which every caller does with using.
    /// </summary>
    private async Task<JsonDocument> RunElvaroAsync(string[] args, string? stdinSecret, CancellationToken token)
    {
        if (!Available) throw new InvalidOperationException("observer\\elvaro-layer1.exe is not present in this wallet folder.");
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = stdinSecret is not null, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList passes each element as a separate argument, so paths with spaces need no
        // manual quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start elvaro-layer1.");
        // Cancellation kills the whole process tree, and any error from killing an already-exiting
        // process is ignored.
        using var reg = token.Register(() =>
        {
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
        });
        // Input is only redirected when a secret is given, and closing it after the write signals
        // end of input so a child reading lines stops waiting.
        if (stdinSecret is not null)
        {
            await proc.StandardInput.WriteAsync(stdinSecret.AsMemory(), token).ConfigureAwait(false);
            await proc.StandardInput.FlushAsync(token).ConfigureAwait(false);
            proc.StandardInput.Close();
        }
        // Both output streams are drained at the same time as the wait for exit; waiting first
        // could block forever once a pipe buffer fills.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(token);
        var stderrTask = proc.StandardError.ReadToEndAsync(token);
        await proc.WaitForExitAsync(token).ConfigureAwait(false);
        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        // A nonzero exit becomes InvalidOperationException carrying the trimmed error output,
        // which callers match on to detect unsupported options or usage errors.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? $"elvaro-layer1 exited with code {proc.ExitCode}." : stderr.Trim());
        return JsonDocument.Parse(stdout, new JsonDocumentOptions { MaxDepth = 64 });
    }

    public async Task<CreatedWalletInfo> CreateWalletAsync(
        string keystorePath, string passphrase, string network = "elvaro-testnet-2", CancellationToken token = default)
    {
        // Creates the keystore's parent folder first because the child is given only the file
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keystorePath))!);
        using var doc = await RunElvaroAsync(
            new[] { "wallet", "create", "--keystore", keystorePath, "--network", network },
            passphrase + "\n", token).ConfigureAwait(false);
        var root = doc.RootElement;
        return new CreatedWalletInfo(
            root.GetProperty("network").GetString()!,
            root.GetProperty("address").GetString()!,
            keystorePath,
            root.GetProperty("recovery_backup").GetString()!);
    }

    public async Task<string> RestoreWalletAsync(
        string keystorePath, string recoveryBackup, string passphrase, string network = "elvaro-testnet-2", CancellationToken token = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keystorePath))!);
        using var doc = await RunElvaroAsync(
            new[] { "wallet", "restore", "--keystore", keystorePath, "--network", network },
            recoveryBackup + "\n" + passphrase + "\n", token).ConfigureAwait(false);
        return doc.RootElement.GetProperty("address").GetString()!;
    }

    public async Task<(string Network, string Address)> ReadAddressAsync(string keystorePath, CancellationToken token = default)
    {
        // Needs no passphrase, so standard input is left unredirected.
        using var doc = await RunElvaroAsync(new[] { "wallet", "address", "--keystore", keystorePath }, null, token).ConfigureAwait(false);
        var root = doc.RootElement;
        return (root.GetProperty("network").GetString()!, root.GetProperty("address").GetString()!);
    }

    /// <summary>
    /// Accepted by a lock-capable observer. An older observer parses the unknown verb as a wallet
    /// path and rejects it with the wallet usage text, which we treat as no-support. Any other
    /// observer error, notably a wrong passphrase, is surfaced unchanged.
    /// </summary>
    public async Task<(string Network, string Address)> VerifyPassphraseAsync(string keystorePath, string passphrase, CancellationToken token = default)
    {
        try
        {
            using var doc = await RunElvaroAsync(new[] { "wallet", "verify-passphrase", "--keystore", keystorePath }, passphrase + "\n", token).ConfigureAwait(false);
            var root = doc.RootElement;
            return (root.GetProperty("network").GetString()!, root.GetProperty("address").GetString()!);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Usage: elvaro-layer1 wallet", StringComparison.OrdinalIgnoreCase))
        {
            // No lock support in this observer build. Fall back to a throwaway job signature,
            // which only succeeds with the right passphrase and yields the signing address.
            var (solved, _) = await SignJobSolutionAsync(keystorePath, "unlock-check", new long[1], passphrase, token).ConfigureAwait(false);
            // The network comes from the passphrase-free address read, because the job signature
            // does not return it.
            var (network, _) = await ReadAddressAsync(keystorePath, token).ConfigureAwait(false);
            return (network, solved);
        }
    }

    public async Task<(string Pubkey, string Timestamp, string Signature)> SignApiRequestAsync(
        string keystorePath, string method, string requestPath, string bodyJson, string passphrase, CancellationToken token = default)
    {
        // Timestamp is Unix milliseconds as invariant digits, and the method is upper-cased, so
        // both sides hash identical request fields.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        // Only the SHA-256 of the UTF-8 body is sent, not the body itself; a null body is hashed
        // as the empty string.
        var bodySha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(bodyJson ?? "")));
        using var doc = await RunElvaroAsync(new[]
        {
            "wallet", "sign-req",
            "--keystore", keystorePath,
            "--method", method.ToUpperInvariant(),
            "--path", requestPath,
            "--timestamp", timestamp,
            "--body-sha256", bodySha256,
        }, passphrase + "\n", token).ConfigureAwait(false);
        var root = doc.RootElement;
        // Returns the timestamp echoed by the child, not the local value, so callers should send
        // exactly these three values.
        return (
            root.GetProperty("pubkey").GetString()!,
            root.GetProperty("timestamp").GetString()!,
            root.GetProperty("signature").GetString()!);
    }

    public async Task<SignedTxResult> SignTransactionAsync(
        string keystorePath, string genesisPath, string toAddress, string amountElvaro, ulong nonce,
        string passphrase, CancellationToken token = default)
    {
        Directory.CreateDirectory(VaultDirectory);
        // A fresh GUID in the name stops concurrent signings from overwriting each other's output,
        // and the file is left in the vault after the read.
        var outPath = Path.Combine(VaultDirectory, $"tx-{Guid.NewGuid():N}.json");
        using var doc = await RunElvaroAsync(new[]
        {
            "wallet", "sign-tx",
            "--keystore", keystorePath,
            "--genesis", genesisPath,
            "--to", toAddress,
            "--amount", amountElvaro,
            "--nonce", nonce.ToString(CultureInfo.InvariantCulture),
            "--out", outPath,
        }, passphrase + "\n", token).ConfigureAwait(false);
        var root = doc.RootElement;
        // The signed transaction JSON is read back from the file the child wrote; the JSON on
        // standard output holds only the summary fields.
        var txjson = await File.ReadAllTextAsync(outPath, token).ConfigureAwait(false);
        return new SignedTxResult(
            root.GetProperty("txid").GetString()!,
            root.GetProperty("chain_id").GetString()!,
            root.GetProperty("from").GetString()!,
            root.GetProperty("to").GetString()!,
            root.GetProperty("amount_nanos").GetUInt64(),
            root.GetProperty("amount_elvaro").GetString()!,
            root.GetProperty("fee_nanos").GetUInt64(),
            root.GetProperty("fee_elvaro").GetString()!,
            root.GetProperty("nonce").GetUInt64(),
            outPath, txjson,
            "transfer");
    }

    public async Task<SignedTxResult> SignValidatorBondAsync(
        string keystorePath, string genesisPath, ValidatorBondRequest request,
        string passphrase, CancellationToken token = default)
    {
        // Validation runs before any directory or process work, so invalid requests fail fast with
        // ArgumentException and leave no output file.
        ValidateBondRequest(request, out var bondNanos, out var endpoint);
        Directory.CreateDirectory(VaultDirectory);
        var outPath = Path.Combine(VaultDirectory, $"tx-bond-{Guid.NewGuid():N}.json");
        try
        {
            using var doc = await RunElvaroAsync(new[]
        {
            "wallet", "sign-tx",
            "--kind", "validator_bond",
            "--keystore", keystorePath,
            "--genesis", genesisPath,
            "--validator-id", request.ValidatorId.Trim().ToLowerInvariant(),
            "--endpoint", endpoint,
            "--bond", request.BondElvaro.Trim(),
            "--ownership-sig", request.OwnershipSignature.Trim().ToLowerInvariant(),
            "--nonce", request.Nonce.ToString(CultureInfo.InvariantCulture),
            "--out", outPath,
        }, passphrase + "\n", token).ConfigureAwait(false);
            var root = doc.RootElement;
            var txjson = await File.ReadAllTextAsync(outPath, token).ConfigureAwait(false);
            return new SignedTxResult(
                root.GetProperty("txid").GetString()!,
                root.TryGetProperty("chain_id", out var chain) ? chain.GetString()! : request.ChainId,
                root.GetProperty("from").GetString()!,
                request.ValidatorId.Trim().ToLowerInvariant(),
                bondNanos,
                request.BondElvaro.Trim(),
                TxBurnFeeNanos,
                "0.001",
                request.Nonce,
                outPath,
                txjson,
                "validator_bond");
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Unknown wallet option", StringComparison.OrdinalIgnoreCase))
        {
            // An unknown-option error from an older executable is rewrapped with a clearer
            // message, keeping the original as the inner exception.
            throw new InvalidOperationException(
                "Installed observer\\elvaro-layer1.exe does not yet support signing v2 validator_bond transactions. " +
                "Rebuild observer\\elvaro-layer1.exe from the elvaro-testnet-2 phase2b3 branch.", ex);
        }
    }

    public async Task<SignedTxResult> SignValidatorLifecycleAsync(
        string keystorePath, string genesisPath, ValidatorActionRequest request,
        string passphrase, CancellationToken token = default)
    {
        // Only the two listed kinds get past this check, and the kind is used unchanged in the
        // file name, arguments and result.
        if (request.Kind is not ("validator_unbond" or "validator_unjail"))
            throw new ArgumentException($"Unsupported validator lifecycle tx kind '{request.Kind}'.");
        var validatorId = request.ValidatorId.Trim().ToLowerInvariant();
        if (!IsValidHex(validatorId, 64))
            throw new ArgumentException("Validator ID must be a 64-character lowercase hex Ed25519 public key.");
        // The endpoint is optional here: blank input skips it, while non-blank input must pass the
        // same numeric check used for bonds.
        string? normalizedEndpoint = null;
        if (!string.IsNullOrWhiteSpace(request.Endpoint))
        {
            if (!TryValidateNumericEndpoint(request.Endpoint, out var endpoint, out var endpointError))
                throw new ArgumentException(endpointError);
            normalizedEndpoint = endpoint;
        }
        Directory.CreateDirectory(VaultDirectory);
        var outPath = Path.Combine(VaultDirectory, $"tx-{request.Kind}-{Guid.NewGuid():N}.json");
        var args = new List<string>
        {
            "wallet", "sign-tx",
            "--kind", request.Kind,
            "--keystore", keystorePath,
            "--genesis", genesisPath,
            "--validator-id", validatorId,
            "--nonce", request.Nonce.ToString(CultureInfo.InvariantCulture),
            "--out", outPath,
        };
        // The endpoint option is appended after the fixed arguments only when one was supplied.
        if (normalizedEndpoint is not null)
        {
            args.Add("--endpoint");
            args.Add(normalizedEndpoint);
        }
        try
        {
            using var doc = await RunElvaroAsync(args.ToArray(), passphrase + "\n", token).ConfigureAwait(false);
            var root = doc.RootElement;
            var txjson = await File.ReadAllTextAsync(outPath, token).ConfigureAwait(false);
            return new SignedTxResult(
                root.GetProperty("txid").GetString()!,
                root.TryGetProperty("chain_id", out var chain) ? chain.GetString()! : request.ChainId,
                root.GetProperty("from").GetString()!,
                validatorId,
                0,
                "0",
                TxBurnFeeNanos,
                "0.001",
                request.Nonce,
                outPath,
                txjson,
                request.Kind);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Unknown wallet option", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Installed observer\\elvaro-layer1.exe does not yet support signing v2 {request.Kind} transactions. " +
                "Rebuild observer\\elvaro-layer1.exe from the elvaro-testnet-2 phase2b3 branch.", ex);
        }
    }

    public async Task<(string Solved, string Signature)> SignJobSolutionAsync(
        string keystorePath, string jobId, long[] sortedOutput, string passphrase, CancellationToken token = default)
    {
        // Numbers are joined in the given order with commas and no spaces, for example [3, -1, 7]
        // becomes "3,-1,7"; nothing is sorted here, so callers must pass the order that should be
        // signed.
        var canonical = string.Join(",", sortedOutput.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        using var doc = await RunElvaroAsync(new[]
        {
            "wallet", "sign-job",
            "--keystore", keystorePath,
            "--job-id", jobId,
            "--output", canonical,
        }, passphrase + "\n", token).ConfigureAwait(false);
        var root = doc.RootElement;
        return (root.GetProperty("solver_address").GetString()!, root.GetProperty("signature").GetString()!);
    }

    /// <summary>
    /// A read-only query that sends no secret; limit is passed through to the child and is not
    /// checked locally.
    /// </summary>
    public async Task<VerifiedTestnetBalance> QueryTestnetBalanceAsync(
        string storePath, string genesisPath, string address, int limit = 50, CancellationToken token = default)
    {
        using var doc = await RunElvaroAsync(new[]
        {
            "wallet", "balance", "--store", storePath, "--genesis", genesisPath, "--address", address, "--limit", limit.ToString(CultureInfo.InvariantCulture),
        }, null, token).ConfigureAwait(false);
        var root = doc.RootElement;
        var account = root.GetProperty("account");
        var history = new List<TestnetAccountItem>();
        // Required history fields throw when missing, while txid and counterparty become null when
        // absent or not strings, for example a JSON null.
        foreach (var h in account.GetProperty("history").EnumerateArray())
        {
            history.Add(new TestnetAccountItem(
                h.GetProperty("height").GetUInt64(),
                h.GetProperty("kind").GetString()!,
                h.GetProperty("direction").GetString()!,
                h.TryGetProperty("txid", out var tx) && tx.ValueKind == JsonValueKind.String ? tx.GetString() : null,
                h.TryGetProperty("counterparty", out var cp) && cp.ValueKind == JsonValueKind.String ? cp.GetString() : null,
                h.GetProperty("amount_nanos").GetUInt64(),
                h.GetProperty("fee_nanos").GetUInt64()));
        }
        // Chain-wide totals come from the document root and per-account values from the nested
        // account object.
        return new VerifiedTestnetBalance(
            root.GetProperty("chain_id").GetString()!,
            root.GetProperty("height").GetUInt64(),
            root.GetProperty("tip_hash").GetString()!,
            root.GetProperty("state_root").GetString()!,
            root.GetProperty("total_emitted_nanos").GetUInt64(),
            root.GetProperty("total_burned_nanos").GetUInt64(),
            root.GetProperty("circulating_nanos").GetUInt64(),
            account.GetProperty("address").GetString()!,
            account.GetProperty("balance_nanos").GetUInt64(),
            account.GetProperty("balance_elvaro").GetString()!,
            account.GetProperty("nonce").GetUInt64(),
            history);
    }
}
