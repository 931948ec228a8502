// Stand-in for the ESHS's OCSP server, which can't be had here. Usage:
//   OcspSunucusu <eshs.crt> <eshs-anahtari.pem> <http://localhost:port/> [iptal-listesi.txt]
// Answers each OCSP request good, or revoked for a serial number listed (hex, one a line) in the
// revocation file, signed with the ESHS key. The cryptography is BouncyCastle's.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;

X509Certificate eshs = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(args[0]));
object pem = new PemReader(File.OpenText(args[1])).ReadObject();
AsymmetricKeyParameter anahtar = pem as AsymmetricKeyParameter ?? ((AsymmetricCipherKeyPair)pem).Private;
var iptaller = args.Length > 3
    ? File.ReadAllLines(args[3]).Where(s => s.Trim() != "").Select(s => new BigInteger(s.Trim(), 16)).ToHashSet()
    : new System.Collections.Generic.HashSet<BigInteger>();
string algoritma = anahtar is ECPrivateKeyParameters ? "SHA256WITHECDSA" : "SHA256WITHRSA";

HttpListener dinleyici = new HttpListener();
dinleyici.Prefixes.Add(args[2]);
dinleyici.Start();
Console.WriteLine("OCSP sunucusu dinliyor: " + args[2]);
while (true)
{
    HttpListenerContext baglam = dinleyici.GetContext();
    byte[] yanit;
    try
    {
        MemoryStream istek = new MemoryStream();
        baglam.Request.InputStream.CopyTo(istek);
        BasicOcspRespGenerator uretici = new BasicOcspRespGenerator(new RespID(eshs.SubjectDN));
        foreach (Req soru in new OcspReq(istek.ToArray()).GetRequestList())
        {
            CertificateID kimlik = soru.GetCertID();
            uretici.AddResponse(kimlik, iptaller.Contains(kimlik.SerialNumber)
                ? new RevokedStatus(DateTime.UtcNow, CrlReason.KeyCompromise) : CertificateStatus.Good);
        }
        BasicOcspResp temel = uretici.Generate(new Asn1SignatureFactory(algoritma, anahtar), new[] { eshs }, DateTime.UtcNow);
        yanit = new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, temel).GetEncoded();
    }
    catch (Exception)
    {
        yanit = new OCSPRespGenerator().Generate(OCSPRespGenerator.MalformedRequest, null).GetEncoded();
    }
    baglam.Response.ContentType = "application/ocsp-response";
    baglam.Response.OutputStream.Write(yanit);
    baglam.Response.Close();
}
