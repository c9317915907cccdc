using System.Collections.Generic;

namespace ZallaLor;

// CreatedWalletInfo describes one newly created wallet: which network the
// address was generated on, the derived address, where the keystore was
// written, and the recovery backup text. It is an immutable value.
internal sealed record CreatedWalletInfo(
    string Network,
    string Address,
    string KeystorePath,
    string RecoveryBackup);

// SignedTxResult describes one signed transaction: the tx hash, the chain id,
// the sender and recipient addresses, the amount both as integer base units and
// as a display ELVARO string, the fee likewise, the nonce, where the signed
// transaction was written, its JSON text, and the kind of transaction.
internal sealed record SignedTxResult(
    string TxId,
    string ChainId,
    string From,
    string To,
    ulong AmountNanos,
    string AmountElvaro,
    ulong FeeNanos,
    string FeeElvaro,
    ulong Nonce,
    string OutPath,
    string TxJson,
    string Kind = "transfer");

// TestnetAccountItem is one line of a testnet account's recent on-chain history:
// the block height it landed at, what kind of row it is, which direction the
// address sat on, the tx hash, the other address involved, and the amount + fee
// as integer base units (the caller converts to ELVARO for display).
internal sealed record TestnetAccountItem(
    ulong Height,
    string Kind,
    string Direction,
    string TxId,
    string Counterparty,
    ulong AmountNanos,
    ulong FeeNanos);

// VerifiedTestnetBalance is a testnet account's balance and recent history as
// served by the testnet daemon, together with the chain state it was read at:
// chain id, height, tip hash, state root, total emitted, total burned and
// circulating amounts.
internal sealed record VerifiedTestnetBalance(
    string ChainId,
    ulong Height,
    string TipHash,
    string StateRoot,
    ulong TotalEmittedNanos,
    ulong TotalBurnedNanos,
    ulong CirculatingNanos,
    string Address,
    ulong BalanceNanos,
    string BalanceElvaro,
    ulong Nonce,
    List<TestnetAccountItem> History);
