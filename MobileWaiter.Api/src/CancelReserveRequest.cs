using MobileWaiter.Core.Model;

namespace MobileWaiter.Api;

/// <summary>Запрос на отмену брони: причина и PIN менеджера.</summary>
public sealed record CancelReserveRequest(ReserveCancelReason Reason, string ManagerPin);
