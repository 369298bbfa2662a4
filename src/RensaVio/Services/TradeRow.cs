namespace RensaVio.Services;

/// <summary>
/// An executed trade for the Trade Report.
/// </summary>
public sealed record TradeRow(
    long Id,
    long UserId,
    string Username,
    string Symbol,
    string BareSymbol,
    string Exchange,
    string Type,
    double Quantity,
    double Price,
    double Brokerage,
    double? Deal,
    DateTime? Executed,
    DateTime? Opened,
    DateTime? Filled,
    string IpAddress,
    string DeviceId,
    double ReferencePrice,
    string Method,
    string Status = "Executed",
    string OrderType = "Market");
