// call.html in headless Chromium with a stand-in for WebView2's window.chrome.webview:
// page -> host messages are POSTed to this server, host -> page messages are long-polled from it.
// Needs Debian's chromium and `npm ci` in src/Assets/call (for livekit-client's bundle).
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const http = require('node:http');
const net = require('node:net');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { spawn } = require('node:child_process');

const callDir = path.join(__dirname, '..', '..', 'src', 'Assets', 'call');
const bundleDir = path.join(callDir, 'node_modules', 'livekit-client', 'dist');

const webviewStub = `
window.chrome = window.chrome || {};
window.chrome.webview = (() => {
  const target = new EventTarget();
  (async () => {
    for (;;) {
      const msg = await (await fetch('/to-page')).json();
      target.dispatchEvent(new MessageEvent('message', { data: msg }));
    }
  })();
  return {
    postMessage: (m) => fetch('/from-page', { method: 'POST', body: JSON.stringify(m) }),
    addEventListener: (t, h) => target.addEventListener(t, h),
  };
})();`;

const fromPage = [];
let fromPageWaiter = null;
const toPage = [];
let toPageWaiter = null;
let server, browser, userDir;

function sendToPage(msg) {
  if (toPageWaiter) { toPageWaiter.end(JSON.stringify(msg)); toPageWaiter = null; }
  else toPage.push(msg);
}

async function nextFromPage(type, ms = 30000) {
  const deadline = Date.now() + ms;
  for (;;) {
    const i = fromPage.findIndex((m) => m.type === type);
    if (i >= 0) return fromPage.splice(i, 1)[0];
    const left = deadline - Date.now();
    if (left <= 0) throw new Error(`no "${type}" from the page; got ${JSON.stringify(fromPage)}`);
    await new Promise((r) => {
      const timer = setTimeout(r, left);
      fromPageWaiter = () => { clearTimeout(timer); r(); };
    });
  }
}

function serve(req, res) {
  const url = new URL(req.url, 'http://x');
  if (url.pathname === '/from-page') {
    let body = '';
    req.on('data', (c) => { body += c; });
    req.on('end', () => { fromPage.push(JSON.parse(body)); res.end(); fromPageWaiter?.(); });
    return;
  }
  if (url.pathname === '/to-page') {
    if (toPage.length) res.end(JSON.stringify(toPage.shift())); else toPageWaiter = res;
    return;
  }
  if (url.pathname === '/webview-stub.js') return res.end(webviewStub);
  const name = path.basename(url.pathname);
  const file = [path.join(callDir, name), path.join(bundleDir, name)].find((f) => fs.existsSync(f));
  if (!file) { res.statusCode = 404; return res.end(); }
  let body = fs.readFileSync(file);
  // The stand-in goes in before any of the page's own scripts, as WebView2 provides it.
  if (name === 'call.html') body = body.toString().replace('<head>', '<head><script src="webview-stub.js"></script>');
  res.setHeader('Content-Type', name.endsWith('.html') ? 'text/html' : 'text/javascript');
  res.end(body);
}

function closedPort() {
  return new Promise((resolve) => {
    const s = net.createServer().listen(0, '127.0.0.1', () => {
      const { port } = s.address();
      s.close(() => resolve(port));
    });
  });
}

before(async () => {
  server = http.createServer(serve);
  await new Promise((r) => server.listen(0, '127.0.0.1', r));
  userDir = fs.mkdtempSync(path.join(os.tmpdir(), 'call-chromium-'));
  browser = spawn(process.env.CHROMIUM || '/usr/bin/chromium', [
    '--headless', '--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run',
    '--disable-background-networking', '--disable-component-update', '--disable-sync',
    `--user-data-dir=${userDir}`, `http://127.0.0.1:${server.address().port}/call.html`,
  ], { stdio: 'ignore', detached: true });
});

after(() => {
  try { process.kill(-browser.pid, 'SIGKILL'); } catch { }
  toPageWaiter?.end('{}');
  server.closeAllConnections();
  server.close();
  fs.rmSync(userDir, { recursive: true, force: true });
});

test('call page posts ready, then error for a join where no server listens', { timeout: 90000 }, async () => {
  await nextFromPage('ready');
  const port = await closedPort();
  sendToPage({ type: 'join', wsUrl: `ws://127.0.0.1:${port}`, token: 'token', callType: 'voice', iceServers: [] });
  const err = await nextFromPage('error', 60000);
  // livekit-client's own connection error: its bundle loaded and the room tried the address.
  assert.match(err.message, /signal connection/);
  assert.ok(!fromPage.some((m) => m.type === 'connected'));
});
