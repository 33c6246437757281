// Stand-in for the ShutterVault Server, which is another program and not part of this project.
// It answers only the calls Shutter Vault Hub makes. It uses Node.js built-ins only.
//
// Configuration (beside this file, not the working directory):
//   .env            PORT, HOST, UPLOAD_DIR, LOG_DIR, DB_PATH, API_TOKEN. Relative paths are
//                   taken from this folder. A key missing from .env is taken from the environment.
//   libraries.json  {libraries: [{id, name, folder, port}]}: one more listener per library, on
//                   its port, for its folder. Its key is `apiToken` in server-secrets.json in
//                   <folder>/.shuttervault/, <folder>/.homevault/ or <folder>/ (first found).
//   keep-awake.flag "1" or "0", written by the Hub: read as the server starts and whenever it
//                   changes, and the state logged. Keeping Windows awake is the real server's work;
//                   this stand-in only says what it would hold.
// The main listener serves UPLOAD_DIR with API_TOKEN; with no API_TOKEN it asks for no key.
// A profile's library without a key refuses every call but /health and /hub/busy (open to all).
//
// Records: JSON (the name app.db notwithstanding). The main library's file is DB_PATH (default
// UPLOAD_DIR/.shuttervault/app.db). A profile's is the first app.db in <folder>/.shuttervault/,
// <folder>/.homevault/ or <folder>/, else <folder>/.shuttervault/app.db. Every part is optional:
//   {
//     "devices": [{"id", "name" (as the phone reports it), "custom_name", "phone_tag", "key_tag",
//                  "created_at", "last_seen_at", "moved_at", "folder" (default: the id)}],
//     "runs":    [{"device_id", "device_name", "kind" ("run" = the phone's report), "started_at",
//                  "ended_at" (none while running), "trigger", "photos", "videos", "added",
//                  "added_videos", "failed", "daily_limit", "added_today", "still_pending",
//                  "outcome", "detail"}],
//     "damaged": [{"file", "state": "waiting" | "gone"}],
//     "previews": {"automatic": true, "disk_full": false}
//   }
// Times are ISO-8601 UTC strings, e.g. "2024-05-01T10:00:00Z".
//
// Media: every photo or video file under the library folder, skipping names that start with a
// dot. A phone's media are the files under <library>/<its folder>/ at any depth; a photo and a
// video count alike (media_count = photo_count = files, total_bytes = their sizes). A top folder
// with media that no device claims gets its own stats row (a removed phone's photos stay).
// A photo's preview is ready when <records folder>/previews/<its path>.jpg exists.
//
// Logs: LOG_DIR/server.log (and stdout). LOG_DIR/support-errors.json counts refusals
// (auth/authorization) and failed calls, status 500 and up (server/error) per UTC day.
'use strict';
const fs = require('fs');
const path = require('path');
const http = require('http');

const DAY = 86400000;
const PHOTO = new Set(['.jpg', '.jpeg', '.png', '.heic', '.heif', '.gif', '.webp', '.dng', '.tif', '.tiff', '.bmp', '.avif']);
const VIDEO = new Set(['.mov', '.mp4', '.m4v', '.3gp', '.avi', '.mkv', '.webm']);
const DATA_DIRS = ['.shuttervault', '.homevault', ''];

const time = (s) => { const t = typeof s === 'string' ? Date.parse(s) : NaN; return isNaN(t) ? null : t; };
const displayName = (d) => d.custom_name || d.name || null;
const list = (v) => (Array.isArray(v) ? v : []);

/** The records file of a profile's library. */
function recordsFileIn(folder) {
  for (const d of DATA_DIRS) {
    const file = path.join(folder, d, 'app.db');
    if (fs.existsSync(file)) return file;
  }
  return path.join(folder, '.shuttervault', 'app.db');
}

/** A library's records; a missing file is an empty library, an unreadable one throws. */
function readRecords(file) {
  if (!fs.existsSync(file)) return {};
  const rec = JSON.parse(fs.readFileSync(file, 'utf8'));
  if (rec === null || typeof rec !== 'object' || Array.isArray(rec)) throw new Error('records are not a JSON object');
  return rec;
}

function writeRecords(file, rec) {
  fs.mkdirSync(path.dirname(file), { recursive: true });
  fs.writeFileSync(file + '.tmp', JSON.stringify(rec, null, 2));
  fs.renameSync(file + '.tmp', file);
}

