// Stand-in for the HusuVakti app's server, which can't be had.
// A small plain node:http server answering the shapes the app's DTOs parse. Every reply is computed from
// the request; the real work is handed to served npm packages: adhan (prayer times, Turkey/Diyanet
// method), @photostructure/tz-lookup (time zone of a point) and city-timezones (place search).
// Start: `npm ci --prefix stubs/api && node stubs/api/server.js`; env PORT (default 8080, 0 = any free
// port), SES_KLASORU (folder with verse MP3s named SSSAAA.mp3).
'use strict';

const http = require('node:http');
const fs = require('node:fs');
const path = require('node:path');
const adhan = require('adhan');
const tzLookup = require('@photostructure/tz-lookup');
const cityTimezones = require('city-timezones');
const { version } = require('./package.json');

const HIJRI_MONTHS_TR = ['Muharrem', 'Safer', 'Rebiülevvel', 'Rebiülahir', 'Cemaziyelevvel', 'Cemaziyelahir',
  'Recep', 'Şaban', 'Ramazan', 'Şevval', 'Zilkade', 'Zilhicce'];
const METHOD_ID = 13; // the method number the app's DTO carries for the Turkey (Diyanet) method

class HttpError extends Error {
  constructor(status, message) { super(message); this.status = status; }
}

function sendJson(res, status, body) {
  const text = JSON.stringify(body);
  res.writeHead(status, {
    'content-type': 'application/json; charset=utf-8',
    'content-length': Buffer.byteLength(text),
  });
  res.end(text);
}

function numberParam(params, name, min, max, integer) {
  const raw = params.get(name);
  if (raw === null || raw.trim() === '') throw new HttpError(400, `missing parameter: ${name}`);
  const value = Number(raw);
  if (!Number.isFinite(value) || (integer && !Number.isInteger(value)) || value < min || value > max) {
    throw new HttpError(400, `${name} must be ${integer ? 'an integer' : 'a number'} in ${min}..${max}`);
  }
  return value;
}

const pad2 = (n) => String(n).padStart(2, '0');
const hijriFormat = new Intl.DateTimeFormat('en-u-ca-islamic-umalqura',
  { timeZone: 'UTC', day: 'numeric', month: 'numeric', year: 'numeric' });

function hijriOf(year, month, day) {
  const parts = {};
  for (const p of hijriFormat.formatToParts(new Date(Date.UTC(year, month - 1, day, 12)))) parts[p.type] = p.value;
  const h = { day: Number(parts.day), monthTr: HIJRI_MONTHS_TR[Number(parts.month) - 1], year: Number(parts.year) };
  h.formatted = `${h.day} ${h.monthTr} ${h.year}`;
  return h;
}

function timingsMonth(params) {
  const lat = numberParam(params, 'lat', -90, 90, false);
  const lon = numberParam(params, 'lon', -180, 180, false);
  const year = numberParam(params, 'year', 1900, 2200, true);
  const month = numberParam(params, 'month', 1, 12, true);
  const timeZone = tzLookup(lat, lon);
  const clock = new Intl.DateTimeFormat('en-GB', { timeZone, hour: '2-digit', minute: '2-digit', hourCycle: 'h23' });
  const hhmm = (date) => {
    if (!(date instanceof Date) || Number.isNaN(date.getTime())) {
      throw new HttpError(422, 'prayer times cannot be computed for this point and date');
    }
    const parts = {};
    for (const p of clock.formatToParts(date)) parts[p.type] = p.value;
    return `${pad2(Number(parts.hour) % 24)}:${pad2(Number(parts.minute))}`;
  };
  const coordinates = new adhan.Coordinates(lat, lon);
  const calc = adhan.CalculationMethod.Turkey();
  calc.polarCircleResolution = adhan.PolarCircleResolution.AqrabBalad;
  const daysInMonth = new Date(Date.UTC(year, month, 0)).getUTCDate();
  const days = [];
  for (let day = 1; day <= daysInMonth; day++) {
    // adhan reads the date's local year/month/day, so build it in the server's own zone.
    const t = new adhan.PrayerTimes(coordinates, new Date(year, month - 1, day), calc);
    days.push({
      date: `${year}-${pad2(month)}-${pad2(day)}`,
      hijri: hijriOf(year, month, day),
      imsak: hhmm(t.fajr), gunes: hhmm(t.sunrise), ogle: hhmm(t.dhuhr),
      ikindi: hhmm(t.asr), aksam: hhmm(t.maghrib), yatsi: hhmm(t.isha),
    });
  }
  return { lat, lon, method: METHOD_ID, timezone: timeZone, days };
}

