/*
 * Groups an address's state with its transactions; equality compares RecentTxs by reference.
 */
using System.Collections.Generic;

namespace ZallaLor;

internal sealed record AddressV2Summary(
    string Address,
    ulong BalanceNanos,
    ulong Nonce,
    ulong BondedNanos,
    string ValidatorStatus,
    string ValidatorId,
    List<AddressV2Tx> RecentTxs);
