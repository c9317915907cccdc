// Stand-in code, not the test network's: the chain format that the observer stand-in
// (stubs/observer) replays and the relay stand-in (stubs/relay) writes. Both compile this file.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ElvaroStubs;

/// <summary>genesis.json: the chain id, the treasury that pays faucet and rewards, the opening
/// balances and validators.</summary>
internal sealed class Genesis
{
    public string ChainId { get; set; } = "";
    public string GenesisTime { get; set; } = "";
    public string Treasury { get; set; } = "";
    public List<Allocation> Allocations { get; set; } = new();
    public List<ValidatorRecord> Validators { get; set; } = new();
}

internal sealed class Allocation
{
    public string Address { get; set; } = "";
    public ulong AmountNanos { get; set; }
}

internal sealed class ValidatorRecord
{
    public string ValidatorId { get; set; } = "";
    public string OwnerAddress { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public ulong BondedNanos { get; set; }
    public ulong ActivationHeight { get; set; }
    public string Status { get; set; } = "active";
    public ulong MissedRounds { get; set; }
}

/// <summary>One signed transaction. Kinds: transfer, faucet, job_reward, chat_settlement,
/// validator_bond, validator_unbond, validator_unjail.</summary>
internal sealed class ChainTx
{
    public string Txid { get; set; } = "";
    public string ChainId { get; set; } = "";
    public string Kind { get; set; } = "transfer";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public ulong AmountNanos { get; set; }
    public ulong FeeNanos { get; set; }
    public ulong Nonce { get; set; }
    public string ValidatorId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string OwnershipSig { get; set; } = "";
    public string Signature { get; set; } = "";

    /// <summary>The signed bytes; the txid is their SHA-256. Every field but the signature and
    /// the txid is covered, so changing any of them breaks the signature.</summary>
    public string SigningMessage() => string.Join("|", "ELVARO-TX-V2", ChainId, Kind, From, To,
        AmountNanos.ToString(CultureInfo.InvariantCulture), FeeNanos.ToString(CultureInfo.InvariantCulture),
        Nonce.ToString(CultureInfo.InvariantCulture), ValidatorId, Endpoint, OwnershipSig);

    public void SignWith(Ed25519PrivateKeyParameters key)
    {
        var message = SigningMessage();
        Txid = Chain.Sha256Hex(Encoding.UTF8.GetBytes(message));
        Signature = Chain.Sign(key, message);
    }
}

internal sealed class Block
{
    public ulong Height { get; set; }
    public string PrevHash { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public List<ChainTx> Txs { get; set; } = new();
    public string Hash { get; set; } = "";

    public string ComputeHash() => Chain.Sha256Hex(Encoding.UTF8.GetBytes(string.Join("|", "ELVARO-BLOCK-V2",
        Height.ToString(CultureInfo.InvariantCulture), PrevHash, Timestamp, string.Join(",", Txs.Select(t => t.Txid)))));
}

/// <summary>store.json: the blocks since genesis, as the relay serves its snapshot.</summary>
internal sealed class Store
{
    public string ChainId { get; set; } = "";
    public string GenesisHash { get; set; } = "";
    public List<Block> Blocks { get; set; } = new();
}

internal sealed class Account
{
    public ulong Balance;
    public ulong Nonce;
    public List<HistoryItem> History = new();
}

internal sealed record HistoryItem(ulong Height, string Kind, string Direction, string Txid, string Counterparty, ulong AmountNanos, ulong FeeNanos);

/// <summary>
/// The state that replaying blocks over a genesis gives. Apply checks one transaction against it
/// and, when it passes, changes balances, nonces, validators and history.
/// </summary>
internal sealed class Chain
{
    public const ulong Nanos = 1_000_000_000UL;
    public const ulong TxBurnFeeNanos = 1_000_000UL;
    public const ulong MinValidatorBondNanos = 10 * Nanos;
    public const ulong BlocksPerEpoch = 50;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public Genesis Genesis { get; }
    public string GenesisHash { get; }
    public Dictionary<string, Account> Accounts { get; } = new();
    public Dictionary<string, ValidatorRecord> Validators { get; } = new();
    public List<Block> Blocks { get; } = new();
    public ulong EmittedNanos { get; }
    public ulong BurnedNanos { get; private set; }

    public Chain(byte[] genesisBytes)
    {
        Genesis = JsonSerializer.Deserialize<Genesis>(genesisBytes, Json) ?? throw new InvalidDataException("genesis.json is empty.");
        GenesisHash = Sha256Hex(genesisBytes);
        foreach (var a in Genesis.Allocations)
        {
            AccountOf(a.Address).Balance += a.AmountNanos;
            EmittedNanos += a.AmountNanos;
        }
        foreach (var v in Genesis.Validators) Validators[v.ValidatorId] = v;
    }

