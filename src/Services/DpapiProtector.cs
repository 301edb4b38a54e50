using System.Security.Cryptography;
using System.Text;
using Kerosine.Core;

namespace Kerosine.Services;

/// <summary>
/// Protects the subscription vault with Windows DPAPI (CurrentUser scope).
/// Only this Windows account can decrypt it; another user on the same machine
/// cannot, and a backup of the file is useless without this login.
/// </summary>
public sealed class DpapiProtector : ISecretProtector
{
    // Entropy is not a secret: it only makes a blob unusable without the app,
    // so a generic copier needs more than ProtectedData.Unprotect alone.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Kerosine.Vault.v1");

    /// <summary>
    /// The same Entropy and CurrentUser scope must be used here and in Unprotect, otherwise
    /// existing vault blobs cannot be read back.
    /// </summary>
    public byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Throws CryptographicException if the blob came from another account or was made with other
    /// entropy. The caller has to handle that case.
    /// </summary>
    public byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
