namespace MobileWaiter.Core;

/// <summary>Часы: всё время в Core читается через них.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
}

/// <summary>
/// Отправка пушей на телефоны. Возвращает токены, которые служба пушей назвала недействительными.
/// </summary>
public interface IPushSender
{
    IReadOnlyList<string> Send(IReadOnlyList<PushMessage> messages);
}
