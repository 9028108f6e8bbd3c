/*
 * Enforces per-account risk on the copier's follower and master accounts and handles follower
 * order and position events. Follower order events are logged and then checked twice. If the
 * account is blocked, a live non-copier order that adds exposure is cancelled, and a filled one
 * flattens the account. If the account is not blocked, an order whose projected size passes the
 * contract limit is cancelled. Only while copying runs are logical-map entries cleaned up and
 * rejects reported. LoadRiskSettings builds accountRiskProfiles from the UI, and CheckAccountRisk
 * and EvaluateLiveRisk read them. Both of those set the shared Blocked flag and save it through
 * PersistRiskStateThreadSafe.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using NinjaTrader.Core;

#nullable disable
namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class FTCopyRiskManagerWindow : NinjaTrader.Gui.Tools.NTWindow
    {
        /// <summary>
        /// Runs three stages in a fixed order: hard-lock enforcement, the max-contract precheck,
        /// then map cleanup and reject reporting. The first two stages do not depend on running, so
        /// risk rules still apply to follower accounts while copying is stopped. Only the precheck
        /// can end the handler early.
        /// </summary>
        private void OnFollowerOrderUpdate(object sender, NinjaTrader.Cbi.OrderEventArgs e)
        {
            // Later code reads e.Order.Account and e.Order.Instrument without further null checks,
            // so this guard is the only protection for the whole handler.
            if (e == null || e.Order == null)
                return;

            // Every event is logged before any risk action, including events for orders that the
            // stages below then cancel or flatten.
            LogThreadSafe(
                "FOLLOWER ORDER EVENT | " +
                e.Order.Account.Name +
                " | " + e.Order.Instrument.FullName +
                " | " + e.Order.OrderAction.ToString() +
                " " + e.Order.OrderType.ToString() +
                " | state=" + e.OrderState.ToString() +
                " | qty=" + e.Order.Quantity.ToString() +
                " filled=" + e.Order.Filled.ToString() +
                " | name=" + e.Order.Name +
                " | oco=" + (string.IsNullOrEmpty(e.Order.Oco) ? "(none)" : e.Order.Oco));

            // HARD LOCK: todo trabajo manual o externo queda bloqueado.
            if (riskEnabled && accountRiskProfiles.TryGetValue(e.Order.Account.Name, out AccountRiskProfile hardRiskProfile)
                && hardRiskProfile.Blocked
                && !IsCopierOwnedOrder(e.Order.Account, e.Order)
                && IsOrderIncreasingExposureNow(e.Order.Account, e.Order))
            {
                // Only orders that the copier does not own and that add exposure reach this point.
                // A live order is cancelled. An order that is already filled can no longer be
                // cancelled, so the whole account is flattened instead. Other terminal states,
                // such as cancelled or rejected, get neither action, but the status is still set
                // below.
                if (!NinjaTrader.Cbi.Order.IsTerminalState(e.OrderState) && e.OrderState != NinjaTrader.Cbi.OrderState.Filled)
                {
                    LogThreadSafe(
                        "RISK HARD LOCK CANCEL MANUAL | " +
                        e.Order.Account.Name +
                        " | " + e.Order.Name);
                    CancelOrderSafe(e.Order.Account, e.Order);
                }
                else if (e.OrderState == NinjaTrader.Cbi.OrderState.Filled)
                {
                    LogThreadSafe(
                        "RISK HARD LOCK FILLED MANUAL | " +
                        e.Order.Account.Name +
                        " | forzando FLAT");
                    // This flattens every instrument with a position or live order in the account,
                    // not only the instrument of this order.
                    FlattenAccountRisk(e.Order.Account);
                }

                // The hard-lock stage does not return, so the event goes on to the later stages.
                // The precheck requires an unblocked profile, so it is skipped for this account.
                SetFollowerStatus(e.Order.Account.Name, "RISK BLOCK");
            }

            // MAX CTOS PRE-EJECUCIÓN: follower normal.
            if (riskEnabled && accountRiskProfiles.TryGetValue(e.Order.Account.Name, out AccountRiskProfile followerRiskProfile)
                && followerRiskProfile != null
                && !followerRiskProfile.Blocked
                && followerRiskProfile.MaxContracts > 0
                && !IsRiskInternalOrder(e.Order)
                && IsOrderIncreasingExposureNow(e.Order.Account, e.Order))
            {
                // The check runs only while the order can still be stopped. A Filled event is
                // ignored here, and for PartFilled only the unfilled remainder is projected.
                if (e.OrderState == NinjaTrader.Cbi.OrderState.Initialized ||
                    e.OrderState == NinjaTrader.Cbi.OrderState.Submitted ||
                    e.OrderState == NinjaTrader.Cbi.OrderState.Accepted ||
                    e.OrderState == NinjaTrader.Cbi.OrderState.PartFilled)
                {
                    // The projection is the absolute position plus the remaining quantity of other
                    // live same-direction orders plus this order's remainder. Example: long 2,
                    // another buy of 3 with 1 filled, this buy of 4 gives 2 + 2 + 4 = 8. With a
                    // limit of 6 the order is cancelled. A reversal counts only what passes zero.
                    int followerProjected = GetProjectedExposureExcludingCurrent(e.Order.Account, e.Order);
                    // The comparison is strict, so a projection equal to MaxContracts passes. For
                    // example, with a limit of 6, a projection of 6 is allowed and 7 is cancelled.
                    // The profile's Blocked flag is not changed.
                    if (followerProjected > followerRiskProfile.MaxContracts)
                    {
                        LogThreadSafe(
                            "RISK PRECHECK FOLLOWER MAX CTOS | " +
                            e.Order.Account.Name +
                            " | actual=" + Math.Abs(SignedQty(FindPosition(e.Order.Account, e.Order.Instrument))).ToString() +
                            " | proyectado=" + followerProjected.ToString() +
                            " | límite=" + followerRiskProfile.MaxContracts.ToString() +
                            " | ORDEN CANCELADA | cuenta NO bloqueada");
                        SetFollowerStatus(e.Order.Account.Name, "MAX CTOS");
                        // The cancel is attempted only when IsSafeCancelableState accepts the
                        // event's state. The status and the early return happen either way.
                        if (IsSafeCancelableState(e.OrderState))
                            CancelOrderSafe(e.Order.Account, e.Order);
                        // Returning here skips the running-only stage, so this event neither
                        // cleans the logical map nor reports a reject.
                        return;
                    }
                }
            }

            // Everything below is copier bookkeeping and runs only while copying is active.
            if (!running)
                return;

            // Once an order reaches a terminal state, every logical key that points to it is
            // dropped, so later lookups in logicalOrderMap do not return a finished order.
            if (NinjaTrader.Cbi.Order.IsTerminalState(e.OrderState) &&
                logicalOrderMap.TryGetValue(e.Order.Account.Name, out var logicalsForAccount))
            {
                // The matching keys are copied with ToList before the loop, so Remove never
                // changes the collection that is being enumerated. Values are compared with ==,
                // and more than one key can be removed for the same order.
                foreach (string logicalKey in logicalsForAccount
                    .Where(x => x.Value == e.Order)
                    .Select(x => x.Key)
                    .ToList())
                {
                    logicalsForAccount.Remove(logicalKey);
                    LogThreadSafe(
                        "LOGICAL MAP CLEANUP | " +
                        e.Order.Account.Name +
                        " | logical=" + logicalKey +
                        " | followerOrder=" + e.Order.Name +
                        " | terminalState=" + e.OrderState.ToString());
                }
            }

            // Rejected is a terminal state, so the map cleanup above has already run for this
            // order before the status is set.
            if (e.OrderState == NinjaTrader.Cbi.OrderState.Rejected)
            {
                SetFollowerStatus(e.Order.Account.Name, "REJECT");
                LogThreadSafe("FOLLOWER REJECT " + e.Order.Account.Name + " | " + e.Order.Instrument.FullName + " | " + e.Order.Name);
            }
        }

        /// <summary>
        /// Risk is evaluated first, for any account that raises the event and whether or not
        /// copying runs. The account is taken from sender, not from the position. After that, the
        /// handler logs the event, sets the follower status, and either cancels protection or seeds
        /// it.
        /// </summary>
        private void OnFollowerPositionUpdate(object sender, NinjaTrader.Cbi.PositionEventArgs e)
        {
            // When sender is not an Account, or the event or position is null, no risk evaluation
            // happens for this event.
            if (sender is NinjaTrader.Cbi.Account riskAccount && e != null && e.Position != null)
                EvaluatePositionRisk(riskAccount, e.Position);

            if (!running || e == null)
                return;

            LogThreadSafe("FOLLOWER POS " + e.Position.Account.Name + " | " + e.Position.Instrument.FullName + " " + e.MarketPosition.ToString() + " x" + e.Quantity.ToString());

            NinjaTrader.Cbi.Account account = e.Position.Account;
            // The status is FLAT for a flat position. Otherwise it is PROT MASTER when
            // FollowerUsesMasterProtection is true for the account, and INDEPENDIENTE when it is
            // not.
            SetFollowerStatus(account.Name, e.Position.MarketPosition == NinjaTrader.Cbi.MarketPosition.Flat
                ? "FLAT"
                : (FollowerUsesMasterProtection(account) ? "PROT MASTER" : "INDEPENDIENTE"));

            // On flat, the tracked protective orders for this instrument are cancelled and
            // protection seeding is skipped. A position that is still open re-seeds protection on
            // every update.
            if (e.Position.MarketPosition == NinjaTrader.Cbi.MarketPosition.Flat)
            {
                CancelFollowerProtectionWhenFlat(e.Position.Account, e.Position.Instrument);
                return;
            }

            SeedActiveProtectionForFollower(e.Position.Account, e.Position.Instrument);
        }

        /// <summary>
        /// Matches orders in followerProtectiveOrderRefs by account reference and by instrument
        /// FullName. Orders that are terminal, or already awaiting a cancel or change, are skipped.
        /// This method only cancels orders and does not remove them from the tracked list.
        /// </summary>
        private void CancelFollowerProtectionWhenFlat(NinjaTrader.Cbi.Account follower, NinjaTrader.Cbi.Instrument instrument)
        {
            if (follower == null || instrument == null)
                return;

            // Candidates are gathered under followerProtectiveOrderRefsSync and cancelled after
            // the lock is released, so CancelOrderSafe and the logging never run while the lock is
            // held.
            List<NinjaTrader.Cbi.Order> orphans = new List<NinjaTrader.Cbi.Order>();
            lock (followerProtectiveOrderRefsSync)
            {
                foreach (NinjaTrader.Cbi.Order order in followerProtectiveOrderRefs)
                {
                    if (order == null || order.Account != follower || order.Instrument == null || order.Instrument.FullName != instrument.FullName)
                        continue;
                    if (!IsSafeCancelableState(order.OrderState))
                        continue;
                    orphans.Add(order);
                }
            }

            // Each cancel has its own try block, so an exception on one order is logged and the
            // remaining orders are still cancelled.
            foreach (NinjaTrader.Cbi.Order order in orphans)
            {
                try
                {
                    CancelOrderSafe(follower, order);
                    LogThreadSafe("FOLLOWER FLAT PROTECTION CANCEL | " + follower.Name + " | " + instrument.FullName + " | " + order.Name + " | qty=" + order.Quantity.ToString());
                }
                catch (Exception ex)
                {
                    LogThreadSafe("FOLLOWER FLAT PROTECTION CANCEL ERROR | " + follower.Name + " | " + order.Name + " | " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Commas become dots and the text is parsed with the invariant culture, so "150,5" and
        /// "150.5" both give 150.5. Null text is read as "0". A negative result such as "-10"
        /// returns false. Text that uses both separators, such as "1,234.5", becomes "1.234.5" and
        /// fails to parse.
        /// </summary>
        private bool ParseRiskDouble(string text, out double value)
        {
            return double.TryParse((text ?? "0").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
        }

        /// <summary>
        /// Rebuilds every profile from the UI on each call: it clears the dictionary, reads the
        /// checkbox, and when risk is disabled returns true with no profiles. On the first missing
        /// control or invalid value, it logs and returns false. Profiles already added for earlier
        /// accounts stay in the dictionary. Every profile it creates starts unblocked.
        /// </summary>
        private bool LoadRiskSettings()
        {
            riskEnabled = riskEnabledCheck != null && riskEnabledCheck.IsChecked == true;
            accountRiskProfiles.Clear();
            if (!riskEnabled)
            {
                Log("RISK DESACTIVADO.");
                return true;
            }

            // The set ignores case, so an account that is both the master and a follower gets one
            // profile.
            HashSet<string> allAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (master != null)
                allAccounts.Add(master.Name);
            foreach (NinjaTrader.Cbi.Account account in followers)
                allAccounts.Add(account.Name);

            foreach (string accountName in allAccounts)
            {
                // All three text boxes must exist for every account. Missing controls for a single
                // account make the whole load fail.
                if (!riskClosedBoxes.TryGetValue(accountName, out TextBox closedBox) ||
                    !riskFloatingBoxes.TryGetValue(accountName, out TextBox floatingBox) ||
                    !riskMaxContractBoxes.TryGetValue(accountName, out TextBox maxContractBox))
                {
                    Log("ERROR RISK: faltan controles para " + accountName);
                    return false;
                }

                if (!ParseRiskDouble(closedBox.Text, out double closedLoss))
                {
                    Log("ERROR RISK: pérdida diaria inválida en " + accountName);
                    return false;
                }
                if (!ParseRiskDouble(floatingBox.Text, out double floatingLoss))
                {
                    Log("ERROR RISK: pérdida flotante inválida en " + accountName);
                    return false;
                }
                // The number is parsed with int.TryParse in the current culture. A value of 0 is
                // accepted and turns the contract limit off, because every check requires
                // MaxContracts > 0. In the same way, a loss value of 0 turns that loss check off.
                if (!int.TryParse(maxContractBox.Text ?? "0", out int maxContracts) || maxContracts < 0)
                {
                    Log("ERROR RISK: máximo contratos inválido en " + accountName);
                    return false;
                }

                // Any profile that was already blocked is replaced here, so reloading the settings
                // clears the Blocked flag in memory.
                accountRiskProfiles[accountName] = new AccountRiskProfile
                {
                    DailyClosedLoss = closedLoss,
                    FloatingLoss = floatingLoss,
                    MaxContracts = maxContracts,
                    FlattenAndBlock = true,
                    Blocked = false
                };
                Log("RISK " + accountName + " | cerrado=-" + closedLoss.ToString("0.00") + " | flotante=-" + floatingLoss.ToString("0.00") + " | maxCtos=" + maxContracts.ToString() + " | acción=BLOQUEAR (FLATTEN + HARD LOCK)");
            }
            return true;
        }

        /// <summary>
        /// Decides by direction only: any order raises exposure on a flat position, only buy
        /// actions raise a long, and only sell actions raise a short. qty is used only in the
        /// guard. For example, long 3 with a Sell of 10 returns false here, while
        /// IsOrderIncreasingExposureNow returns true for the same order.
        /// </summary>
        private bool IsOrderIncreasingExposure(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.Order order, int qty)
        {
            if (account == null || order == null || qty <= 0)
                return false;

            NinjaTrader.Cbi.Position pos = FindPosition(account, order.Instrument);
            int current = SignedQty(pos);
            // A missing or flat position counts as 0, so any order is treated as opening exposure.
            if (current == 0)
                return true;

            bool buyAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Buy || order.OrderAction == NinjaTrader.Cbi.OrderAction.BuyToCover;
            bool sellAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Sell || order.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;

            // Buy and BuyToCover count as buys, and Sell and SellShort count as sells. Any other
            // action on a non-flat position returns false.
            if (current > 0)
                return buyAction;
            if (current < 0)
                return sellAction;
            return true;
        }

        /// <summary>
        /// Gives the projected absolute size used by CheckAccountRisk. An order that reduces the
        /// position returns the current size unchanged. Otherwise the result is the current size
        /// plus the remainder of every live same-direction order on the instrument plus qty. For
        /// example, short 1 with a pending SellShort of 2 and qty 2 gives 1 + 2 + 2 = 5.
        /// </summary>
        private int GetProjectedAbsolutePosition(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.Order order, int qty)
        {
            NinjaTrader.Cbi.Position pos = FindPosition(account, order.Instrument);
            int current = SignedQty(pos);
            bool buyAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Buy || order.OrderAction == NinjaTrader.Cbi.OrderAction.BuyToCover;
            bool sellAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Sell || order.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;

            // Si reduce posición, NO es nueva exposición.
            if ((current > 0 && sellAction) || (current < 0 && buyAction))
                return Math.Abs(current);

            // Unlike the ExcludingCurrent variants, this sum also counts orders that are in
            // CancelPending or ChangePending.
            int existingPending = 0;
            try
            {
                // The enumeration runs under a lock on account.Orders. If it throws, the exception
                // is logged and the partial sum gathered so far is used.
                lock (account.Orders)
                {
                    foreach (NinjaTrader.Cbi.Order o in account.Orders)
                    {
                        if (o == null || o.Instrument == null || order.Instrument == null) continue;
                        if (o.Instrument.FullName != order.Instrument.FullName) continue;
                        if (NinjaTrader.Cbi.Order.IsTerminalState(o.OrderState)) continue;

                        // NO excluir la orden actual por nombre: si la UI ya la registró,
                        // el nombre FT puede repetirse y el precheck real se anula.
                        bool oBuy = o.OrderAction == NinjaTrader.Cbi.OrderAction.Buy || o.OrderAction == NinjaTrader.Cbi.OrderAction.BuyToCover;
                        bool oSell = o.OrderAction == NinjaTrader.Cbi.OrderAction.Sell || o.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;

                        if ((buyAction && oBuy) || (sellAction && oSell))
                        {
                            int remaining = Math.Max(0, o.Quantity - o.Filled);
                            existingPending += remaining;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogThreadSafe("RISK WARN pending orders " + account.Name + " | " + ex.Message);
            }

            // Math.Max keeps a negative qty from lowering the projection.
            return Math.Abs(current) + existingPending + Math.Max(0, qty);
        }

        /// <summary>
        /// Both outputs start at 0, and both values are read in US dollars. If the second read
        /// throws, realized may already hold a value, but the method returns false and
        /// CheckAccountRisk skips its loss checks.
        /// </summary>
        private bool TryGetAccountPnl(NinjaTrader.Cbi.Account account, out double realized, out double unrealized)
        {
            realized = 0;
            unrealized = 0;
            if (account == null)
                return false;

            try
            {
                realized = account.Get(NinjaTrader.Cbi.AccountItem.RealizedProfitLoss, NinjaTrader.Cbi.Currency.UsDollar);
                unrealized = account.Get(NinjaTrader.Cbi.AccountItem.UnrealizedProfitLoss, NinjaTrader.Cbi.Currency.UsDollar);
                return true;
            }
            catch (Exception ex)
            {
                LogThreadSafe("RISK WARN " + account.Name + " | PNL no disponible: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true for any non-null account whenever risk is enabled. The account's profile is
        /// not consulted.
        /// </summary>
        private bool ShouldFlattenOnRisk(NinjaTrader.Cbi.Account account)
        {
            return account != null && riskEnabled;
        }

        /// <summary>
        /// ReducePositionToMax names its trim orders with this prefix, so those orders skip the
        /// max-contract precheck in OnFollowerOrderUpdate. The comparison ignores case.
        /// </summary>
        private bool IsRiskInternalOrder(NinjaTrader.Cbi.Order order)
        {
            if (order == null || string.IsNullOrWhiteSpace(order.Name))
                return false;
            return order.Name.StartsWith("FT_RISK_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An order can be cancelled only while it is live and not already waiting on a cancel or a
        /// change.
        /// </summary>
        private bool IsSafeCancelableState(NinjaTrader.Cbi.OrderState state)
        {
            if (NinjaTrader.Cbi.Order.IsTerminalState(state))
                return false;
            if (state == NinjaTrader.Cbi.OrderState.CancelPending || state == NinjaTrader.Cbi.OrderState.ChangePending)
                return false;
            return true;
        }

        /// <summary>
        /// Differs from GetProjectedAbsolutePosition in three ways. It takes the remainder from the
        /// order itself, it leaves that order out of the pending sum by reference, and it skips
        /// orders in CancelPending or ChangePending. Null input returns 0, which never exceeds a
        /// positive limit.
        /// </summary>
        private int GetProjectedExposureExcludingCurrent(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.Order order)
        {
            if (account == null || order == null || order.Instrument == null)
                return 0;

            NinjaTrader.Cbi.Position pos = FindPosition(account, order.Instrument);
            int current = SignedQty(pos);
            int currentAbs = Math.Abs(current);

            bool buyAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Buy || order.OrderAction == NinjaTrader.Cbi.OrderAction.BuyToCover;
            bool sellAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Sell || order.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;

            // Reducción pura no aumenta exposición; una inversión solo cuenta lo que pasa de cero.
            if ((current > 0 && sellAction) || (current < 0 && buyAction))
            {
                // Examples with long 2: a Sell of 5 leaves 3 past zero and returns 3. A Sell of 1
                // gives -1, and a Sell of 2 gives 0, so both return the current size of 2.
                int pastZero = Math.Max(0, order.Quantity - order.Filled) - currentAbs;
                return pastZero > 0 ? pastZero : currentAbs;
            }

            // The sum of other live same-direction orders is taken under a lock on account.Orders.
            // If it throws, the partial sum is kept.
            int existingPending = 0;
            try
            {
                lock (account.Orders)
                {
                    foreach (NinjaTrader.Cbi.Order o in account.Orders)
                    {
                        // The current order is excluded by reference, so its remainder is counted
                        // once, through currentRemaining.
                        if (o == null || o == order || o.Instrument == null || order.Instrument == null)
                            continue;
                        if (o.Instrument.FullName != order.Instrument.FullName)
                            continue;
                        if (NinjaTrader.Cbi.Order.IsTerminalState(o.OrderState) || o.OrderState == NinjaTrader.Cbi.OrderState.CancelPending || o.OrderState == NinjaTrader.Cbi.OrderState.ChangePending)
                            continue;

                        bool oBuy = o.OrderAction == NinjaTrader.Cbi.OrderAction.Buy || o.OrderAction == NinjaTrader.Cbi.OrderAction.BuyToCover;
                        bool oSell = o.OrderAction == NinjaTrader.Cbi.OrderAction.Sell || o.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;
                        if ((buyAction && oBuy) || (sellAction && oSell))
                            existingPending += Math.Max(0, o.Quantity - o.Filled);
                    }
                }
            }
            catch (Exception ex)
            {
                LogThreadSafe("RISK WARN pending precheck " + account.Name + " | " + ex.Message);
            }

            // A fully filled order adds 0, so the result is then just the position plus the other
            // pending orders.
            int currentRemaining = Math.Max(0, order.Quantity - order.Filled);
            return currentAbs + existingPending + currentRemaining;
        }

        /// <summary>
        /// Applies the same rules as GetProjectedExposureExcludingCurrent to the master field
        /// instead of a given account. It returns 0 when there is no master.
        /// </summary>
        private int GetProjectedMasterExposureExcludingCurrent(NinjaTrader.Cbi.Order order)
        {
            if (master == null || order == null || order.Instrument == null)
                return 0;

            NinjaTrader.Cbi.Position pos = FindPosition(master, order.Instrument);
            int current = Math.Abs(SignedQty(pos));
            bool buyAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Buy || order.OrderAction == NinjaTrader.Cbi.OrderAction.BuyToCover;
            bool sellAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Sell || order.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;
            // The master gets the same projection as a follower. A pure reduction returns the
            // current absolute size unchanged; a reversal returns the size past zero.
            if ((SignedQty(pos) > 0 && sellAction) || (SignedQty(pos) < 0 && buyAction))
            {
                // For example, master short 4 with a Buy of 4 gives 0 past zero and returns 4. A
                // Buy of 6 returns 2.
                int pastZero = Math.Max(0, order.Quantity - order.Filled) - current;
                return pastZero > 0 ? pastZero : current;
            }

            // The master's live same-direction orders are summed under a lock on master.Orders. An
            // exception is logged, and the partial sum is kept.
            int masterPending = 0;
            try
            {
                lock (master.Orders)
                {
                    foreach (NinjaTrader.Cbi.Order o in master.Orders)
                    {
                        if (o == null || o == order || o.Instrument == null || order.Instrument == null)
                            continue;
                        if (o.Instrument.FullName != order.Instrument.FullName)
                            continue;
                        if (NinjaTrader.Cbi.Order.IsTerminalState(o.OrderState) || o.OrderState == NinjaTrader.Cbi.OrderState.CancelPending || o.OrderState == NinjaTrader.Cbi.OrderState.ChangePending)
                            continue;
                        bool oBuy = o.OrderAction == NinjaTrader.Cbi.OrderAction.Buy || o.OrderAction == NinjaTrader.Cbi.OrderAction.BuyToCover;
                        bool oSell = o.OrderAction == NinjaTrader.Cbi.OrderAction.Sell || o.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;
                        if ((buyAction && oBuy) || (sellAction && oSell))
                            masterPending += Math.Max(0, o.Quantity - o.Filled);
                    }
                }
            }
            catch (Exception ex)
            {
                LogThreadSafe("RISK WARN MASTER pending | " + ex.Message);
            }

            int remaining = Math.Max(0, order.Quantity - order.Filled);
            return current + masterPending + remaining;
        }

        /// <summary>
        /// Sends one batched Cancel for every live order on the account that is not awaiting a
        /// cancel or change and whose instrument FullName is in the list. A null or empty list does
        /// nothing.
        /// </summary>
        private void CancelRiskWorkingOrders(NinjaTrader.Cbi.Account account, List<NinjaTrader.Cbi.Instrument> instruments)
        {
            if (account == null || instruments == null || instruments.Count == 0)
                return;

            // Orders are collected under the lock, and account.Cancel is called after the lock is
            // released. Any exception in either step is logged and not retried.
            List<NinjaTrader.Cbi.Order> working = new List<NinjaTrader.Cbi.Order>();
            try
            {
                lock (account.Orders)
                {
                    foreach (NinjaTrader.Cbi.Order o in account.Orders)
                    {
                        if (o == null || o.Instrument == null)
                            continue;
                        if (!instruments.Any(i => i.FullName == o.Instrument.FullName))
                            continue;
                        if (!IsSafeCancelableState(o.OrderState))
                            continue;
                        working.Add(o);
                    }
                }

                // No Cancel call is made when nothing matched, so no cleanup log line is written
                // in that case.
                if (working.Count > 0)
                {
                    account.Cancel(working.ToArray());
                    LogThreadSafe("RISK CLEANUP WORKING | " + account.Name + " | órdenes=" + working.Count.ToString());
                }
            }
            catch (Exception ex)
            {
                LogThreadSafe("RISK ERROR CLEANUP " + account.Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Used by the hard lock to exempt the copier's own orders. The tracked-reference check
        /// runs under copierOwnedOrderRefsSync. The two map checks compare values by reference.
        /// </summary>
        private bool IsCopierOwnedOrder(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.Order order)
        {
            if (account == null || order == null)
                return false;
            lock (copierOwnedOrderRefsSync)
            {
                // Ownership is checked in this order: tracked references, the master-key map, the
                // logical map, then the name prefix. Because of the prefix fallback, any order
                // whose name starts with FT_ counts as copier-owned, FT_RISK_ orders included.
                if (copierOwnedOrderRefs.Contains(order))
                    return true;
            }

            // orderMap and logicalOrderMap are keyed first by account name, so only the entries
            // for this account are searched.
            if (orderMap.TryGetValue(account.Name, out var byMasterKey) &&
                byMasterKey.Values.Any(o => object.ReferenceEquals(o, order)))
                return true;

            if (logicalOrderMap.TryGetValue(account.Name, out var byLogical) &&
                byLogical.Values.Any(o => object.ReferenceEquals(o, order)))
                return true;

            // An order that is in none of the collections and has no name returns false.
            if (!string.IsNullOrWhiteSpace(order.Name))
                return order.Name.StartsWith("FT_", StringComparison.OrdinalIgnoreCase);

            return false;
        }

        /// <summary>
        /// Same direction rule as IsOrderIncreasingExposure, but without the quantity argument. An
        /// opposite order whose remainder is larger than the position counts as increasing.
        /// </summary>
        private bool IsOrderIncreasingExposureNow(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.Order order)
        {
            // Examples: long 3 with a Sell of 5 remaining returns true, because 5 > 3. Long 3 with
            // a Sell of 3 returns false. Short 2 with a BuyToCover of 2 returns false. A fully
            // filled opposite order has 0 remaining, so it returns false. A same-direction order
            // always returns true.
            if (account == null || order == null || order.Instrument == null)
                return false;

            NinjaTrader.Cbi.Position pos = FindPosition(account, order.Instrument);
            int current = SignedQty(pos);
            bool buyAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Buy || order.OrderAction == NinjaTrader.Cbi.OrderAction.BuyToCover;
            bool sellAction = order.OrderAction == NinjaTrader.Cbi.OrderAction.Sell || order.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;

            // An opposite order larger than the position reverses it, which opens exposure.
            int remaining = Math.Max(0, order.Quantity - order.Filled);
            // A flat or missing position makes any order count as opening exposure.
            if (current == 0)
                return true;
            // Equality counts as a pure close, not a reversal.
            if (current > 0)
                return buyAction || remaining > current;
            if (current < 0)
                return sellAction || remaining > -current;

            return true;
        }

        /// <summary>
        /// A simpler limit test that ignores pending orders: it compares the absolute position plus
        /// qty with MaxContracts. For example, long 4 with a buy of 3 and a limit of 6 gives 7, so
        /// it returns true. projected stays 0 whenever a guard returns early.
        /// </summary>
        private bool ExceedsMaxContractsDirect(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.Order order, int qty, AccountRiskProfile profile, out int projected)
        {
            projected = 0;
            if (account == null || order == null || profile == null || profile.MaxContracts <= 0 || qty <= 0)
                return false;
            // An order that reduces the position never exceeds the limit here, however large it
            // is.
            if (!IsOrderIncreasingExposure(account, order, qty))
                return false;

            NinjaTrader.Cbi.Position pos = FindPosition(account, order.Instrument);
            int current = Math.Abs(SignedQty(pos));
            // A projection equal to the limit is not treated as exceeding it.
            projected = current + qty;
            return projected > profile.MaxContracts;
        }

        /// <summary>
        /// Closes the amount above the limit with one market order on the opposite side. For
        /// example, short 9 with a limit of 5 sends a BuyToCover of 4. A limit of 0 is allowed and
        /// closes the whole position. A negative limit does nothing.
        /// </summary>
        private void ReducePositionToMax(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.Position position, int maxContracts)
        {
            if (account == null || position == null || position.Instrument == null || maxContracts < 0)
                return;

            // A flat position has quantity 0, so it returns here without an order.
            int currentAbs = Math.Abs(position.Quantity);
            if (currentAbs <= maxContracts)
                return;

            int excess = currentAbs - maxContracts;
            if (excess <= 0)
                return;

            try
            {
                // Long positions are trimmed with Sell. Any other market position is trimmed with
                // BuyToCover.
                NinjaTrader.Cbi.OrderAction trimAction = position.MarketPosition == NinjaTrader.Cbi.MarketPosition.Long
                    ? NinjaTrader.Cbi.OrderAction.Sell
                    : NinjaTrader.Cbi.OrderAction.BuyToCover;
                // This is a Day market order with zero limit and stop prices and no OCO. Its
                // FT_RISK_ name makes IsRiskInternalOrder, and also IsCopierOwnedOrder through the
                // FT_ prefix, recognize it.
                NinjaTrader.Cbi.Order trimOrder = account.CreateOrder(
                    position.Instrument,
                    trimAction,
                    NinjaTrader.Cbi.OrderType.Market,
                    NinjaTrader.Cbi.OrderEntry.Manual,
                    NinjaTrader.Cbi.TimeInForce.Day,
                    excess,
                    0,
                    0,
                    string.Empty,
                    "FT_RISK_TRIM_" + DateTime.UtcNow.Ticks.ToString(),
                    NinjaTrader.Core.Globals.MaxDate,
                    null);
                // The order is submitted only when CreateOrder returned one. The log line is
                // written after the submit call.
                if (trimOrder != null)
                {
                    account.Submit(new NinjaTrader.Cbi.Order[] { trimOrder });
                    LogThreadSafe(
                        "RISK TRIM MAX CTOS | " +
                        account.Name +
                        " | actual=" + currentAbs.ToString() +
                        " | límite=" + maxContracts.ToString() +
                        " | corrige exceso=" + excess.ToString());
                }
            }
            catch (Exception ex)
            {
                LogThreadSafe("RISK ERROR TRIM " + account.Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true to allow the order. The checks run in order: no risk or no profile allows
        /// it, a blocked account rejects only increases, the contract limit rejects without
        /// blocking, and then loss breaches block the account. If PnL cannot be read, the order is
        /// allowed. This method never flattens.
        /// </summary>
        private bool CheckAccountRisk(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.Order order, int qty, out string reason)
        {
            reason = null;
            if (!riskEnabled || account == null)
                return true;
            if (!accountRiskProfiles.TryGetValue(account.Name, out AccountRiskProfile profile))
                return true;

            // With a null order, isIncreasing is false. The contract check is then skipped, and a
            // loss breach still blocks the account but returns true.
            bool isIncreasing = order != null && IsOrderIncreasingExposure(account, order, qty);

            // A blocked account still lets reducing and protective orders through, and reason
            // stays null in that case.
            if (profile.Blocked)
            {
                if (!isIncreasing)
                    return true; // Solo bloquea entradas/incrementos. Reducciones y protectores pasan.
                reason = "cuenta bloqueada por riesgo";
                return false;
            }

            // Máximo de contratos se evalúa en la ENTRADA (pre-ejecución),
            // NO después de que la orden ya se llenó. Si se proyecta que la posición
            // absoluta superará el máximo, la entrada se rechaza sin bloquear la cuenta.
            if (order != null && isIncreasing && profile.MaxContracts > 0)
            {
                // The projection here includes qty and all pending same-direction orders, as
                // computed by GetProjectedAbsolutePosition.
                int projected = GetProjectedAbsolutePosition(account, order, qty);
                if (projected > profile.MaxContracts)
                {
                    reason = "máx. contratos | proyectado=" + projected.ToString() + " | límite=" + profile.MaxContracts.ToString() + " | entrada rechazada sin bloquear cuenta";
                    return false;
                }
            }

            // The closed loss is tested before the floating loss, so when both are breached the
            // reason names the closed loss.
            if (TryGetAccountPnl(account, out double realized, out double unrealized))
            {
                // Limits are positive amounts compared as negative values, and equality counts as
                // a breach. For example, a limit of 500 with realized -520 blocks the account: an
                // increasing order is rejected, while a reducing order is allowed and still gets
                // the reason set.
                if (profile.DailyClosedLoss > 0 && realized <= -Math.Abs(profile.DailyClosedLoss))
                {
                    profile.Blocked = true;
                    PersistRiskStateThreadSafe();
                    reason = "pérdida diaria cerrada | " + realized.ToString("0.00");
                    return !isIncreasing;
                }
                // This works the same as the closed-loss branch but compares unrealized PnL with
                // FloatingLoss.
                if (profile.FloatingLoss > 0 && unrealized <= -Math.Abs(profile.FloatingLoss))
                {
                    profile.Blocked = true;
                    PersistRiskStateThreadSafe();
                    reason = "pérdida flotante | " + unrealized.ToString("0.00");
                    return !isIncreasing;
                }
            }
            return true;
        }

        /// <summary>
        /// Collects each distinct instrument by FullName, taking both non-flat positions and live
        /// orders. An instrument with working orders but no position is therefore included. Working
        /// orders are cancelled before Flatten is called for the same list. An exception at any
        /// point is logged.
        /// </summary>
        private void FlattenAccountRisk(NinjaTrader.Cbi.Account account)
        {
            if (account == null)
                return;
            try
            {
                // The list is filled from positions first and orders second, and the Any check
                // prevents duplicate instruments.
                List<NinjaTrader.Cbi.Instrument> instruments = new List<NinjaTrader.Cbi.Instrument>();
                lock (account.Positions)
                {
                    foreach (NinjaTrader.Cbi.Position p in account.Positions)
                    {
                        if (p != null && p.Instrument != null && p.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat &&
                            !instruments.Any(x => x.FullName == p.Instrument.FullName))
                        {
                            instruments.Add(p.Instrument);
                        }
                    }
                }
                // Instruments with orders in a terminal state are not added.
                lock (account.Orders)
                {
                    foreach (NinjaTrader.Cbi.Order o in account.Orders)
                    {
                        if (o != null && o.Instrument != null && !NinjaTrader.Cbi.Order.IsTerminalState(o.OrderState) &&
                            !instruments.Any(x => x.FullName == o.Instrument.FullName))
                        {
                            instruments.Add(o.Instrument);
                        }
                    }
                }
                // When nothing is open, neither call is made, but the flatten line is still logged
                // with a count of 0.
                if (instruments.Count > 0)
                {
                    CancelRiskWorkingOrders(account, instruments);
                    account.Flatten(instruments);
                }
                LogThreadSafe("RISK FLATTEN | " + account.Name + " | instrumentos=" + instruments.Count.ToString());
            }
            catch (Exception ex)
            {
                LogThreadSafe("RISK ERROR FLATTEN " + account.Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Reacts to a single account item value. A realized breach is tested before an unrealized
        /// one, and all other items are ignored. The value from the event is used and the account
        /// is not queried again. For example, with FloatingLoss 300, an UnrealizedProfitLoss of
        /// -300.00 blocks the account.
        /// </summary>
        private void EvaluateLiveRisk(NinjaTrader.Cbi.Account account, NinjaTrader.Cbi.AccountItem item, double value)
        {
            if (!riskEnabled || account == null)
                return;
            if (!accountRiskProfiles.TryGetValue(account.Name, out AccountRiskProfile profile))
                return;
            // An account that is already blocked returns here, so this path flattens the account
            // once per block. Later manual fills on the account are handled by the hard lock in
            // OnFollowerOrderUpdate.
            if (profile.Blocked)
                return;

            bool exceeded = false;
            string reason = null;

            // A limit of 0 turns its check off. A nonzero limit is compared as a negative value,
            // and equality counts as a breach.
            if (item == NinjaTrader.Cbi.AccountItem.RealizedProfitLoss &&
                profile.DailyClosedLoss > 0 &&
                value <= -Math.Abs(profile.DailyClosedLoss))
            {
                exceeded = true;
                reason = "PÉRDIDA DÍA " + value.ToString("0.00");
            }
            else if (item == NinjaTrader.Cbi.AccountItem.UnrealizedProfitLoss &&
                     profile.FloatingLoss > 0 &&
                     value <= -Math.Abs(profile.FloatingLoss))
            {
                exceeded = true;
                reason = "PÉRDIDA FLOAT " + value.ToString("0.00");
            }

            if (!exceeded)
                return;

            // The block is set and saved before the flatten, so order events raised by the flatten
            // already see a blocked profile.
            profile.Blocked = true;
            PersistRiskStateThreadSafe();
            SetFollowerStatus(account.Name, "RISK BLOCK");
            LogThreadSafe("RISK LIMIT " + account.Name + " | " + reason);
            FlattenAccountRisk(account);
        }
    }
}
