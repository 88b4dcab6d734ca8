/*
 * Records the API exchanges with the client, including a push-token request and a signed-in staff
 * user whose feature flags are built from POS settings.
 */
using System;
using MobileWaiter.Core;
using MobileWaiter.Core.Model;

namespace MobileWaiter.Api;

/// <summary>Пуш-токен устройства.</summary>
public sealed record PushTokenRequest(string Token);

/// <summary>Флаги функций для фронта.</summary>
public sealed record FeaturesDto(
    bool Payment, bool Bill, bool Customers, bool Discounts,
    string Marks, bool MarkSkip, bool History, bool Rating, bool NewCustomers);

/// <summary>Сотрудник после входа: Id, Name, флаги прав и фич для фронта.</summary>
public sealed record UserDto(Guid Id, string Name, bool CanEditForeignOrders, FeaturesDto Features)
{
    /// <summary>
    /// MarkSkip comes from the caller rather than the settings. NewCustomers is true only when both
    /// AllowCustomers and AllowNewCustomers are set, so disabling customers also hides new-customer
    /// creation.
    /// </summary>
    public static UserDto From(StaffUser u, PosSettings s, bool canSkipMarks) =>
        new(u.Id, u.Name, u.CanEditForeignOrders,
            new FeaturesDto(
                s.AllowPayment, s.AllowBill, s.AllowCustomers, s.AllowDiscounts,
                MarkModes.Normalize(s.MarkMode), canSkipMarks,
                s.AllowHistory, s.ShowRating,
                s.AllowCustomers && s.AllowNewCustomers));
}
