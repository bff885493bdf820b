// Stands in for the translation service behind LogCastle's translation client. It detects the
// language of a text from the Unicode ranges of its letters (and, for Latin script, from the
// words it knows) and translates word by word through a small table of common words; words it
// does not know stay as they are.
using System.Globalization;
using System.Text.RegularExpressions;

namespace TranslationServerStandIn;

public sealed class TranslationServer
{
    /// <summary>The languages of the word table, in the order of its columns.</summary>
    public static IReadOnlyList<string> Languages { get; } = ["en", "es", "fr", "de", "it", "pt", "ru"];

    // One meaning per row, one column per language in Languages. An empty cell has no word.
    private static readonly string[][] s_table =
    [
        ["hello", "hola", "bonjour", "hallo", "ciao", "olá", "привет"],
        ["goodbye", "adiós", "adieu", "tschüss", "arrivederci", "adeus", "пока"],
        ["yes", "sí", "oui", "ja", "sì", "sim", "да"],
        ["no", "no", "non", "nein", "no", "não", "нет"],
        ["thanks", "gracias", "merci", "danke", "grazie", "obrigado", "спасибо"],
        ["friend", "amigo", "ami", "Freund", "amico", "amigo", "друг"],
        ["friends", "amigos", "amis", "Freunde", "amici", "amigos", "друзья"],
        ["good", "bueno", "bon", "gut", "buono", "bom", "хороший"],
        ["bad", "malo", "mauvais", "schlecht", "cattivo", "mau", "плохой"],
        ["well", "bien", "bien", "gut", "bene", "bem", "хорошо"],
        ["day", "día", "jour", "Tag", "giorno", "dia", "день"],
        ["night", "noche", "nuit", "Nacht", "notte", "noite", "ночь"],
        ["morning", "mañana", "matin", "Morgen", "mattina", "manhã", "утро"],
        ["today", "hoy", "aujourd'hui", "heute", "oggi", "hoje", "сегодня"],
        ["tomorrow", "mañana", "demain", "morgen", "domani", "amanhã", "завтра"],
        ["now", "ahora", "maintenant", "jetzt", "ora", "agora", "сейчас"],
        ["here", "aquí", "ici", "hier", "qui", "aqui", "здесь"],
        ["love", "amor", "amour", "Liebe", "amore", "amor", "любовь"],
        ["i", "yo", "je", "ich", "io", "eu", "я"],
        ["you", "tú", "tu", "du", "tu", "você", "ты"],
        ["he", "él", "il", "er", "lui", "ele", "он"],
        ["she", "ella", "elle", "sie", "lei", "ela", "она"],
        ["we", "nosotros", "nous", "wir", "noi", "nós", "мы"],
        ["they", "ellos", "ils", "sie", "loro", "eles", "они"],
        ["my", "mi", "mon", "mein", "mio", "meu", "мой"],
        ["your", "tu", "ton", "dein", "tuo", "teu", "твой"],
        ["is", "es", "est", "ist", "è", "é", "есть"],
        ["are", "son", "sont", "sind", "sono", "são", ""],
        ["and", "y", "et", "und", "e", "e", "и"],
        ["but", "pero", "mais", "aber", "ma", "mas", "но"],
        ["or", "o", "ou", "oder", "o", "ou", "или"],
        ["with", "con", "avec", "mit", "con", "com", "с"],
        ["for", "para", "pour", "für", "per", "para", "для"],
        ["not", "no", "pas", "nicht", "non", "não", "не"],
        ["also", "también", "aussi", "auch", "anche", "também", "тоже"],
        ["very", "muy", "très", "sehr", "molto", "muito", "очень"],
        ["always", "siempre", "toujours", "immer", "sempre", "sempre", "всегда"],
        ["never", "nunca", "jamais", "nie", "mai", "nunca", "никогда"],
        ["what", "qué", "quoi", "was", "cosa", "que", "что"],
        ["where", "dónde", "où", "wo", "dove", "onde", "где"],
        ["when", "cuándo", "quand", "wann", "quando", "quando", "когда"],
        ["how", "cómo", "comment", "wie", "come", "como", "как"],
        ["who", "quién", "qui", "wer", "chi", "quem", "кто"],
        ["sorry", "perdón", "désolé", "Entschuldigung", "scusa", "desculpa", "извини"],
        ["name", "nombre", "nom", "Name", "nome", "nome", "имя"],
        ["everyone", "todos", "tous", "alle", "tutti", "todos", "все"],
        ["man", "hombre", "homme", "Mann", "uomo", "homem", "мужчина"],
        ["woman", "mujer", "femme", "Frau", "donna", "mulher", "женщина"],
        ["house", "casa", "maison", "Haus", "casa", "casa", "дом"],
        ["room", "sala", "salle", "Raum", "stanza", "sala", "комната"],
        ["water", "agua", "eau", "Wasser", "acqua", "água", "вода"],
        ["food", "comida", "nourriture", "Essen", "cibo", "comida", "еда"],
        ["cat", "gato", "chat", "Katze", "gatto", "gato", "кошка"],
        ["dog", "perro", "chien", "Hund", "cane", "cão", "собака"],
        ["happy", "feliz", "heureux", "glücklich", "felice", "feliz", "счастливый"],
        ["sad", "triste", "triste", "traurig", "triste", "triste", "грустный"],
        ["beautiful", "hermoso", "beau", "schön", "bello", "bonito", "красивый"],
        ["big", "grande", "grand", "groß", "grande", "grande", "большой"],
        ["small", "pequeño", "petit", "klein", "piccolo", "pequeno", "маленький"],
        ["new", "nuevo", "nouveau", "neu", "nuovo", "novo", "новый"],
        ["time", "tiempo", "temps", "Zeit", "tempo", "tempo", "время"],
        ["world", "mundo", "monde", "Welt", "mondo", "mundo", "мир"],
        ["game", "juego", "jeu", "Spiel", "gioco", "jogo", "игра"],
        ["music", "música", "musique", "Musik", "musica", "música", "музыка"],
        ["help", "ayuda", "aide", "Hilfe", "aiuto", "ajuda", "помощь"],
        ["see", "ver", "voir", "sehen", "vedere", "ver", "видеть"],
        ["speak", "hablar", "parler", "sprechen", "parlare", "falar", "говорить"],
        ["want", "quiero", "veux", "will", "voglio", "quero", "хочу"],
    ];

