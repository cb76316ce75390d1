// Builds ../src/Resources/Raw/hadis.db3 from hadis.sql (10 short hadiths from Buhârî and Müslim)
// and ../src/Resources/Raw/dua.db3 from dua.sql (the dhikr formulas and duas that
// 001_HusuVaktiCore/src/Zikir/hazir-zikirler.json names), both in the layout that
// 001_HusuVaktiCore/src/Hadisler/SqliteHadisServisi.cs reads, journal mode DELETE, with better-sqlite3.
// Then checks that every catalogue entry resolves: its dua row exists, its name cut lies within
// the text, and a linked verse exists in kuran.db3.
// Run from the repository root:
//   npm ci --prefix 002_HusuVaktiApp/tools && node 002_HusuVaktiApp/tools/dua-db.mjs
import { readFileSync, rmSync, renameSync, statSync } from "node:fs";
import { dirname, join } from "node:path";
import { fileURLToPath } from "node:url";
import Database from "better-sqlite3";

const here = dirname(fileURLToPath(import.meta.url));
const raw = join(here, "..", "src", "Resources", "Raw");

function build(sqlFile, dbFile) {
  const out = join(raw, dbFile);
  const tmp = out + ".tmp";
  rmSync(tmp, { force: true });
  const db = new Database(tmp);
  db.pragma("journal_mode = DELETE");
  db.exec(readFileSync(join(here, sqlFile), "utf8"));
  const rows = db.prepare("SELECT * FROM Hadis ORDER BY Sira, Id").all();
  db.exec("VACUUM");
  db.close();
  renameSync(tmp, out);
  console.log(`wrote ${out} (${rows.length} rows, ${statSync(out).size} bytes)`);
  return rows;
}

for (const r of build("hadis.sql", "hadis.db3")) {
  if (!r.Arapca || !r.Turkce || !r.Sihhat || !r.Kaynak) throw new Error(`hadis ${r.Id}: empty text`);
}
const dua = new Map(build("dua.sql", "dua.db3").map((r) => [r.Id, r]));
for (const r of dua.values()) {
  if (!r.Arapca || !r.Turkce || !r.Sihhat) throw new Error(`dua ${r.Id}: empty text`);
}

// The catalogue checks of HazirZikirKatalogu.Coz, against the rows just written.
const katalog = JSON.parse(readFileSync(
  join(here, "..", "..", "001_HusuVaktiCore", "src", "Zikir", "hazir-zikirler.json"), "utf8"));
const kuran = new Database(join(raw, "kuran.db3"), { readonly: true });
const ayetVar = kuran.prepare("SELECT 1 FROM Ayet WHERE SureNo = ? AND AyetNo = ?");
const hata = [];
const anahtarlar = new Set();
for (const z of katalog.zikirler) {
  const { kayit, alan, bas, uzunluk } = z.ad;
  const metin = dua.get(kayit)?.[alan];
  const son = uzunluk == null ? metin?.length : bas + uzunluk;
  const ad = metin == null || bas < 0 || son > metin.length ? null
    : metin.slice(bas, son) + (z.kisaltildi ? "…" : "");
  if (!ad || ad !== ad.trim() || ad.length > 150) hata.push(`${z.anahtar}: name`);
  if (!dua.has(z.duaId)) hata.push(`${z.anahtar}: duaId ${z.duaId}`);
  if (!(z.hedef >= 1 && z.hedef <= 99999)) hata.push(`${z.anahtar}: hedef`);
  if (z.ayet && !ayetVar.get(z.ayet.sure, z.ayet.ayet)) hata.push(`${z.anahtar}: ayet`);
  if (anahtarlar.has(z.anahtar)) hata.push(`${z.anahtar}: duplicate`);
  anahtarlar.add(z.anahtar);
  console.log(`  ${z.anahtar}: ${ad}`);
}
for (const t of katalog.tesbihatlar) {
  if (!(t.adimlar.length >= 1 && t.adimlar.length <= 20)
    || t.adimlar.some((a) => !anahtarlar.has(a.zikir) || !(a.hedef >= 1 && a.hedef <= 99999))) {
    hata.push(`${t.anahtar}: steps`);
  }
}
kuran.close();
if (hata.length) throw new Error("hazir-zikirler.json does not resolve: " + hata.join(", "));
console.log(`hazir-zikirler.json: ${katalog.zikirler.length} dhikrs, ${katalog.tesbihatlar.length} tesbihat resolve`);
