// Stand-in for the card-signing vendor's ArnicaC_CS.ImzaIslemNesnesi. The card readers are a
// device: each subfolder of "okuyucular" beside the program is one reader (slot index = place in
// ordinal name order); each .crt in it is a certificate on its card (index = place in ordinal name
// order) and the .key of the same name its private key, a PKCS#8 PEM encrypted with the card's PIN.
// Every maker's library name loads the same stand-in middleware. The vendor's licence service is
// not rebuilt: its answer is always a refusal. The cryptography is BouncyCastle's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X509.Qualified;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace ArnicaC_CS
{
    public class ImzaIslemNesnesi
    {
        private readonly List<X509Certificate> eshsSertifikalari = new List<X509Certificate>();
        private readonly HashSet<int> oturumlar = new HashSet<int>();
        private readonly Dictionary<int, AsymmetricKeyParameter[]> girisler = new Dictionary<int, AsymmetricKeyParameter[]>();
        private bool kutuphaneYuklu;
        private int hataDetayNumarasi;

        public string getAssemblyVersion()
        {
            return typeof(ImzaIslemNesnesi).Assembly.GetName().Version.ToString();
        }

        public string lisansKontrolSonucuDetayAl()
        {
            return "Lisans doğrulanamadı";
        }

        public int eshsSertifikasiYukle(byte[] sertifika)
        {
            X509Certificate eshs = Oku(sertifika);
            if (eshs == null)
            {
                return 12;
            }
            eshsSertifikalari.Add(eshs);
            return 11;
        }

        public int akilliKartFirmaKutuphanesiYukle(string kutuphane)
        {
            kutuphaneYuklu = Directory.Exists(OkuyucuKlasoru());
            return kutuphaneYuklu ? 11 : 13;
        }

        public int akilliKartOturumuAc(int slot)
        {
            if (!kutuphaneYuklu)
            {
                return 14;
            }
            if (KarttakiDosyalar(slot).Length == 0)
            {
                return 15;
            }
            oturumlar.Add(slot);
            return 11;
        }

        public int akilliKartOturumuKapat(int slot)
        {
            girisler.Remove(slot);
            return oturumlar.Remove(slot) ? 11 : 16;
        }

        public void akilliKartIslemleriniSonlandir()
        {
            kutuphaneYuklu = false;
            oturumlar.Clear();
            girisler.Clear();
        }

        public int slotSayisiAl()
        {
            return Okuyucular().Length;
        }

        public int sertifikaSayisiAl(int slot)
        {
            return oturumlar.Contains(slot) ? KarttakiDosyalar(slot).Length : -1;
        }

        public byte[] sertifikayiAl(int slot, int sira)
        {
            return KarttakiSertifika(slot, sira)?.GetEncoded();
        }

        public int sertifikayiDogrula(int slot, int sira)
        {
            X509Certificate sertifika = KarttakiSertifika(slot, sira);
            if (sertifika == null)
            {
                return 34;
            }
            if (!eshsSertifikalari.Any(e => e.SubjectDN.Equivalent(sertifika.IssuerDN)))
            {
                return 31;
            }
            if (Veren(sertifika) == null)
            {
                return 32;
            }
            return sertifika.IsValidNow ? 30 : 33;
        }

        public int akilliKarttakiSertifikaNitelikKontroluYap(int slot, int sira)
        {
            X509Certificate sertifika = KarttakiSertifika(slot, sira);
            if (sertifika == null)
            {
                return 302;
            }
            Asn1OctetString deger = sertifika.GetExtensionValue(X509Extensions.QCStatements);
            if (deger != null && Asn1Sequence.GetInstance(X509ExtensionUtilities.FromExtensionValue(deger))
                    .Any(q => QCStatement.GetInstance(q).StatementId.Equals(EtsiQCObjectIdentifiers.IdEtsiQcsQcCompliance)))
            {
                return 300;
            }
            return 301;
        }

        public int akilliKarttakiSertifikaOCSPSorgusuYap(int slot, int sira)
        {
            X509Certificate sertifika = KarttakiSertifika(slot, sira);
            X509Certificate veren = sertifika == null ? null : Veren(sertifika);
            if (veren == null)
            {
                return 72;
            }
            Asn1OctetString aia = sertifika.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            string adres = aia == null ? null : AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(aia))
                .GetAccessDescriptions().Where(a => a.AccessMethod.Equals(AccessDescription.IdADOcsp))
                .Select(a => a.AccessLocation.Name.ToString()).FirstOrDefault();
            if (adres == null)
            {
                return 69;
            }
            try
            {
                OcspReqGenerator istek = new OcspReqGenerator();
                istek.AddRequest(new CertificateID(CertificateID.DigestSha1, veren, sertifika.SerialNumber));
                ByteArrayContent icerik = new ByteArrayContent(istek.Generate().GetEncoded());
                icerik.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");
                using HttpClient istemci = new HttpClient();
                byte[] yanit = istemci.PostAsync(adres, icerik).Result.Content.ReadAsByteArrayAsync().Result;
                BasicOcspResp temel = (BasicOcspResp)new OcspResp(yanit).GetResponseObject();
                if (!temel.Verify(veren.GetPublicKey()))
                {
                    return 71;
                }
                object durum = temel.Responses[0].GetCertStatus();
                return durum == CertificateStatus.Good ? 66 : durum is RevokedStatus ? 67 : 68;
            }
            catch (Exception)
            {
                return 70;
            }
        }

        public int akilliKartLogin(int slot, string pin)
        {
            if (!oturumlar.Contains(slot))
            {
                return 17;
            }
            try
            {
                girisler[slot] = KarttakiDosyalar(slot).Select(d => PrivateKeyFactory.DecryptKey(pin.ToCharArray(),
                    new PemReader(new StringReader(File.ReadAllText(Path.ChangeExtension(d, ".key")))).ReadPemObject().Content)).ToArray();
                return 11;
            }
            catch (Exception)
            {
                return 18;
            }
        }

        public int akilliKartLogout(int slot)
        {
            return girisler.Remove(slot) ? 11 : 19;
        }

        public byte[] imzaOlustur(int slot, int sira, byte[] veri)
        {
            if (!girisler.TryGetValue(slot, out AsymmetricKeyParameter[] anahtarlar))
            {
                hataDetayNumarasi = 20;
                return null;
            }
            try
            {
                X509Certificate sertifika = KarttakiSertifika(slot, sira);
                // CAdES-BES: the signing-certificate-v2 attribute binds the signer's certificate.
                EssCertIDv2 sertifikaKimligi = new EssCertIDv2(DigestUtilities.CalculateDigest("SHA256", sertifika.GetEncoded()));
                var imzaliOznitelikler = new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector(new Org.BouncyCastle.Asn1.Cms.Attribute(
                    PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(sertifikaKimligi)))));
                CmsSignedDataGenerator uretici = new CmsSignedDataGenerator();
                uretici.AddSigner(anahtarlar[sira], sertifika, CmsSignedGenerator.DigestSha256, imzaliOznitelikler, null);
                uretici.AddCertificate(sertifika);
                return uretici.Generate(new CmsProcessableByteArray(veri), true).GetEncoded();
            }
            catch (Exception)
            {
                hataDetayNumarasi = 21;
                return null;
            }
        }

        public int hataDetayNumarasiAl()
        {
            return hataDetayNumarasi;
        }

        private X509Certificate Veren(X509Certificate sertifika)
        {
            return eshsSertifikalari.FirstOrDefault(e => e.SubjectDN.Equivalent(sertifika.IssuerDN) && sertifika.IsSignatureValid(e.GetPublicKey()));
        }

        private X509Certificate KarttakiSertifika(int slot, int sira)
        {
            string[] dosyalar = oturumlar.Contains(slot) ? KarttakiDosyalar(slot) : new string[0];
            return sira >= 0 && sira < dosyalar.Length ? Oku(File.ReadAllBytes(dosyalar[sira])) : null;
        }

        private static X509Certificate Oku(byte[] sertifika)
        {
            try
            {
                return new X509CertificateParser().ReadCertificate(sertifika);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string OkuyucuKlasoru()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "okuyucular");
        }

        private static string[] Okuyucular()
        {
            string[] okuyucular = Directory.Exists(OkuyucuKlasoru()) ? Directory.GetDirectories(OkuyucuKlasoru()) : new string[0];
            Array.Sort(okuyucular, StringComparer.Ordinal);
            return okuyucular;
        }

        private static string[] KarttakiDosyalar(int slot)
        {
            string[] okuyucular = Okuyucular();
            string[] dosyalar = slot >= 0 && slot < okuyucular.Length ? Directory.GetFiles(okuyucular[slot], "*.crt") : new string[0];
            Array.Sort(dosyalar, StringComparer.Ordinal);
            return dosyalar;
        }
    }
}
