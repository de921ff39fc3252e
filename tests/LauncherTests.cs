using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace SpinePreviewToolLauncher.Tests
{
    // Each test starts the real launcher under Mono in a temp working folder that holds a test browser
    // at the path the launcher looks for Edge, with a temp HOME holding the Spine editor's stand-in.
    internal sealed class Launcher : IDisposable
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "spine-preview-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Home, Root, SpineCom, Updates;
        public readonly Process Process;
        public readonly int Port;

        public Launcher(params string[] versions) : this(true, versions) { }

        // Without drive D (a file stands where the working folder's "D:\" would be) the launcher uses the local app data folder.
        public Launcher(bool driveD, params string[] versions)
        {
            Home = Path.Combine(Dir, "home");
            // With driveD, "D:\\" is an ordinary folder name under Dir, since a backslash is a
            // plain character in Linux names. So the tree becomes
            // Dir/D:\/spine预览工具/current-project; otherwise it is
            // Home/.local/share/spine预览工具/current-project.
            Root = Path.Combine(driveD ? Path.Combine(Dir, "D:\\") : Path.Combine(Home, ".local", "share"), "spine预览工具", "current-project");
            SpineCom = Path.Combine(Home, ".local", "share", "Spine", "Spine.com");
            Updates = Path.Combine(Home, "Spine", "updates");
            Directory.CreateDirectory(Path.GetDirectoryName(SpineCom));
            Directory.CreateDirectory(Updates);
            File.Copy(Path.Combine(Repo, "stubs", "home", ".local", "share", "Spine", "Spine.com"), SpineCom);
            // Each installed editor version is an empty file named after it, for example
            // updates/4.1.24.
            foreach (string v in versions) File.WriteAllText(Path.Combine(Updates, v), "");
            string browser = Path.Combine(Dir, "Microsoft", "Edge", "Application", "msedge.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(browser));
            // The script writes each argument on its own line to args.txt and starts a background
            // sleep. It then stores the sleep's pid in sleep.pid and waits on it, so it lives
            // until that sleep is killed. Because sleep.pid is written after args.txt, its
            // existence means the arguments are complete.
            File.WriteAllText(browser, "#!/bin/bash\nprintf '%s\\n' \"$@\" > args.txt\nsleep 600 &\necho $! > sleep.pid\nwait\n");
            // Both the fake browser and the copied editor must be executable for the launcher to
            // start them.
            Run("chmod", "+x \"" + browser + "\" \"" + SpineCom + "\"");
            if (!driveD) File.WriteAllText(Path.Combine(Dir, "D:\\"), "");

            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpinePreviewToolLauncher.exe") + "\"");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Dir;
            psi.EnvironmentVariables["HOME"] = Home;
            // Root and SpineCom assume the data folder is Home/.local/share, so an inherited
            // XDG_DATA_HOME is dropped.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            Process = Process.Start(psi);
            // Polls for up to 300 × 100 ms = 30 s and then carries on regardless; reading the port
            // file on the next line decides whether startup worked.
            for (int i = 0; i < 300 && !File.Exists(Path.Combine(Dir, "sleep.pid")); i++) Thread.Sleep(100);
            Port = int.Parse(File.ReadAllText(Path.Combine(Root, "bridge-port.txt")));
        }

        /// <summary>
        /// Blocks until the command ends; its exit code is not checked.
        /// </summary>
        public static void Run(string file, string args) { using (Process p = Process.Start(file, args)) p.WaitForExit(); }

        /// <summary>
        /// Kills only the background sleep, which lets the script's wait return so the fake browser
        /// exits.
        /// </summary>
        public void KillBrowser() { Run("kill", File.ReadAllText(Path.Combine(Dir, "sleep.pid")).Trim()); }

        /// <summary>
        /// Returns the status code and body text. Error statuses raise a WebException that carries
        /// the response; it is caught so that, for example, a 404 comes back as a value. With no
        /// proxy the request goes straight to loopback.
        /// </summary>
        public Tuple<int, string> Send(string method, string path, string body = null)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = method;
            req.Proxy = null;
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
            using (res) using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return Tuple.Create((int)res.StatusCode, r.ReadToEnd());
        }

        /// <summary>
        /// Serializes the body object to JSON and parses the reply into a map. JSON arrays arrive
        /// as ArrayList and booleans as bool, which is why the tests cast and compare that way.
        /// </summary>
        public Dictionary<string, object> Json(string method, string path, object body = null)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return ser.Deserialize<Dictionary<string, object>>(Send(method, path, body == null ? null : ser.Serialize(body)).Item2);
        }

        public void Dispose()
        {
            // Ignored because the browser may already be gone, as in
            // BridgeLivesAsLongAsTheBrowser, or may never have written sleep.pid.
            try { KillBrowser(); } catch { }
            // The launcher gets 10 s to exit after its browser ends before it is killed.
            if (!Process.WaitForExit(10000)) Process.Kill();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    public class LauncherTests
    {
        /// <summary>
        /// Both 4.1.9 and 4.1.24 are listed because they order differently as strings than as
        /// numbers, so the export test can expect the numerically newest, 4.1.24.
        /// </summary>
        private static readonly string[] Versions = { "3.8.99", "4.1.9", "4.1.24", "4.2.43" };

        private static object Entry(string path, byte[] data) { return new { path = path, dataB64 = Convert.ToBase64String(data) }; }

        // A .spine project file: raw deflate whose header names the editor version it was saved with.
        private static byte[] SpineProject(string version)
        {
            MemoryStream ms = new MemoryStream();
            // The DeflateStream must be disposed before ToArray so its final block reaches the
            // MemoryStream.
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress)) {
                byte[] header = Encoding.ASCII.GetBytes("\0\u0006" + version + "\0project");
                ds.Write(header, 0, header.Length);
            }
            return ms.ToArray();
        }

        private static byte[] Png(int width, int height)
        {
            // Builds only the PNG signature and the start of the IHDR chunk, with the rest left
            // zero. Width goes big-endian into bytes 18–19 and height into 22–23, so only values
            // up to 65535 fit. For Png(64, 32), png[19] = 64 and png[23] = 32.
            byte[] png = new byte[33];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(png, 0);
            png[18] = (byte)(width >> 8); png[19] = (byte)width;
            png[22] = (byte)(height >> 8); png[23] = (byte)height;
            return png;
        }

        private static string Error(Launcher l, params object[] entries) { return Error(l, "", entries); }

        /// <summary>
        /// Posts an export that must fail and returns its error text; the first overload sends an
        /// empty editorVersion.
        /// </summary>
        private static string Error(Launcher l, string editorVersion, params object[] entries)
        {
            Dictionary<string, object> res = l.Json("POST", "/export", new { entries = entries, editorVersion = editorVersion });
            Assert.Equal(false, res["ok"]);
            return (string)res["error"];
        }

        [Fact]
        public void StartUnpacksThePageAndOpensItInTheBrowser()
        {
            using (Launcher l = new Launcher()) {
                foreach (string file in new[] { "index.html", "README.md", "icon.png", "vendor/spine-player/spine-player.min.js", "vendor/spine-player/spine-player.min.css",
                    "vendor/spine-player-3.7/spine-player.min.js", "vendor/spine-player-3.8/spine-player.min.js", "vendor/spine-player-4.0/spine-player.min.js", "vendor/spine-player-4.1/spine-player.min.js" })
                    Assert.True(new FileInfo(Path.Combine(l.Root, file)).Length > 0, file);
                Assert.Equal(l.Port.ToString(), File.ReadAllText(Path.Combine(l.Root, "bridge-port.txt")));
                string[] args = File.ReadAllLines(Path.Combine(l.Dir, "args.txt"));
                // Cutting Dir off leaves the path relative to the working folder, starting at D:\,
                // which is the drive path the launcher is expected to have passed.
                Assert.Contains("--app=" + new Uri(Path.Combine(l.Root, "index.html").Substring(l.Dir.Length + 1)).AbsoluteUri, args);
                // Single also asserts that exactly one profile argument was given.
                string profile = args.Single(a => a.StartsWith("--user-data-dir=")).Substring("--user-data-dir=".Length);
                Assert.StartsWith(Path.Combine("D:\\", "spine预览工具", "current-project", "browser-profile-s"), profile);
                // The profile path is relative, so it is resolved against the launcher's working
                // folder Dir.
                Assert.True(Directory.Exists(Path.Combine(l.Dir, profile)));
            }
            using (Launcher l = new Launcher(false)) {
                Assert.True(new FileInfo(Path.Combine(l.Root, "index.html")).Length > 0);
                // Without drive D the page lives under Home, so the expected URI comes from the
                // full path.
                Assert.Contains("--app=" + new Uri(Path.Combine(l.Root, "index.html")).AbsoluteUri, File.ReadAllLines(Path.Combine(l.Dir, "args.txt")));
            }
        }

        [Fact]
        public void PingTellsTheEditorAndItsVersionsAndOtherRoutesAnswer()
        {
            using (Launcher l = new Launcher(Versions)) {
                // A file whose name is not a version must not show up in installedVersions.
                File.WriteAllText(Path.Combine(l.Updates, "notes.txt"), "");
                Dictionary<string, object> ping = l.Json("GET", "/ping");
                Assert.Equal(true, ping["ok"]);
                Assert.Equal(l.SpineCom, ping["spineCom"]);
                // Both sides are sorted, so the order the launcher reports does not matter.
                Assert.Equal(Versions.OrderBy(v => v), ((ArrayList)ping["installedVersions"]).Cast<string>().OrderBy(v => v));
                Assert.Equal(200, l.Send("OPTIONS", "/export").Item1);
                Assert.Equal(404, l.Send("GET", "/nothing").Item1);
            }
        }

        [Fact]
        public void ExportRunsTheNewestMatchingEditorAndCachesTheResult()
        {
            using (Launcher l = new Launcher(Versions)) {
                // The project was saved with 4.1.15, which is not installed. Of the installed 4.1
                // editors, 4.1.24 is newer than 4.1.9. The empty editorVersion leaves the choice
                // to the launcher.
                object request = new { editorVersion = "", entries = new[] {
                    Entry("hero/hero.spine", SpineProject("4.1.15")), Entry("hero/images/body.png", Png(64, 32)), Entry("hero/images/head.png", Png(20, 20)) } };
                Dictionary<string, object> res = l.Json("POST", "/export", request);
                Assert.Equal(true, res["ok"]);
                Assert.Equal("4.1", res["projectVersion"]);
                Assert.Equal("4.1.24", res["editorVersion"]);
                Assert.Equal(false, res["cacheHit"]);
                // Images come back under their bare file names, and the atlas and JSON are named
                // after the project.
                string[] files = ((ArrayList)res["files"]).Cast<Dictionary<string, object>>().Select(f => (string)f["path"]).OrderBy(p => p).ToArray();
                Assert.Equal(new[] { "body.png", "head.png", "hero.atlas", "hero.json" }, files);
                // Sending the identical request again must be answered from the cache.
                Assert.Equal(true, l.Json("POST", "/export", request)["cacheHit"]);
            }
        }

        [Fact]
        public void ExportErrorsAreAnswered()
        {
            using (Launcher l = new Launcher(Versions)) {
                object project = Entry("p/p.spine", SpineProject("4.1.15")), image = Entry("p/images/a.png", Png(8, 8));
                Assert.Equal("请求中没有文件", Error(l));
                Assert.Equal("没有找到 .spine 工程文件", Error(l, image));
                // A project path that climbs out with ".." does not count as a project file.
                Assert.Equal("没有找到 .spine 工程文件", Error(l, Entry("../p.spine", SpineProject("4.1.15")), image));
                // Asking for version 9.9.9, which is not installed, makes the editor's CLI run
                // fail with exit code 1.
                Assert.StartsWith("Spine CLI 退出码 1", Error(l, "9.9.9", project, image));
                // A project sent without any images yields an export lacking an atlas or textures.
                Assert.StartsWith("源工程导出缺少图集或贴图", Error(l, project));
                // Deleting the editor comes last, because every earlier case needs it to be found.
                File.Delete(l.SpineCom);
                Assert.StartsWith("未找到本机 Spine 编辑器", Error(l, project, image));
            }
        }

        [Fact]
        public void BridgeLivesAsLongAsTheBrowser()
        {
            using (Launcher l = new Launcher()) {
                // Waiting 3 s shows the bridge stays up as long as the browser runs, not just
                // briefly after start.
                Thread.Sleep(3000);
                Assert.Equal(true, l.Json("GET", "/ping")["ok"]);
                Assert.False(l.Process.HasExited);
                l.KillBrowser();
                Assert.True(l.Process.WaitForExit(10000));
            }
        }
    }
}
