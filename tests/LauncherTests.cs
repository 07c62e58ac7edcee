/*
 * Integration tests that run the built launcher under Mono, with a private HOME and fake browsers,
 * then check the exit code, the log and the arguments the fake browser got. Tarayici writes
 * shell-script browsers that record their arguments. Kaydet registers them through Mono's
 * file-based registry. Calistir copies the exe and its ini, starts it, and optionally presses a
 * key in its dialog. Argumanlar waits for the recorded arguments.
 */
using System.Diagnostics;
using Xunit;

// xdotool finds dialogs by their title, so no two launcher runs may overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallaNo.Tests
{
    // Each test runs the built CallaNo.exe under Mono as a user would: a copy in a temp folder
    // beside its CallaNo.ini, HOME at a temp folder, MONO_IOMAP=all, DISPLAY from xvfb-run.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so every test gets its own temp folder,
        /// and Dispose deletes it recursively.
        /// </summary>
        readonly string kok = Directory.CreateTempSubdirectory("callano").FullName;
        string Ev => Path.Combine(kok, "ev");
        string Veri => Path.Combine(Ev, ".local/share/CallaNo");
        string Kayit => Path.Combine(Veri, "logs/launcher.log");

        public void Dispose() => Directory.Delete(kok, true);

        // A browser that writes the arguments it was started with, one a line, to <yol>.args.
        string Tarayici(string yol, bool calisir = true)
        {
            yol = Path.Combine(kok, yol);
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            // The script writes to .tmp and then renames it, so the .args file appears whole;
            // otherwise Argumanlar, which only polls for the file to exist, could read it half
            // written.
            File.WriteAllText(yol, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{yol}.tmp' && mv '{yol}.tmp' '{yol}.args'\n");
            // When calisir is false the execute bit is not set, so starting the script fails; the
            // exits-1 test relies on this.
            if (calisir) File.SetUnixFileMode(yol, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return yol;
        }

        // Registers a browser the Windows way: HKCU App Paths, in Mono's registry under HOME.
        void Kaydet(string ad, string yol)
        {
            string k = Path.Combine(Ev, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths", ad);
            Directory.CreateDirectory(k);
            // The value with the empty name is the key's default value, which holds the browser
            // path.
            File.WriteAllText(Path.Combine(k, "values.xml"), $"<values>\n<value name=\"\" type=\"string\">{yol}</value>\n</values>\n");
        }

        // Runs the launcher; answers its dialog with the given key, if one is expected.
        (int kod, string[] log) Calistir(string ini, string tus = null, string programFiles = null)
        {
            string app = Path.Combine(kok, "app");
            Directory.CreateDirectory(app);
            // File.Copy does not overwrite here, so a second Calistir call in the same test would
            // throw.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CallaNo.exe"), Path.Combine(app, "CallaNo.exe"));
            File.WriteAllText(Path.Combine(app, "CallaNo.ini"), ini);
            var psi = new ProcessStartInfo("mono", Path.Combine(app, "CallaNo.exe"));
            psi.Environment["HOME"] = Ev;
            psi.Environment["MONO_IOMAP"] = "all";
            // Inherited Program Files variables are removed so the host's settings cannot point
            // the launcher at a real install folder.
            foreach (string v in new[] { "ProgramFiles(x86)", "ProgramW6432", "ProgramFiles" }) psi.Environment.Remove(v);
            if (programFiles != null) psi.Environment["ProgramFiles"] = Path.Combine(kok, programFiles);
            using var p = Process.Start(psi);
            try
            {
                if (tus != null)
                {
                    // With --sync, xdotool waits until a window whose name matches CallaNo exists
                    // before sending the key; it is killed after 30 seconds.
                    using var x = Process.Start("xdotool", "search --sync --name CallaNo key " + tus);
                    if (!x.WaitForExit(30000)) x.Kill();
                    Assert.True(x.HasExited && x.ExitCode == 0, "no dialog appeared");
                }
                Assert.True(p.WaitForExit(60000), "the launcher did not end");
            }
            finally { if (!p.HasExited) p.Kill(); }
            return (p.ExitCode, File.ReadAllLines(Kayit));
        }

        static string[] Argumanlar(string tarayici)
        {
            // This polls up to 100 times at 100 ms, about 10 seconds, because the browser script
            // may still be running after the launcher exits; if the file never appears,
            // ReadAllLines throws.
            for (int i = 0; i < 100 && !File.Exists(tarayici + ".args"); i++) Thread.Sleep(100);
            return File.ReadAllLines(tarayici + ".args");
        }

        [Fact]
        public void OpensTheGameInTheChosenBrowser()
        {
            Kaydet("msedge.exe", Tarayici("edge/msedge.exe"));
            string chrome = Tarayici("chrome/chrome.exe");
            // The Chrome path is registered in quotes, and the test expects the launcher to strip
            // them and still start it.
            Kaydet("chrome.exe", "\"" + chrome + "\"");
            var (kod, log) = Calistir("adres=http://127.0.0.1:9/oyun\ntarayici=Chrome\ngenislik=1024\nyukseklik=700\ngpuzorla=evet\n");
            Assert.Equal(0, kod);
            string[] a = Argumanlar(chrome);
            Assert.Equal("--app=http://127.0.0.1:9/oyun", a[0]);
            Assert.Equal("--user-data-dir=" + Path.Combine(Veri, "tarayici"), a[1]);
            Assert.Equal("--window-size=1024,700", a[2]);
            Assert.Contains("--ignore-gpu-blocklist", a);
            Assert.True(Directory.Exists(Path.Combine(Veri, "tarayici")));
            string bayraklar = Assert.Single(log, s => s.Contains("Bayraklar:"));
            // The flags line in the log is expected to leave out the address.
            Assert.DoesNotContain("127.0.0.1", bayraklar);
            Assert.Contains("Acildi: " + chrome, log[^1]);
        }

        [Fact]
        public void SettingsRulesKeepDefaultsAndPreferEdge()
        {
            string edge = Tarayici("edge/msedge.exe");
            Kaydet("msedge.exe", edge);
            Kaydet("chrome.exe", Tarayici("chrome/chrome.exe"));
            // The out-of-range size is expected to fall back to 1280,760. The uppercase, spaced
            // ADRES line replaces the earlier address. The ftp address, the address with a quote,
            // the line without '=' and the ';' line are all expected to be ignored.
            var (kod, _) = Calistir("genislik=799\nyukseklik=4321\nadres=http://127.0.0.1:9/eski\nADRES = http://127.0.0.1:9/yeni\n" +
                "adres=ftp://127.0.0.1/\nadres=http://127.0.0.1:9/\"x\ntarayici\n; adres=http://127.0.0.1:9/yorum\ngpuzorla=hayir\n");
            Assert.Equal(0, kod);
            string[] a = Argumanlar(edge);
            Assert.Equal("--app=http://127.0.0.1:9/yeni", a[0]);
            Assert.Equal("--window-size=1280,760", a[2]);
            Assert.DoesNotContain("--ignore-gpu-blocklist", a);
            // With no browser chosen, Edge is expected to win, so the Chrome script must never
            // run.
            Assert.False(File.Exists(Path.Combine(kok, "chrome/chrome.exe.args")));
        }

        [Fact]
        public void FindsABrowserInTheInstallFolder()
        {
            string chrome = Tarayici("pf/Google/Chrome/Application/chrome.exe");
            var (kod, log) = Calistir("", programFiles: "pf");
            Assert.Equal(0, kod);
            // With an empty ini the launcher is expected to use its default address.
            Assert.Equal("--app=https://oyun.example/", Argumanlar(chrome)[0]);
            Assert.Contains("Acildi", log[^1]);
        }

        [Fact]
        public void NoBrowserShowsTheDialogAndExits2()
        {
            // With no browser registered and ProgramFiles unset, the dialog appears, Escape
            // dismisses it, and the launcher exits with 2.
            var (kod, log) = Calistir("", "Escape");
            Assert.Equal(2, kod);
            Assert.Contains("tarayici BULUNAMADI", log[^1]);
        }

        [Fact]
        public void BrowserThatWontStartShowsTheErrorAndExits1()
        {
            Kaydet("chrome.exe", Tarayici("chrome/chrome.exe", calisir: false));
            var (kod, log) = Calistir("", "Return");
            Assert.Equal(1, kod);
            Assert.Contains(log, s => s.Contains("Acilamadi"));
        }

        [Fact]
        public void LogOver2MBStartsOver()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Kayit));
            // 2097152 bytes is 2 MiB; with the four-letter marker the log is just over that, so
            // the launcher is expected to start a fresh log, leaving only this run's three lines.
            File.WriteAllText(Kayit, "ESKI" + new string('x', 2097152));
            Kaydet("chrome.exe", Tarayici("chrome/chrome.exe"));
            var (kod, log) = Calistir("");
            Assert.Equal(0, kod);
            Assert.DoesNotContain(log, s => s.Contains("ESKI"));
            Assert.Equal(3, log.Length);
        }
    }
}