    // Per language: lower-case word -> first table row holding it.
    private static readonly Dictionary<string, int>[] s_index = BuildIndex();

    private static readonly Regex s_word = new(@"\p{L}+(?:['’]\p{L}+)?", RegexOptions.Compiled);

    /// <summary>
    /// Names the language of a text. A script used by one language (Cyrillic, Greek, Arabic,
    /// Hebrew, kana, Hangul, Han, Thai) decides by itself; Latin text goes to the table language
    /// whose words occur most often in it, and to "en" when none occur.
    /// </summary>
    public string Detect(string text)
    {
        var counts = new Dictionary<string, int>();
        foreach (var ch in text)
        {
            if (!char.IsLetter(ch)) continue;
            var script = ScriptOf(ch);
            counts[script] = counts.GetValueOrDefault(script) + 1;
        }
        if (counts.Count == 0) return "en";
        // Japanese mixes Han with kana, so any kana makes Han text Japanese.
        if (counts.ContainsKey("ja") && counts.ContainsKey("zh")) counts["ja"] += counts["zh"];
        var main = counts.MaxBy(kv => kv.Value).Key;
        if (main != "latin") return main;

        var best = "en";
        int bestHits = 0;
        var words = s_word.Matches(text).Select(m => m.Value.ToLowerInvariant()).ToList();
        for (int lang = 0; lang < Languages.Count; lang++)
        {
            int hits = words.Count(s_index[lang].ContainsKey);
            // Strictly more hits are needed to move away from an earlier column, so English wins ties.
            if (hits > bestHits) { bestHits = hits; best = Languages[lang]; }
        }
        return best;
    }

    /// <summary>
    /// Translates a text into the target language word by word, keeping spacing, punctuation and
    /// the capitals of each word. Text already in the target language, or in a language outside
    /// the table, comes back unchanged.
    /// </summary>
    public string Translate(string text, string targetLanguage)
    {
        int src = IndexOf(Detect(text));
        int dst = IndexOf(targetLanguage);
        if (src < 0 || dst < 0 || src == dst) return text;

        return s_word.Replace(text, m =>
        {
            if (!s_index[src].TryGetValue(m.Value.ToLowerInvariant(), out var row)) return m.Value;
            var word = s_table[row][dst];
            if (word.Length == 0) return m.Value;
            if (m.Value.Length > 1 && m.Value.All(c => !char.IsLetter(c) || char.IsUpper(c)))
                return word.ToUpper(CultureInfo.InvariantCulture);
            return char.IsUpper(m.Value[0]) ? char.ToUpper(word[0], CultureInfo.InvariantCulture) + word[1..] : word;
        });
    }

    private static int IndexOf(string language)
    {
        for (int i = 0; i < Languages.Count; i++)
            if (string.Equals(Languages[i], language, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static string ScriptOf(char ch) => ch switch
    {
        >= '\u0370' and <= '\u03FF' => "el",
        >= '\u0400' and <= '\u04FF' => "ru",
        >= '\u0590' and <= '\u05FF' => "he",
        >= '\u0600' and <= '\u06FF' => "ar",
        >= '\u0E00' and <= '\u0E7F' => "th",
        >= '\u1100' and <= '\u11FF' or >= '\uAC00' and <= '\uD7AF' => "ko",
        >= '\u3040' and <= '\u30FF' => "ja",
        >= '\u4E00' and <= '\u9FFF' => "zh",
        _ => "latin",
    };

    private static Dictionary<string, int>[] BuildIndex()
    {
        var index = new Dictionary<string, int>[Languages.Count];
        for (int lang = 0; lang < index.Length; lang++)
        {
            index[lang] = new Dictionary<string, int>();
            for (int row = 0; row < s_table.Length; row++)
            {
                var word = s_table[row][lang].ToLowerInvariant();
                if (word.Length > 0) index[lang].TryAdd(word, row);
            }
        }
        return index;
    }
}
