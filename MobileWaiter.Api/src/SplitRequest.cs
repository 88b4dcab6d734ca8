using System;
using System.Collections.Generic;

namespace MobileWaiter.Api;

/// <summary>Запрос на разделение: id позиций и ревизия.</summary>
public sealed record SplitRequest(List<Guid> ItemIds, string Revision);
