namespace BellaNo.Application;

/// <summary>Clés GS1 (EAN/UPC), codes internes et motif Code 128 des étiquettes.</summary>
public static class Barcodes
{
    public static bool LooksLikeGs1(string code) =>
        code.Length is 8 or 12 or 13 or 14 && code.All(char.IsAsciiDigit);

    /// <summary>Clé modulo 10 : poids 3 et 1 en partant de la droite, hors clé.</summary>
    public static bool Gs1Valid(string code) =>
        LooksLikeGs1(code) && code[^1] - '0' == CheckDigit(code[..^1]);

    /// <summary>EAN-13 à usage interne (préfixe 20) tiré du compteur « EAN-INTERNE ».</summary>
    public static string InternalEan13(long n)
    {
        var body = "20" + (n % 10_000_000_000).ToString("D10");
        return body + CheckDigit(body);
    }

    private static int CheckDigit(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
            sum += (digits[digits.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
        return (10 - sum % 10) % 10;
    }

    // Largeurs (barre, espace, …) des 107 symboles Code 128 ; 106 est l'arrêt.
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private const int StartB = 104, Stop = 106;

    /// <summary>Largeurs des modules du symbole complet (départ B, données, clé, arrêt),
    /// en alternant barre et espace à partir d'une barre.</summary>
    public static IReadOnlyList<int> Code128(string code)
    {
        var values = new List<int> { StartB };
        foreach (var ch in code)
        {
            if (ch < 32 || ch > 126) throw new ArgumentException($"Caractère non imprimable en Code 128 : « {ch} ».", nameof(code));
            values.Add(ch - 32);
        }
        var check = StartB;
        for (var i = 1; i < values.Count; i++) check += values[i] * i;
        values.Add(check % 103);
        values.Add(Stop);
        return values.SelectMany(v => Patterns[v].Select(w => w - '0')).ToList();
    }
}
