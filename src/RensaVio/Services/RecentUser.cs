namespace RensaVio.Services;

/// <summary>One entry of the recent-users list.</summary>
public sealed record RecentUser(
    string Name,
    string Role,
    string Status,
    double Coins,
    string Branch,
    DateTime? Created);

/// <summary>Number of users for one day.</summary>
public sealed record DayCount(DateTime Date, int Count);
