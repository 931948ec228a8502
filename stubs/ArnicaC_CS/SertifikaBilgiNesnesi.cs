// Stand-in for the card-signing vendor's ArnicaC_CS.SertifikaBilgiNesnesi: the fields of a
// certificate, read with BouncyCastle.
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace ArnicaC_CS
{
    public class SertifikaBilgiNesnesi
    {
        private readonly X509Certificate sertifika;

        public SertifikaBilgiNesnesi(byte[] sertifikaDER)
        {
            sertifika = new X509CertificateParser().ReadCertificate(sertifikaDER);
        }

        public string sertifikaSeriNoHexAl() => sertifika.SerialNumber.ToString(16);
        public string sertifikaSahibiTCKNAl() => Deger(sertifika.SubjectDN, X509Name.SerialNumber);
        public string sertifikaSahibiIsimAl() => Deger(sertifika.SubjectDN, X509Name.CN);
        public string sertifikaESHSIsimAl() => Deger(sertifika.IssuerDN, X509Name.CN);
        public string sertifikaSahibiUlkeKoduAl() => Deger(sertifika.SubjectDN, X509Name.C);
        public string sertifikaSahibiSehirAl() => Deger(sertifika.SubjectDN, X509Name.L);
        public string sertifikaSahibiKurumAl() => Deger(sertifika.SubjectDN, X509Name.O);
        public string sertifikaSahibiKurumsalBirimAl() => Deger(sertifika.SubjectDN, X509Name.OU);
        public DateTime sertifikaGecerlilikBaslangicAl() => sertifika.NotBefore;
        public DateTime sertifikaGecerlilikBitisAl() => sertifika.NotAfter;

        private static string Deger(X509Name ad, DerObjectIdentifier oid)
        {
            var degerler = ad.GetValueList(oid);
            return degerler.Count > 0 ? degerler[0] : "";
        }
    }
}
