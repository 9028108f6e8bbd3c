// Stand-in for the NinjaTrader 8 API, used only to build the add-on here: the order, position
// and connection types of NinjaTrader.Cbi, with only the members that the add-on calls.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// Declares the enums and plain data classes that Account fills in. Their setters are internal,
    /// so outside code can change only the three Changed values, which Account.Change reads.
    /// </summary>
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }

    public enum OrderType { Market, Limit, StopMarket, StopLimit }

    public enum OrderEntry { Manual }

    public enum TimeInForce { Day, Gtd }

    public enum OrderState { Initialized, Submitted, Accepted, Working, TriggerPending, PartFilled, Filled, Cancelled, Rejected, CancelPending, ChangePending, Unknown }

    public enum MarketPosition { Flat, Long, Short }

    public enum AccountItem { RealizedProfitLoss, UnrealizedProfitLoss }

    public enum Currency { UsDollar }

    public enum ConnectionStatus { Connected }

    public class Connection
    {
        /// <summary>
        /// Nothing in the stub adds to this list, so it stays empty, while in NinjaTrader it holds
        /// the running connections.
        /// </summary>
        public static List<Connection> Connections { get; } = new List<Connection>();
        public ConnectionStatus Status { get; set; }
        public List<Account> Accounts { get; } = new List<Account>();
    }

    public class Instrument
    {
        public string FullName { get; set; }
    }

    public class Order
    {
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public OrderAction OrderAction { get; internal set; }
        public OrderType OrderType { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public int Quantity { get; internal set; }
        public int Filled { get; internal set; }
        public double LimitPrice { get; internal set; }
        public double StopPrice { get; internal set; }
        public string Name { get; internal set; }
        public string Oco { get; internal set; }
        public string OrderId { get; internal set; }
        public TimeInForce TimeInForce { get; internal set; }
        public DateTime Gtd { get; internal set; }
        public int QuantityChanged { get; set; }
        public double LimitPriceChanged { get; set; }
        public double StopPriceChanged { get; set; }

        public static bool IsTerminalState(OrderState state)
        {
            return state == OrderState.Filled || state == OrderState.Cancelled || state == OrderState.Rejected;
        }
    }

    public class Position
    {
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
    }

    public class Execution
    {
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public Order Order { get; internal set; }
        public string OrderId { get; internal set; }
        public string ExecutionId { get; internal set; }
        public int Quantity { get; internal set; }
        public double Price { get; internal set; }
    }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; internal set; }
        public OrderState OrderState { get; internal set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; internal set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
    }

    public class AccountItemEventArgs : EventArgs
    {
        public Account Account { get; internal set; }
        public AccountItem AccountItem { get; internal set; }
        public double Value { get; internal set; }
    }
}
