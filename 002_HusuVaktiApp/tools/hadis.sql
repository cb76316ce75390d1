-- hadis.db3: 10 well-known short hadiths from Buhârî and Müslim, in the table Hadis that
-- 001_HusuVaktiCore/src/Hadisler/Hadis.cs maps (sqlite-net), read by SqliteHadisServisi. Built by dua-db.mjs.
-- Arapca: the wording of the hadith as it stands in the collection that Kaynak names (the Prophet's
-- words, with the narrator's framing where the hadith is a short scene). Turkce: a Turkish rendering
-- written for this project. Kaynak: collection, book and the common (Fuad Abdülbâkî) number, as in
-- dua.sql. Serh: a short note of this project's own, on a few of them.
create table "Hadis"("Id" integer primary key not null, "Sira" integer, "Arapca" varchar, "Turkce" varchar, "Sihhat" varchar, "Kaynak" varchar, "Serh" varchar);

INSERT INTO "Hadis" ("Id", "Sira", "Arapca", "Turkce", "Sihhat", "Kaynak", "Serh") VALUES
(1, 1,
  'إِنَّمَا الْأَعْمَالُ بِالنِّيَّاتِ، وَإِنَّمَا لِكُلِّ امْرِئٍ مَا نَوَى، فَمَنْ كَانَتْ هِجْرَتُهُ إِلَى دُنْيَا يُصِيبُهَا أَوْ إِلَى امْرَأَةٍ يَنْكِحُهَا فَهِجْرَتُهُ إِلَى مَا هَاجَرَ إِلَيْهِ',
  'Ameller ancak niyetlerle değer kazanır; herkesin eline geçecek olan, yalnızca niyet ettiği şeydir. Kim ulaşmak istediği bir dünyalık ya da evlenmek istediği bir kadın için hicret ederse, onun hicreti de yöneldiği o şey içindir.',
  'Sahih', 'Buhârî, Bed''ü''l-vahy (1)',
  'Buhârî Sahîh''ini bu hadisle açar; âlimler onu dinin temel ilkelerinden sayar. Dışarıdan aynı görünen bir iş, içindeki niyete göre ibadet de olur, boş bir alışkanlık da. Hicret örneği, aynı yolculuğun değerini yolcunun gönlündeki amacın belirlediğini gösterir.'),
(2, 2,
  'الْمُسْلِمُ مَنْ سَلِمَ الْمُسْلِمُونَ مِنْ لِسَانِهِ وَيَدِهِ، وَالْمُهَاجِرُ مَنْ هَجَرَ مَا نَهَى اللَّهُ عَنْهُ',
  'Gerçek Müslüman, diğer Müslümanların onun dilinden ve elinden güvende olduğu kişidir. Gerçek muhacir de Allah''ın yasakladığı şeyleri geride bırakan kişidir.',
  'Sahih', 'Buhârî, Îmân (10)', ''),
(3, 3,
  'لَا يُؤْمِنُ أَحَدُكُمْ حَتَّى يُحِبَّ لِأَخِيهِ مَا يُحِبُّ لِنَفْسِهِ',
  'Sizden biri, kendisi için istediği iyiliği kardeşi için de istemedikçe gerçek anlamda iman etmiş olmaz.',
  'Sahih', 'Buhârî, Îmân (13)', ''),
(4, 4,
  'الدِّينُ النَّصِيحَةُ. قُلْنَا: لِمَنْ؟ قَالَ: لِلَّهِ وَلِكِتَابِهِ وَلِرَسُولِهِ وَلِأَئِمَّةِ الْمُسْلِمِينَ وَعَامَّتِهِمْ',
  'Din, samimiyet ve hayırhahlıktır (nasihattir). “Kime karşı?” diye sorduk. “Allah''a, O''nun kitabına, Resûlüne, Müslümanların yöneticilerine ve bütün Müslümanlara” buyurdu.',
  'Sahih', 'Müslim, Îmân (55)',
  'Arapçada nasihat, bir şeyi katıksız kılmak ve birinin iyiliğini içtenlikle istemek demektir; öğüt vermek bunun yalnızca bir parçasıdır. Allah''a nasihat O''na ihlasla kulluk, kitabına nasihat onu okuyup anlamak ve onunla amel etmektir. Yöneticilere ve halka nasihat ise onlara doğruyu güzellikle söylemek ve iyiliklerini gerçekten istemektir.'),
(5, 5,
  'مَنْ كَانَ يُؤْمِنُ بِاللَّهِ وَالْيَوْمِ الْآخِرِ فَلْيَقُلْ خَيْرًا أَوْ لِيَصْمُتْ، وَمَنْ كَانَ يُؤْمِنُ بِاللَّهِ وَالْيَوْمِ الْآخِرِ فَلْيُكْرِمْ جَارَهُ، وَمَنْ كَانَ يُؤْمِنُ بِاللَّهِ وَالْيَوْمِ الْآخِرِ فَلْيُكْرِمْ ضَيْفَهُ',
  'Allah''a ve ahiret gününe inanan, ya hayırlı söz söylesin ya da sussun. Allah''a ve ahiret gününe inanan, komşusuna değer versin. Allah''a ve ahiret gününe inanan, misafirine ikram etsin.',
  'Sahih', 'Müslim, Îmân (47)', ''),
(6, 6,
  'أَنَّ رَجُلًا قَالَ لِلنَّبِيِّ صَلَّى اللَّهُ عَلَيْهِ وَسَلَّمَ: أَوْصِنِي، قَالَ: لَا تَغْضَبْ، فَرَدَّدَ مِرَارًا، قَالَ: لَا تَغْضَبْ',
  'Bir adam Peygamber''e (s.a.v.) “Bana bir öğüt ver” dedi. O da “Öfkelenme” buyurdu. Adam isteğini birkaç kez tekrarladı; her seferinde “Öfkelenme” cevabını aldı.',
  'Sahih', 'Buhârî, Edeb (6116)',
  'Adam uzun bir öğüt beklerken tek bir söz aldı; çünkü dilin ve elin işlediği kötülüklerin çoğu öfkeyle başlar. Öfkelenmemek, bu duyguyu hiç tatmamak değil, ona kapılıp sözünü ve davranışını ona bırakmamaktır.'),
(7, 7,
  'الطُّهُورُ شَطْرُ الْإِيمَانِ، وَالْحَمْدُ لِلَّهِ تَمْلَأُ الْمِيزَانَ، وَسُبْحَانَ اللَّهِ وَالْحَمْدُ لِلَّهِ تَمْلَآنِ - أَوْ تَمْلَأُ - مَا بَيْنَ السَّمَاوَاتِ وَالْأَرْضِ، وَالصَّلَاةُ نُورٌ، وَالصَّدَقَةُ بُرْهَانٌ، وَالصَّبْرُ ضِيَاءٌ، وَالْقُرْآنُ حُجَّةٌ لَكَ أَوْ عَلَيْكَ، كُلُّ النَّاسِ يَغْدُو فَبَائِعٌ نَفْسَهُ فَمُعْتِقُهَا أَوْ مُوبِقُهَا',
  'Temizlik imanın yarısıdır. “Elhamdülillah” mizanı doldurur; “Sübhânallah” ile “Elhamdülillah” birlikte (ya da her biri) göklerle yerin arasını doldurur. Namaz nurdur, sadaka imana delildir, sabır aydınlıktır; Kur''an ise ya senin lehine ya da aleyhine bir delildir. Herkes sabahleyin yola çıkar ve kendini satar: kimi kendini azat eder, kimi helâk eder.',
  'Sahih', 'Müslim, Tahâret (223)', ''),
(8, 8,
  'كُلُّ سُلَامَى مِنَ النَّاسِ عَلَيْهِ صَدَقَةٌ، كُلَّ يَوْمٍ تَطْلُعُ فِيهِ الشَّمْسُ، يَعْدِلُ بَيْنَ الِاثْنَيْنِ صَدَقَةٌ، وَيُعِينُ الرَّجُلَ عَلَى دَابَّتِهِ فَيَحْمِلُ عَلَيْهَا أَوْ يَرْفَعُ عَلَيْهَا مَتَاعَهُ صَدَقَةٌ، وَالْكَلِمَةُ الطَّيِّبَةُ صَدَقَةٌ، وَكُلُّ خَطْوَةٍ يَخْطُوهَا إِلَى الصَّلَاةِ صَدَقَةٌ، وَيُمِيطُ الْأَذَى عَنِ الطَّرِيقِ صَدَقَةٌ',
  'Güneşin doğduğu her gün, insanın her bir eklemi için bir sadaka borcu vardır. İki kişinin arasında adaletle hükmetmek sadakadır. Birine bineğine binmesinde yardım etmek ya da yükünü bineğine yüklemek sadakadır. Güzel söz sadakadır. Namaza giderken atılan her adım sadakadır. İnsanlara eziyet veren bir şeyi yoldan kaldırmak da sadakadır.',
  'Sahih', 'Buhârî, Cihâd (2989)', ''),
(9, 9,
  'يَسِّرُوا وَلَا تُعَسِّرُوا، وَبَشِّرُوا وَلَا تُنَفِّرُوا',
  'Kolaylaştırın, güçleştirmeyin; müjde verin, insanları dinden soğutup uzaklaştırmayın.',
  'Sahih', 'Buhârî, İlim (69)',
  'Hadis, dini anlatırken ve yaşatırken ölçünün kolaylık olduğunu hatırlatır; bu, dinin emirlerini gevşetmek değil, insanlara taşıyabilecekleri yolu göstermektir. Korkutarak başlamak yerine müjdeyle başlamak, kalpleri hayra ısındırır.'),
(10, 10,
  'قَبَّلَ رَسُولُ اللَّهِ صَلَّى اللَّهُ عَلَيْهِ وَسَلَّمَ الْحَسَنَ بْنَ عَلِيٍّ وَعِنْدَهُ الْأَقْرَعُ بْنُ حَابِسٍ التَّمِيمِيُّ جَالِسًا، فَقَالَ الْأَقْرَعُ: إِنَّ لِي عَشَرَةً مِنَ الْوَلَدِ مَا قَبَّلْتُ مِنْهُمْ أَحَدًا، فَنَظَرَ إِلَيْهِ رَسُولُ اللَّهِ صَلَّى اللَّهُ عَلَيْهِ وَسَلَّمَ ثُمَّ قَالَ: مَنْ لَا يَرْحَمُ لَا يُرْحَمُ',
  'Resûlullah (s.a.v.) torunu Hasan b. Ali''yi öptü. O sırada yanında Akra b. Hâbis et-Temîmî oturuyordu. Akra, “Benim on çocuğum var, hiçbirini öpmedim” dedi. Resûlullah ona baktı ve “Merhamet etmeyene merhamet edilmez” buyurdu.',
  'Sahih', 'Buhârî, Edeb (5997)', '');
