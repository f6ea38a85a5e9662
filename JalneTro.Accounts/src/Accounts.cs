using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalneTro.Accounts;

// Authored entitlements. The account plan decides which features a grant carries.
public static class PlanAccess
{
    public const string Effects = "edit.effects";
    public const string WidgetCustomization = "widgets.customize";
    public const string AdvancedExport = "export.advanced";
    public const string AdaptiveStories = "story.adaptive";
    public const string AutoHighlights = "highlights.auto";
    public const string TelemetrySpeed = "telemetry.speed";

    /// <summary>
    /// Any plan not named here, including "trial", ranks 0.
    /// </summary>
    public static int Rank(string plan) => plan switch
    {
        "ultimate" => 2,
        "pro" => 1,
        _ => 0,
    };

    /// <summary>
    /// A grant must list the feature and carry a plan of high enough rank: AutoHighlights needs
    /// rank 2, every other feature rank 1. A rank-0 plan therefore fails every check, even for
    /// "export".
    /// </summary>
    public static bool Has(Entitlement? grant, string feature) =>
        grant is not null
        && Rank(grant.Plan) >= (feature == AutoHighlights ? 2 : 1)
        && grant.Features.Contains(feature);

    /// <summary>
    /// Each higher plan's list contains the lower plan's list, so upgrading never removes a
    /// feature.
    /// </summary>
    public static string[] FeaturesFor(string plan) => plan switch
    {
        "ultimate" => ["export", "export.clean", Effects, WidgetCustomization, AdvancedExport, AdaptiveStories, TelemetrySpeed, AutoHighlights],
        "pro" => ["export", "export.clean", Effects, WidgetCustomization, AdvancedExport, AdaptiveStories, TelemetrySpeed],
        _ => ["export"],
    };

    public static string Label(string plan) => plan switch
    {
        "ultimate" => "JalneTro Ultimate",
        "pro" => "JalneTro Pro",
        "trial" => "JalneTro Trial",
        _ => "JalneTro Free",
    };
}

// Account-wide Studio authority. Payload is UTF-8 JSON.
public sealed record StudioGrant(
    string AccountId, string Plan, string Nonce,
    DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt,
    string Audience = "jalnetro-studio-projects-v1");

public sealed record SignedStudioGrant(string KeyId, string Payload, string Signature);

public static class StudioGrantCodec
{
    public static SignedStudioGrant Sign(
        StudioGrant grant, string keyId, RSA key)
    {
        // The signature covers these exact bytes. A verifier must check against the decoded
        // Payload, not a re-serialized record, because any difference in field order or spacing
        // breaks the match.
        var payload = JsonSerializer.SerializeToUtf8Bytes(grant);
        return new(
            keyId,
            Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(
                payload, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss)));
    }
}

// The Studio credit wallet as observed over a live connection. An account may edit
// while its available balance is positive, or while it holds a credit purchase whose
// units have not been fully reversed.
public sealed record StudioWalletAccess(long Available, bool CanEdit)
{
    public static StudioWalletAccess None { get; } = new(0, false);

    // One live read of the credit wallet, scoped to the caller's own CustomerId.
    public const string Query =
        """
        SELECT wallet.Available,
               CONVERT(bit, CASE WHEN wallet.Available > 0 OR EXISTS (
                   SELECT 1 FROM jalnetro_studio.CreditPurchases AS purchase
                   WHERE purchase.CustomerId = wallet.CustomerId
                     AND purchase.Units > COALESCE((
                         SELECT SUM(CONVERT(decimal(38,0), reversal.Units))
                         FROM jalnetro_studio.CreditReversals AS reversal
                         WHERE reversal.PaymentId = purchase.PaymentId
                     ), 0)
               ) THEN 1 ELSE 0 END) AS CanEdit
        FROM jalnetro_studio.CreditWallets AS wallet
        WHERE wallet.CustomerId = @CustomerId
        """;
}

// The mobile app's client id and its custom-scheme redirect uri.
public static class MobileAccountProtocol
{
    public const string ClientId = "jalnetro-mobile";
    public const string RedirectUri = "com.alvilix.jalnetro:/oauth";
}

public static class StudioStoragePolicy
{
    /// <summary>
    /// 5,000,000,000 bytes (5 GB in decimal units) is larger than int.MaxValue, so this must stay a
    /// long.
    /// </summary>
    public const long UltimateBytes = 5000000000;

    public const int PayPerUseRetentionDays = 7;
}
