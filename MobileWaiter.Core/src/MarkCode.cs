using System.Linq;
using System.Text.RegularExpressions;

namespace MobileWaiter.Core;

/// <summary>
/// Разбор кода маркировки товара — от него зависит, примет ли касса
/// строку. GS1 DataMatrix часто приходит с префиксом «]d2» (применение
/// идентификаторов GS1, DataMatrix FNC1), «]C1» (EAN-128) или «]Q3»
/// (QR), а символ-разделитель полей — GS (0x1D).
/// </summary>
public static class MarkCode
{
    /// <summary>
    /// Kept by Clean, because it separates fields of the code.
    /// </summary>
    public const char Gs = '\u001d';

    /// <summary>
    /// Only the start is checked. Without "01" the code must start with 14 digits.
    /// </summary>
    private static readonly Regex Start = new(@"^(01)?\d{14}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Код для кассы: без пробелов и переводов строк по краям, без префикса
    /// символики («]d2», «]C1», «]Q3») и без управляющих символов, кроме GS.
    /// Пустой код — null.
    /// </summary>
    public static string? Clean(string? raw) =>
        raw is null ? null
        : new string([.. Trim(raw.Trim('\r', '\n', ' ', '\t')).Where(c => c == Gs || !char.IsControl(c))]) is { Length: > 0 } code
            ? code : null;

    /// <summary>
    /// At most one prefix is removed, the first in the list that matches.
    /// </summary>
    private static string Trim(string code)
    {
        string[] prefixes = ["]d2", "]C1", "]Q3"];

        return prefixes.FirstOrDefault(code.StartsWith) is { } prefix
            ? code.Substring(prefix.Length) : code;
    }

    /// <summary>Похож ли код на марку: от 20 до 200 символов, в начале — 14 цифр, возможно после «01».</summary>
    public static bool LooksValid(string code) =>
        code is { Length: >= 20 and <= 200 } && Start.IsMatch(code);

    /// <summary>Последние шесть символов кода без GS — по ним марку можно сверить.</summary>
    public static string Tail(string code)
    {
        // GS is dropped before counting. A code of six characters or fewer is returned whole,
        // "ABC" gives "ABC".
        var digits = code.Replace(Gs.ToString(), "");

        return digits.Length <= 6 ? digits : digits.Substring(digits.Length - 6);
    }
}
