using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MobileWaiter.Core;

/// <summary>
/// Что связанный с залом мобильник вправе делать в заказе.
/// </summary>
/// <remarks>
/// Поля, которых не было в старых клиентах, по умолчанию true:
/// отсутствие поля не должно становиться запретом.
/// </remarks>
public sealed class PosSettings
{
    /// <summary>
    /// AllowPayment and AllowNewCustomers default to false, so a missing field forbids these. The
    /// other flags default to true.
    /// </summary>
    public bool AllowPayment { get; set; }
    public List<Guid>? PaymentTypes { get; set; }
    public bool AllowBill { get; set; } = true;
    public bool AllowNewCustomers { get; set; }
    public bool AllowCustomers { get; set; } = true;
    public bool AllowDiscounts { get; set; } = true;

    /// <summary>Порядок подтверждения маркировки при закрытии — <see cref="MarkModes" />.</summary>
    public string MarkMode { get; set; } = MarkModes.Ask;

    public bool AllowHistory { get; set; } = true;
    public bool ShowRating { get; set; } = true;

    /// <summary>Поверхностная копия.</summary>
    public PosSettings Copy() => (PosSettings)MemberwiseClone();
}

/// <summary>Как касса подтверждает маркировку перед закрытием — <see cref="PosSettings.MarkMode" />.</summary>
public static class MarkModes
{
    public const string Ask = "ask";
    public const string Scan = "scan";
    public const string Later = "later";

    /// <summary>
    /// Matching is exact and case-sensitive: null, "" or "Scan" all become Ask.
    /// </summary>
    public static string Normalize(string? m) => m is Scan or Later ? m : Ask;
}

/// <summary>
/// Понятный официанту текст вместо сырой ошибки кассы.
/// </summary>
public static class PosText
{
    /// <summary>
    /// Известная ошибка — своей фразой, уже русская — как есть,
    /// остальное — общей фразой.
    /// </summary>
    public static string Explain(string message)
    {
        // Null is accepted and treated like an empty message.
        var text = (message ?? "").Trim();

        if (text.Length == 0)
            return "Касса отказала без объяснения. Повторите или сделайте это на кассе";

        // First match wins, so specific patterns must stay before broader ones. A bill message
        // with an unscanned mark is caught by the second entry before the fallback. "cash shift
        // closed" is caught before "closed order". In the third pattern the name is group 2,
        // because group 1 is the optional "bill ".
        foreach (var (pattern, say) in Known)
        {
            var match = pattern.Match(text);

            // A pattern that matches always decides the text, even if the message is already in
            // Russian.
            if (match.Success)
                return say(match);
        }

        // Кириллица — фраза кассы уже локализована, её можно показать как есть.
        return text.Any(c => c is >= 'А' and <= 'я')
            ? text
            : "Касса не приняла действие. Сделайте его на кассе; если повторится — сообщите в поддержку";
    }

    /// <summary>
    /// Case-insensitive, so "Printer" and "PRINT" match alike. Each pattern is built once, with the
    /// static array.
    /// </summary>
    private static Regex Rx(string p) => new(p, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Образец ошибки кассы и текст для официанта.</summary>
    private static readonly (Regex pattern, Func<Match, string> say)[] Known =
    [
        // Маркированный товар касса принимает только по штуке в строке.
        (Rx("Product (.+?), id [0-9a-f-]{36} with commodity mark"),
            m => $"«{m.Groups[1].Value}» — маркированный товар. Касса принимает его только по 1 шт. в строке: добавьте каждую штуку отдельно"),

        // Пречек не печатается, пока не отсканирована марка.
        (Rx("bill cheque .*unscanned product'?s mark \\((.+?) \\("),
            m => $"Пречек не печатается: не отсканирована марка «{m.Groups[1].Value}». Нажмите «Нужны марки» и отсканируйте"),

        // Заказ не закрывается без марки.
        (Rx("(bill )?cheque .*unmarked items? (.+?) \\([0-9a-f-]{36}"),
            m => $"Касса не закрывает заказ без марки: «{m.Groups[2].Value}». Отсканируйте марку — нажмите значок у позиции или «Сканировать»"),

        // Запасной разбор: марки ещё не отсканированы.
        (Rx("unscanned product'?s mark \\((.+?) \\("),
            m => $"Касса не пропускает без марки: «{m.Groups[1].Value}». Нажмите «Нужны марки» и отсканируйте"),

        (Rx("binded to reserve|bound to reserve"),
            _ => "Заказ привязан к брони или банкету — удалить его нельзя. Рассчитайте его или отмените на кассе"),

        (Rx("excluded from menu"),
            _ => "Этого блюда нет в меню этого зала. Обновите меню"),

        // Стоп-лист или нехватка остатка.
        (Rx("(stop.?list|not enough|insufficient balance)"),
            _ => "Блюдо закончилось (стоп-лист). Выберите другое"),

        (Rx("doesn'?t have guests"),
            _ => "В заказе нет гостей. Добавьте гостя и повторите"),

        (Rx("doesn'?t have items|has no items|empty order"),
            _ => "В заказе нет блюд"),

        // Отличает «смены нет» от остальных причин.
        (Rx("cash ?(register )?shift .*closed|(?<!personal )shift is not open|no open (cash )?shift"),
            _ => "Кассовая смена закрыта. Откройте смену на кассе"),

        // Личная смена официанта — отдельно от кассовой.
        (Rx("personal (session|shift)"),
            _ => "Личная смена не открыта. Откройте её на кассе"),

        (Rx("print|printer"),
            _ => "Касса не смогла напечатать. Проверьте, что принтер включён и в нём есть бумага, и повторите"),

        (Rx("locked|in use|is being edited"),
            _ => "Заказ сейчас открыт на кассе. Закройте его там и повторите"),

        (Rx("(was|has been) (changed|modified)"),
            _ => "Заказ изменили на кассе. Проверьте и повторите"),

        (Rx("closed order|order is closed|already closed"),
            _ => "Заказ уже закрыт на кассе"),

        (Rx("deleted"),
            _ => "Этого уже нет на кассе (удалено). Обновите экран"),
    ];
}
