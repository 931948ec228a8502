/*
 * Lists smart-card certificates that pass two library checks, or signs one file with the card
 * certificate whose sertifikaSahibiTCKNAl value equals a given number. Main allows only one
 * running instance through a named mutex, starts a three-minute kill timer, checks that the
 * required files sit beside the executable, then dispatches on the first argument. The listing and
 * signing paths follow the same order on a new ImzaIslemNesnesi: load issuer certificates from the
 * root folder, try vendor PKCS#11 libraries until a session opens, then for each slot unload,
 * reload, reopen and read its certificates. Results go to the console and, as one overwritten
 * line, to imzasonuc.txt in the per-user application-data folder; listing also writes a
 * semicolon-separated certificate file there.
 */
using ArnicaC_CS;
using ImzaDogrulamaKutuphanesi;
using Org.BouncyCastle.X509;
using SmartcardLibraryWrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalbeTro
{
    class eimza
    {
        /// <summary>
        /// Holds the single-instance mutex for the life of the process; keeping it in a static
        /// field keeps the object reachable, and the OS releases it when the process exits.
        /// </summary>
        private static Mutex mutex;

        /// <summary>
        /// Prints a four-line banner in blue, then restores the default color so later output is
        /// not tinted.
        /// </summary>
        public static void RalreniaLogoYaz()
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("***************************************************************");
            Console.WriteLine("* DortaNo - VelveFen Yazılım Danışmanlık Ltd.Şti (c) 2026 *");
            Console.WriteLine("* Version 3.0 Derleme 4 (TurkTrust Arnica e-imza Library)     *");
            Console.WriteLine("***************************************************************");
            Console.ResetColor();
        }

        public static void Kart_Listele()
        {
            // Both output files are removed first so no result from an earlier run survives;
            // File.Delete does nothing for a missing file, and getUserHomeDirectory creates the
            // folder before the path is built.
            System.IO.File.Delete(getUserHomeDirectory() + @"\imzasonuc.txt");
            System.IO.File.Delete(getUserHomeDirectory() + @"\sertifikalistesi.txt");


            RalreniaLogoYaz();
            ImzaIslemNesnesi imzaIslemNesnesi = new ImzaIslemNesnesi();
            // Relies on the base directory ending in a separator, so this names a "root" folder
            // beside the executable.
            String root_dizini = eimza.getApplicationFolder() + "root";

            try
            {
                // Çalışma dizininde bulunan akilli kart kütüphaneleri
                String[] cryptokitleri = new String[]{"akisp11.dll", "eTPKCS11.dll", "siecap11.dll", "kpkcs11hash.dll", "gclib.dll", "iidp11.dll", "aetpkss1.dll"};

                using TextWriter tw = new StreamWriter(new FileStream(getUserHomeDirectory() + @"\sertifikalistesi.txt", FileMode.Create, FileAccess.Write), Encoding.UTF8);

                // tüm eshs sertifikalarını yükle
                int lRetVal = 0;
                // Every .crt file in the root folder is passed to the library as an issuer
                // certificate. A missing folder throws and lands in the catch below, while an
                // empty folder loads nothing and the method carries on.
                DirectoryInfo rootDirectoryInfo = new DirectoryInfo(root_dizini);
                FileInfo[] crtDosyalari = rootDirectoryInfo.GetFiles("*.crt");
                for (int i = 0; i < crtDosyalari.Length; i++)
                {
                    lRetVal = imzaIslemNesnesi.eshsSertifikasiYukle(File.ReadAllBytes(crtDosyalari[i].FullName));
                    // Any result other than 11 stops the whole listing at the first rejected file
                    // and records it in the result file; the list file has already been created
                    // and stays empty.
                    if (lRetVal != 11)
                    {
                        Console.WriteLine(i + ". ESHS sertifikası yüklenemedi, Hata Kodu = " + lRetVal);
                        imzasonucolustur("HATA:. ESHS sertifikası yüklenemedi, Hata Kodu = " + lRetVal);

                        return;
                    }
                }

                // akıllı kart desteği için kütüphane yüklemeyi tüm desteklenen cryptokitleri ile dene
                bool FlagIlkKutuphaneYuklendi = false;
                // akıllı kart 10 sloda takılabilecek şekilde destekleniyor.
                for (int i = 0; i < 10; i++)
                {
                    // For slot index i, each vendor library is loaded in array order. If a load
                    // returns 11 but no session opens on i, the library is unloaded after a 400 ms
                    // pause and the next one is tried. The first session that opens is closed at
                    // once, because this probe only needs some library left loaded. If nothing
                    // opens across all 10 indexes and 7 libraries, the method still goes on to the
                    // slot count.
                    for (int j = 0; j < cryptokitleri.Length; j++)
                    {
                        if (imzaIslemNesnesi.akilliKartFirmaKutuphanesiYukle(cryptokitleri[j]) == 11)
                        {
                            if (imzaIslemNesnesi.akilliKartOturumuAc(i) == 11)
                            {
                                Console.WriteLine("Oturum Açma Başarılı. Index : " + i + " / firma kütüphanesi : " + cryptokitleri[j]);
                                FlagIlkKutuphaneYuklendi = true;

                                imzaIslemNesnesi.akilliKartOturumuKapat(i);
                                break;
                            }
                            Thread.Sleep(400);
                            imzaIslemNesnesi.akilliKartIslemleriniSonlandir();
                        }
                    }
                    // The inner break only leaves the library loop; this flag ends the outer slot
                    // loop after the first success.
                    if (FlagIlkKutuphaneYuklendi)
                    {
                        break;
                    }
                }

                //slot sayisini hesapla
                int slotSayisi = imzaIslemNesnesi.slotSayisiAl();
                // The slot count comes from whichever library the probe left loaded; zero ends the
                // listing with an error line.
                if (slotSayisi == 0)
                {
                    Console.WriteLine("Kart okuyucu bulunamadı");
                    imzasonucolustur("HATA:Kart okuyucu bulunamadı");
                    return;
                }

                // Console copies of each written record, each prefixed with "- ", are collected
                // here and printed only after every slot has been read.
                List<string> kart_okuyucu = new List<string>();
                int lCertCount = 0;

                for (int x = 0; x < slotSayisi; x++)
                {
                    // Each slot starts clean: all libraries are unloaded, then the first library
                    // that opens a session on slot x is reloaded. This lets slots served by
                    // different vendor libraries each be read. The 400 ms pauses separate unloads
                    // from the loads that follow.
                    Thread.Sleep(400);
                    // Kart üzerindeki sertifikaları getirmek için önce pkcs11 kütüphanelerini unload et
                    imzaIslemNesnesi.akilliKartIslemleriniSonlandir();

                    // tüm kütüphaneler kapatıldığı için tekrar yüklenen kütüphaneye göre slot üzerindeki sertifikaları okumak için kütüphaneleri tekrar yükle

                    for (int i = 0; i < cryptokitleri.Length; i++)
                    {
                        if (imzaIslemNesnesi.akilliKartFirmaKutuphanesiYukle(cryptokitleri[i]) == 11)
                        {
                            //1. aşamada kütüphane tekrar yüklendiğinde kart oturumunu aç (sertifika listesi ve okuyucu adı almak için)
                            if (imzaIslemNesnesi.akilliKartOturumuAc(x) == 11)
                            {
                                Console.WriteLine("Oturum Açma Başarılı. Index : " + x + " / firma kütüphanesi : " + cryptokitleri[i]);
                                lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                                break;
                            }
                            Thread.Sleep(400);
                            imzaIslemNesnesi.akilliKartIslemleriniSonlandir();
                        }
                    }

                    // The slot description arrives as raw bytes decoded as UTF-8; any NUL
                    // characters become spaces and are trimmed when the record is built below.
                    byte[] text = CardLibraryW.getSlotDescriptionW(x);
                    String kartokuyucu = Encoding.UTF8.GetString(text);            
                    // A slot whose session will not reopen is unloaded and skipped, and nothing is
                    // written to the result file.
                    lRetVal = imzaIslemNesnesi.akilliKartOturumuAc(x);
                    if (lRetVal != 11)
                    {
                        Console.WriteLine("Kart oturumu açılamadı, Hata Kodu = " + lRetVal);
                        Thread.Sleep(400);
                        imzaIslemNesnesi.akilliKartIslemleriniSonlandir();
                        continue;
                    }

                    lCertCount = imzaIslemNesnesi.sertifikaSayisiAl(x);
                    // A zero or negative count closes the session, unloads the library and moves
                    // to the next slot.
                    if (lCertCount <= 0)
                    {
                        Console.WriteLine("Kartta sertifika bulunamadı");
                        lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                        Thread.Sleep(400);
                        imzaIslemNesnesi.akilliKartIslemleriniSonlandir();
                        continue;
                    }
                    Console.WriteLine("Karttaki sertifika sayısı = " + lCertCount);

                    for (int i = 0; i < lCertCount; i++)
                    {
                        // Each certificate is checked twice, and only one that returns both 30 and
                        // 300 is listed. For example, a certificate that returns 30 from the first
                        // check and anything but 300 from the second is skipped without a message.
                        lRetVal = imzaIslemNesnesi.sertifikayiDogrula(x, i);
                        bool bEshsIleDogrulandi = (lRetVal == 30); // eshs imzası ile doğrulandı mı kontrolü
                        lRetVal = imzaIslemNesnesi.akilliKarttakiSertifikaNitelikKontroluYap(x, i);
                        bool bNitelikli = (lRetVal == 300); // nitelikli mi kontrolü

                        if (bEshsIleDogrulandi && bNitelikli ) // nitelikli ve eshssertifikası kontrolü
                        {                            
                            byte[] sertifikaDER = imzaIslemNesnesi.sertifikayiAl(x, i);
                            X509CertificateParser x509Parser = new X509CertificateParser();
                            // The certificate is parsed with BouncyCastle only to get
                            // SerialNumber, a BigInteger that prints in decimal; the hex form
                            // comes from sertifikaSeriNoHexAl.
                            X509Certificate x509 = x509Parser.ReadCertificate(sertifikaDER);

                            ArnicaC_CS.SertifikaBilgiNesnesi sertifika = new ArnicaC_CS.SertifikaBilgiNesnesi(sertifikaDER);

                            // Builds eight fields, each followed by ";", so every line ends with a
                            // semicolon. The dates use DateTime.ToString with the current culture.
                            // A serial of 12345, for example, appears as 12345 in the second
                            // field.
                            string str = kartokuyucu.Replace('\0', ' ').Trim() + ";" + x509.SerialNumber + ";" + sertifika.sertifikaSeriNoHexAl() + ";" + sertifika.sertifikaSahibiTCKNAl() + ";" +
                                        sertifika.sertifikaSahibiIsimAl() + ";" + sertifika.sertifikaESHSIsimAl() + ";" + sertifika.sertifikaGecerlilikBaslangicAl().ToString() + ";" + sertifika.sertifikaGecerlilikBitisAl().ToString() + ";";
                            kart_okuyucu.Add("- "+str);
                            tw.WriteLine(str);
                        }
                    }
                    // Only the session is closed here; the library stays loaded until the next
                    // slot's unload.
                    lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                }



                Console.WriteLine();
                Console.WriteLine("KART VE SERTİFİKA LİSTESİ");
                Console.WriteLine("Kart okuyucu sayısı : " + slotSayisi);
                Console.WriteLine();
                // The header is printed once; console rows carry the "- " prefix, while rows in
                // the file do not.
                Console.WriteLine("OKUYUCU ADI; OKUYUCU SERi NO; SERTİFİKA NO; TC NO; İSİM;SERTİFİKAYI VEREN; SERTİFİKA GEÇERLİLİK BAŞI; SERTİFİKA GEÇERLİLİK BİTİŞİ;");
                Console.WriteLine("--------------------------------------------------------");
                foreach (String yazi in kart_okuyucu)
                {
                    Console.WriteLine(yazi);
                }
                
                // The using declaration also closes the list file on an early return or an
                // exception.
                tw.Close();



            }
            catch (Exception e)
            {
                // Any exception, including a missing root folder or an unparsable certificate, is
                // printed and recorded but not rethrown, so Main returns normally.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                imzasonucolustur("HATA:" + e.Message);
            }


        }


        /// <summary>
        /// Finds the matching certificate, checks it, logs in with the PIN, signs the file bytes,
        /// then verifies the result. A failure at any step writes a "HATA:" line and returns early.
        /// </summary>
        public static void CADES_Imzala_SignExternalFile(String inputfilename, String outputfilename, String TCNo, String PinKodu, String OCSP)
        {
            ImzaIslemNesnesi imzaIslemNesnesi = new ImzaIslemNesnesi();
            // Tracks the last slot where a session opened during the search; the finally block
            // closes a session on it whichever way the method exits.
            int usedSlotIndex = 0;

            String root_dizini = eimza.getApplicationFolder() + "root";
            try
            {
                // Çalışma dizininde bulunan akilli kart kütüphaneleri
                String[] cryptokitleri = new String[]{"akisp11.dll", "eTPKCS11.dll", "siecap11.dll", "kpkcs11hash.dll", "gclib.dll", "iidp11.dll", "aetpkss1.dll"};

                // Prints the library version and license-check detail before any card work begins.
                Console.WriteLine(imzaIslemNesnesi.getAssemblyVersion());
                Console.WriteLine("Client lisans kontrol sonucu : " + imzaIslemNesnesi.lisansKontrolSonucuDetayAl());

                // tüm eshs sertifikalarını yükle
                int lRetVal = 0;
                DirectoryInfo rootDirectoryInfo = new DirectoryInfo(root_dizini);
                FileInfo[] crtDosyalari = rootDirectoryInfo.GetFiles("*.crt");
                for (int i = 0; i < crtDosyalari.Length; i++)
                {
                    lRetVal = imzaIslemNesnesi.eshsSertifikasiYukle(File.ReadAllBytes(crtDosyalari[i].FullName));
                    // A rejected issuer certificate returns here; the finally block still runs.
                    if (lRetVal != 11)
                    {
                        Console.WriteLine(i + ". ESHS sertifikası yüklenemedi, Hata Kodu = " + lRetVal);
                        imzasonucolustur("HATA:. ESHS sertifikası yüklenemedi, Hata Kodu = " + lRetVal);

                        return;
                    }
                }

                // akıllı kart desteği için kütüphane yüklemeyi tüm desteklenen cryptokitleri ile dene
                bool FlagIlkKutuphaneYuklendi = false;
                // akıllı kart 10 sloda takılabilecek şekilde destekleniyor.
                for (int i = 0; i < 10; i++)
                {
                    for (int j = 0; j < cryptokitleri.Length; j++)
                    {
                        if (imzaIslemNesnesi.akilliKartFirmaKutuphanesiYukle(cryptokitleri[j]) == 11)
                        {
                            if (imzaIslemNesnesi.akilliKartOturumuAc(i) == 11)
                            {
                                Console.WriteLine("Oturum Açma Başarılı. Index : " + i + " / firma kütüphanesi : " + cryptokitleri[j]);
                                FlagIlkKutuphaneYuklendi = true;
                                // The first slot whose probe session opened becomes the default
                                // slot for the finally block.
                                usedSlotIndex = i;
                                lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(i);
                                break;
                            }
                            Thread.Sleep(400);
                            imzaIslemNesnesi.akilliKartIslemleriniSonlandir();
                        }
                    }

                    if (FlagIlkKutuphaneYuklendi)
                    {
                        break;
                    }
                }

                //slot sayisini hesapla
                int slotSayisi = imzaIslemNesnesi.slotSayisiAl();
                if (slotSayisi==0)
                {
                    Console.WriteLine("Kart okuyucu bulunamadı");
                    imzasonucolustur("HATA:Kart okuyucu bulunamadı");
                    return;
                }
                Console.WriteLine("Kart okuyucu sayısı = " + slotSayisi);

                // z. sertifika numarası işlem yapılan sertifika index'i olur
                // x. kart okuyucu numarası işlem yapılan kart sloda bulunmaktadır
                int z = -1; 
                // x stays 0 until a match is found, so the session closes inside the search loop
                // act on slot 0 until then.
                int x = 0;
                int lCertCount = 0;

                // Per-slot search using the same unload-and-reload pattern as the listing,
                // stopping at the first certificate whose TCKN matches.
                for (int i = 0; i < slotSayisi; i++)
                { 
                    Thread.Sleep(400);
                    // Kart üzerindeki sertifikaları getirmek için önce pkcs11 kütüphanelerini unload et
                    imzaIslemNesnesi.akilliKartIslemleriniSonlandir();

                    // tüm kütüphaneler kapatıldığı için tekrar yüklenen kütüphaneye göre slot üzerindeki sertifikaları okumak için kütüphaneleri tekrar yükle

                    for (int j = 0; j < cryptokitleri.Length; j++)
                    {
                        if (imzaIslemNesnesi.akilliKartFirmaKutuphanesiYukle(cryptokitleri[j]) == 11)
                        {
                            //1. aşamada kütüphane tekrar yüklendiğinde kart oturumunu aç (sertifika listesi ve okuyucu adı almak için)
                            if (imzaIslemNesnesi.akilliKartOturumuAc(i) == 11)
                            {
                                Console.WriteLine("Oturum Açma Başarılı. Index : " + i + " / firma kütüphanesi : " + cryptokitleri[j]);
                                usedSlotIndex = i;
                                lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(i);
                                break;
                            }
                            Thread.Sleep(400);
                            imzaIslemNesnesi.akilliKartIslemleriniSonlandir();
                        }
                    }
                    lRetVal = imzaIslemNesnesi.akilliKartOturumuAc(i);
                    // The error is written but the search continues. Because the result file keeps
                    // only its last line, a later success or error replaces this one.
                    if (lRetVal != 11)
                    {
                        Console.WriteLine("Kart oturumu açılamadı, Hata Kodu = " + lRetVal);
                        imzasonucolustur("HATA:Kart oturumu açılamadı, Hata Kodu = " + lRetVal);
                        Thread.Sleep(400);
                        imzaIslemNesnesi.akilliKartIslemleriniSonlandir();
                        lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                        continue;
                    }

                    lCertCount = imzaIslemNesnesi.sertifikaSayisiAl(i);
                    // A slot with no certificates records an error and is skipped; later slots can
                    // still match.
                    if (lCertCount <= 0)
                    {
                        Console.WriteLine("Kartta sertifika bulunamadı");
                        imzasonucolustur("HATA:Kartta sertifika bulunamadı");
                        lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(i);
                        lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                        continue;
                    }

                    // kart tc numarası kontrolünün yapılarak, ilgili slot ve sertifika değerlerinin set edilmesi
                    for (int k = 0; k < lCertCount; k++)
                    { 
                        // Every certificate on the slot is parsed and its TCKN compared by exact,
                        // case-sensitive string equality. No validity check is made at this stage.
                        byte[] sertifikaDER = imzaIslemNesnesi.sertifikayiAl(i, k);
                        X509CertificateParser x509Parser = new X509CertificateParser();
                        X509Certificate x509 = x509Parser.ReadCertificate(sertifikaDER);

                        ArnicaC_CS.SertifikaBilgiNesnesi sertifika = new ArnicaC_CS.SertifikaBilgiNesnesi(sertifikaDER);
                        // If no certificate on any slot matches TCNo, z stays -1 and signing
                        // stops after the search.
                        if (sertifika.sertifikaSahibiTCKNAl() == TCNo)
                        {
                            // ilgili sertifika kartta bulundu ise z ve x değerlerin set edilmesi
                            x = i;
                            z = k;
                            // Pushing k and i past their bounds ends both loops at the first
                            // match. With 3 slots, a match on slot 1 sets i to 4, the loop
                            // increment makes it 5, and the outer test fails. The close below
                            // still runs once for that slot.
                            k = lCertCount + 1;
                            i = slotSayisi + 1;
                        }                        
                    }
                    // After a match this closes the session on the chosen slot; the library loaded
                    // for it stays loaded for the signing steps.
                    lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                }

                // z is still -1 only when no certificate on any slot matched the TCNo argument.
                if (z == -1)
                {
                    Console.WriteLine("Kartta TC numarasına ait sertifika bulunamadı");
                    imzasonucolustur("HATA:Kartta TC numarasına ait sertifika bulunamadı");
                    return;
                }

                // Reopens the session on the chosen slot using the library still loaded from the
                // search.
                lRetVal = imzaIslemNesnesi.akilliKartOturumuAc(x);
                if (lRetVal != 11)
                {
                    Console.WriteLine("Kart oturumu açılamadı, Hata Kodu = " + lRetVal);
                    imzasonucolustur("HATA:Kart oturumu açılamadı, Hata Kodu = " + lRetVal);
                    return;
                }

                 lCertCount = imzaIslemNesnesi.sertifikaSayisiAl(usedSlotIndex);
                    if (lCertCount <= 0)
                    {
                        Console.WriteLine("Kartta sertifika bulunamadı");
                        imzasonucolustur("HATA:Kartta sertifika bulunamadı");
                        lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(usedSlotIndex);
                        return;
                    }
                    Console.WriteLine("Karttaki sertifika sayısı = " + lCertCount);
     

                // imzalama slot ve sertifika seçildi. slot = x, ve z = sertifika numarası
                byte[] sertifikaDER1 = imzaIslemNesnesi.sertifikayiAl(x, z);
                X509CertificateParser x509Parser1 = new X509CertificateParser();
                X509Certificate x509_1 = x509Parser1.ReadCertificate(sertifikaDER1);
                ArnicaC_CS.SertifikaBilgiNesnesi sertifika1 = new ArnicaC_CS.SertifikaBilgiNesnesi(sertifikaDER1);
                // All details printed here come from SertifikaBilgiNesnesi; BouncyCastle is not
                // used for them.
                Console.WriteLine("Sertifika seri no = " + sertifika1.sertifikaSeriNoHexAl());
                Console.WriteLine("Sertifika sahibi isim = " + sertifika1.sertifikaSahibiIsimAl());
                Console.WriteLine("Sertifika sahibi ülke = " + sertifika1.sertifikaSahibiUlkeKoduAl());
                Console.WriteLine("Sertifika sahibi şehir = " + sertifika1.sertifikaSahibiSehirAl());
                Console.WriteLine("Sertifika sahibi kurum = " + sertifika1.sertifikaSahibiKurumAl());
                Console.WriteLine("Sertifika sahibi birim = " + sertifika1.sertifikaSahibiKurumsalBirimAl());
                Console.WriteLine("Sertifika sahibi TCKN = " + sertifika1.sertifikaSahibiTCKNAl());
                Console.WriteLine("Başlangıç = " + sertifika1.sertifikaGecerlilikBaslangicAl().ToLongDateString() + " " + sertifika1.sertifikaGecerlilikBaslangicAl().ToLongTimeString());
                Console.WriteLine("Bitiş = " + sertifika1.sertifikaGecerlilikBitisAl().ToLongDateString() + " " + sertifika1.sertifikaGecerlilikBitisAl().ToLongTimeString());


                // The same two checks the listing applies are repeated for the chosen certificate,
                // but now any other result stops signing.
                lRetVal = imzaIslemNesnesi.sertifikayiDogrula(x, z);
                if (lRetVal != 30)
                {
                    Console.WriteLine("Karttaki sertifika doğrulanamadı, detay = " + lRetVal);
                    imzasonucolustur("HATA:Karttaki sertifika doğrulanamadı, detay = " + lRetVal);
                    lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                    return;
                }

                lRetVal = imzaIslemNesnesi.akilliKarttakiSertifikaNitelikKontroluYap(x, z);
                Console.WriteLine("Niteliklilik kontrol sonucu = " + lRetVal);
                // Anything but 300 stops before OCSP, login or signing.
                if (lRetVal != 300)
                {
                    Console.WriteLine("İşlem yapılan sertifika NİTELİKLİ değil!");
                    imzasonucolustur("HATA:İşlem yapılan sertifika NİTELİKLİ değil!");
                    return;
                }



                // Revocation is checked online only when the fifth argument is exactly "OCSP"; any
                // answer other than 66 (good) stops signing.
                if (OCSP == "OCSP")
                {
                    int lOcspRetVal = imzaIslemNesnesi.akilliKarttakiSertifikaOCSPSorgusuYap(x, z);
                    if (lOcspRetVal == 66)
                    {
                        Console.WriteLine("Sertifika OCSP kontrolüne göre geçerli");
                    }
                    else
                    {
                        Console.WriteLine("OCSP sonuc = " + lOcspRetVal.ToString());
                        imzasonucolustur("HATA:Sertifika OCSP kontrolüne göre geçerli değil, OCSP sonuc = " + lOcspRetVal.ToString());
                        lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                        return;
                    }
                }
                // The PIN is tried only after every certificate check passes, so a certificate
                // that fails them never receives it. Main passes an empty PIN when fewer arguments
                // were given.
                lRetVal = imzaIslemNesnesi.akilliKartLogin(x, PinKodu);
                if (lRetVal != 11)
                {
                    Console.WriteLine("Karta PIN ile login başarısız");
                    imzasonucolustur("HATA:Karta PIN ile login başarısız");
                    lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                    return;
                }

                // The whole input file is read into memory; a read failure throws into the catch
                // below, which rethrows.
                byte[] inputData = File.ReadAllBytes(inputfilename);

                // A null return means signing failed; hataDetayNumarasiAl supplies the detail
                // number printed below.
                byte[] signedData = imzaIslemNesnesi.imzaOlustur(x, z, inputData);
                if (signedData != null)
                {
                    // WriteAllBytes replaces any existing output file.
                    File.WriteAllBytes(outputfilename, signedData);
                    Console.WriteLine("İmza dosyası kaydedildi");
                }
                else
                {
                    Console.WriteLine("İmza oluşturulamadı");
                    Console.WriteLine("Hata detay no : " + imzaIslemNesnesi.hataDetayNumarasiAl());
                    imzasonucolustur("HATA:İmza oluşturulamadı");
                    lRetVal = imzaIslemNesnesi.akilliKartOturumuKapat(x);
                    return;
                }

                // imzayı kendi içerisinde doğrula (bytearray kullanarak)
                DogrulamaNesnesi.dizindenKokleriYukle(root_dizini);
                // The signed bytes are verified again against the roots loaded from the root
                // folder; a failed creation has returned above.
                SonucBilgileri retSonuc = DogrulamaNesnesi.imzaDogrula(signedData);

                // Only 0 counts as a valid signature; on any other value retSonuc is added to the
                // message through its ToString.
                if (retSonuc.getImzaDogrulamaSonucu() == 0)

                {
                    Console.WriteLine("Doğrulama sonucu imza geçerli.");
                    imzasonucolustur("OK:İmza başarılı");
                }
                else
                {
                    Console.WriteLine("İmza doğrulama sonucu geçersiz !" + retSonuc);
                    imzasonucolustur("HATA:İmza doğrulama sonucu geçersiz !" + retSonuc);
                }

                // Logout runs after both verification outcomes; the output file has already been
                // written even when verification fails.
                lRetVal = imzaIslemNesnesi.akilliKartLogout(x);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // The rethrow keeps the stack trace; the finally block runs before the exception
                // reaches CADES_Imzala.
                throw;
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions, and closes the
                // session on usedSlotIndex.
                imzaIslemNesnesi.akilliKartOturumuKapat(usedSlotIndex);
             
            }
        }

        /// <summary>
        /// Wraps the signing routine with banner output, a fresh result file and an input-existence
        /// check.
        /// </summary>
        public static void CADES_Imzala(String inputfilename, String outputfilename, String TCNO, String PinKodu, String OCSP)
        {
            RalreniaLogoYaz(); //Logo başlığı
            // Clears the previous result so that only this run's outcome can appear in the file.
            System.IO.File.Delete(getUserHomeDirectory() + @"\imzasonuc.txt");
            Console.WriteLine("");
            Console.WriteLine("İmzalanacak Dosya: " + inputfilename);
            Console.WriteLine("İmzalanmış Çıktı Dosya: " + outputfilename);
            Console.WriteLine("Kart Tc No: " + TCNO);
            Console.WriteLine("");

            // Checked before any card work; a relative path resolves against the current
            // directory, not the executable folder.
            if (!File.Exists(inputfilename))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                imzasonucolustur("HATA: Dosya bulunamadı: " + inputfilename);
                Console.WriteLine("HATA: Dosya bulunamadı: " + inputfilename);
                return;
            }
            Console.WriteLine("------ İmzalama işlemi başladı ------");

            try
            {
                CADES_Imzala_SignExternalFile(inputfilename, outputfilename, TCNO, PinKodu, OCSP);
            }
            catch (Exception e)
            {
                Console.WriteLine("HATA:" + e);
                // Concatenating the exception uses its ToString, so the result file receives the
                // type, message and stack trace.
                imzasonucolustur("HATA:" + e);
                // Main has no handler, so this ends the process with an unhandled exception after
                // the result line is written.
                throw; 
            }
           
            // The completion banner prints whenever no exception escaped, including after an early
            // error return inside; the result file records whether signing succeeded.
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("-------- İmzalama tamamlandı --------");
            Console.ResetColor();
        }
        /// <summary>
        /// Arguments: "kartlistele" alone, or "imzala" with input, output, TCNo, and optional PIN
        /// and OCSP values.
        /// </summary>
        static void Main(string[] args)
        {
            // Çift imzalamayı engelle
            string appName = Process.GetCurrentProcess().ProcessName;
            // With the "Global\" prefix, Windows makes the mutex visible across user sessions. The
            // name comes from the process name, so only copies running under the same executable
            // name block each other.
            mutex = new Mutex(true, @"Global\" + appName, out bool createdNew);
            if (!createdNew)
            {
                UyariYaz("Uygulama zaten çalışıyor!");
                return;
            }
           
            // The watchdog runs on a thread-pool thread, which does not keep the process alive.
            // Three minutes after start, Kill ends the process whatever it is doing, including a
            // card session or the usage prompt's ReadLine.
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMinutes(3)); // 3 dakika
                Process.GetCurrentProcess().Kill();
            });

            // Gerekli dosyaların varlığı kontrol ediliyor

            if (!DosyaVar("ArnicaC_CS.dll")) { UyariYaz("ArnicaC_CS.dll dosyası bulunamadı!"); return; }
            // The files are checked in this order relative to the executable folder; the first
            // missing one is reported and ends the program.
            if (!DosyaVar("ArnicaX_CS.dll")) { UyariYaz("ArnicaX_CS.dll dosyası bulunamadı!"); return; }
            if (!DosyaVar("crypto.dll")) { UyariYaz("crypto.dll dosyası bulunamadı!"); return; }
            if (!DosyaVar("ImzaDogrulamaKutuphanesi.dll")) { UyariYaz("ImzaDogrulamaKutuphanesi.dll dosyası bulunamadı!"); return; }
            if (!DosyaVar("KontrolIslemleri.dll")) { UyariYaz("KontrolIslemleri.dll dosyası bulunamadı!"); return; }
            if (!DosyaVar("Lisans.txt")) { UyariYaz("Lisans.txt dosyası bulunamadı!"); return; }
            if (!DosyaVar("Newtonsoft.Json.dll")) { UyariYaz("Newtonsoft.Json.dll dosyası bulunamadı!"); return; }
            if (!DosyaVar("SmartcardLibrary_x64.dll")) { UyariYaz("SmartcardLibrary_x64.dll dosyası bulunamadı!"); return; }
            if (!DosyaVar("SmartcardLibrary_x86.dll")) { UyariYaz("SmartcardLibrary_x86.dll dosyası bulunamadı!"); return; }
            if (!DosyaVar("SmartcardLibraryWrapper.dll")) { UyariYaz("SmartcardLibraryWrapper.dll dosyası bulunamadı!"); return; }


            // Longer argument lists take the earlier branches. For example, "imzala a b 123" has 4
            // arguments and reaches the third branch, which passes an empty PIN and an empty OCSP
            // value. Arguments beyond the sixth are ignored.
            if (args.Length > 5 && args[0] == "imzala")
            {

                CADES_Imzala(args[1], args[2], args[3], args[4], args[5]); 
            }

            else if (args.Length > 4 && args[0] == "imzala")
            {

                CADES_Imzala(args[1], args[2], args[3], args[4], "");
            }            
            else if (args.Length > 3 && args[0] == "imzala")
            {

                CADES_Imzala(args[1], args[2], args[3], "", "");
            }            
            else if (args.Length == 1 && args[0] == "kartlistele")
            {

                // Listing accepts exactly one argument; "kartlistele" with anything after it falls
                // to the usage message.
                Kart_Listele();
            }
            else
            {
                // After the usage message, ReadLine waits for Enter; the watchdog ends the wait
                // after three minutes if no key comes.
                RalreniaLogoYaz();
                Console.WriteLine(" - Parametre belirtilmemiş yada hatalı parametre");
                Console.ReadLine();

            }
        }



        /// <summary>
        /// Converts bytes to lowercase hex without zero padding, separated by single spaces. For
        /// example, {0x0A, 0xFF, 0x00} gives "a ff 0"; null or an empty array gives "".
        /// </summary>
        private static string prettyStringOfBytes(byte[] input)
        {
            string str = "";

            if (input == null)
            {
                return str;
            }

            for (int i = 0; i < input.Length; i++)
            {
                str += Convert.ToString(input[i], 16);
                if (i < input.Length - 1)
                {
                    str += " ";
                }
            }

            return str;
        }


        /// <summary>
        /// Prints the message in red, restores the color, and records it with a "HATA: " prefix,
        /// replacing any earlier result line.
        /// </summary>
        private static void UyariYaz(string Uyari)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(Uyari);
            Console.ResetColor();
            imzasonucolustur("HATA: " + Uyari);
        }

        /// <summary>
        /// Looks in the executable's base directory, not the current directory, so launching from
        /// another folder does not change the result.
        /// </summary>
        public static bool DosyaVar(string dosyaAdi)
        {
            string klasorYolu = AppDomain.CurrentDomain.BaseDirectory;
            string tamYol = Path.Combine(klasorYolu, dosyaAdi);            
            return File.Exists(tamYol);
        }
        
        /// <summary>
        /// Builds a per-user folder under the roaming application-data path and creates it on first
        /// use, so every caller can write into it without checking first.
        /// </summary>
        public static string getUserHomeDirectory()
        {
            string path = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "DortaNo");

            // Eğer klasör yoksa oluştur
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        /// <summary>
        /// Callers append folder names directly, which relies on this path ending in a separator.
        /// </summary>
        public static string getApplicationFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// StreamWriter opened on a path overwrites the file with UTF-8 text, so the file always
        /// holds only the most recent line written during the run.
        /// </summary>
        public static void imzasonucolustur(string satir)
        {
            StreamWriter dosya = new StreamWriter(getUserHomeDirectory() + @"\imzasonuc.txt");
            dosya.WriteLine(satir);
            dosya.Close();

        }
    }
}