    public ulong Height => Blocks.Count == 0 ? 0 : Blocks[^1].Height;
    public string TipHash => Blocks.Count == 0 ? GenesisHash : Blocks[^1].Hash;
    public ulong Epoch => Height / BlocksPerEpoch;

    public Account AccountOf(string address)
    {
        if (!Accounts.TryGetValue(address, out var account)) Accounts[address] = account = new Account();
        return account;
    }

    /// <summary>SHA-256 over every account as "address:balance:nonce;" in address order.</summary>
    public string StateRoot() => Sha256Hex(Encoding.UTF8.GetBytes(string.Concat(
        Accounts.OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => $"{a.Key}:{a.Value.Balance}:{a.Value.Nonce};"))));

    /// <summary>A validator's status at the current height: a pending bond turns active once its
    /// activation height is reached.</summary>
    public string StatusOf(ValidatorRecord v) => v.Status == "pending" && Height >= v.ActivationHeight ? "active" : v.Status;

    /// <summary>Replays a whole store: each block must follow the one before (genesis first) and
    /// carry its own hash, and each transaction must pass Apply.</summary>
    public void Replay(Store store)
    {
        if (store.ChainId != Genesis.ChainId) throw new InvalidDataException($"Store is for chain '{store.ChainId}', genesis for '{Genesis.ChainId}'.");
        foreach (var block in store.Blocks) Append(block);
    }

    public void Append(Block block)
    {
        if (block.Height != Height + 1 || block.PrevHash != TipHash)
            throw new InvalidDataException($"Block #{block.Height} does not follow #{Height} (hash chain broken).");
        if (block.Hash != block.ComputeHash())
            throw new InvalidDataException($"Block #{block.Height} hash does not match its contents.");
        foreach (var tx in block.Txs) Apply(tx, block.Height);
        Blocks.Add(block);
    }

    /// <summary>
    /// Checks a transaction against the state and applies it. The error text is what the relay
    /// answers with. The amount and fee leave the sender; the fee is burned. A bond locks its
    /// amount in the validator; unbond and unjail move only the fee.
    /// </summary>
    public void Apply(ChainTx tx, ulong height)
    {
        if (tx.ChainId != Genesis.ChainId) throw new InvalidOperationException($"Wrong chain id '{tx.ChainId}'.");
        if (!IsHex(tx.From, 64)) throw new InvalidOperationException("Sender must be a 64-hex Ed25519 public key.");
        var message = tx.SigningMessage();
        if (tx.Txid != Sha256Hex(Encoding.UTF8.GetBytes(message))) throw new InvalidOperationException("Txid does not match the transaction.");
        if (!Verify(tx.From, message, tx.Signature)) throw new InvalidOperationException("Invalid transaction signature.");
        bool system = tx.Kind is "faucet" or "job_reward" or "chat_settlement";
        if (system != (tx.From == Genesis.Treasury)) throw new InvalidOperationException($"Kind '{tx.Kind}' cannot be sent by this address.");
        if (!system && tx.FeeNanos != TxBurnFeeNanos) throw new InvalidOperationException("Fee must be 0.001 ELVARO.");
        var from = AccountOf(tx.From);
        if (tx.Nonce != from.Nonce) throw new InvalidOperationException($"Bad nonce {tx.Nonce}, expected {from.Nonce}.");
        ulong cost = tx.Kind is "validator_unbond" or "validator_unjail" ? tx.FeeNanos : tx.AmountNanos + tx.FeeNanos;
        if (cost < tx.FeeNanos || from.Balance < cost)
            throw new InvalidOperationException($"Insufficient balance: {FormatNanos(from.Balance)} ELVARO available, {FormatNanos(cost)} ELVARO needed.");

        ValidatorRecord? validator = null;
        switch (tx.Kind)
        {
            case "transfer" or "faucet" or "job_reward" or "chat_settlement":
                if (!IsHex(tx.To, 64)) throw new InvalidOperationException("Recipient must be a 64-hex address.");
                if (tx.AmountNanos == 0) throw new InvalidOperationException("Amount must be positive.");
                break;
            case "validator_bond":
                if (!IsHex(tx.ValidatorId, 64)) throw new InvalidOperationException("Validator ID must be 64 hex.");
                if (tx.AmountNanos < MinValidatorBondNanos) throw new InvalidOperationException("Minimum validator bond is 10 ELVARO.");
                if (string.IsNullOrEmpty(tx.Endpoint)) throw new InvalidOperationException("Validator endpoint is required.");
                if (!IsHex(tx.OwnershipSig, 128)) throw new InvalidOperationException("Ownership signature must be 128 hex.");
                if (Validators.TryGetValue(tx.ValidatorId, out validator) && validator.OwnerAddress != tx.From)
                    throw new InvalidOperationException("Validator is bonded by another address.");
                break;
            case "validator_unbond" or "validator_unjail":
                if (!Validators.TryGetValue(tx.ValidatorId, out validator) || validator.OwnerAddress != tx.From)
                    throw new InvalidOperationException("No validator with this ID is bonded by this address.");
                var status = StatusOf(validator);
                if (tx.Kind == "validator_unbond" && status is not ("active" or "pending" or "jailed"))
                    throw new InvalidOperationException($"Validator is {status}; only an active, pending or jailed validator can unbond.");
                if (tx.Kind == "validator_unjail" && status is not ("jailed" or "unbonding"))
                    throw new InvalidOperationException($"Validator is {status}; only a jailed or unbonding validator can rejoin.");
                break;
            default:
                throw new InvalidOperationException($"Unknown transaction kind '{tx.Kind}'.");
        }

        from.Balance -= cost;
        from.Nonce++;
        BurnedNanos += tx.FeeNanos;
        ulong nextEpoch = (height / BlocksPerEpoch + 1) * BlocksPerEpoch;
        switch (tx.Kind)
        {
            case "validator_bond":
                validator ??= Validators[tx.ValidatorId] = new ValidatorRecord { ValidatorId = tx.ValidatorId, OwnerAddress = tx.From };
                validator.Endpoint = tx.Endpoint;
                validator.BondedNanos += tx.AmountNanos;
                validator.Status = "pending";
                validator.ActivationHeight = nextEpoch;
                break;
            case "validator_unbond":
                validator!.Status = "unbonding";
                break;
            case "validator_unjail":
                // Rejoins the active set at the next epoch.
                validator!.Status = "pending";
                validator.ActivationHeight = nextEpoch;
                if (!string.IsNullOrEmpty(tx.Endpoint)) validator.Endpoint = tx.Endpoint;
                break;
            default:
                AccountOf(tx.To).Balance += tx.AmountNanos;
                AccountOf(tx.To).History.Add(new HistoryItem(height, tx.Kind, "in", tx.Txid, tx.From, tx.AmountNanos, 0));
                break;
        }
        from.History.Add(new HistoryItem(height, tx.Kind, "out", tx.Txid, tx.Kind.StartsWith("validator_", StringComparison.Ordinal) ? tx.ValidatorId : tx.To, cost - tx.FeeNanos, tx.FeeNanos));
    }

