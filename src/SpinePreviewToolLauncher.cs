/*
 * Prepares a local preview environment, launches Edge or Chrome in app mode on it, and keeps a
 * loopback HTTP bridge alive until that browser profile has exited. Main copies the embedded page
 * and player scripts into a working folder, takes a per-session named mutex, binds the bridge
 * port, writes that port to a file, starts the browser and then polls WMI until every process
 * using the profile is gone. A second launch in the same session only re-runs the browser with the
 * same arguments and exits. The bridge answers /ping with details of the local Spine install and
 * answers /export by running the Spine command-line editor on uploaded project files. Export
 * results are cached on disk under a SHA-256 key. The static fields _root, _listener, _port and
 * _running are shared between the main thread, the accept thread and the thread-pool request
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Microsoft.Win32;
using System.Management;
using System.Text.RegularExpressions;

namespace SpinePreviewToolLauncher
{
    /// <summary>
    /// Everything is static: the main thread sets _root, _listener and _port before the browser
    /// starts, and the accept thread and thread-pool handlers only read them afterwards.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Used with HANDLE_FLAG_INHERIT and a flags value of 0 to make the listening socket handle
        /// non-inheritable, so processes started later do not receive a copy of it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetHandleInformation(IntPtr hObject, uint dwMask, uint dwFlags);
        private const uint HANDLE_FLAG_INHERIT = 0x1;
        /// <summary>
        /// Cleared only in Main's finally block; volatile so the accept thread sees the change
        /// without caching the value.
        /// </summary>
        private static volatile bool _running = true;
        /// <summary>
        /// Working folder for the extracted assets, browser profiles, the diagnostic log, the port
        /// file and the export cache; it is assigned at the start of Main, before any of these are
        /// used.
        /// </summary>
        private static string _root;
        /// <summary>
        /// Set by StartBridge only after Start succeeds, and stays null when no port could be
        /// bound.
        /// </summary>
        private static TcpListener _listener;
        /// <summary>
        /// Holds the bound port, or 0 when every candidate failed; Main writes this value to
        /// bridge-port.txt either way.
        /// </summary>
        private static int _port;
        /// <summary>
        /// Serialises log appends, because the main thread, the accept thread and several pool
        /// threads can write at the same moment.
        /// </summary>
        private static readonly object _diagLock = new object();
        /// <summary>
        /// Appends one UTF-8 line with a millisecond timestamp and the managed thread id; every
        /// failure, including a null _root, is swallowed so that logging can never break the
        /// caller.
        /// </summary>
        private static void DiagLog(string msg) {
            try { lock (_diagLock) { System.IO.File.AppendAllText(System.IO.Path.Combine(_root, "bridge-diag.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [t" + Thread.CurrentThread.ManagedThreadId + "] " + msg + Environment.NewLine, System.Text.Encoding.UTF8); } } catch {}
        }

        [STAThread]
        private static void Main()
        {
            // Measures the time from start to the browser launch request, which is written to the
            // diagnostic log.
            Stopwatch timing = Stopwatch.StartNew();
            // The first choice is a fixed folder on drive D; the next line switches to
            // LocalAppData when that folder cannot be created.
            _root = Path.Combine("D:\\", "spine预览工具", "current-project");
            // 没有可写的 D 盘时改用本机用户的 LocalAppData。
            try { Directory.CreateDirectory(_root); } catch { _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "spine预览工具", "current-project"); }
            // Each asset is rewritten on every launch (FileMode.Create), so the files on disk
            // always match the embedded copies; a missing resource throws and ends the launcher
            // before any browser is started.
            Extract("data.index.html", Path.Combine(_root, "index.html"));
            Extract("data.README.md", Path.Combine(_root, "README.md"));
            Extract("data.icon.png", Path.Combine(_root, "icon.png"));
            Extract("data.vendor.spine-player.spine-player.min.js", Path.Combine(_root, "vendor", "spine-player", "spine-player.min.js"));
            Extract("data.vendor.spine-player.spine-player.min.css", Path.Combine(_root, "vendor", "spine-player", "spine-player.min.css"));
            Extract("data.vendor.spine-player-3.7.spine-player.min.js", Path.Combine(_root, "vendor", "spine-player-3.7", "spine-player.min.js"));
            Extract("data.vendor.spine-player-3.8.spine-player.min.js", Path.Combine(_root, "vendor", "spine-player-3.8", "spine-player.min.js"));
            Extract("data.vendor.spine-player-4.0.spine-player.min.js", Path.Combine(_root, "vendor", "spine-player-4.0", "spine-player.min.js"));
            Extract("data.vendor.spine-player-4.1.spine-player.min.js", Path.Combine(_root, "vendor", "spine-player-4.1", "spine-player.min.js"));

            // A null result ends the launch here with an error box, before any mutex, port or
            // profile is touched.
            string browser = FindBrowserPath();
            if (String.IsNullOrEmpty(browser)) {
                MessageBox.Show("Cannot find Edge or Chrome. Spine Preview Tool cannot start.", "Spine Preview Tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 每个 Session（Remote Desktop / 开机登录）使用独立 profile，避免多用户同屏时
            // Chromium Singleton 锁相互交接，导致“点一次打开多个进程”并弹出多个 bridge。
            int sessionId = Process.GetCurrentProcess().SessionId;
            // The suffix is the Windows session id, for example browser-profile-s2 for session 2.
            string userDataDir = Path.Combine(_root, "browser-profile-s" + sessionId);
            Directory.CreateDirectory(userDataDir);
            DiagLog("session id=" + sessionId + " profile=" + userDataDir);
            // The page is opened from a file URI built from the extracted index.html rather than
            // from the bridge.
            string url = new System.Uri(Path.Combine(_root, "index.html")).AbsoluteUri;
            // TranslateUI：抑制“是否翻译本页面？”提示；私有网络相关特性关闭，允许页面访问本机 bridge。
            string browserArgs = string.Format(
                "--app=\"{0}\" --user-data-dir=\"{1}\" --disable-features=TranslateUI,BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessSendPreflights,LocalNetworkAccessChecks " +
                "--no-first-run --disable-popup-blocking --ignore-gpu-blocklist --enable-gpu-rasterization --enable-webgl " +
                "--disable-renderer-backgrounding --disable-background-timer-throttling --disable-backgrounding-occluded-windows " +
                "--max-active-webgl-contexts=32768 --allow-file-access-from-files",
                url, userDataDir);

            // Must come after browserArgs is built, because the existing-instance path reuses
            // those same arguments; the mutex named here is per session, which matches the
            // per-session profile.
            if (IsExistingInstance()) {
                // 第二次启动：只把已开的窗口拉到前台（bridge 仍在跑，窗口关了也能重开）。
                DiagLog("existing instance detected, focus Edge and exit without new bridge");
                try {
                    ProcessStartInfo focusInfo = new ProcessStartInfo();
                    focusInfo.FileName = browser;
                    focusInfo.Arguments = browserArgs;
                    focusInfo.UseShellExecute = false;
                    focusInfo.CreateNoWindow = true;
                    Process.Start(focusInfo);
                } catch (Exception fx) { DiagLog("focus launch error: " + fx.Message); }
                // Returns without binding a port or writing bridge-port.txt, so the first
                // instance's bridge and port file remain in use.
                Thread.Sleep(1500);
                return;
            }

            // The bridge is bound and the port file written before the browser starts, so both
            // already exist by the time the page loads.
            StartBridge();
            // Contains only ASCII digits, for example 17583, or 0 when StartBridge could not bind
            // any port.
            File.WriteAllText(Path.Combine(_root, "bridge-port.txt"), _port.ToString(), Encoding.ASCII);
            DiagLog("Main after StartBridge port=" + _port + " listener=" + (_listener != null) + " root=" + _root);

            try {
                ProcessStartInfo browserInfo = new ProcessStartInfo();
                browserInfo.FileName = browser;
                browserInfo.Arguments = browserArgs;
                browserInfo.UseShellExecute = false;
                browserInfo.CreateNoWindow = true;
                System.Diagnostics.Process.Start(browserInfo);
                DiagLog("Main browser launch requested after " + timing.ElapsedMilliseconds + "ms, waiting for profile processes");
                // Blocks the main thread while the accept thread serves requests; the finally
                // block runs only once this returns or the launch throws.
                WaitForBrowserProfileExit(userDataDir);
            } catch (Exception exception) {
                MessageBox.Show("Failed to start Spine Preview Tool: " + exception.Message, "Spine Preview Tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // Stopping the listener makes the blocked AcceptTcpClient throw, which ends
                // BridgeLoop; since that thread is a background thread, it would not keep the
                // process alive in any case.
                _running = false;
                try { if (_listener != null) _listener.Stop(); } catch {}
            }
        }


        // 探测本 profile 是否有浏览器进程（主进程、GPU、网络等子进程都带相同 --user-data-dir）。
        private static bool BrowserProfileRunning(string profileToken)
        {
            try {
                // WMI returns every Edge and Chrome process; a case-insensitive substring match of
                // the profile path in the command line counts the main process and its children
                // alike.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='msedge.exe' OR Name='chrome.exe'"))
                using (ManagementObjectCollection procs = searcher.Get()) {
                    foreach (ManagementObject p in procs) {
                        string cl = p["CommandLine"] as string;
                        if (cl != null && cl.IndexOf(profileToken, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    }
                }
            } catch (Exception ex) { DiagLog("BrowserProfileRunning query error: " + ex.Message); }
            // A failed query is logged and reported as "not running", so repeated failures lead
            // WaitForBrowserProfileExit to close the bridge.
            return false;
        }

        // 窗口关闭 ≠ bridge 退出。只有在本 profile 所有浏览器进程都结束后才关 bridge。
        private static void WaitForBrowserProfileExit(string userDataDir)
        {
            // Polls once a second in two phases. Before any browser process has been seen, it
            // gives up on the first poll after more than 20 seconds. After one has been seen, it
            // needs three misses in a row. For example, if the browser closes at t=60 s, the polls
            // at 61, 62 and 63 s miss and the method returns at about 63 s; a single sighting in
            // between resets the count.
            DateTime start = DateTime.Now;
            bool sawBrowser = false;
            int goneStreak = 0;
            while (true) {
                Thread.Sleep(1000);
                bool running = BrowserProfileRunning(userDataDir);
                if (running) {
                    if (!sawBrowser) DiagLog("WaitForBrowser profile process detected, bridge kept alive");
                    sawBrowser = true;
                    goneStreak = 0;
                    continue;
                }
                if (sawBrowser) {
                    goneStreak++;
                    if (goneStreak >= 3) { DiagLog("WaitForBrowser profile gone x3, closing bridge"); return; }
                    continue;
                }
                if ((DateTime.Now - start).TotalSeconds > 20) { DiagLog("WaitForBrowser no browser within 20s, closing bridge"); return; }
            }
        }


        /// <summary>
        /// Kept in a static field so the Mutex object and the ownership it holds live as long as
        /// the process.
        /// </summary>
        private static Mutex _single;

        // 全局单例：第二次启动时 Mutex 已被持有，立即返回 true
        private static bool IsExistingInstance()
        {
            try {
                bool createdNew;
                // The Local\ prefix scopes the name to the current session, so users in different
                // sessions each get their own first instance and bridge.
                _single = new Mutex(true, @"Local\SpinePreviewTool-SingleInstance", out createdNew);
                if (createdNew) return false;
                // When the mutex already exists, a zero-timeout WaitOne tries to take it: false
                // means another live process owns it; true, or an abandoned mutex whose owner
                // died, means this process now owns it and runs as the first instance.
                try { return !_single.WaitOne(0); }
                catch (AbandonedMutexException) { return false; }
            } catch (Exception ex) { DiagLog("mutex error, treat as new: " + ex.Message); return false; }
        }
        /// <summary>
        /// Tries loopback ports 17583 through 17609 in order (27 candidates). For example, if 17583
        /// and 17584 are taken, it binds 17585 and triedErrors holds two entries, which are logged
        /// only if every port fails.
        /// </summary>
        private static void StartBridge() {
            // 端口被占/被拦时依次尝试，失败不再静默
            List<string> triedErrors = new List<string>();
            int candidate = 17583;
            for (int attempt = 0; attempt < 27; attempt++) {
                try {
                    TcpListener l = new TcpListener(IPAddress.Loopback, candidate);
                    l.Start();
                    // A failure here is ignored; the listener is still used.
                    try { SetHandleInformation(l.Server.Handle, HANDLE_FLAG_INHERIT, 0); } catch {}
                    _listener = l; _port = candidate;
                    DiagLog("StartBridge LISTEN ok port=" + candidate);
                    break;
                } catch (Exception ex) {
                    // Each failure is recorded as port:ExceptionType(message) with newlines
                    // flattened, so the whole list fits on one log line.
                    triedErrors.Add(candidate + ":" + ex.GetType().Name + "(" + ex.Message.Replace("\n"," ") + ")");
                    _listener = null;
                }
                candidate++;
            }
            // With no listener, no accept thread starts and _port stays 0, yet Main still writes
            // the port file and launches the browser.
            if (_listener == null) {
                _port = 0;
                DiagLog("StartBridge ALL_PORTS_FAILED " + string.Join(" | ", triedErrors.ToArray()));
                return;
            }
            Thread th = new Thread(new ThreadStart(BridgeLoop));
            // A background thread, so it never keeps the process alive after Main returns.
            th.IsBackground = true; th.Start();
            DiagLog("StartBridge loop thread started");
        }

        private static void BridgeLoop() {
            DiagLog("BridgeLoop enter");
            // Each accepted connection goes to the thread pool, so a slow export does not block
            // further accepts; an exception from accept, including the one caused by Stop in Main,
            // ends the loop.
            while (_running) {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception ex) { DiagLog("BridgeLoop accept exit: " + ex.GetType().Name + " " + ex.Message); return; }
                try { ThreadPool.QueueUserWorkItem(delegate { HandleClient(client); }); }
                catch { try { client.Close(); } catch {} }
            }
        }

        private static void HandleClient(TcpClient client) {
            // Each connection carries exactly one request and one response and is then disposed;
            // the 60-second timeouts limit how long a stalled peer can hold a pool thread.
            using (client) {
                client.ReceiveTimeout = 60000;
                client.SendTimeout = 60000;
                try {
                    NetworkStream stream = client.GetStream();
                    var req = ReadRequest(stream);
                    if (req == null) return;
                    string path = req.Item1, method = req.Item2;
                    string body = req.Item4;
                    try { DiagLog("REQ " + method + " " + path + " from " + client.Client.RemoteEndPoint); } catch {}

                    // Any OPTIONS request, whatever its path, is answered with 200 so that CORS
                    // preflights succeed; the CORS headers themselves come from WriteJson.
                    if (method == "OPTIONS") {
                        WriteJson(stream, 200, "{\"ok\":true}");
                        return;
                    }

                    if (method == "GET" && (path == "/ping" || path.StartsWith("/ping?"))) {
                        // Spine.com is searched for again on every ping rather than cached, so
                        // installing or moving Spine is picked up without a restart.
                        string com = FindSpineCom();
                        List<string> versions = ListInstalledSpineVersions();
                        string updatesPath = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            "Spine", "updates");
                        Dictionary<string, object> ping = new Dictionary<string, object>();
                        ping["ok"] = true; ping["app"] = "spine-preview-bridge"; ping["spineCom"] = com ?? ""; ping["installedVersions"] = versions;
                        Dictionary<string, object> diag = new Dictionary<string, object>();
                        diag["userProfile"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        diag["updatesPath"] = updatesPath;
                        diag["updatesExists"] = System.IO.Directory.Exists(updatesPath);
                        // Repeats the version scan, but records the exception message in enumError
                        // where ListInstalledSpineVersions would silently return a partial list.
                        try {
                            // 与 ListInstalledSpineVersions 一致：直接枚举 updates 下的文件（文件名即版本号）
                            List<string> fileNames = new List<string>();
                            if (System.IO.Directory.Exists(updatesPath)) {
                                foreach (string p in System.IO.Directory.GetFiles(updatesPath)) {
                                    string fn = System.IO.Path.GetFileName(p);
                                    if (System.Text.RegularExpressions.Regex.IsMatch(fn, @"^\d+\.\d+\.\d+")) fileNames.Add(fn);
                                }
                            }
                            diag["enumFiles"] = fileNames;
                        } catch (Exception ex2) { diag["enumError"] = ex2.Message; }
                        ping["diag"] = diag;
                        WriteJson(stream, 200, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ping));
                        return;
                    }

                    // Failures still use status 200 with ok set to false and the message, so the
                    // caller decides by the ok field and not by the HTTP status.
                    if (method == "POST" && (path == "/export" || path.StartsWith("/export?"))) {
                        try {
                            Dictionary<string, object> result = DoExport(body);
                            JavaScriptSerializer ser = new JavaScriptSerializer();
                            // The limit is raised to 512 MiB because the response carries every
                            // exported file as base64.
                            ser.MaxJsonLength = 512 * 1024 * 1024;
                            WriteJson(stream, 200, ser.Serialize(result));
                        } catch (Exception x) {
                            Dictionary<string, object> err = new Dictionary<string, object>();
                            err["ok"] = false;
                            err["error"] = x.Message;
                            // Only the first line is logged, because CLI failure messages append
                            // the whole CLI log after a newline.
                            DiagLog("Export failed: " + x.Message.Split('\n')[0]);
                            WriteJson(stream, 200, new JavaScriptSerializer().Serialize(err));
                        }
                        return;
                    }

                    // Any other method or path gets a 404 JSON body.
                    WriteJson(stream, 404, "{\"ok\":false,\"error\":\"not found\"}");
                } catch {
                }
            }
        }

        /// <summary>
        /// Returns (path without query, method, headers, body), or null when the stream ends before
        /// the header block is complete or the request line has fewer than two parts.
        /// </summary>
        private static Tuple<string, string, Dictionary<string, string>, string> ReadRequest(NetworkStream stream) {
            List<byte> headerBytes = new List<byte>();
            int matched = 0;
            // Headers are read one byte at a time, up to 1 MiB, so no body bytes are consumed
            // early. The loop stops only when the last four bytes are CR LF CR LF; the matched
            // counter only decides when that check runs. If the cap is reached first, whatever was
            // read is parsed.
            while (headerBytes.Count < 1024 * 1024) {
                int b = stream.ReadByte();
                if (b == -1) return null;
                headerBytes.Add((byte)b);
                if (b == '\r' || b == '\n') {
                    if (b == '\r') matched = 1;
                    else if (matched == 1) matched = 2;
                    else matched = 0;
                    if (matched == 2 && headerBytes.Count >= 4 && headerBytes[headerBytes.Count - 4] == '\r' && headerBytes[headerBytes.Count - 3] == '\n' && headerBytes[headerBytes.Count - 2] == '\r' && headerBytes[headerBytes.Count - 1] == '\n') break;
                    matched = b == '\r' ? 1 : 0;
                } else matched = 0;
            }
            string headers = Encoding.UTF8.GetString(headerBytes.ToArray());
            string[] lines = headers.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0) return null;
            // For example, "GET /ping?x=1 HTTP/1.1" gives the method GET, the url /ping?x=1 and
            // the path /ping.
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) return null;
            string method = requestLine[0];
            string url = requestLine[1];
            string path = url.Contains("?") ? url.Substring(0, url.IndexOf('?')) : url;
            Dictionary<string, string> headerMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++) {
                string line = lines[i];
                int colon = line.IndexOf(':');
                // Header names compare case-insensitively, a repeated name keeps its last value,
                // and lines without a colon, such as the trailing empty ones, are skipped.
                if (colon > 0) headerMap[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            int contentLength = 0;
            // A missing, non-numeric or negative Content-Length leaves the body empty; no other
            // header is used to find the body.
            if (headerMap.ContainsKey("Content-Length")) int.TryParse(headerMap["Content-Length"], out contentLength);
            string body = "";
            if (contentLength > 0) {
                byte[] bodyBytes = new byte[contentLength];
                int total = 0;
                // Reads until Content-Length bytes have arrived or the peer stops sending, and
                // decodes only the bytes actually received.
                while (total < contentLength) {
                    int n = stream.Read(bodyBytes, total, contentLength - total);
                    if (n <= 0) break;
                    total += n;
                }
                body = Encoding.UTF8.GetString(bodyBytes, 0, total);
            }
            return Tuple.Create(path, method, headerMap, body);
        }

        private static void WriteJson(NetworkStream stream, int status, string json) {
            // Only 200 and 404 are passed in by this code; any other status would be labelled Bad
            // Request.
            string reason = status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Request";
            // The CORS and private-network headers allow the page, which is opened from a file
            // URL, to call this loopback server.
            string headers = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                "Access-Control-Allow-Headers: Content-Type\r\n" +
                "Access-Control-Allow-Private-Network: true\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: close\r\n";
            byte[] body = Encoding.UTF8.GetBytes(json);
            // Content-Length counts the UTF-8 bytes rather than the characters, so a Chinese error
            // message of 10 characters counts as 30 bytes.
            headers += "Content-Length: " + body.Length + "\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(headers);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Shape of the /export JSON body, bound by field name by JavaScriptSerializer;
        /// editorVersion may be empty.
        /// </summary>
        private class ExportRequest {
            public List<ExportEntry> entries = new List<ExportEntry>();
            public string editorVersion = "";
        }

        /// <summary>
        /// One uploaded file: a project-relative path and its content in base64.
        /// </summary>
        private class ExportEntry {
            public string path = "";
            public string dataB64 = "";
        }

        /// <summary>
        /// Export pipeline: parse the request, find Spine.com, return a cached result if there is
        /// one, otherwise write the entries into a fresh temp project, run the CLI, check and
        /// collect its output, and cache the success. Every failure is thrown as an exception,
        /// which HandleClient turns into ok=false.
        /// </summary>
        private static Dictionary<string, object> DoExport(string bodyJson) {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = 512 * 1024 * 1024;
            ExportRequest req = ser.Deserialize<ExportRequest>(bodyJson);
            if (req == null || req.entries == null || req.entries.Count == 0) throw new InvalidOperationException("请求中没有文件");
            Stopwatch timing = Stopwatch.StartNew();

            // Spine.com is located before the cache lookup because its path and timestamp are part
            // of the cache key.
            string spineCom = FindSpineCom();
            if (String.IsNullOrEmpty(spineCom)) throw new InvalidOperationException("未找到本机 Spine 编辑器（Spine.com）。请安装 Spine，或在 Spine 启动器中安装对应版本后重试。");

            string cachePath = null;
            // A cached result is reused only when it has ok=true and a files list; its cacheHit
            // and elapsedMs are overwritten. Any error in computing the key or reading the file
            // just leads to a fresh export.
            try {
                cachePath = GetExportCachePath(req, spineCom);
                if (File.Exists(cachePath)) {
                    Dictionary<string, object> cached = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(cachePath, Encoding.UTF8));
                    if (cached != null && cached.ContainsKey("ok") && Equals(cached["ok"], true) && cached.ContainsKey("files")) {
                        cached["cacheHit"] = true;
                        cached["elapsedMs"] = timing.ElapsedMilliseconds;
                        DiagLog("Export cache hit after " + timing.ElapsedMilliseconds + "ms");
                        return cached;
                    }
                }
            } catch (Exception cacheEx) {
                DiagLog("Export cache read skipped: " + cacheEx.Message);
            }

            // A unique folder under %TEMP%\spine-preview-export for each request, so concurrent
            // exports never share files.
            string work = Path.Combine(Path.GetTempPath(), "spine-preview-export", Guid.NewGuid().ToString("N"));
            string projDir = Path.Combine(work, "proj");
            string outDir = Path.Combine(work, "out");
            Directory.CreateDirectory(projDir);
            Directory.CreateDirectory(outDir);
            try {
                foreach (ExportEntry en in req.entries) {
                    // Backslashes become slashes and leading slashes are removed, so \proj\a.spine
                    // becomes proj/a.spine. Entries that end up empty, or that contain "..", ":"
                    // or "//", such as ../x or C:/x, are skipped without an error.
                    string rel = (en.path ?? "").Replace('\\', '/').TrimStart('/');
                    if (rel.Length == 0 || rel.Contains("..") || rel.Contains(":") || rel.Contains("//")) continue;
                    // 防止相对路径穿越隔离目录。
                    string fullPath = Path.GetFullPath(Path.Combine(projDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // A second guard on the resolved absolute path: anything that does not resolve
                    // inside projDir is skipped.
                    if (!fullPath.StartsWith(Path.GetFullPath(projDir), StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                    byte[] data;
                    // Invalid base64 skips the entry; a null or empty dataB64 decodes to an empty
                    // array and is written as an empty file.
                    try { data = Convert.FromBase64String(en.dataB64 ?? ""); } catch { continue; }
                    File.WriteAllBytes(fullPath, data);
                }

            string[] spineFiles = Directory.GetFiles(projDir, "*.spine", SearchOption.AllDirectories);
            if (spineFiles.Length == 0) throw new InvalidOperationException("没有找到 .spine 工程文件");
            // When several .spine files are uploaded, the first one returned by the directory
            // listing is exported.
            string inputFile = spineFiles[0];
            string projMajorMinor = DetectProjectMajorMinor(inputFile);
            string editorVer = req.editorVersion;
            // A client-supplied version is kept only if it consists of letters, digits,
            // underscores, dots and hyphens, for example 4.1.24, because it is placed inside the
            // quoted -u argument; otherwise the installed-version lookup is used.
            if (!String.IsNullOrEmpty(editorVer) && !Regex.IsMatch(editorVer, @"^[\w.\-]+$")) editorVer = "";
            if (String.IsNullOrEmpty(editorVer)) editorVer = PickInstalledEditor(projMajorMinor);

            StringBuilder args = new StringBuilder();
            // With no version, -u is left out. A full example of the result: -u "4.1.24" -i
            // "<temp>\proj\a.spine" -o "<temp>\out" -e json+pack.
            if (!String.IsNullOrEmpty(editorVer)) args.Append("-u \"" + editorVer + "\" ");
            args.Append("-i \"" + inputFile + "\" ");
            args.Append("-o \"" + outDir + "\" ");
            args.Append("-e json+pack");

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = spineCom;
            psi.Arguments = args.ToString();
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            // The CLI runs from the Spine install folder.
            psi.WorkingDirectory = Path.GetDirectoryName(spineCom);

            string log;
            using (Process p = Process.Start(psi)) {
                StringBuilder output = new StringBuilder();
                StringBuilder errors = new StringBuilder();
                // 避免死锁：先启动异步读取，再等待退出
                p.OutputDataReceived += (sender, e) => { if (e.Data != null) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (sender, e) => { if (e.Data != null) errors.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // After 180 seconds the CLI is killed and the request fails; the finally block
                // still deletes the temp folder.
                if (!p.WaitForExit(180000)) {  // 3分钟超时
                    try { p.Kill(); } catch {}
                    throw new InvalidOperationException("Spine CLI 导出超时（180 秒）");
                }
                p.WaitForExit(); // 确保所有异步输出读取完成（避免退出时的竞态）
                log = output.ToString() + (errors.Length > 0 ? "\n[stderr]\n" + errors.ToString() : "");
                // A nonzero exit code fails the request, and the message carries the code and the
                // full stdout/stderr log.
                if (p.ExitCode != 0) throw new InvalidOperationException("Spine CLI 退出码 " + p.ExitCode + "。\n" + log);
            }

            List<Dictionary<string, string>> files = new List<Dictionary<string, string>>();
            // Every output file is returned, with its path made relative to outDir using forward
            // slashes; for example out\skel\a.json becomes skel/a.json.
            foreach (string f in Directory.GetFiles(outDir, "*", SearchOption.AllDirectories)) {
                string rel = f.Substring(outDir.Length + 1).Replace('\\', '/');
                files.Add(new Dictionary<string, string> { { "path", rel }, { "dataB64", Convert.ToBase64String(File.ReadAllBytes(f)) } });
            }
            // A successful result must include at least one .json file, one .atlas file and one
            // png, jpg, jpeg or webp image; otherwise the request fails with the log, and nothing
            // is cached.
            if (!files.Exists(delegate(Dictionary<string, string> x) { return x["path"].EndsWith(".json", StringComparison.OrdinalIgnoreCase); })) throw new InvalidOperationException("导出未产生 JSON 骨架。\n" + log);
            if (!files.Exists(delegate(Dictionary<string, string> x) { return x["path"].EndsWith(".atlas", StringComparison.OrdinalIgnoreCase); }) || !files.Exists(delegate(Dictionary<string, string> x) { return Regex.IsMatch(x["path"], @"\.(png|jpg|jpeg|webp)$", RegexOptions.IgnoreCase); })) throw new InvalidOperationException("源工程导出缺少图集或贴图，请拖入包含 images 散图的完整工程文件夹，并检查工程图片路径。\n" + log);

            Dictionary<string, object> success = new Dictionary<string, object>();
            success["ok"] = true;
            success["projectVersion"] = projMajorMinor ?? "";
            success["editorVersion"] = editorVer ?? "";
            success["files"] = files;
            success["logs"] = log;
            success["cacheHit"] = false;
            success["elapsedMs"] = timing.ElapsedMilliseconds;
            // Only successful exports are cached; cachePath is null when the key could not be
            // computed.
            if (cachePath != null) SaveExportCache(cachePath, ser.Serialize(success));
            DiagLog("Export completed after " + timing.ElapsedMilliseconds + "ms");
            return success;
            } finally {
                // 成功、失败或异常返回都不能保留本次导出的临时目录。
                try { Directory.Delete(work, true); } catch { }
            }
        }

        /// <summary>
        /// Builds the cache file path from a SHA-256 hash of everything that can change the output.
        /// The inputs are a format tag, the path and modification time of Spine.com, the requested
        /// editor version, and the name, size and time of each installed version file. Then come
        /// the first .spine path in upload order and every entry's path and data sorted by path.
        /// Because of the sorting, upload order does not change the key, while installing or
        /// updating an editor does.
        /// </summary>
        private static string GetExportCachePath(ExportRequest req, string spineCom) {
            List<ExportEntry> entries = new List<ExportEntry>(req.entries);
            entries.Sort(delegate(ExportEntry a, ExportEntry b) { return StringComparer.Ordinal.Compare(a.path, b.path); });
            List<string> versions = ListInstalledSpineVersions();
            versions.Sort(StringComparer.Ordinal);
            using (SHA256 sha = SHA256.Create())
            using (CryptoStream stream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
                writer.Write("spine-preview-export-v1");
                writer.Write(spineCom);
                writer.Write(File.GetLastWriteTimeUtc(spineCom).Ticks);
                writer.Write(req.editorVersion ?? "");
                string updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Spine", "updates");
                foreach (string version in versions) {
                    FileInfo info = new FileInfo(Path.Combine(updates, version));
                    writer.Write(version);
                    writer.Write(info.Length);
                    writer.Write(info.LastWriteTimeUtc.Ticks);
                }
                // The empty string marks the end of the variable-length version list.
                writer.Write("");
                ExportEntry selected = req.entries.Find(delegate(ExportEntry e) { return (e.path ?? "").EndsWith(".spine", StringComparison.OrdinalIgnoreCase); });
                writer.Write(selected == null ? "" : selected.path);
                foreach (ExportEntry en in entries) { writer.Write(en.path ?? ""); writer.Write(en.dataB64 ?? ""); }
                // FlushFinalBlock completes the hash; sha.Hash is read only after it.
                writer.Flush(); stream.FlushFinalBlock();
                string hash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                // The result is 64 lowercase hex characters plus .json, inside export-cache-v1
                // under _root.
                return Path.Combine(_root, "export-cache-v1", hash + ".json");
            }
        }

        /// <summary>
        /// Writes to a uniquely named temp file and then replaces or moves it into place, so
        /// readers never see a partly written cache file.
        /// </summary>
        private static void SaveExportCache(string path, string json) {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                string directory = Path.GetDirectoryName(path);
                Directory.CreateDirectory(directory);
                File.WriteAllText(temp, json, Encoding.UTF8);
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                // Eviction removes the oldest files by write time until the folder totals 128 MiB
                // or less. For example, 100 MiB old plus 50 MiB new comes to 150 MiB, so the old
                // file goes. A single new file larger than the limit is removed too, because it is
                // the last one left.
                List<FileInfo> cached = new List<FileInfo>(new DirectoryInfo(directory).GetFiles("*.json"));
                long total = 0;
                foreach (FileInfo info in cached) total += info.Length;
                cached.Sort(delegate(FileInfo a, FileInfo b) { return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc); });
                foreach (FileInfo info in cached) {
                    if (total <= 128L * 1024 * 1024) break; long removed = info.Length; info.Delete(); total -= removed;
                }
            } catch (Exception saveEx) { DiagLog("Export cache write skipped: " + saveEx.Message); }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }

        // 探测 .spine 工程的 Spine 大版本（4.0/4.1/…），读解压后的文件头
        private static string DetectProjectMajorMinor(string spineFile) {
            // The .spine file is read as a raw deflate stream. Up to 256 decompressed bytes are
            // scanned for the first x.y.z pattern, and x.y is returned, so a header containing
            // 4.1.24 gives 4.1. Any failure returns null.
            try {
                using (var fs = System.IO.File.OpenRead(spineFile))
                using (var ds = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Decompress)) {
                    byte[] header = new byte[256];
                    int total = 0; int n;
                    while (total < header.Length && (n = ds.Read(header, total, header.Length - total)) > 0) total += n;
                    string s = System.Text.Encoding.ASCII.GetString(header, 0, total);
                    Match m = System.Text.RegularExpressions.Regex.Match(s, @"(\d+)\.(\d+)\.(\d+)");
                    if (m.Success) return m.Groups[1].Value + "." + m.Groups[2].Value;
                }
            } catch {}
            return null;
        }

        private static List<string> ListInstalledSpineVersions() {
            List<string> vs = new List<string>();
            try {
                string updates = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Spine", "updates");
                if (System.IO.Directory.Exists(updates))
                    foreach (string p in System.IO.Directory.GetFiles(updates)) {
                        string fn = System.IO.Path.GetFileName(p);
                        if (System.Text.RegularExpressions.Regex.IsMatch(fn, @"^\d+\.\d+\.\d+")) vs.Add(fn);
                    }
            } catch {}
            return vs;
        }
        /// <summary>
        /// Picks the highest installed patch for the major.minor. For 4.1 with 4.0.64, 4.1.19 and
        /// 4.1.24-beta installed, the suffix is stripped for comparison, 4.1.24 wins, and the
        /// original name 4.1.24-beta is returned. The trailing dot keeps 4.1 from matching 4.10.x,
        /// and an empty input returns an empty string.
        /// </summary>
        private static string PickInstalledEditor(string majorMinor) {
            if (String.IsNullOrEmpty(majorMinor)) return "";
            System.Version best = null; string bestVer = "";
            foreach (string v in ListInstalledSpineVersions()) {
                string nv = v.Split(new[]{'-'})[0];
                if (!nv.StartsWith(majorMinor + ".", StringComparison.OrdinalIgnoreCase)) continue;
                System.Version parsed;
                if (!System.Version.TryParse(nv, out parsed)) continue;
                if (best == null || parsed > best) { best = parsed; bestVer = v; }
            }
            return bestVer;
        }


        /// <summary>
        /// Checks a fixed list of candidate paths first, and the first existing one wins. Otherwise
        /// it scans the uninstall entries in HKCU, HKLM and the 32-bit HKLM view. Returns null when
        /// nothing is found.
        /// </summary>
        private static string FindSpineCom() {
            List<string> candidates = new List<string>();
            candidates.Add(@"D:\各种工具\sp\Spine\Spine.com");
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spine", "Spine.com"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Spine", "Spine.com"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Spine", "Spine.com"));
            foreach (string c in candidates) if (File.Exists(c)) return c;
            try {
                RegistryKey[] roots = new RegistryKey[] {
                    Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
                    Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
                    Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall")
                };
                foreach (RegistryKey root in roots) {
                    if (root == null) continue;
                    foreach (string name in root.GetSubKeyNames()) {
                        try {
                            using (RegistryKey key = root.OpenSubKey(name)) {
                                if (key == null) continue;
                                string display = Convert.ToString(key.GetValue("DisplayName") ?? "");
                                // Only entries whose DisplayName starts with Spine and does not
                                // contain Preview are considered.
                                if (!display.StartsWith("Spine", StringComparison.OrdinalIgnoreCase) || display.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                string loc = Convert.ToString(key.GetValue("InstallLocation") ?? "");
                                string com = Path.Combine(loc, "Spine.com");
                                if (!String.IsNullOrEmpty(loc) && File.Exists(com)) return com;
                                string icon = Convert.ToString(key.GetValue("DisplayIcon") ?? "");
                                if (!String.IsNullOrEmpty(icon)) {
                                    // DisplayIcon may hold an icon index and quotes:
                                    // "C:\Spine\Spine.exe",0 becomes C:\Spine\Spine.exe, which is
                                    // then mapped to C:\Spine\Spine.com.
                                    icon = icon.Split(new[]{','})[0].Trim(new[]{'\"'});
                                    if (icon.EndsWith("Spine.exe", StringComparison.OrdinalIgnoreCase)) icon = Path.ChangeExtension(icon, ".com");
                                    if (icon.EndsWith("Spine.com", StringComparison.OrdinalIgnoreCase) && File.Exists(icon)) return icon;
                                }
                            }
                        } catch {}
                    }
                }
            } catch {}
            return null;
        }

        /// <summary>
        /// Copies one embedded resource to disk, creating parent folders and overwriting any
        /// existing file; a missing resource throws, which Main does not catch.
        /// </summary>
        private static void Extract(string resourceName, string outputPath) {
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream resource = assembly.GetManifestResourceStream(resourceName)) {
                if (resource == null) {
                    throw new InvalidOperationException("Missing embedded resource: " + resourceName);
                }
                using (FileStream file = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read)) {
                    resource.CopyTo(file);
                }
            }
        }

        /// <summary>
        /// Prefers Edge over Chrome, checking each in Program Files (x86) and then Program Files;
        /// returns null when none of the four paths exists.
        /// </summary>
        private static string FindBrowserPath()
        {
            string[] candidates = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe")
            };

            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
