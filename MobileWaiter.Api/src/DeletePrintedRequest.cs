using System;
using System.Collections.Generic;

namespace MobileWaiter.Api;

/// <summary>Удаление напечатанных позиций: id позиций, причина, комментарий и PIN менеджера.</summary>
public sealed record DeletePrintedRequest(List<Guid> ItemIds, Guid ReasonId, string Comment, string ManagerPin);
