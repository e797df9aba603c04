/*
 * Builds a new self-signed RSA certificate, with a new key pair on each call, for a local HTTPS
 * callback listener; it is valid for both the IPv4 loopback address and the name localhost.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;

namespace ValsaNia.TidalPlugin.Platform;

internal sealed class MacTidalCallbackCertificate : ITidalCallbackCertificate
{
    public X509Certificate2 Create()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=ValsaNia Tidal OAuth Callback",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // Marks the certificate as an end-entity certificate, not a certificate authority.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
            false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")],
            false));
        // Validity starts five minutes before now, so a clock running slightly behind still sees
        // it as valid, and it ends one day after creation.
        return request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5),
            DateTimeOffset.UtcNow.AddDays(1));
    }
}