// Case- and Turkish-diacritic-insensitive form: İ/ı → i, marks dropped (ş→s, ğ→g, ü→u, ö→o, ç→c), lower case.
const fold = (s) => String(s || '').replace(/[İı]/g, 'i').normalize('NFD').replace(/\p{M}/gu, '').toLowerCase().trim();
const cities = cityTimezones.cityMapping.map((c, i) => ({ c, id: i + 1, keys: [...new Set([fold(c.city), fold(c.city_ascii)])] }));

function searchLocations(params) {
  const q = fold(params.get('q'));
  if (!q) throw new HttpError(400, 'missing parameter: q');
  const found = [];
  for (const city of cities) {
    let rank = 3;
    for (const key of city.keys) {
      if (key === q) rank = Math.min(rank, 0);
      else if (key.startsWith(q)) rank = Math.min(rank, 1);
      else if (key.includes(q)) rank = Math.min(rank, 2);
    }
    if (rank < 3) found.push({ city, rank });
  }
  found.sort((a, b) => a.rank - b.rank || (b.city.c.pop || 0) - (a.city.c.pop || 0) || a.city.id - b.city.id);
  return found.slice(0, 20).map(({ city }) => place(city, city.c.timezone));
}

const place = ({ c, id }, timezone) =>
  ({ id, name: c.city, adminName: c.province || '', countryCode: c.iso2, lat: c.lat, lon: c.lng, timezone });

// The place nearest to a point (least haversine term), its zone from tz-lookup, in the search's reply shape.
function nearestLocation(params) {
  const rad = (d) => d * Math.PI / 180;
  const lat = rad(numberParam(params, 'lat', -90, 90, false));
  const lon = rad(numberParam(params, 'lon', -180, 180, false));
  const term = ({ c }) => Math.sin((rad(c.lat) - lat) / 2) ** 2
    + Math.cos(lat) * Math.cos(rad(c.lat)) * Math.sin((rad(c.lng) - lon) / 2) ** 2;
  let best = null, least = Infinity;
  for (const city of cities) {
    const t = term(city);
    if (t < least) [best, least] = [city, t];
  }
  return best ? [place(best, tzLookup(best.c.lat, best.c.lng))] : [];
}

const sesFolder = () => process.env.SES_KLASORU || '';

function serveSes(req, res, name) {
  if (!/^\d{6}\.mp3$/.test(name)) throw new HttpError(400, 'file name must be SSSAAA.mp3');
  const folder = sesFolder();
  const file = folder && path.join(folder, name);
  const stat = file && fs.statSync(file, { throwIfNoEntry: false });
  if (!stat || !stat.isFile()) throw new HttpError(404, `no such file: ${name}`);
  res.writeHead(200, { 'content-type': 'audio/mpeg', 'content-length': stat.size });
  if (req.method === 'HEAD') return res.end();
  fs.createReadStream(file).on('error', () => res.destroy()).pipe(res);
}

function handle(req, res) {
  const url = new URL(req.url, 'http://localhost');
  const p = url.pathname;
  let m;
  if (req.method !== 'GET' && req.method !== 'HEAD') throw new HttpError(405, 'only GET is served');
  if (p === '/health') return sendJson(res, 200, { status: 'ok', service: 'husuvakti-api', version });
  if (p === '/api/timings/month') return sendJson(res, 200, timingsMonth(url.searchParams));
  if (p === '/api/locations/search') return sendJson(res, 200, searchLocations(url.searchParams));
  if (p === '/api/locations/nearest') return sendJson(res, 200, nearestLocation(url.searchParams));
  if ((m = /^\/ses\/([^/]*)$/.exec(p))) return serveSes(req, res, decodeURIComponent(m[1]));
  throw new HttpError(404, `not found: ${p}`);
}

const server = http.createServer((req, res) => {
  try {
    handle(req, res);
  } catch (err) {
    const status = err instanceof HttpError ? err.status : (err instanceof URIError ? 400 : 500);
    if (status === 500) console.error(err);
    if (!res.headersSent) sendJson(res, status, { error: status === 500 ? 'internal error' : err.message });
    else res.destroy();
  }
});

const port = process.env.PORT === undefined || process.env.PORT === '' ? 8080 : Number(process.env.PORT);
server.listen(port, '127.0.0.1', () => {
  console.log(`listening on http://127.0.0.1:${server.address().port}`);
});
