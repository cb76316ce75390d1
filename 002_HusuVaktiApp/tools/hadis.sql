-- hadis.db3: the table Hadis that 001_HusuVaktiCore/src/Hadisler/Hadis.cs maps (sqlite-net), read by
-- SqliteHadisServisi. No hadith collection can be had here, so the file ships with no rows.
create table "Hadis"("Id" integer primary key not null, "Sira" integer, "Arapca" varchar, "Turkce" varchar, "Sihhat" varchar, "Kaynak" varchar, "Serh" varchar);
