/*
 * Launches a game address in a chromeless window of a locally installed Edge or Chrome, using an
 * app-mode browser window with its own profile folder. Main first sets up a size-capped log, then
 * reads optional key=value settings from CallaNo.ini beside the executable, keeping defaults for
 * missing or invalid values. TarayiciBul then looks for a browser executable, taking candidate
 * paths from Adaylar and KayittanYol. Main starts that browser with command-line flags built from
 * the settings. Exit code is 0 when the process starts, 1 when starting fails, and 2 when no
 * browser is found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CallaNo
{
    // CallaNo masaüstü kısayolu.
    // Oyunu KENDİ penceresinde — üstünde tarayıcı çubuğu, sekmesi, adres çubuğu olmadan — açar.
    // Ayarlar CallaNo.ini dosyasından okunur; dosya yoksa varsayılanlar kullanılır.
    internal static class Program
    {
        /// <summary>
        /// Log path shared with Yaz; it stays null when the log folder cannot be created, and
        /// logging is then skipped.
        /// </summary>
        private static string kayitDosyasi;

        /// <summary>
        /// Appends one timestamped UTF-8 line and swallows every error, so logging can never stop
        /// the launch.
        /// </summary>
        private static void Yaz(string t) { try { if (kayitDosyasi != null) File.AppendAllText(kayitDosyasi, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + t + Environment.NewLine, Encoding.UTF8); } catch { } }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            string klasor = AppDomain.CurrentDomain.BaseDirectory;
            // Per-user data root that holds both the logs folder and the separate browser profile.
            string veri = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallaNo");
            try
            {
                Directory.CreateDirectory(Path.Combine(veri, "logs"));
                kayitDosyasi = Path.Combine(veri, "logs\\launcher.log");
                // Deletes the log once it passes 2 MiB (2 × 1024 × 1024 bytes), so the log starts
                // again from empty instead of growing without limit.
                if (File.Exists(kayitDosyasi) && new FileInfo(kayitDosyasi).Length > 2097152L) File.Delete(kayitDosyasi);
            }
            catch { kayitDosyasi = null; }

            // --- Ayarlar varsayılanları (CallaNo.ini ile değiştirilebilir) ---
            string adres = "https://oyun.example/";
            string tarayici = "otomatik"; // otomatik | edge | chrome
            int gen = 1280;
            int yuk = 760;
            bool gpuZorla = false;
            try
            {
                string ini = Path.Combine(klasor, "CallaNo.ini");
                if (File.Exists(ini))
                {
                    foreach (string ham in File.ReadAllLines(ini, Encoding.UTF8))
                    {
                        string satir = ham.Trim();
                        // Trimmed blank lines and lines starting with ';' or '#' are treated as
                        // comments.
                        if (satir.Length == 0 || satir.StartsWith(";") || satir.StartsWith("#")) continue;
                        int p = satir.IndexOf('=');
                        // Lines without '=' or starting with '=' (p == 0, empty key) are ignored.
                        if (p <= 0) continue;
                        string anahtar = satir.Substring(0, p).Trim().ToLowerInvariant();
                        string deger = satir.Substring(p + 1).Trim();
                        if (anahtar == "adres" && (deger.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || deger.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) && deger.IndexOf('"') < 0) adres = deger;
                        else if (anahtar == "tarayici") tarayici = deger.ToLowerInvariant();
                        else if (anahtar == "genislik") { int v; if (Int32.TryParse(deger, out v) && v >= 800 && v <= 7680) gen = v; }
                        else if (anahtar == "yukseklik") { int v; if (Int32.TryParse(deger, out v) && v >= 560 && v <= 4320) yuk = v; }
                        else if (anahtar == "gpuzorla") gpuZorla = (deger == "1" || deger.Equals("evet", StringComparison.OrdinalIgnoreCase) || deger.Equals("true", StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            catch (Exception exAyar) { Yaz("Ayar okunamadi: " + exAyar.Message); }

            // --- Bilgisayarda Edge / Chrome var mı? ---
            string exe = TarayiciBul(tarayici);
            Yaz("Basladi 2.0.93 | Windows " + Environment.OSVersion + " | adres " + adres + " | tarayici " + (exe ?? "BULUNAMADI"));
            if (exe == null)
            {
                // Tarayıcı bulunamadı — kullanıcıya seçenek sun
                DialogResult cevap = MessageBox.Show(
                    "CallaNo icin bilgisayarda Microsoft Edge veya Google Chrome bulunamadi.\r\n\r\n" +
                    "Evet: Oyunu varsayilan tarayicinizda acar.\r\nHayir: Microsoft Edge indirme sayfasini acar.",
                    "CallaNo", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
                try
                {
                    // Yes hands the address to the shell's default handler, No opens the Edge
                    // download page, and Cancel does nothing.
                    if (cevap == DialogResult.Yes) Process.Start(adres);
                    else if (cevap == DialogResult.No) Process.Start("https://www.microsoft.com/edge");
                }
                catch { }
                // Returns 2 whatever the user chose, because this launcher opened no window of its
                // own.
                return 2;
            }

            // --- Oyunu KENDİ penceresinde aç (--app=: adres çubuğu/sekme/menü yok) ---
            string profil = Path.Combine(veri, "tarayici"); // oyunun kendi çerezleri/ayarları — ana tarayıcı profilinden ayrı
            // Failure is ignored here; a missing profile folder surfaces only if the browser
            // itself fails.
            try { Directory.CreateDirectory(profil); } catch { }
            // Example with the defaults: --window-size=1280,760. --ignore-gpu-blocklist is
            // appended only when gpuzorla is on.
            string bayraklar = "--app=\"" + adres + "\" --user-data-dir=\"" + profil + "\" --window-size=" + gen + "," + yuk +
                               " --no-first-run --no-default-browser-check --autoplay-policy=no-user-gesture-required --disable-renderer-backgrounding --disable-background-timer-throttling --disable-backgrounding-occluded-windows --disable-features=Translate,CalculateNativeWinOcclusion" +
                               (gpuZorla ? " --ignore-gpu-blocklist" : "");
            // Logs only the part from --window-size on, leaving out the address and profile path,
            // which are logged elsewhere or not needed.
            Yaz("Bayraklar: " + bayraklar.Substring(bayraklar.IndexOf(" --window-size", StringComparison.Ordinal)));
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, bayraklar);
                // The browser is started directly rather than through the shell, so the flag
                // string reaches it unchanged.
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                Process.Start(psi);
                Yaz("Acildi: " + exe);
                return 0;
            }
            catch (Exception ex)
            {
                Yaz("Acilamadi: " + ex);
                MessageBox.Show("Oyun penceresi acilamadi:\r\n" + ex.Message + "\r\n\r\nOyunu " + adres + " adresinden tarayicinizla da oynayabilirsiniz.",
                    "CallaNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns the first candidate path that exists on disk, or null when no candidate exists.
        /// </summary>
        private static string TarayiciBul(string tercih)
        {
            string[] edge = Adaylar("msedge.exe", "Microsoft\\Edge\\Application\\msedge.exe");
            string[] chrome = Adaylar("chrome.exe", "Google\\Chrome\\Application\\chrome.exe");
            // Only "chrome" puts Chrome first; "edge", "otomatik" and any unknown value search
            // Edge first.
            string[][] sira = (tercih == "chrome") ? new string[][] { chrome, edge } : new string[][] { edge, chrome };
            foreach (string[] grup in sira)
                foreach (string yol in grup)
                {
                    // An error in one path check only skips that path.
                    try { if (!String.IsNullOrEmpty(yol) && File.Exists(yol)) return yol; }
                    catch { }
                }
            return null;
        }

        // Önce Windows'un resmi "App Paths" kaydı; sonra klasik kurulum konumları (32/64-bit + kullanıcı bazlı kurulum)
        private static string[] Adaylar(string exe, string goreli)
        {
            // Candidate order within one browser is App Paths under HKLM, then HKCU, then 32-bit
            // Program Files, 64-bit Program Files, and the per-user local folder.
            string x86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            // ProgramW6432 names the 64-bit Program Files even from a 32-bit process; ProgramFiles
            // is the fallback.
            string pf = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetEnvironmentVariable("ProgramFiles");
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new string[] {
                KayittanYol(Registry.LocalMachine, exe), KayittanYol(Registry.CurrentUser, exe),
                (String.IsNullOrEmpty(x86) ? null : Path.Combine(x86, goreli)),
                (String.IsNullOrEmpty(pf) ? null : Path.Combine(pf, goreli)),
                (String.IsNullOrEmpty(local) ? null : Path.Combine(local, goreli))
            };
        }

        private static string KayittanYol(RegistryKey kok, string exe)
        {
            try
            {
                // The App Paths key for an executable holds its full path as the key's default
                // value.
                using (RegistryKey k = kok.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exe))
                {
                    if (k == null) return null;
                    string v = k.GetValue(null) as string;
                    // Strips surrounding quotes that some installers store, and returns null for
                    // an empty value.
                    return (String.IsNullOrEmpty(v) ? null : v.Trim('"'));
                }
            }
            catch { return null; }
        }
    }
}
