/*
 * Immutable record holding the fields returned for one faucet claim.
 */
namespace ZallaLor;

internal sealed record FaucetClaimResult(
    string Address,
    string AmountElvaro,
    string TxId,
    bool OnChain,
    string ExplorerTxUrl,
    string NextEligibleUtc
);
