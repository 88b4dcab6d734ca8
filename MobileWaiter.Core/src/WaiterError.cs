namespace MobileWaiter.Core;

/// <summary>
/// Ошибка для клиента: машинный код + человеческий текст. Текст показываем
/// официанту как есть, так что он должен быть про его действия, не про 1С.
/// </summary>
public sealed class WaiterError : Exception
{
    public string Code { get; }
    public int HttpStatus { get; }

    /// <summary>
    /// Without a status the error is a 400.
    /// </summary>
    public WaiterError(string code, string message, int httpStatus = 400) : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
    }

    public static WaiterError NotFound(string what) => new("not_found", what + ": не найдено", 404);
    /// <summary>
    /// A 401 tells the client to discard its token and log in again.
    /// </summary>
    public static WaiterError Unauthorized() => new("unauthorized", "Нужно войти заново", 401);
    public static WaiterError Forbidden(string message) => new("forbidden", message, 403);
    /// <summary>
    /// Conflict takes its own machine code, unlike the other helpers.
    /// </summary>
    public static WaiterError Conflict(string code, string message) => new(code, message, 409);
}
