/*
 * Chain status snapshot nesting RelayV2Quorum and RelayV2Supply; counters are int while heights
 * and epochs are ulong.
 */
namespace ZallaLor;

internal sealed record RelayV2Status(
    string ChainId,
    ulong Height,
    ulong Epoch,
    ulong EpochBlocksRemaining,
    string TipHash,
    string StateRoot,
    RelayV2Quorum Quorum,
    RelayV2Supply Supply,
    int WitnessCount24h,
    int JobsSettledTotal,
    int OpenJobs,
    int MempoolPending);
