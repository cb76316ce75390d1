// Builds ../src/Resources/Raw/kuran.db3, the read-only Quran database that
// 001_HusuVaktiCore/src/Kuran/SqliteIcerik.cs maps (tables Sure, Ayet, Sayfa, Meal):
//  - quran-json 3.1.2: Arabic (Uthmani) text, English transliteration, Turkish surah names and the
//    Turkish translation of the Diyanet İşleri Başkanlığı. Its package.json says CC-BY-4.0; its
//    README and LICENSE.txt say CC-BY-SA-4.0. Credit it wherever the database ships.
//  - quran-meta 6.0.17 (MIT): Madinah mushaf page (1..604) of every verse, first verse of every page.
//  - better-sqlite3 12 (MIT) writes the file, journal mode DELETE.
// Run from the repository root:
//   npm ci --prefix 002_HusuVaktiApp/tools && node 002_HusuVaktiApp/tools/kuran-db.mjs
import { createRequire } from "node:module";
import { mkdirSync, rmSync, renameSync, statSync } from "node:fs";
import { dirname, join } from "node:path";
import { fileURLToPath } from "node:url";
import Database from "better-sqlite3";
import { findPage, getPageMeta, meta } from "quran-meta/hafs";

const require = createRequire(import.meta.url);
const here = dirname(fileURLToPath(import.meta.url));
const out = join(here, "..", "src", "Resources", "Raw", "kuran.db3");
const tmp = out + ".tmp";

const MEAL_KAYNAK = "Diyanet İşleri";
const tr = require("quran-json/dist/quran_tr.json"); // text + Turkish translation
const tl = require("quran-json/dist/quran_transliteration.json"); // text + transliteration
if (tr.length !== 114 || tl.length !== 114) throw new Error("quran-json: expected 114 surahs");

// Column names and types as sqlite-net creates them for the classes in SqliteIcerik.cs.
const schema = `
CREATE TABLE "Sure"("No" integer primary key not null, "TurkceAd" varchar, "ArapcaAd" varchar,
  "Transliterasyon" varchar, "AyetSayisi" integer, "InisYeri" varchar);
CREATE TABLE "Ayet"("Id" integer primary key autoincrement not null, "SureNo" integer,
  "AyetNo" integer, "Arapca" varchar, "Okunus" varchar, "SayfaNo" integer);
CREATE INDEX "Ayet_SureNo" on "Ayet"("SureNo");
CREATE TABLE "Sayfa"("No" integer primary key not null, "SureNo" integer, "AyetNo" integer);
CREATE TABLE "Meal"("Id" integer primary key autoincrement not null, "SureNo" integer,
  "AyetNo" integer, "Kaynak" varchar, "Metin" varchar);
CREATE INDEX "Meal_SureNo" on "Meal"("SureNo");
`;

mkdirSync(dirname(out), { recursive: true });
rmSync(tmp, { force: true });
const db = new Database(tmp);
db.pragma("journal_mode = DELETE");
db.exec(schema);

const insSure = db.prepare("INSERT INTO Sure VALUES (?, ?, ?, ?, ?, ?)");
const insAyet = db.prepare(
  "INSERT INTO Ayet (SureNo, AyetNo, Arapca, Okunus, SayfaNo) VALUES (?, ?, ?, ?, ?)");
const insMeal = db.prepare("INSERT INTO Meal (SureNo, AyetNo, Kaynak, Metin) VALUES (?, ?, ?, ?)");
const insSayfa = db.prepare("INSERT INTO Sayfa VALUES (?, ?, ?)");

db.transaction(() => {
  tr.forEach((s, i) => {
    const t = tl[i];
    if (s.id !== i + 1 || t.id !== s.id || t.verses.length !== s.verses.length) {
      throw new Error(`quran-json: surah ${i + 1} does not line up`);
    }
    const inis = { meccan: "Mekke", medinan: "Medine" }[s.type];
    if (!inis) throw new Error(`quran-json: surah ${s.id} has type ${s.type}`);
    insSure.run(s.id, s.translation || s.transliteration, s.name, s.transliteration,
      s.verses.length, inis);
    s.verses.forEach((v, j) => {
      if (v.id !== j + 1) throw new Error(`quran-json: verse ${s.id}:${j + 1} out of order`);
      insAyet.run(s.id, v.id, v.text, t.verses[j].transliteration || null, findPage(s.id, v.id));
      insMeal.run(s.id, v.id, MEAL_KAYNAK, v.translation);
    });
  });
  for (let p = 1; p <= meta.numPages; p++) {
    const [sure, ayet] = getPageMeta(p).first;
    insSayfa.run(p, sure, ayet);
  }
})();

const n = (sql) => db.prepare(sql).pluck().get();
const checks = {
  "114 surahs": n("SELECT count(*) FROM Sure") === 114,
  "6236 verses": n("SELECT count(*) FROM Ayet") === 6236,
  "6236 translations": n("SELECT count(*) FROM Meal") === 6236,
  "604 pages": n("SELECT count(*) FROM Sayfa") === 604,
  "AyetSayisi sums to 6236": n("SELECT sum(AyetSayisi) FROM Sure") === 6236,
  "pages 1..604": n("SELECT min(SayfaNo) FROM Ayet") === 1 && n("SELECT max(SayfaNo) FROM Ayet") === 604,
  "2:255 on page 42": n("SELECT SayfaNo FROM Ayet WHERE SureNo=2 AND AyetNo=255") === 42,
  "Sayfa agrees with Ayet": n(`SELECT count(*) FROM Sayfa p WHERE NOT EXISTS (SELECT 1 FROM Ayet a
    WHERE a.SayfaNo = p.No AND a.SureNo = p.SureNo AND a.AyetNo = p.AyetNo)`) === 0,
};
const failed = Object.keys(checks).filter((k) => !checks[k]);
if (failed.length) throw new Error("check failed: " + failed.join(", "));

db.exec("VACUUM");
db.close();
renameSync(tmp, out);
console.log(`wrote ${out} (${statSync(out).size} bytes)`);
