// The unpacked page in Debian's Chromium (playwright-core), with the launcher's bridge behind it,
// started under Mono as the xunit tests start it.
const { test, before, after } = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const os = require("node:os");
const path = require("node:path");
const zlib = require("node:zlib");
const { spawn } = require("node:child_process");
const { pathToFileURL } = require("node:url");
const { chromium } = require("playwright-core");

const repo = path.join(__dirname, "..");
const dir = fs.mkdtempSync(path.join(os.tmpdir(), "spine-preview-page-"));
const root = path.join(dir, "D:\\", "spine预览工具", "current-project");
const until = async (check) => { while (!check()) await new Promise((r) => setTimeout(r, 100)); };
let launcher, browser, page, icon;

before(async () => {
  const home = path.join(dir, "home"), spine = path.join(home, ".local", "share", "Spine"), edge = path.join(dir, "Microsoft", "Edge", "Application");
  for (const d of [spine, path.join(home, "Spine", "updates"), edge]) fs.mkdirSync(d, { recursive: true });
  fs.copyFileSync(path.join(repo, "stubs", "home", ".local", "share", "Spine", "Spine.com"), path.join(spine, "Spine.com"));
  fs.chmodSync(path.join(spine, "Spine.com"), 0o755);
  fs.writeFileSync(path.join(home, "Spine", "updates", "4.1.24"), "");
  fs.writeFileSync(path.join(edge, "msedge.exe"), "#!/bin/bash\nsleep 600 &\necho $! > sleep.pid\nwait\n", { mode: 0o755 });
  const env = { ...process.env, HOME: home };
  delete env.XDG_DATA_HOME;
  launcher = spawn("mono", [path.join(repo, "src", "bin", "Debug", "net48", "SpinePreviewToolLauncher.exe")], { cwd: dir, env, stdio: "ignore" });
  await until(() => fs.existsSync(path.join(dir, "sleep.pid")));
  icon = fs.readFileSync(path.join(root, "icon.png")).toString("base64");

  browser = await chromium.launch({ executablePath: "/usr/bin/chromium", args: [
    "--disable-features=TranslateUI,BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessSendPreflights,LocalNetworkAccessChecks",
    "--ignore-gpu-blocklist", "--enable-webgl", "--enable-unsafe-swiftshader", "--allow-file-access-from-files"] });
  page = await browser.newPage();
  await page.goto(pathToFileURL(path.join(root, "index.html")).href);
  await page.waitForFunction(() => /Spine\.com：.*4\.1\.24/.test(document.getElementById("bridge").textContent));
});

after(async () => {
  if (browser) await browser.close();
  try { process.kill(Number(fs.readFileSync(path.join(dir, "sleep.pid"), "utf8"))); } catch {}
  if (launcher.exitCode === null) await new Promise((r) => launcher.on("exit", r));
  fs.rmSync(dir, { recursive: true, force: true });
});

// Drops files (no folder entries, as a synthetic drop has none) and returns the status once the page is done.
async function drop(files) {
  await page.evaluate((files) => {
    const data = new DataTransfer();
    for (const f of files) data.items.add(new File([Uint8Array.from(atob(f.b64), (c) => c.charCodeAt(0))], f.name));
    document.body.dispatchEvent(new DragEvent("drop", { dataTransfer: data, bubbles: true, cancelable: true }));
  }, files);
  await page.waitForFunction(() => /^(预览|没有|播放器错误|导出失败)/.test(document.getElementById("status").textContent));
  return page.textContent("#status");
}

function exported(version) {
  const skeleton = { skeleton: { spine: version }, bones: [{ name: "root" }], slots: [{ name: "a", bone: "root", attachment: "a" }],
    skins: [{ name: "default", attachments: { a: { a: { width: 32, height: 32 } } } }], animations: { idle: {} } };
  const atlas = "\na.png\nsize: 32,32\nformat: RGBA8888\nfilter: Linear,Linear\nrepeat: none\na\n  rotate: false\n  xy: 0, 0\n  size: 32, 32\n  orig: 32, 32\n  offset: 0, 0\n  index: -1\n";
  return [{ name: "hero.json", b64: Buffer.from(JSON.stringify(skeleton)).toString("base64") },
    { name: "hero.atlas", b64: Buffer.from(atlas).toString("base64") }, { name: "a.png", b64: icon }];
}

test("exported files play in the player of their version", async () => {
  assert.match(await drop(exported("4.0.64")), /^预览：hero\.json（Spine 4\.0\.64）/);
  assert.ok(await page.$('script[src="vendor/spine-player-4.0/spine-player.min.js"]'));
  assert.match(await drop(exported("4.2.43")), /^预览：hero\.json（Spine 4\.2\.43）/);
  assert.ok(await page.$('script[src="vendor/spine-player/spine-player.min.js"]'));
  assert.equal(await page.locator("#player > *").count(), 1);
});

test("a drop with no skeleton and no .spine says so", async () => {
  assert.match(await drop([{ name: "a.png", b64: icon }]), /^没有找到骨架文件/);
});

test("a dropped .spine project is exported by the bridge and previewed", async () => {
  const project = zlib.deflateRawSync(Buffer.from("\0\x064.1.15\0project")).toString("base64");
  assert.match(await drop([{ name: "hero.spine", b64: project }, { name: "a.png", b64: icon }]), /^预览：hero\.json（Spine 4\.1\.24） · 工程版本 4\.1 · 编辑器 4\.1\.24/);
});
