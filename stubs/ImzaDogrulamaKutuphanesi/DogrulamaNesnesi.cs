// Stand-in for the card-signing vendor's ImzaDogrulamaKutuphanesi: verifies a CMS SignedData
// against the trusted roots loaded from a folder, with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace ImzaDogrulamaKutuphanesi
{
    public class DogrulamaNesnesi
    {
        private static readonly List<X509Certificate> kokler = new List<X509Certificate>();

        public static void dizindenKokleriYukle(string dizin)
        {
            kokler.Clear();
            foreach (string dosya in Directory.GetFiles(dizin, "*.crt"))
            {
                try
                {
                    kokler.Add(new X509CertificateParser().ReadCertificate(File.ReadAllBytes(dosya)));
                }
                catch (Exception)
                {
                }
            }
        }

        public static SonucBilgileri imzaDogrula(byte[] imzaliVeri)
        {
            if (imzaliVeri == null)
            {
                return new SonucBilgileri(1, "İmzalı veri yok");
            }
            CmsSignedData imzali;
            try
            {
                imzali = new CmsSignedData(imzaliVeri);
            }
            catch (Exception)
            {
                return new SonucBilgileri(2, "Veri bir CMS SignedData değil");
            }
            var imzacilar = imzali.GetSignerInfos().GetSigners();
            if (imzacilar.Count == 0)
            {
                return new SonucBilgileri(3, "İmzacı yok");
            }
            foreach (SignerInformation imzaci in imzacilar)
            {
                X509Certificate sertifika = imzali.GetCertificates().EnumerateMatches(imzaci.SignerID).FirstOrDefault();
                if (sertifika == null)
                {
                    return new SonucBilgileri(4, "İmzacının sertifikası yok");
                }
                bool gecerli;
                try
                {
                    gecerli = imzaci.Verify(sertifika);
                }
                catch (Exception)
                {
                    gecerli = false;
                }
                if (!gecerli)
                {
                    return new SonucBilgileri(5, "İmza sertifikayla doğrulanmadı");
                }
                if (!kokler.Any(k => k != null && k.SubjectDN.Equivalent(sertifika.IssuerDN) && sertifika.IsSignatureValid(k.GetPublicKey())))
                {
                    return new SonucBilgileri(6, "Sertifikayı yüklenen köklerden biri imzalamamış");
                }
            }
            return new SonucBilgileri(0, "İmza geçerli");
        }
    }

    public class SonucBilgileri
    {
        private readonly int sonuc;
        private readonly string neden;

        internal SonucBilgileri(int sonuc, string neden)
        {
            this.sonuc = sonuc;
            this.neden = neden;
        }

        public int getImzaDogrulamaSonucu() => sonuc;

        public override string ToString() => " (" + sonuc + ": " + neden + ")";
    }
}
