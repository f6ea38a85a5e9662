// Stands in for the public TLS certificates of the servers the app calls: one self-signed loopback
// certificate, made once and kept in the data folder, that the app is told to trust (SSL_CERT_FILE).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace JalneTro.StandIns;

static class StandInCertificate
{
    public static readonly string[] Names = ["localhost", "studio.example", "www.strava.com", "tile.openstreetmap.org"];

    public static X509Certificate2 LoadOrCreate(string data)
    {
        string pfx = Path.Combine(data, "standin.pfx"), crt = Path.Combine(data, "standin.crt");
        if (File.Exists(pfx) && File.Exists(crt))
        {
            var existing = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
            if (existing.NotAfter > DateTime.Now.AddDays(1)) return existing;
        }
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=JalneTro stand-ins", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var name in Names) names.AddDnsName(name);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The certificate is its own CA, so one file serves as both trust root and server
        // certificate, whereas public server certificates chain to a separate CA.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllBytes(pfx, made.Export(X509ContentType.Pkcs12));
        File.WriteAllText(crt, made.ExportCertificatePem() + "\n");
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
