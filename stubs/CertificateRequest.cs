// Stand-in for the framework's CertificateRequest, compiled into the exe only off Windows:
// under Mono that class throws PlatformNotSupportedException. It holds just the members that
// ShareTls.Load calls and builds the self-signed certificate with Mono.Security.
// Mono's PKCS#12 import (btls) silently drops an RSA key whose private numbers are not minimal
// DER, and the PKCS#12 writers pad each number to full length, so a number that starts with
// 0x00 then a byte below 0x80 would lose the key in Load's export and import. Such a key is
// replaced in the caller's key object by a fresh one of the same size before signing.
using System.Collections.ObjectModel;
using Mono.Security;
using Mono.Security.X509;

namespace System.Security.Cryptography.X509Certificates
{
    public sealed class CertificateRequest
    {
        private readonly string subject, hash;
        private readonly RSA key;
        public Collection<X509Extension> CertificateExtensions { get; } = new Collection<X509Extension>();

        public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            subject = subjectName; this.key = key; hash = hashAlgorithm.Name;
        }

        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            for (var p = key.ExportParameters(true); Array.Exists(new[] { p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }, n => n[0] == 0 && n[1] < 0x80); p = key.ExportParameters(true))
                using (var fresh = RSA.Create()) { fresh.KeySize = key.KeySize; key.ImportParameters(fresh.ExportParameters(true)); }
            var serial = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(serial);
            serial[0] &= 0x7f;
            var builder = new X509CertificateBuilder(3) { SerialNumber = serial, IssuerName = subject, SubjectName = subject, NotBefore = notBefore.UtcDateTime, NotAfter = notAfter.UtcDateTime, SubjectPublicKey = key, Hash = hash };
            foreach (var extension in CertificateExtensions)
            {
                // Extension ::= SEQUENCE { extnID OID, critical BOOLEAN DEFAULT FALSE, extnValue OCTET STRING }
                var asn = new ASN1(0x30);
                asn.Add(ASN1Convert.FromOid(extension.Oid.Value));
                if (extension.Critical) asn.Add(new ASN1(0x01, new byte[] { 0xff }));
                asn.Add(new ASN1(0x04, extension.RawData));
                builder.Extensions.Add(new Mono.Security.X509.X509Extension(asn));
            }
            var password = Guid.NewGuid().ToString("N");
            var pkcs12 = new PKCS12 { Password = password };
            pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(key)));
            pkcs12.AddPkcs8ShroudedKeyBag(key);
            return new X509Certificate2(pkcs12.GetBytes(), password, X509KeyStorageFlags.Exportable);
        }
    }
}
