/*
 * Records for the wallet's login reply and for the relay's quorum and supply figures, with amounts
 * counted in nanos.
 */
namespace ZallaLor;

internal sealed record LoginResponse(
    string Token,
    string Username,
    string GrantId,
    string ChainId,
    ulong Height);

internal sealed record RelayV2Quorum(
    string Status,
    int Online,
    int Active,
    int Threshold,
    string[] OfflineRoles);

internal sealed record RelayV2Supply(
    ulong EmittedNanos,
    ulong BurnedNanos,
    ulong CirculatingNanos,
    ulong WorkPoolNanos);
