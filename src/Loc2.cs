/*
 * Translates UI strings from a table whose rows hold one string per language, in the same order as
 * Order. The column comes from the Language config or, when that is "Auto", from the game's
 * selected language. T falls back to English (column 0) when the chosen column is missing or
 * empty, returns the key unchanged for unknown keys, and formats the result with any arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TameCompanions
{
    // Another version of Loc with the same table; nothing calls it.
    internal static class Loc2
    {
        /// <summary>
        /// A language's position here is its column in every Table row. A new language needs a
        /// string at that same position in each row, or T falls back to English.
        /// </summary>
        internal static readonly string[] Order =
        {
            "English", "German", "French", "Spanish", "Portuguese",
            "Italian", "Russian", "Polish", "Turkish", "Dutch",
            "Swedish", "Chinese", "Japanese", "Korean"
        };

        /// <summary>
        /// The list offered for selection: "Auto" first, then the 14 languages, 15 entries in all.
        /// </summary>
        internal static readonly string[] Options = new[] { "Auto" }.Concat(Order).ToArray();

        /// <summary>
        /// Placeholders such as {0} and {1} are filled by T's arguments. For example, star_up with
        /// (2, 5) reads "Star gained! (2/5)".
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["down_say"] = new[] { "*knocked out*", "*bewusstlos*", "*assommé*", "*inconsciente*", "*inconsciente*", "*privo di sensi*", "*без сознания*", "*nieprzytomny*", "*bayıldı*", "*bewusteloos*", "*medvetslös*", "*昏迷*", "*気絶*", "*기절*" },
            ["up_say"] = new[] { "*recovers*", "*erholt sich*", "*se remet*", "*se recupera*", "*se recupera*", "*si riprende*", "*приходит в себя*", "*dochodzi do siebie*", "*kendine geliyor*", "*komt bij*", "*piggnar till*", "*恢复了*", "*回復した*", "*회복했다*" },
            ["star_up"] = new[] { "Star gained! ({0}/{1})", "Stern aufgestiegen! ({0}/{1})", "Étoile gagnée ! ({0}/{1})", "¡Estrella obtenida! ({0}/{1})", "Estrela conquistada! ({0}/{1})", "Stella ottenuta! ({0}/{1})", "Получена звезда! ({0}/{1})", "Zdobyto gwiazdkę! ({0}/{1})", "Yıldız kazanıldı! ({0}/{1})", "Ster verdiend! ({0}/{1})", "Stjärna intjänad! ({0}/{1})", "获得星级！({0}/{1})", "スターを獲得！({0}/{1})", "별 획득! ({0}/{1})" },
            ["taming"] = new[] { "Taming", "Zähmung", "Apprivoisement", "Domesticación", "Domesticação", "Addomesticamento", "Приручение", "Oswajanie", "Evcilleştirme", "Temmen", "Tämjning", "驯服", "テイム", "길들이기" },
            ["follows"] = new[] { "Follows: {0}", "Folgt: {0}", "Suit : {0}", "Sigue a: {0}", "Segue: {0}", "Segue: {0}", "Следует за: {0}", "Idzie za: {0}", "Takip ediyor: {0}", "Volgt: {0}", "Följer: {0}", "跟随：{0}", "追従：{0}", "따라감: {0}" },
            ["paused"] = new[] { "Paused - hungry, feed it!", "Pausiert - hungrig, bitte füttern!", "En pause - affamé, nourrissez-le !", "En pausa: ¡tiene hambre, aliméntalo!", "Pausado - com fome, alimente-o!", "In pausa - ha fame, dagli da mangiare!", "Пауза - голоден, покормите!", "Wstrzymano - głodny, nakarm go!", "Duraklatıldı - aç, besleyin!", "Gepauzeerd - hongerig, voer het!", "Pausad - hungrigt, mata det!", "已暂停——饥饿，请喂食！", "一時停止 - 空腹です。餌をやってください！", "일시 중지 - 배고픔, 먹이를 주세요!" },
            ["stars"] = new[] { "Stars", "Sterne", "Étoiles", "Estrellas", "Estrelas", "Stelle", "Звёзды", "Gwiazdki", "Yıldızlar", "Sterren", "Stjärnor", "星级", "スター", "별" },
            ["knocked"] = new[] { "Knocked out", "Bewusstlos", "Assommé", "Inconsciente", "Inconsciente", "Privo di sensi", "Без сознания", "Nieprzytomny", "Bayıldı", "Bewusteloos", "Medvetslös", "昏迷", "気絶", "기절" },
            ["first_aid"] = new[] { "First aid", "Erste Hilfe", "Premiers soins", "Primeros auxilios", "Primeiros socorros", "Primo soccorso", "Первая помощь", "Pierwsza pomoc", "İlk yardım", "Eerste hulp", "Första hjälpen", "急救", "応急処置", "응급처치" },
            ["all_cmd"] = new[] { "All follow / stay", "Alle folgen / bleiben", "Tous suivent / restent", "Todos siguen / se quedan", "Todos seguem / ficam", "Tutti seguono / restano", "Все следуют / стоят", "Wszyscy idą za / stoją", "Hepsi takip eder / bekler", "Allen volgen / blijven", "Alla följer / stannar", "全体跟随 / 停留", "全員追従 / 待機", "전체 따라가기 / 대기" },
            ["follow_n"] = new[] { "{0} tame(s) following you", "{0} Tame(s) folgen dir", "{0} apprivoisé(s) vous suivent", "{0} domesticado(s) te siguen", "{0} domesticado(s) estão te seguindo", "{0} addomesticato/i ti seguono", "Приручённых следует за вами: {0}", "Oswojone zwierzęta idą za tobą: {0}", "{0} evcil hayvan seni takip ediyor", "{0} getemde dier(en) volgen je", "{0} tämjda djur följer dig", "{0} 只驯服的动物正在跟随你", "{0}匹のテイム済みが付いてきます", "길들인 동물 {0}마리가 따라옵니다" },
            ["stay_n"] = new[] { "{0} tame(s) staying", "{0} Tame(s) bleiben stehen", "{0} apprivoisé(s) restent sur place", "{0} domesticado(s) se quedan", "{0} domesticado(s) ficam parados", "{0} addomesticato/i restano fermi", "Приручённых остаётся на месте: {0}", "Oswojone zwierzęta zostają: {0}", "{0} evcil hayvan bekliyor", "{0} getemde dier(en) blijven staan", "{0} tämjda djur stannar", "{0} 只驯服的动物原地待命", "{0}匹のテイム済みが待機します", "길들인 동물 {0}마리가 대기합니다" },
            ["tame_follow"] = new[] { "is following you", "folgt dir", "vous suit", "te sigue", "está te seguindo", "ti segue", "следует за вами", "idzie za tobą", "seni takip ediyor", "volgt je", "följer dig", "正在跟随你", "が付いてきます", "따라옵니다" },
            ["tame_stay"] = new[] { "is staying", "bleibt stehen", "reste sur place", "se queda", "fica parado", "resta fermo", "остаётся на месте", "zostaje", "bekliyor", "blijft staan", "stannar", "原地待命", "が待機します", "대기합니다" },
            ["none"] = new[] { "No tames in range", "Keine Tames in Reichweite", "Aucun apprivoisé à portée", "Ningún domesticado a su alcance", "Nenhum domesticado ao alcance", "Nessun addomesticato nelle vicinanze", "Нет приручённых поблизости", "Brak oswojonych w zasięgu", "Menzilde evcil hayvan yok", "Geen getemde dieren in de buurt", "Inga tämjda djur inom räckhåll", "范围内没有驯服的动物", "範囲内にテイム済みがいません", "범위 내에 길들인 동물이 없습니다" },
        };

        private static int CurrentIndex()
        {
            // A missing Language config entry is treated as English. A name not found in Order
            // also maps to column 0.
            string choice = Cfg.Language != null ? Cfg.Language.Value : "English";
            if (choice != "Auto")
            {
                int idx = Array.IndexOf(Order, choice);
                return idx >= 0 ? idx : 0;
            }
            try
            {
                string game = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
                // Any game language name beginning with Portuguese or Chinese is collapsed to that
                // single column, since the table has one column for each.
                if (game.StartsWith("Portuguese")) game = "Portuguese";
                if (game.StartsWith("Chinese")) game = "Chinese";
                int idx = Array.IndexOf(Order, game);
                return idx >= 0 ? idx : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// For example, T("follow_n", 3) with German selected gives "3 Tame(s) folgen dir". An
        /// unknown key such as "xyz" is returned as is, or formatted if arguments are given.
        /// </summary>
        internal static string T(string key, params object[] args)
        {
            string s = key;
            if (Table.TryGetValue(key, out string[] lines))
            {
                int idx = CurrentIndex();
                // An index beyond the row's length or an empty entry uses the English string.
                s = (idx < lines.Length && !string.IsNullOrEmpty(lines[idx])) ? lines[idx] : lines[0];
            }
            // If formatting throws, for example because a translation's braces don't fit the
            // arguments, the unformatted text is returned.
            try { return (args != null && args.Length > 0) ? string.Format(s, args) : s; }
            catch { return s; }
        }
    }
}
