/*
 * One transaction row; amounts are unsigned and the timestamp remains unparsed text.
 */
namespace ZallaLor;

internal sealed record AddressV2Tx(
    ulong Height,
    string TxId,
    string Kind,
    string Direction,
    string Counterparty,
    ulong AmountNanos,
    ulong FeeBurnNanos,
    string TimestampUtc);
