// Stand-in for the game's server: its self-signed TLS certificate for localhost, written for this project.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Server
{
    public static class ServerCertificate
    {
        // Makes a certificate for localhost (DNS localhost, 127.0.0.1, ::1) and writes it as PEM to pemFile.
        // A client given the file as SSL_CERT_FILE takes it as a trust anchor (no CA constraint is needed).
        public static X509Certificate2 Create(string pemFile)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            san.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            var now = DateTimeOffset.UtcNow;
            X509Certificate2 certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
            File.WriteAllText(pemFile, certificate.ExportCertificatePem() + "\n");
            return certificate;
        }
    }
}
