/*
 * Decides whether a UnityWebRequest accepts a server certificate. Empty data is rejected;
 * otherwise the bytes are parsed as X.509 and accepted only if a chain can be built.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Security.Cryptography.X509Certificates;

// 証明書検証
public class AcceptAllCertificates : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        if (certificateData == null || certificateData.Length == 0)
        {
            return false;
        }
        // A parse or chain error turns into a rejection here instead of an exception escaping the
        // handler.
        try
        {
            using (var certificate = new X509Certificate2(certificateData))
            using (var chain = new X509Chain())
            {
                return chain.Build(certificate);
            }
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}
