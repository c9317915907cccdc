/*
 * Immutable validator record; bond and missed rounds are unsigned, uptime a double.
 */
namespace ZallaLor;

internal sealed record ValidatorV2Info(
    string ValidatorId,
    string RewardAddress,
    string Endpoint,
    ulong BondedNanos,
    ulong MissedRounds,
    string Status,
    double UptimePct);
