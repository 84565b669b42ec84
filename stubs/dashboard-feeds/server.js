// Stand-in for the home page's outside sources, which cannot be had here: the TCMB daily
// exchange-rate file (today.xml), the Open-Meteo forecast service and a news RSS feed. Each answer
// is built at request time from a data file in this folder: kurlar.json, hava.json, haberler.json.
//
// Start: PORT=8090 node server.js
// Then set dashboard_tcmb_url = http://127.0.0.1:8090/kurlar/today.xml,
//          dashboard_weather_url = http://127.0.0.1:8090/v1/forecast,
//          dashboard_news_rss_url = http://127.0.0.1:8090/rss.xml
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');

const port = parseInt(process.env.PORT || '8090', 10);
const data = (name) => JSON.parse(fs.readFileSync(path.join(__dirname, name), 'utf8'));
const esc = (s) => String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');

function todayXml() {
  const k = data('kurlar.json');
  const d = new Date();
  const tr = `${String(d.getDate()).padStart(2, '0')}.${String(d.getMonth() + 1).padStart(2, '0')}.${d.getFullYear()}`;
  const items = k.map((c) =>
    `<Currency CrossOrder="0" Kod="${esc(c.kod)}" CurrencyCode="${esc(c.kod)}">` +
    `<Unit>${c.unit}</Unit><Isim>${esc(c.isim)}</Isim><CurrencyName>${esc(c.name)}</CurrencyName>` +
    `<ForexBuying>${c.alis}</ForexBuying><ForexSelling>${c.satis}</ForexSelling></Currency>`).join('');
  return `<?xml version="1.0" encoding="UTF-8"?><Tarih_Date Tarih="${tr}" Date="${tr}">${items}</Tarih_Date>`;
}

function forecast(query) {
  const h = data('hava.json');
  const tz = query.get('timezone') || 'GMT';
  const wanted = (query.get('current') || '').split(',').filter(Boolean);
  const current = { time: h.time, interval: 900 };
  for (const key of wanted) if (key in h.current) current[key] = h.current[key];
  return {
    latitude: parseFloat(query.get('latitude') || '0'),
    longitude: parseFloat(query.get('longitude') || '0'),
    timezone: tz,
    current,
  };
}

function rss() {
  const n = data('haberler.json');
  const items = n.items.map((i) =>
    `<item><title>${esc(i.title)}</title><link>${esc(i.link)}</link><pubDate>${new Date(i.published).toUTCString()}</pubDate>` +
    (i.image ? `<enclosure url="${esc(i.image)}" type="image/jpeg"/>` : '') + '</item>').join('');
  return `<?xml version="1.0" encoding="UTF-8"?><rss version="2.0"><channel><title>${esc(n.title)}</title>${items}</channel></rss>`;
}

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  try {
    if (url.pathname === '/kurlar/today.xml') {
      res.writeHead(200, { 'Content-Type': 'application/xml; charset=utf-8' });
      return res.end(todayXml());
    }
    if (url.pathname === '/v1/forecast') {
      res.writeHead(200, { 'Content-Type': 'application/json' });
      return res.end(JSON.stringify(forecast(url.searchParams)));
    }
    if (url.pathname === '/rss.xml') {
      res.writeHead(200, { 'Content-Type': 'application/rss+xml; charset=utf-8' });
      return res.end(rss());
    }
    res.writeHead(404);
    res.end();
  } catch (e) {
    res.writeHead(500, { 'Content-Type': 'text/plain' });
    res.end(String(e));
  }
}).listen(port, '127.0.0.1', () => console.log(`dashboard feeds stand-in on 127.0.0.1:${port}`));
