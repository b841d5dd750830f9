// Stand-in for the TradeMatic trading platform's types that NativeService's contracts use:
// only the members that the contracts call. The platform itself is not part of this project.
using System;

namespace TradeMatic
{
    public enum TradeType { BUY, SELL, SHORT }

    public enum OrderType { MARKET, LIMIT, STOPMARKET, STOPLIMIT }

    public enum SecurityType { STK, FUT }

    public class SymbolInfo
    {
        public string MarketCode { get; set; }
        public string ClassCode { get; set; }
        public SecurityType SecurityType { get; set; }
    }

    public class Symbol
    {
        public SymbolInfo SymbolInfo { get; set; }
    }

    public class Account
    {
        public string AccountNumber { get; set; }
    }

    public class Order
    {
        public Symbol Symbol { get; set; }
        public double Shares { get; set; }
        public double Price { get; set; }
        public Account Account { get; set; }
        public DateTime OrderDate { get; set; }
        public TradeType AlertType { get; set; }
        public OrderType OrderType { get; set; }
    }
}
