// Stand-in for the NinjaTrader 8 API, used only to build the add-on here. The account does plain
// bookkeeping with no market: Market orders fill at once at price 0, every other type rests
// Working, and account values such as profit and loss stay 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// Keeps orders and per-instrument net positions in lists, with order and execution ids taken
    /// from static counters shared by every account. Each state step in Submit goes through
    /// SetState, which raises OrderUpdate and reports whether a handler moved the order elsewhere.
    /// A filled Market order then nets its signed quantity into the position before ExecutionUpdate
    /// and PositionUpdate fire, in that order.
    /// </summary>
    public class Account
    {
        private static int lastOrderId;
        private static int lastExecutionId;

        public string Name { get; set; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<Position> Positions { get; } = new List<Position>();

        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;
#pragma warning disable CS0067 // Raised only on market data, which this stand-in has none of.
        public event EventHandler<AccountItemEventArgs> AccountItemUpdate;
#pragma warning restore CS0067

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry, TimeInForce timeInForce,
            int quantity, double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
        {
            return new Order
            {
                Account = this,
                Instrument = instrument,
                OrderAction = action,
                OrderType = orderType,
                OrderState = OrderState.Initialized,
                TimeInForce = timeInForce,
                Quantity = quantity,
                LimitPrice = limitPrice,
                StopPrice = stopPrice,
                Oco = oco,
                Name = name,
                Gtd = gtd,
                OrderId = Interlocked.Increment(ref lastOrderId).ToString()
            };
        }

        public void Submit(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                lock (Orders) Orders.Add(order);
                // A handler may cancel the order while it is being submitted; it then goes no
                // further.
                if (!SetState(order, OrderState.Submitted) || !SetState(order, OrderState.Accepted)) continue;
                if (order.OrderType != OrderType.Market)
                {
                    SetState(order, OrderState.Working);
                    continue;
                }

                order.Filled = order.Quantity;
                int signed = order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover ? order.Quantity : -order.Quantity;
                Position position = MovePosition(order.Instrument, signed);
                SetState(order, OrderState.Filled);
                Execution execution = new Execution
                {
                    Account = this,
                    Instrument = order.Instrument,
                    Order = order,
                    OrderId = order.OrderId,
                    ExecutionId = Interlocked.Increment(ref lastExecutionId).ToString(),
                    Quantity = order.Quantity
                };
                ExecutionUpdate?.Invoke(this, new ExecutionEventArgs { Execution = execution });
                PositionUpdate?.Invoke(this, new PositionEventArgs { Position = position, MarketPosition = position.MarketPosition, Quantity = position.Quantity });
            }
        }

        public void Change(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                // The stub copies the changed values over at once, with no check and no
                // ChangePending step, and raises one OrderUpdate that carries the order's
                // unchanged state.
                order.Quantity = order.QuantityChanged;
                order.LimitPrice = order.LimitPriceChanged;
                order.StopPrice = order.StopPriceChanged;
                OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order, OrderState = order.OrderState });
            }
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                // Real accounts pass through CancelPending before Cancelled; here the order goes
                // straight to Cancelled, and orders already Filled, Cancelled or Rejected are
                // skipped without an event.
                if (!Order.IsTerminalState(order.OrderState)) SetState(order, OrderState.Cancelled);
            }
        }

        public void Flatten(ICollection<Instrument> instruments)
        {
            List<string> names = instruments.Select(i => i.FullName).ToList();
            List<Order> live;
            lock (Orders) live = Orders.Where(o => !Order.IsTerminalState(o.OrderState) && names.Contains(o.Instrument.FullName)).ToList();
            Cancel(live);

            List<Position> open;
            lock (Positions) open = Positions.Where(p => p.MarketPosition != MarketPosition.Flat && names.Contains(p.Instrument.FullName)).ToList();
            foreach (Position p in open)
            {
                OrderAction action = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover;
                Submit(new[] { CreateOrder(p.Instrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, p.Quantity, 0, 0, string.Empty, "Close", NinjaTrader.Core.Globals.MaxDate, null) });
            }
        }

        public double Get(AccountItem item, Currency currency)
        {
            // With no market data there is no profit or loss to report.
            return 0;
        }

        private bool SetState(Order order, OrderState state)
        {
            order.OrderState = state;
            OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order, OrderState = state });
            return order.OrderState == state;
        }

        private Position MovePosition(Instrument instrument, int signedQuantity)
        {
            lock (Positions)
            {
                Position position = Positions.FirstOrDefault(p => p.Instrument.FullName == instrument.FullName);
                if (position == null)
                {
                    position = new Position { Account = this, Instrument = instrument };
                    Positions.Add(position);
                }
                int current = position.MarketPosition == MarketPosition.Long ? position.Quantity : (position.MarketPosition == MarketPosition.Short ? -position.Quantity : 0);
                int next = current + signedQuantity;
                position.MarketPosition = next > 0 ? MarketPosition.Long : (next < 0 ? MarketPosition.Short : MarketPosition.Flat);
                position.Quantity = Math.Abs(next);
                return position;
            }
        }
    }
}