/** Every photo and video under root: [{rel, kind, size}], rel with forward slashes. */
function listMedia(root) {
  const out = [];
  (function walk(dir, rel) {
    let entries;
    try { entries = fs.readdirSync(dir, { withFileTypes: true }); } catch { return; }
    for (const e of entries) {
      if (e.name.startsWith('.')) continue;
      const full = path.join(dir, e.name);
      const r = rel ? rel + '/' + e.name : e.name;
      if (e.isDirectory()) { walk(full, r); continue; }
      const ext = path.extname(e.name).toLowerCase();
      const kind = PHOTO.has(ext) ? 'photo' : VIDEO.has(ext) ? 'video' : null;
      if (!kind || !e.isFile()) continue;
      try { out.push({ rel: r, kind, size: fs.statSync(full).size }); } catch { /* gone meanwhile */ }
    }
  })(root, '');
  return out;
}

/** The newest ended_at among runs, or null. */
function lastEnded(runs) {
  let best = null;
  for (const r of runs) if (time(r.ended_at) !== null && (best === null || time(r.ended_at) > time(best))) best = r.ended_at;
  return best;
}

/** The device rows /gallery/devices answers, worked out from records and files. */
function deviceRows(rec, media) {
  const perFolder = new Map();
  for (const m of media) {
    if (!m.rel.includes('/')) continue;
    const top = m.rel.split('/')[0];
    const f = perFolder.get(top) || { count: 0, bytes: 0 };
    f.count++; f.bytes += m.size;
    perFolder.set(top, f);
  }
  const runs = list(rec.runs);
  const rows = list(rec.devices).map((d) => {
    const mine = runs.filter((r) => r.device_id === d.id);
    const last = lastEnded(mine);
    const report = mine.filter((r) => r.kind === 'run' && Number.isInteger(r.still_pending) && time(r.ended_at) !== null)
      .sort((a, b) => time(b.ended_at) - time(a.ended_at))[0];
    const f = perFolder.get(d.folder || d.id) || { count: 0, bytes: 0 };
    perFolder.delete(d.folder || d.id);
    return {
      id: d.id, name: displayName(d), reported_name: d.name ?? null, custom_name: d.custom_name || null,
      phone_tag: d.phone_tag ?? null, key_tag: d.key_tag ?? '', created_at: d.created_at ?? null,
      last_seen_at: d.last_seen_at ?? null, media_count: f.count, photo_count: f.count, total_bytes: f.bytes,
      still_pending: report ? report.still_pending : null, pending_at: report ? report.ended_at : null,
      last_backup_at: last, backup_overdue: last !== null && Date.now() - time(last) > 7 * DAY,
      moved_at: d.moved_at ?? null,
    };
  });
  return { rows, unclaimed: perFolder };
}

