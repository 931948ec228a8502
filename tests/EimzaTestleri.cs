/*
 * Runs the signing program end to end against a card kept on disk. Hazirla rebuilds root/ with the
 * test ESHS certificate and okuyucular/ with two reader folders, putting the given certificates
 * and their PIN-encrypted keys on the first. The card middleware reads these back as slots and
 * certificates. Keys and certificates are made in memory, so each test sets qualification, issuer
 * and OCSP address, calls eimza, and checks the status line from Durum and, where it applies, the
 * .p7s or the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X509.Qualified;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

// The tests share the program folder (root/, okuyucular/) and the status file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalbeTro.Tests
{
    public class EimzaTestleri
    {
        /// <summary>
        /// Encrypts every key Hazirla writes, so any other PIN makes key decryption fail at login,
        /// as the 654321 case expects.
        /// </summary>
        const string Pin = "123456";
        /// <summary>
        /// Except in the start-up test, eimza runs in this process, so the middleware finds
        /// okuyucular under this same AppDomain base directory.
        /// </summary>
        static readonly string Dizin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Girdi = Path.Combine(Dizin, "belge.txt");
        static readonly string Cikti = Path.Combine(Dizin, "belge.txt.p7s");
        static readonly SecureRandom Rastgele = new SecureRandom();
        /// <summary>
        /// Incremented before each certificate is made, so the ESHS gets 1001 and every later
        /// certificate a new serial; the signer check and the OCSP revocation list both match on
        /// it.
        /// </summary>
        static int seriNo = 1000;
        /// <summary>
        /// Static initializers run in textual order, so each key pair must stay above the
        /// certificate it signs; passing no issuer makes these two self-signed.
        /// </summary>
        static readonly AsymmetricCipherKeyPair EshsAnahtari = AnahtarUret();
        static readonly X509Certificate Eshs = SertifikaUret("Test ESHS", null, EshsAnahtari.Public, null, EshsAnahtari.Private, false, null);
        static readonly AsymmetricCipherKeyPair DigerEshsAnahtari = AnahtarUret();
        static readonly X509Certificate DigerEshs = SertifikaUret("Diger ESHS", null, DigerEshsAnahtari.Public, null, DigerEshsAnahtari.Private, false, null);

        [Fact]
        public void Baslangic_LisansDosyasiOlmadanDurur()
        {
            Process surec = Process.Start(new ProcessStartInfo(Program("src", "eimza"), "kartlistele") { RedirectStandardOutput = true });
            string cikti = surec.StandardOutput.ReadToEnd();
            surec.WaitForExit();

            Assert.Contains("Lisans.txt dosyası bulunamadı!", cikti);
            Assert.Equal("HATA: Lisans.txt dosyası bulunamadı!", Durum());
        }

        [Fact]
        public void KartListele_YalnizEshsninNitelikliSertifikasiniYazar()
        {
            Hazirla(KartSertifikasi("10000000146", "AYŞE YILMAZ"), KartSertifikasi("20000000146", "NİTELİKSİZ", nitelikli: false),
                KartSertifikasi("30000000146", "BAŞKA ESHS", digerEshs: true));

            eimza.Kart_Listele();

            // Assert.Single fails if the unqualified or foreign-ESHS certificate was also listed;
            // only fields 0, 3, 4 and 5 are checked: the reader folder name, TCKN, holder name and
            // issuer name.
            string[] alanlar = Assert.Single(File.ReadAllLines(eimza.getUserHomeDirectory() + @"\sertifikalistesi.txt")).Split(';');
            Assert.Equal(new[] { "ACS ACR39U 00", "10000000146", "AYŞE YILMAZ", "Test ESHS" }, new[] { alanlar[0], alanlar[3], alanlar[4], alanlar[5] });
        }

        [Fact]
        public void KartListele_KokteSertifikaOlmayanDosyadaDurur()
        {
            Hazirla(KartSertifikasi("10000000146", "AYŞE YILMAZ"));
            // In the middleware a file that doesn't parse gives eshsSertifikasiYukle code 12; the
            // listing is expected to stop with the ESHS load error.
            File.WriteAllText(Path.Combine(Dizin, "root", "bozuk.crt"), "sertifika değil");

            eimza.Kart_Listele();

            Assert.StartsWith("HATA:. ESHS sertifikası yüklenemedi, Hata Kodu = ", Durum());
        }

        [Fact]
        public void Imzala_TcknyeUyanSertifikaIleImzalar()
        {
            var imzaci = KartSertifikasi("20000000146", "MEHMET KAYA");
            Hazirla(KartSertifikasi("10000000146", "AYŞE YILMAZ"), imzaci);

            eimza.CADES_Imzala(Girdi, Cikti, "20000000146", Pin, "");

            CmsSignedData imzali = new CmsSignedData(File.ReadAllBytes(Cikti));
            SignerInformation imza = Assert.Single(imzali.GetSignerInfos().GetSigners());
            // A matching SignerID serial and a signature that verifies against the card
            // certificate show the right key signed; the content is encapsulated, so it is read
            // back from SignedContent and compared with the input.
            Assert.Equal(imzaci.Item1.SerialNumber, imza.SignerID.SerialNumber);
            Assert.True(imza.Verify(imzaci.Item1));
            MemoryStream icerik = new MemoryStream();
            imzali.SignedContent.Write(icerik);
            Assert.Equal(File.ReadAllBytes(Girdi), icerik.ToArray());
            Assert.Equal("OK:İmza başarılı", Durum());
        }

        [Theory]
        [InlineData("yok.txt", "10000000146", Pin, "HATA: Dosya bulunamadı: ")]
        [InlineData("belge.txt", "10000000146", "654321", "HATA:Karta PIN ile login başarısız")]
        [InlineData("belge.txt", "20000000146", Pin, "HATA:İşlem yapılan sertifika NİTELİKLİ değil!")]
        [InlineData("belge.txt", "30000000146", Pin, "HATA:Kartta TC numarasına ait sertifika bulunamadı")]
        public void Imzala_HataYollari(string girdi, string tckn, string pin, string durum)
        {
            Hazirla(KartSertifikasi("10000000146", "AYŞE YILMAZ"), KartSertifikasi("20000000146", "NİTELİKSİZ", nitelikli: false));
            // Tek okuyucu: TCKN eşleşmediğinde slot 0'ın oturumu açık kalır ve imzaya varılabilir.
            Directory.Delete(Path.Combine(Dizin, "okuyucular", "ACS ACR39U 01"));

            eimza.CADES_Imzala(Path.Combine(Dizin, girdi), Cikti, tckn, pin, "");

            Assert.StartsWith(durum, Durum());
            Assert.False(File.Exists(Cikti));
        }

        [Fact]
        public void Imzala_CiktiYazilamazsaHataYazar()
        {
            Hazirla(KartSertifikasi("10000000146", "AYŞE YILMAZ"));

            // The missing folder makes writing the output throw; the exception is expected to
            // leave CADES_Imzala after the status file already holds its type name.
            Assert.Throws<DirectoryNotFoundException>(() => eimza.CADES_Imzala(Girdi, Path.Combine(Dizin, "yok", "belge.p7s"), "10000000146", Pin, ""));

            Assert.StartsWith("HATA:System.IO.DirectoryNotFoundException", Durum());
        }

        [Theory]
        [InlineData(false, "Sertifika OCSP kontrolüne göre geçerli", "OK:İmza başarılı")]
        [InlineData(true, "OCSP sonuc = 67", "HATA:Sertifika OCSP kontrolüne göre geçerli değil, OCSP sonuc = 67")]
        public void Imzala_OcspSorgusu(bool iptalEdildi, string beklenen, string durum)
        {
            // Port 0 lets the OS pick a free loopback port; stopping the listener frees it for the
            // OCSP server.
            TcpListener bosPort = new TcpListener(IPAddress.Loopback, 0);
            bosPort.Start();
            string adres = "http://localhost:" + ((IPEndPoint)bosPort.LocalEndpoint).Port + "/";
            bosPort.Stop();
            var sertifika = KartSertifikasi("10000000146", "AYŞE YILMAZ", ocsp: adres);
            Hazirla(sertifika);
            using (StreamWriter yazici = new StreamWriter(Path.Combine(Dizin, "eshs.key")))
            {
                new PemWriter(yazici).WriteObject(EshsAnahtari.Private);
            }
            // Written in hex because the server parses each line with radix 16, e.g. serial 1002
            // becomes "3ea"; an empty file revokes nothing.
            File.WriteAllText(Path.Combine(Dizin, "iptaller.txt"), iptalEdildi ? sertifika.Item1.SerialNumber.ToString(16) : "");
            Process sunucu = Process.Start(new ProcessStartInfo(Program(Path.Combine("stubs", "OcspSunucusu"), "OcspSunucusu"),
                new[] { Path.Combine(Dizin, "root", "eshs.crt"), Path.Combine(Dizin, "eshs.key"), adres, Path.Combine(Dizin, "iptaller.txt") })
                { RedirectStandardOutput = true });
            StringWriter konsol = new StringWriter();
            TextWriter eskiKonsol = Console.Out;
            try
            {
                // The server prints one line once it listens, so this read waits until requests
                // can be answered.
                sunucu.StandardOutput.ReadLine();
                // Console is swapped only around the signing call to capture the OCSP text eimza
                // prints; finally restores it and kills the server even if signing throws.
                Console.SetOut(konsol);
                eimza.CADES_Imzala(Girdi, Cikti, "10000000146", Pin, "OCSP");
            }
            finally
            {
                Console.SetOut(eskiKonsol);
                sunucu.Kill();
            }

            // A revoked serial gets RevokedStatus, which the middleware reports as 67; a good
            // answer gives 66, and only then is the .p7s written.
            Assert.Contains(beklenen, konsol.ToString());
            Assert.Equal(durum, Durum());
            Assert.Equal(!iptalEdildi, File.Exists(Cikti));
        }

        static string Program(string proje, string ad)
        {
            // E.g. .../tests/bin/Debug/ becomes .../src/bin/Debug/ plus the file name; this needs
            // both projects to build into the same bin layout.
            return Path.Combine(Dizin.Replace(Path.Combine("tests", "bin"), Path.Combine(proje, "bin")), ad);
        }

        static string Durum()
        {
            // Trim drops surrounding white space so the status can be compared with Assert.Equal.
            return File.ReadAllText(eimza.getUserHomeDirectory() + @"\imzasonuc.txt").Trim();
        }

        static void Hazirla(params (X509Certificate, AsymmetricKeyParameter)[] kart)
        {
            foreach (string klasor in new[] { "root", "okuyucular" })
            {
                if (Directory.Exists(Path.Combine(Dizin, klasor)))
                {
                    Directory.Delete(Path.Combine(Dizin, klasor), true);
                }
            }
            Directory.CreateDirectory(Path.Combine(Dizin, "root"));
            File.WriteAllBytes(Path.Combine(Dizin, "root", "eshs.crt"), Eshs.GetEncoded());
            string okuyucu = Directory.CreateDirectory(Path.Combine(Dizin, "okuyucular", "ACS ACR39U 00")).FullName;
            // Slot 1 stays empty, so the middleware refuses a session on it with code 15; tests
            // needing a single reader delete it.
            Directory.CreateDirectory(Path.Combine(Dizin, "okuyucular", "ACS ACR39U 01"));
            for (int i = 0; i < kart.Length; i++)
            {
                // Named by argument index, so ordinal order makes the index the certificate's
                // place on the card; from ten certificates on, "10.crt" would sort before "2.crt".
                File.WriteAllBytes(Path.Combine(okuyucu, i + ".crt"), kart[i].Item1.GetEncoded());
                using StreamWriter yazici = new StreamWriter(Path.Combine(okuyucu, i + ".key"));
                // An encrypted PKCS#8 PEM under Pin, the form the middleware decrypts with the
                // entered PIN at login.
                new PemWriter(yazici).WriteObject(new Pkcs8Generator(kart[i].Item2, Pkcs8Generator.PbeWithShaAnd3KeyTripleDesCbc) { Password = Pin.ToCharArray() });
            }
            File.WriteAllText(Girdi, "imzalanacak belge");
            File.Delete(Cikti);
        }

        static (X509Certificate, AsymmetricKeyParameter) KartSertifikasi(string tckn, string isim, bool nitelikli = true, bool digerEshs = false, string ocsp = null)
        {
            AsymmetricCipherKeyPair anahtar = AnahtarUret();
            return (SertifikaUret(isim, tckn, anahtar.Public, digerEshs ? DigerEshs : Eshs, digerEshs ? DigerEshsAnahtari.Private : EshsAnahtari.Private, nitelikli, ocsp), anahtar.Private);
        }

        static AsymmetricCipherKeyPair AnahtarUret()
        {
            ECKeyPairGenerator uretici = new ECKeyPairGenerator();
            uretici.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, Rastgele));
            return uretici.GenerateKeyPair();
        }

        static X509Certificate SertifikaUret(string isim, string tckn, AsymmetricKeyParameter acikAnahtar, X509Certificate veren, AsymmetricKeyParameter verenAnahtari, bool nitelikli, string ocsp)
        {
            // The TCKN goes in the SERIALNUMBER attribute, which SertifikaBilgiNesnesi reads as
            // the holder's TCKN; ESHS certificates get none.
            X509Name ad = new X509Name("CN=" + isim + (tckn == null ? "" : ",SERIALNUMBER=" + tckn) + ",C=TR");
            X509V3CertificateGenerator uretici = new X509V3CertificateGenerator();
            uretici.SetSerialNumber(BigInteger.ValueOf(++seriNo));
            uretici.SetSubjectDN(ad);
            uretici.SetIssuerDN(veren?.SubjectDN ?? ad);
            // Starting a day back makes the certificate valid at once, which the middleware's
            // IsValidNow check needs.
            uretici.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            uretici.SetNotAfter(DateTime.UtcNow.AddYears(1));
            uretici.SetPublicKey(acikAnahtar);
            if (nitelikli)
            {
                // Only the QC compliance statement is added; its presence is what the middleware's
                // qualification check answers 300 for.
                uretici.AddExtension(X509Extensions.QCStatements, false, new DerSequence(new QCStatement(EtsiQCObjectIdentifiers.IdEtsiQcsQcCompliance)));
            }
            if (ocsp != null)
            {
                uretici.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(
                    new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, ocsp))));
            }
            return uretici.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", verenAnahtari));
        }
    }
}