    /// <summary>What sign-req signs and the relay checks the X-ELVARO-* headers against.</summary>
    public static string RequestMessage(string method, string path, string timestamp, string bodySha256) =>
        string.Join("|", "ELVARO-REQ-V1", method, path, timestamp, bodySha256);

    /// <summary>What sign-job signs: the job id and its output, e.g. "starter-0001" and "-3,1,7".</summary>
    public static string JobMessage(string jobId, string output) => string.Join("|", "ELVARO-JOB-V1", jobId, output);

    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(data));
    }

    public static string ToHex(byte[] data) => string.Concat(data.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

    public static byte[] FromHex(string hex) => Enumerable.Range(0, hex.Length / 2)
        .Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();

    public static bool IsHex(string? value, int length) =>
        value is not null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static string AddressOf(Ed25519PrivateKeyParameters key) => ToHex(key.GeneratePublicKey().GetEncoded());

    public static string Sign(Ed25519PrivateKeyParameters key, string message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        var bytes = Encoding.UTF8.GetBytes(message);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return ToHex(signer.GenerateSignature());
    }

    /// <summary>True when signatureHex is the Ed25519 signature of message by the key addressHex.</summary>
    public static bool Verify(string addressHex, string message, string signatureHex)
    {
        if (!IsHex(addressHex, 64) || !IsHex(signatureHex, 128)) return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(FromHex(addressHex), 0));
        var bytes = Encoding.UTF8.GetBytes(message);
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        return verifier.VerifySignature(FromHex(signatureHex));
    }

    /// <summary>1_500_000_000 gives "1.5"; 0 gives "0".</summary>
    public static string FormatNanos(ulong nanos) => nanos % Nanos == 0
        ? (nanos / Nanos).ToString(CultureInfo.InvariantCulture)
        : $"{nanos / Nanos}.{(nanos % Nanos).ToString("D9", CultureInfo.InvariantCulture).TrimEnd('0')}";

    /// <summary>"1.5" gives 1_500_000_000; more than 9 decimals or a sign fails.</summary>
    public static ulong ParseElvaro(string text)
    {
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || value <= 0m)
            throw new ArgumentException($"Invalid ELVARO amount '{text}'.");
        var nanos = value * Nanos;
        if (nanos != decimal.Truncate(nanos)) throw new ArgumentException("Amount must have at most 9 decimal places.");
        return (ulong)nanos;
    }
}
