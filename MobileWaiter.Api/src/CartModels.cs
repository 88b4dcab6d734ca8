/*
 * Declares sealed positional records, each holding the few values one request needs: an
 * identifier, a comment, a course number, a list of item identifiers or a manager PIN; being
 * records, they compare by value.
 */
using System.Collections.Generic;

namespace MobileWaiter.Api;

public sealed record ChangeTableRequest(System.Guid TableId);
public sealed record ChangeWaiterRequest(System.Guid WaiterId);
public sealed record CommentRequest(string Comment);
public sealed record CustomerRequest(System.Guid CustomerId);
public sealed record SendRequest(List<System.Guid> ItemIds);
public sealed record TargetOrderRequest(System.Guid TargetOrderId);
public sealed record ItemGuestRequest(System.Guid GuestId);
public sealed record CourseRequest(int Course);
public sealed record ManagerRequest(string ManagerPin);
public sealed record MarkRequest(string Code);
public sealed record DiscountRequest(System.Guid DiscountTypeId, string ManagerPin);
/// <summary>
/// Only this identifier is nullable, so a request can carry no category while still holding a
/// manager PIN.
/// </summary>
public sealed record PriceCategoryRequest(System.Guid? PriceCategoryId, string ManagerPin);
