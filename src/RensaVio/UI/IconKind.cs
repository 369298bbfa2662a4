/*
 * Lists the icon kinds as enum members with no explicit values, so each member takes its
 * declaration position, with Transfer as 0.
 */
namespace RensaVio.UI;

public enum IconKind
{
    Transfer, Connect, BookGreen, BookOrange, Chart, UserStar, UserSearch, UserInfo, UserList, Logo,
    MarketWatch, DeletedTrades, ProfitLoss, IntradayHistory, RejectionLog, LoginHistory, Pdf, Excel,
    UserWisePosition, ManageTrades, TradeAccount, Settlement, AccountSummary, BillGenerate, OpenPositionPct, WeeklyAdmin, TradeMargin, ScriptMaster, ScriptPl, UserPl, Analytics, UserLogs, ScriptBuffer, Html, Bell, Message, Shield
}
