/*
 * Drives the launcher's file jobs in the game folder through their public entry points and checks
 * the files they leave behind. These jobs cover client.ini and dgVoodoo.conf edits, the event mode
 * and FPS cap, picture settings and the tint file, removal and repair of the D3D9/dgVoodoo setup,
 * crash zips, portrait textures, and the updater's translation and loading-screen copies. The
 * class inherits GameDirTest, whose constructor and Dispose delete the files it lists, so each
 * test starts without client.ini, dgVoodoo.conf, .gfa, UI or data. The crash and portrait tests
 * first sign in through SignIn. The crash test reads its result from the portal's reports.log,
 * starting at the length recorded before the action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RallaLio.Tests
{
    // The jobs and rules that work on the game folder's files (the crash report and the portraits
    // also go through the portal stand-in).
    public class FileTests : GameDirTest
    {
        /// <summary>
        /// Fixed path. The base class removes client.ini around every test, so each test begins
        /// with no such file.
        /// </summary>
        static readonly string Ini = G("client.ini");

        [Fact]
        public void ClientIniEditsKeepTheRestOfTheFile()
        {
            // On a missing file Set returns false. GameSettings.Write further down does create the
            // file, so the two entry points differ on this case.
            Assert.False(IniPatch.Set(Ini, "Option", "A", "1"));
            // A comment line, two sections that each hold ScreenWidth, and CRLF endings, so the
            // checks below can show that an edit touches only the named key in the named section.
            File.WriteAllText(Ini, "; top\r\n[Option]\r\nScreenWidth=800\r\nFpsLockValue=60\r\n[Other]\r\nScreenWidth=1\r\n");
            Assert.True(IniPatch.Set(Ini, "Option", "ScreenWidth", "1280"));
            Assert.True(IniPatch.Set(Ini, "Option", "ShadowLevel", "2"));
            Assert.True(IniPatch.Set(Ini, "Audio", "Volume", "5"));
            // Traced: ScreenWidth is replaced in place, the new ShadowLevel goes at the end of
            // [Option] before [Other], [Other]'s ScreenWidth stays 1, and the unknown [Audio]
            // section is appended with its key at the end of the file.
            Assert.Equal("; top\r\n[Option]\r\nScreenWidth=1280\r\nFpsLockValue=60\r\nShadowLevel=2\r\n[Other]\r\nScreenWidth=1\r\n[Audio]\r\nVolume=5\r\n",
                File.ReadAllText(Ini));
            // Section and key names match without regard to case. A key that exists only in
            // another section gives null.
            Assert.Equal("1", IniPatch.Get(Ini, "other", "screenwidth"));
            Assert.Null(IniPatch.Get(Ini, "Option", "Volume"));

            // The settings view reads and writes [Option] only.
            GameSettings.Write(new Dictionary<string, string> { { "ScreenHeight", "720" }, { "FullScreenMode", "1" } });
            // Read returns every key of [Option], both the old ones and the two just written. The
            // pairs are sorted ordinally because the order they come back in is not asserted.
            var read = GameSettings.Read();
            Assert.Equal(new[] { "FpsLockValue=60", "FullScreenMode=1", "ScreenHeight=720", "ScreenWidth=1280", "ShadowLevel=2" },
                read.Select(kv => kv.Key + "=" + kv.Value).OrderBy(x => x, StringComparer.Ordinal));
            File.Delete(Ini);
            // With the file gone, Write creates it holding only the [Option] header and the key.
            GameSettings.Write(new Dictionary<string, string> { { "ScreenWidth", "1024" } });
            Assert.Equal("[Option]\r\nScreenWidth=1024\r\n", File.ReadAllText(Ini));

            // A file saved as UTF-8 with a byte-order mark keeps the mark and its text.
            File.WriteAllText(Ini, "[Option]\r\nName=Ação ★\r\nScreenWidth=800\r\n", new UTF8Encoding(true));
            // The expected bytes are the UTF-8 preamble followed by the edited text, so Set has to
            // keep both the mark and the non-ASCII characters.
            Assert.True(IniPatch.Set(Ini, "Option", "ScreenWidth", "1024"));
            Assert.Equal(new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes("[Option]\r\nName=Ação ★\r\nScreenWidth=1024\r\n")), File.ReadAllBytes(Ini));
        }

        [Fact]
        public void EventModeFpsAndDgVoodooConf()
        {
            File.WriteAllText(Ini, "[Option]\r\nViewRange=8\r\nShadowLevel=3\r\nFpsLockValue=60\r\n");
            // Turning event mode on writes .gfa/modoevento.txt, lowers ViewRange from 8 to 3 and
            // ShadowLevel from 3 to 1, and sets ViewCharacterRange to 15.
            AdvGraphics.EventMode = true;
            Assert.True(File.Exists(G(".gfa", "modoevento.txt")));
            Assert.Equal("3", IniPatch.Get(Ini, "Option", "ViewRange"));
            Assert.Equal("1", IniPatch.Get(Ini, "Option", "ShadowLevel"));
            Assert.Equal("15", IniPatch.Get(Ini, "Option", "ViewCharacterRange"));
            AdvGraphics.EventMode = true;   // a second "on" keeps the saved originals
            // Because the second "on" did not overwrite the saved values with the lowered ones,
            // "off" restores 8 and 3 and deletes the marker file.
            AdvGraphics.EventMode = false;
            Assert.False(File.Exists(G(".gfa", "modoevento.txt")));
            Assert.Equal("8", IniPatch.Get(Ini, "Option", "ViewRange"));
            Assert.Equal("3", IniPatch.Get(Ini, "Option", "ShadowLevel"));

            // The FPS cap saved in the launcher comes back at launch when the game reset it.
            AdvGraphics.Fps = "144";
            // The game's own rewrite of the cap, 59.6, is reported by Fps as 60.
            IniPatch.Set(Ini, "Option", "FpsLockValue", "59.6");
            Assert.Equal("60", AdvGraphics.Fps);
            // ApplyOnLaunch writes back the cap last set through the Fps setter, 144.
            AdvGraphics.ApplyOnLaunch();
            Assert.Equal("144", AdvGraphics.Fps);
            // A hand-written 999 in .gfa/fps.txt does not come through: after ApplyOnLaunch Fps is
            // still 144.
            File.WriteAllText(G(".gfa", "fps.txt"), "999");
            AdvGraphics.ApplyOnLaunch();
            Assert.Equal("144", AdvGraphics.Fps);

            // Without dgVoodoo.conf, WriteConf returns false and creates no file.
            Assert.False(AdvGraphics.WriteConf(1, 1, true));
            Assert.False(File.Exists(G("dgVoodoo.conf")));
            CopyConf();
            // Once the carried conf is in place, the written anisotropy, antialiasing and vsync
            // read back through the properties.
            Assert.True(AdvGraphics.WriteConf(2, 3, true));
            Assert.Equal(2, AdvGraphics.Aniso);
            Assert.Equal(3, AdvGraphics.Antialias);
            Assert.True(AdvGraphics.VSync);
            // Anisotropy 0 is written as Filtering=appdriven under [DirectX].
            Assert.True(AdvGraphics.WriteConf(0, 0, false));
            Assert.Equal("appdriven", IniPatch.Get(G("dgVoodoo.conf"), "DirectX", "Filtering"));
            Assert.False(AdvGraphics.VSync);
        }

        // The dgVoodoo.conf the launcher carries, as the lag fix puts it in the game folder.
        internal static void CopyConf()
        {
            // The conf is an embedded resource of the launcher's assembly (the one holding
            // Config), copied byte for byte into the game folder.
            using (var s = typeof(Config).Assembly.GetManifestResourceStream("dgVoodoo.conf"))
            using (var f = File.Create(G("dgVoodoo.conf"))) s.CopyTo(f);
        }

        [Fact]
        public void GameLookLoadSaveAndApply()
        {
            // The input mixes a line without '=', a non-number and out-of-range values. Traced
            // through the assertion: brilho=200 loads as 120, contraste=abc as 100, saturacao=10
            // as 40, and frio=50 stays 50.
            Write(G(".gfa", "visual.txt"), "brilho=200\r\nlixo\r\ncontraste=abc\r\nsaturacao=10\r\nfrio=50\r\n");
            var v = VisualSettings.Load();
            Assert.Equal(new[] { 120, 100, 40, 50 }, new[] { v.Brightness, v.Contrast, v.Saturation, v.Cool });

            // With dgVoodoo.conf the picture values go there, and only the cool tint to the tint file.
            CopyConf();
            string conf = G("dgVoodoo.conf"), tint = G(".gfa", "visual.tint");
            // Save writes visual.txt in a fixed key order, with the unset Cool as 0. It also
            // copies the three values to Brightness, Contrast and Color under [General] in the
            // conf. With Cool at 0 no tint file appears.
            new VisualSettings { Brightness = 90, Contrast = 110, Saturation = 80 }.Save();
            Assert.Equal("brilho=90\r\ncontraste=110\r\nsaturacao=80\r\nfrio=0\r\n", File.ReadAllText(G(".gfa", "visual.txt")));
            Assert.Equal(new[] { "90", "110", "80" }, new[] { "Brightness", "Contrast", "Color" }.Select(k => IniPatch.Get(conf, "General", k)));
            Assert.False(File.Exists(tint));
            // A nonzero Cool makes Apply write a three-byte visual.tint even while the conf takes
            // the picture values.
            new VisualSettings { Brightness = 90, Cool = 50 }.Apply();
            Assert.Equal(new byte[] { 237, 249, 255 }, File.ReadAllBytes(tint));

            // Without it brightness can only dim through the tint; the identity removes the file.
            File.Delete(conf);
            // Brightness 80 becomes three equal bytes in the tint. Brightness 110 would need
            // brightening, so the tint is the identity and the file is deleted.
            new VisualSettings { Brightness = 80 }.Apply();
            Assert.Equal(new byte[] { 204, 204, 204 }, File.ReadAllBytes(tint));
            new VisualSettings { Brightness = 110 }.Apply();
            Assert.False(File.Exists(tint));
        }

        [Fact]
        public async Task VideoFixOffAndRepair()
        {
            // A conf whose first line is ;gfa-armageddon is one the launcher wrote.
            // D3D9.dll.antes-gfa holds the DLL that was there before.
            string dll = G("D3D9.dll"), conf = G("dgVoodoo.conf"), backup = G("D3D9.dll.antes-gfa");
            File.WriteAllText(conf, ";gfa-armageddon\r\n[General]\r\n");
            File.WriteAllText(dll, "another tool's D3D9");
            File.WriteAllText(backup, "the game's own D3D9");
            // With a marked conf and a D3D9.dll present, DisableFix deletes the conf but leaves
            // the DLL and the backup alone.
            Video.DisableFix();
            Assert.False(File.Exists(conf));
            Assert.Equal("another tool's D3D9", File.ReadAllText(dll));
            Assert.True(File.Exists(backup));
            File.Delete(dll);
            File.WriteAllText(conf, "[General]\r\n");
            // With no DLL and an unmarked conf, the conf stays and the backup is moved back as
            // D3D9.dll.
            Video.DisableFix();
            Assert.True(File.Exists(conf));
            Assert.Equal("the game's own D3D9", File.ReadAllText(dll));
            Assert.False(File.Exists(backup));

            // A corrupt DLL is moved aside; without the launcher's marker nothing is downloaded.
            File.WriteAllBytes(dll, new byte[2048]);
            var said = new List<string>();
            // A 2048-byte all-zero DLL is renamed to D3D9.dll.quebrado and the summary is
            // returned. With no marker in the conf, nothing is downloaded and the progress
            // callback gets no message.
            Assert.Equal("D3D9.dll quebrado removido", await Video.Repair(said.Add));
            Assert.False(File.Exists(dll));
            Assert.Equal(2048, new FileInfo(G("D3D9.dll.quebrado")).Length);
            Assert.Empty(said);

            // With the marker the fix is downloaded again; github.com is out of reach here.
            File.WriteAllText(conf, ";gfa-armageddon\r\n[General]\r\n");
            File.WriteAllBytes(dll, new byte[4096]);
            // With the marker, Repair reports progress through the callback and tries a download.
            // The result adds the download failure after the removal note, and the new 4096-byte
            // file takes the place of the earlier .quebrado.
            string result = await Video.Repair(said.Add);
            Assert.StartsWith("D3D9.dll quebrado removido, falha ao baixar dgVoodoo: ", result);
            Assert.False(File.Exists(dll));
            Assert.Equal(4096, new FileInfo(G("D3D9.dll.quebrado")).Length);
            Assert.Contains("Consertando a correção de vídeo (dgVoodoo2)...", said);
        }

        [Fact]
        public void CrashZipIsSummarisedReportedAndArchived()
        {
            string token = Json.Str(SignIn("jogador").Data, "token");
            string zip = G("crash_2024-0510-12.zip");
            // A zip named as the game names its crash files, holding an error.log and a
            // GrandFantasia.dmp entry.
            using (var a = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(a.CreateEntry("error.log").Open()))
                    w.Write("Load CZone: mapa1\r\nPlayerName: Heroi\r\nClient Version: 3.1\r\nSystem Crash\r\nVirtual Memory Available : 300\r\n");
                using (var s = a.CreateEntry("GrandFantasia.dmp").Open()) { byte[] d = Minidump(); s.Write(d, 0, d.Length); }
            }
            // A crash_ file that is not a zip has to be left where it is.
            File.WriteAllText(G("crash_old.zip"), "not a crash zip of the game");
            string log = Path.Combine(PortalState, "reports.log");
            // Offset of reports.log before collecting, so LogSince sees only the lines this test
            // causes.
            long from = Length(log);
            // Collect reports the zip under the signed-in login and moves it into .gfa/crashes.
            Crash.Collect(token);
            Assert.False(File.Exists(zip));
            Assert.True(File.Exists(G(".gfa", "crashes", "crash_2024-0510-12.zip")));
            string line = LogSince(log, from).Single(l => l.Contains("char=Heroi"));
            Assert.Contains(" kind=crash login=jogador ", line);
            string detail = line.Substring(line.IndexOf(" detail=") + 8);
            // Traced: "System Crash" together with "Virtual Memory Available : 300" gives memoria
            // and va=300MB. With no peak figure it gives pico=?MB. mapa comes from Load CZone,
            // char from PlayerName, and quando from the file name after crash_.
            Assert.StartsWith("memoria | va=300MB | pico=?MB | mapa=mapa1 | char=Heroi | quando=2024-0510-12 | ", detail);
            // From the minidump: code c0000005 at 0x10000010, which is offset 0x10 into mod.dll
            // loaded at 0x10000000, a read ("le") of 0x1234, and the module list as dlls. cliente
            // comes from Client Version.
            Assert.EndsWith(" | cliente=3.1 | launcher=1.0.40 || exc=c0000005 @mod.dll+10 le 0x1234 | dlls: mod.dll", detail);
            Assert.True(File.Exists(G("crash_old.zip")));
        }

        // A minimal MDMP: a module list with mod.dll at 0x10000000 and an access violation
        // (read of 0x1234) at 0x10000010.
        static byte[] Minidump()
        {
            // put copies the lowest n bytes of BitConverter's bytes for v to offset at.
            var b = new byte[372];
            Action<int, long, int> put = (at, v, n) => Array.Copy(BitConverter.GetBytes(v), 0, b, at, n);
            put(0, 0x504D444D, 4); put(8, 2, 4); put(12, 32, 4);          // signature, 2 streams, directory
            put(32, 4, 4); put(40, 56, 4); put(44, 6, 4); put(52, 204, 4); // module list at 56, exception at 204
            // One module: base 0x10000000, size 0x1000, with its name stored at offset 168.
            put(56, 1, 4); put(60, 0x10000000, 8); put(68, 0x1000, 4); put(80, 168, 4);
            byte[] name = Encoding.Unicode.GetBytes("mod.dll");
            // The module name is a 32-bit byte length followed by the UTF-16 text.
            put(168, name.Length, 4); name.CopyTo(b, 172);
            // Exception record: the code, the address, two parameters, the first 0 for a read and
            // the second 0x1234 for the address read.
            put(212, 0xC0000005, 4); put(228, 0x10000010, 8); put(236, 2, 4); put(244, 0, 8); put(252, 0x1234, 8);
            return b;
        }

        [Fact]
        public async Task PortraitsBecomeDdsTextures()
        {
            object account = Json.Get(SignIn("jogador").Data, "account");
            Directory.CreateDirectory(G("UI"));
            // Each of the four files is a 128x128 DDS: a 128-byte header plus 4 bytes per pixel.
            await Portraits.Apply(account);
            foreach (string n in new[] { "avatar_s1", "avatar_s2", "avatar_s3", "avatar_hud" })
            {
                byte[] d = File.ReadAllBytes(G("UI", n + ".dds"));
                Assert.Equal(128 + 128 * 128 * 4, d.Length);
                Assert.Equal("DDS ", Encoding.ASCII.GetString(d, 0, 4));
            }
            // Byte 3 of pixel (x, y), with rows of 128 pixels after the header, is the alpha.
            Func<string, int, int, byte> alpha = (n, x, y) => File.ReadAllBytes(G("UI", n + ".dds"))[128 + (y * 128 + x) * 4 + 3];
            Assert.Equal(255, alpha("avatar_s1", 44, 52));   // slot pictures fill their 88x105 frame
            Assert.Equal(0, alpha("avatar_s3", 44, 52));     // no third slot: blank
            Assert.Equal(0, alpha("avatar_hud", 0, 0));      // the HUD picture is a circle
            Assert.Equal(255, alpha("avatar_hud", 40, 40));

            // Placeholders never replace a portrait, and fill a missing one.
            byte[] s1 = File.ReadAllBytes(G("UI", "avatar_s1.dds"));
            // EnsureDefaults leaves the existing avatar_s1 byte for byte and recreates the deleted
            // avatar_s2 blank at the sampled point.
            File.Delete(G("UI", "avatar_s2.dds"));
            Portraits.EnsureDefaults();
            Assert.Equal(s1, File.ReadAllBytes(G("UI", "avatar_s1.dds")));
            Assert.Equal(0, alpha("avatar_s2", 44, 52));
        }

        [Fact]
        public void TranslationAndLoadingScreenCopies()
        {
            var u = new Updater();
            Write(G("data", "Translate_PT", "a.txt"), "same");
            Write(G("data", "Translate_PT", "b.txt"), "novo texto");
            Write(G("data", "Translate", "a.txt"), "same");
            Write(G("data", "Translate", "b.txt"), "old text");
            var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // a.txt has the same text in both folders and an old timestamp. Keeping that timestamp
            // shows equal files are not rewritten, while b.txt, which differs, is copied over.
            File.SetLastWriteTimeUtc(G("data", "Translate", "a.txt"), old);
            u.SyncTranslation();
            Assert.Equal("novo texto", File.ReadAllText(G("data", "Translate", "b.txt")));
            Assert.Equal(old, File.GetLastWriteTimeUtc(G("data", "Translate", "a.txt")));

            Write(G("UI", "loadingframe_PT", "load.dds"), "pt");
            Write(G("UI", "loadingframe_EN", "load.dds"), "en");
            try
            {
                // There is no loadingframe_FR, so the EN screens are used. Setting PT then
                // replaces them. The finally block resets the static Language for later tests.
                Updater.Language = "FR";
                u.SyncLoadingScreens();
                Assert.Equal("en", File.ReadAllText(G("UI", "loadingframe", "load.dds")));
                Updater.Language = "PT";
                u.SyncLoadingScreens();
                Assert.Equal("pt", File.ReadAllText(G("UI", "loadingframe", "load.dds")));
            }
            finally { Updater.Language = "PT"; }
            Assert.Empty(u.LastFailures);
        }
    }
}
