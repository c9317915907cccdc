using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZallaLor;

/// <summary>
/// Validator bond request carrying the bond amount, an ownership signature,
/// a nonce and the chain id.
/// </summary>
internal sealed record ValidatorBondRequest(
    string ValidatorId,
    string Endpoint,
    string BondElvaro,
    string OwnershipSignature,
    ulong Nonce,
    string ChainId = "elvaro-testnet-2");

/// <summary>Validator action request of a given kind.</summary>
internal sealed record ValidatorActionRequest(
    string Kind,
    string ValidatorId,
    string Endpoint,
    ulong Nonce,
    string ChainId = "elvaro-testnet-2");
