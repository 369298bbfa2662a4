using System.Text.Json;

namespace RensaVio.Services;

/// <summary>One row from the mirror's GET /api/orders/normal (or /mis) list.</summary>
public sealed record OrderRow(long Id, long UserId, string Username, string Symbol, string BareSymbol,
    string Exchange, string Type, double Quantity, double Price, double Brokerage,
    DateTime? OrderTime, string IpAddress, string DeviceId, double ReferencePrice, string Method);
