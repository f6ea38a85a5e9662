using System.Security.Cryptography;
using System.Text.Json;

namespace JalneTro.Accounts;

// The account grant the desktop app reads: its plan, the features it carries and when it ends.
public sealed record Entitlement(string Plan, string[] Features, DateTimeOffset ExpiresAt);

public sealed record SignedEntitlement(string KeyId, string Payload, string Signature);

public static class EntitlementCodec
{
    public static SignedEntitlement Sign(Entitlement grant, string keyId, RSA key)
    {
        // The signed bytes are kept verbatim as the payload, so verification needs no
        // reserialization.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(grant);
        byte[] signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return new SignedEntitlement(keyId, Convert.ToBase64String(bytes), Convert.ToBase64String(signature));
    }
}
