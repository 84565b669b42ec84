// Stand-in for the Evolution API server (a WhatsApp gateway), which cannot be had here.
// It serves only the endpoints the program calls (EvolutionApiClient): instances with a
// connection state, create / connect with a QR and pairing answer, logout, the chat list and
// sendText. Every request must carry `apikey: <AUTHENTICATION_API_KEY>`. Pairing is taken as
// done as soon as a QR is handed out (there is no phone to scan it), so the instance is then
// "open". Every message sendText accepts is appended, one JSON object per line, to
// messages.jsonl in the data folder, where a run can read it. Instances are kept in
// instances.json there, so they survive a restart.
//
// Start: SERVER_PORT=8080 AUTHENTICATION_API_KEY=<key> node main.js
// Data folder: EVOLUTION_STUB_DATA (default: this folder). No outside packages are needed.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const port = parseInt(process.env.SERVER_PORT || '8080', 10);
const apiKey = process.env.AUTHENTICATION_API_KEY || '';
const dataDir = process.env.EVOLUTION_STUB_DATA || __dirname;
const ownerJid = process.env.EVOLUTION_STUB_OWNER_JID || '905550000000@s.whatsapp.net';
const instancesFile = path.join(dataDir, 'instances.json');
const messagesFile = path.join(dataDir, 'messages.jsonl');
fs.mkdirSync(dataDir, { recursive: true });

let instances = {};
try { instances = JSON.parse(fs.readFileSync(instancesFile, 'utf8')); } catch { instances = {}; }
const save = () => fs.writeFileSync(instancesFile, JSON.stringify(instances, null, 2));

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}
const fail = (res, status, message) => send(res, status, { status, error: http.STATUS_CODES[status], response: { message } });

function newQr(inst) {
  inst.count = (inst.count || 0) + 1;
  const code = crypto.randomBytes(24).toString('base64');
  const pairingCode = crypto.randomBytes(4).toString('hex').toUpperCase();
  // The QR itself is not drawn: the base64 field carries the code as a data URL of text.
  const base64 = 'data:text/plain;base64,' + Buffer.from(code).toString('base64');
  // No phone can scan it here, so the pairing counts as done at once.
  inst.connectionStatus = 'open';
  inst.ownerJid = ownerJid;
  save();
  return { base64, code, pairingCode, count: inst.count };
}

function readBody(req) {
  return new Promise((resolve) => {
    let data = '';
    req.on('data', (c) => { data += c; });
    req.on('end', () => {
      try { resolve(data ? JSON.parse(data) : {}); } catch { resolve(null); }
    });
  });
}

function chatsOf(name) {
  const seen = new Map();
  if (fs.existsSync(messagesFile)) {
    for (const line of fs.readFileSync(messagesFile, 'utf8').split('\n')) {
      if (!line.trim()) continue;
      const m = JSON.parse(line);
      if (m.instance !== name) continue;
      const jid = m.number.includes('@') ? m.number : m.number + '@s.whatsapp.net';
      seen.set(jid, { id: jid, remoteJid: jid, name: m.number.split('@')[0], isGroup: jid.endsWith('@g.us') });
    }
  }
  return [...seen.values()];
}

const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, 'http://localhost');
  const parts = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
  if (!apiKey || req.headers['apikey'] !== apiKey) return fail(res, 401, 'Unauthorized');

  const route = req.method + ' /' + parts.slice(0, 2).join('/');
  const name = parts[2];
  const inst = name ? instances[name] : undefined;

  switch (route) {
    case 'GET /instance/fetchInstances':
      return send(res, 200, Object.values(instances).map((i) => ({
        name: i.name, connectionStatus: i.connectionStatus, ownerJid: i.connectionStatus === 'open' ? i.ownerJid : null,
        profileName: null, profilePicUrl: null,
      })));
    case 'POST /instance/create': {
      const body = await readBody(req);
      const n = body && typeof body.instanceName === 'string' ? body.instanceName.trim() : '';
      if (!n) return fail(res, 400, ['instanceName is required']);
      if (instances[n]) return fail(res, 403, [`This name "${n}" is already in use.`]);
      instances[n] = { name: n, connectionStatus: 'close', ownerJid: null, count: 0 };
      return send(res, 201, { instance: { instanceName: n, status: 'created' }, qrcode: newQr(instances[n]) });
    }
    case 'GET /instance/connect':
      if (!inst) return fail(res, 404, [`The "${name}" instance does not exist`]);
      if (inst.connectionStatus === 'open') return send(res, 200, { instance: { instanceName: name, state: 'open' } });
      return send(res, 200, newQr(inst));
    case 'DELETE /instance/logout':
      if (!inst) return fail(res, 404, [`The "${name}" instance does not exist`]);
      inst.connectionStatus = 'close';
      inst.ownerJid = null;
      save();
      return send(res, 200, { status: 'SUCCESS', error: false, response: { message: 'Instance logged out' } });
    case 'GET /chat/findChats':
      if (!inst) return fail(res, 404, [`The "${name}" instance does not exist`]);
      return send(res, 200, chatsOf(name));
    case 'POST /message/sendText': {
      if (!inst) return fail(res, 404, [`The "${name}" instance does not exist`]);
      if (inst.connectionStatus !== 'open') return fail(res, 400, 'Connection Closed');
      const body = await readBody(req);
      const number = body && typeof body.number === 'string' ? body.number.trim() : '';
      const text = body && typeof body.text === 'string' ? body.text : (body && body.textMessage && body.textMessage.text) || '';
      if (!number || !text) return fail(res, 400, ['number and text are required']);
      const id = crypto.randomBytes(8).toString('hex').toUpperCase();
      fs.appendFileSync(messagesFile, JSON.stringify({ id, instance: name, number, text, at: new Date().toISOString() }) + '\n');
      return send(res, 201, { key: { remoteJid: number.includes('@') ? number : number + '@s.whatsapp.net', fromMe: true, id }, message: { conversation: text }, status: 'PENDING' });
    }
    default:
      return fail(res, 404, ['Cannot ' + req.method + ' ' + url.pathname]);
  }
});

server.listen(port, '127.0.0.1', () => console.log(`evolution_api stand-in on 127.0.0.1:${port}`));
process.on('SIGTERM', () => server.close(() => process.exit(0)));