function readEnv(file) {
  const out = {};
  let text = '';
  try { text = fs.readFileSync(file, 'utf8'); } catch { return out; }
  for (const line of text.split(/\r?\n/)) {
    const m = /^\s*([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(.*?)\s*$/.exec(line);
    if (m) out[m[1]] = m[2].replace(/^(['"])(.*)\1$/, '$2');
  }
  return out;
}

/** The access key stored with a library folder, as the Hub's PeopleService.ReadKey finds it. */
function readKey(folder) {
  for (const d of DATA_DIRS) {
    try {
      const token = JSON.parse(fs.readFileSync(path.join(folder, d, 'server-secrets.json'), 'utf8')).apiToken;
      if (typeof token === 'string' && token.trim()) return token;
    } catch { /* not here */ }
  }
  return null;
}

const escapeHtml = (s) => String(s).replace(/[&<>"']/g, (c) => `&#${c.charCodeAt(0)};`);

function start() {
  const here = __dirname;
  const fileEnv = readEnv(path.join(here, '.env'));
  const env = (k, dflt) => fileEnv[k] ?? process.env[k] ?? dflt;
  const uploadDir = path.resolve(here, env('UPLOAD_DIR', 'uploads'));
  const logDir = path.resolve(here, env('LOG_DIR', path.join(uploadDir, '.shuttervault', '.logs')));
  const dbPath = path.resolve(here, env('DB_PATH', path.join(uploadDir, '.shuttervault', 'app.db')));
  const host = env('HOST', '127.0.0.1');
  const apiToken = env('API_TOKEN', '');
  fs.mkdirSync(logDir, { recursive: true });

  const log = (line) => {
    const text = `${new Date().toISOString()} ${line}`;
    console.log(text);
    try { fs.appendFileSync(path.join(logDir, 'server.log'), text + '\n'); } catch { /* nowhere to log */ }
  };

  const countError = (source, kind) => {
    const file = path.join(logDir, 'support-errors.json');
    const day = new Date().toISOString().slice(0, 10);
    const oldest = new Date(Date.now() - 27 * DAY).toISOString().slice(0, 10);
    let incomplete = false;
    let rows = [];
    try {
      const o = JSON.parse(fs.readFileSync(file, 'utf8'));
      incomplete = o.historyIncomplete === true;
      rows = list(o.rows);
    } catch (e) { if (e.code !== 'ENOENT') incomplete = true; }
    rows = rows.filter((r) => r && typeof r.day === 'string' && r.day >= oldest && r.day <= day);
    const row = rows.find((r) => r.day === day && r.source === source && r.kind === kind);
    if (row) row.count = (Number.isInteger(row.count) ? row.count : 0) + 1;
    else rows.push({ day, source, kind, count: 1 });
    try {
      fs.writeFileSync(file + '.tmp', JSON.stringify({ version: 1, historyIncomplete: incomplete, rows }));
      fs.renameSync(file + '.tmp', file);
    } catch (e) { log(`could not write support-errors.json: ${e.message}`); }
  };

  const flagFile = path.join(here, 'keep-awake.flag');
  const readKeepAwake = () => {
    let on = false;
    try { on = fs.readFileSync(flagFile, 'utf8').trim() === '1'; } catch (e) { if (e.code !== 'ENOENT') log(`keep-awake.flag could not be read: ${e.message}`); }
    log(on ? 'keep-awake: on, would keep this computer awake while plugged in' : 'keep-awake: off, sleep as Windows decides');
  };
  readKeepAwake();
  fs.watchFile(flagFile, { interval: 1000 }, readKeepAwake);

  const libraries = [{ name: 'Shutter Vault', root: uploadDir, records: () => dbPath, key: () => apiToken || null, port: Number(env('PORT', '3000')), main: true }];
  try {
    const file = JSON.parse(fs.readFileSync(path.join(here, 'libraries.json'), 'utf8'));
    for (const l of list(file.libraries)) {
      const port = Number(l.port);
      if (!l.folder || !Number.isInteger(port) || port <= 0 || libraries.some((x) => x.port === port)) {
        log(`libraries.json: skipped ${l.name || l.id} (no folder, or no free port)`);
        continue;
      }
      const root = path.resolve(here, l.folder);
      libraries.push({ name: l.name || l.id || root, root, records: () => recordsFileIn(root), key: () => readKey(root), port });
    }
  } catch (e) { if (e.code !== 'ENOENT') log(`libraries.json could not be read: ${e.message}`); }

  const backingUp = () => libraries.some((lib) => {
    try { return list(readRecords(lib.records()).runs).some((r) => r.started_at && !r.ended_at); } catch { return false; }
  });

  const send = (res, status, body, type = 'application/json; charset=utf-8') => {
    res.writeHead(status, { 'Content-Type': type });
    res.end(typeof body === 'string' ? body : JSON.stringify(body));
  };

  const readBody = (req) => new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
    req.on('error', reject);
  });

  async function handle(lib, req, res, url) {
    const p = url.pathname;
    const get = req.method === 'GET';
    const available = fs.existsSync(lib.root);
    if (get && p === '/health') return send(res, available ? 200 : 503, available ? { ok: true } : { ok: false, error: 'folder not available' });
    if (get && p === '/hub/busy') return send(res, 200, { backing_up: backingUp() });

    const key = lib.key();
    const allowed = (!key && lib.main) || (key && (req.headers.authorization === `Bearer ${key}`
      || (get && p === '/gallery' && url.searchParams.get('token') === key)));
    if (!allowed) return send(res, 401, { error: 'unauthorized' });
    if (!available) return send(res, 503, { error: 'folder not available' });

    const file = lib.records();
    const rec = readRecords(file);
    const device = /^\/gallery\/devices\/([^/]+)$/.exec(p);
    if (device && (req.method === 'PATCH' || req.method === 'DELETE')) {
      const id = decodeURIComponent(device[1]);
      const devices = list(rec.devices);
      const d = devices.find((x) => x.id === id);
      if (!d) return send(res, 404, { error: 'no such device' });
      if (req.method === 'DELETE') {
        rec.devices = devices.filter((x) => x !== d);
      } else {
        let name;
        try { name = JSON.parse(await readBody(req)).name; } catch { name = undefined; }
        if (typeof name !== 'string') return send(res, 400, { error: 'name expected' });
        if (name.trim()) d.custom_name = name.trim(); else delete d.custom_name;
      }
      writeRecords(file, rec);
      log(`${lib.name}: ${req.method === 'DELETE' ? 'removed' : 'renamed'} device ${id}`);
      return send(res, 200, { ok: true });
    }
    if (!get) return send(res, 404, { error: 'not found' });

    const media = listMedia(lib.root);
    switch (p) {
      case '/files':
        return send(res, 200, media.map((m) => m.rel));
      case '/gallery/devices':
        return send(res, 200, deviceRows(rec, media).rows);
      case '/gallery/devices/pairing':
        return send(res, 200, list(rec.devices).map((d) => ({ id: d.id, name: displayName(d), key_tag: d.key_tag ?? '', created_at: d.created_at ?? null })));
      case '/gallery/devices/stats': {
        const { rows, unclaimed } = deviceRows(rec, media);
        const stats = rows.map((d) => ({ device_id: d.id, media_count: d.media_count, photo_count: d.photo_count, total_bytes: d.total_bytes }));
        for (const [folder, f] of unclaimed) stats.push({ device_id: folder, media_count: f.count, photo_count: f.count, total_bytes: f.bytes });
        return send(res, 200, stats);
      }
      case '/gallery/activity': {
        const days = Number(url.searchParams.get('days') || 30);
        const since = Date.now() - (isFinite(days) ? days : 30) * DAY;
        const names = new Map(list(rec.devices).map((d) => [d.id, displayName(d)]));
        const runs = list(rec.runs)
          .filter((r) => (time(r.ended_at) ?? time(r.started_at) ?? -Infinity) >= since)
          .sort((a, b) => (time(b.ended_at) ?? time(b.started_at)) - (time(a.ended_at) ?? time(a.started_at)))
          .map((r) => ({ ...r, device_name: names.get(r.device_id) || r.device_name || null }));
        return send(res, 200, runs);
      }
      case '/gallery/damaged': {
        const damaged = list(rec.damaged);
        return send(res, 200, { waiting: damaged.filter((d) => d.state === 'waiting').length, gone: damaged.filter((d) => d.state === 'gone').length });
      }
      case '/gallery/preview-status': {
        const previews = path.join(path.dirname(file), 'previews');
        const remaining = media.filter((m) => m.kind === 'photo' && !fs.existsSync(path.join(previews, m.rel + '.jpg'))).length;
        const pv = rec.previews || {};
        return send(res, 200, { remaining, automatic: pv.automatic !== false, disk_full: pv.disk_full === true });
      }
      case '/gallery': {
        const items = media.map((m) => `<li>${escapeHtml(m.rel)} (${m.kind}, ${m.size} bytes)</li>`).join('\n');
        return send(res, 200, `<!doctype html>\n<html><head><meta charset="utf-8"><title>${escapeHtml(lib.name)}</title></head>\n`
          + `<body><h1>${escapeHtml(lib.name)}</h1><p>${media.length} photos and videos</p>\n<ul>\n${items}\n</ul></body></html>\n`,
        'text/html; charset=utf-8');
      }
      default:
        return send(res, 404, { error: 'not found' });
    }
  }

  const servers = libraries.map((lib) => {
    const server = http.createServer((req, res) => {
      const url = new URL(req.url, 'http://localhost');
      res.on('finish', () => {
        log(`${lib.name} :${lib.port} ${req.method} ${url.pathname} ${res.statusCode}`);
        if (res.statusCode === 401) countError('auth', 'authorization');
        else if (res.statusCode >= 500) countError('server', 'error');
      });
      handle(lib, req, res, url).catch((e) => {
        log(`${lib.name}: ${req.method} ${url.pathname} failed: ${e.message}`);
        if (!res.headersSent) send(res, 500, { error: 'server error' }); else res.end();
      });
    });
    server.on('error', (e) => {
      log(`${lib.name}: cannot listen on ${host}:${lib.port}: ${e.message}`);
      if (lib.main) process.exit(1);
    });
    server.listen(lib.port, host, () => log(`${lib.name}: listening on ${host}:${lib.port} for ${lib.root}`));
    return server;
  });

  const stop = (signal) => {
    log(`${signal}: stopping`);
    for (const s of servers) { s.close(); s.closeAllConnections(); }
    process.exit(0);
  };
  process.on('SIGTERM', () => stop('SIGTERM'));
  process.on('SIGINT', () => stop('SIGINT'));
}

module.exports = { recordsFileIn, readRecords, listMedia, lastEnded, displayName, list };
if (require.main === module) start();
