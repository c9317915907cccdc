/*
 * Immutable records carry the outcome of a run with its steps and receipt, a faucet work unit, and
 * the result of executing that unit; they hold data only and do no validation or computation.
 */
using System.Text.Json;

namespace ZallaLor;

/// <summary>Result of a ONE-CHAT run.</summary>
internal sealed record OneChatResult(
    string JobId,
    string Skill,
    string Tier,
    string Summary,
    string Status,
    string? SimulatedFault,
    List<OneChatStep> Steps,
    string VerifiedOutput,
    OneChatReceipt? Receipt,
    string[] ExplorerTxUrls);

/// <summary>
/// Holds each amount as an unsigned count of nanos, so a negative value cannot be stored;
/// ConservationOk and TxIds are stored exactly as the caller gives them, and nothing here checks
/// them against the amounts.
/// </summary>
internal sealed record OneChatReceipt(
    string Outcome,
    ulong WorkerPayoutNanos,
    ulong CheckerRewardNanos,
    ulong RefundNanos,
    ulong PenaltyCompNanos,
    ulong BurnedNanos,
    ulong TotalLockedNanos,
    bool ConservationOk,
    string[] TxIds);

/// <summary>Faucet-backed work unit.</summary>
internal sealed record FaucetJob(
    string Id,
    string Tier,
    long[] Input,
    string RewardElvaro);

/// <summary>Result of executing a faucet job in-wallet.</summary>
internal sealed record FaucetWorkResult(
    string JobId,
    int ItemCount,
    string InputPreview,
    string SortedPreview,
    long SolveMs,
    string RewardElvaro,
    string PayoutTxId);
