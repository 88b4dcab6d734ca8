namespace MobileWaiter.Core;

/// <summary>
/// All time reads go through IClock, so the registry, limiter, sessions and notifier can be driven
/// by a fixed clock.
/// </summary>
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

/// <summary>Криптостойкие токены и коды: 6-значный код для человека, ключи — для API.</summary>
public static class Tokens
{
    /// <summary>URL-безопасные токены (без +/= и прочей возни).</summary>
    public static string New(int bytes = 32)
    {
        var random = new byte[bytes];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            rng.GetBytes(random);
        // 32 bytes give 44 Base64 characters with one '=', so the token is 43 characters.
        return Convert.ToBase64String(random)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Код из случайных цифр; шестизначный — с пробелом посередине.</summary>
    public static string Digits(int length = 6)
    {
        var chars = new char[length];
        var random = new byte[1];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            for (var i = 0; i < length;)
            {
                rng.GetBytes(random);
                // Values 0–249 are 25 full runs of ten. Each digit gets exactly 25 of the 250
                // accepted byte values.
                if (random[0] >= 250) continue;          // убираем перекос распределения
                chars[i++] = (char)('0' + random[0] % 10);
            }
        }
        var code = new string(chars);
        // Example: "482913" becomes "482 913". Other lengths stay unseparated.
        return length == 6 ? code.Substring(0, 3) + " " + code.Substring(3) : code;
    }

    /// <summary>Цифры без разделителей — чтобы «123 456» и «123456» считались одним кодом.</summary>
    public static string NormalizeCode(string code)
        => new string((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>Сравнение за постоянное время — чтобы не отдавать код побайтово по таймингам.</summary>
    public static bool SafeEquals(string a, string b)
    {
        // A length mismatch returns at once. Only the content is compared in constant time.
        if (a is null || b is null || a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }
}
