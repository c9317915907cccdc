/*
 * Positional records that carry snapshot manifest, sync, transaction-submit and step results,
 * holding values with no behavior.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZallaLor;

internal sealed record SnapshotV2Manifest(
    string ChainId,
    ulong Height,
    string TipHash,
    string SnapshotSha256,
    string SnapshotUrl,
    string GenesisHash,
    int SnapshotBytes);

/// <summary>
/// Record equality compares History by reference, so two results with different List instances
/// holding equal entries are not equal; the nanos amounts are ulong and cannot go negative.
/// </summary>
internal sealed record SyncV2Result(
    string ChainId,
    ulong Height,
    string TipHash,
    string Address,
    ulong BalanceNanos,
    ulong Nonce,
    ulong BondedNanos,
    string ValidatorStatus,
    ulong TotalBurnedNanos,
    List<AddressV2Tx> History,
    bool CryptographicallyReplayed,
    string GenesisPath,
    string SnapshotSha256,
    int SnapshotBytes,
    long VerifyMs);

internal sealed record TxSubmitV2Result(string TxId, bool Accepted, int MempoolSize);

internal sealed record OneChatStep(string Name, string Status, string Detail, long DurationMs);
