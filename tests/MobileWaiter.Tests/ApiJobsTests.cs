using System.Text.Json;
using Xunit;

namespace MobileWaiter.Tests;

public class ApiJobsTests
{
    private const string Table1 = "11000000-0000-0000-0000-000000000001", Table4 = "11000000-0000-0000-0000-000000000004";

    [Fact]
    public void Info_and_halls()
    {
        using var stand = new Stand();
        Assert.Equal("Касса 1 — зал", stand.Anonymous().Get("api/v1/info").Ok.GetProperty("terminal").GetString());
        var halls = stand.SignIn("1111").Get("api/v1/halls").Ok;
        Assert.Equal(new[] { "Основной зал", "Веранда" }, halls.EnumerateArray().Select(h => h.GetProperty("name").GetString()));
    }
}
