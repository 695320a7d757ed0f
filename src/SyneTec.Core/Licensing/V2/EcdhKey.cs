using System;
using System.Security.Cryptography;

namespace SyneTec.Core.Licensing.V2;

/// <summary>
/// Handle for a local ECDH key.
/// </summary>
public interface IEcdhKey : IDisposable
{
    /// <summary>
    /// The public point to send to the peer.
    /// </summary>
    ECParameters PublicParameters { get; }

    /// <summary>
    /// Derive shared secret from <paramref name="otherPublicKey"/> and hash the
    /// raw agreement with <paramref name="prepend"/> bytes prefixed.
    /// </summary>
    byte[] DeriveKeyFromHash(ECParameters otherPublicKey, byte[] prepend);
}
