/*
 * Copies master-account orders onto follower accounts and keeps those copies in step, with
 * per-account risk limits applied. SubmitReplica takes one master order through a chain of guards
 * before it creates and submits a follower order. The guards are, in turn: risk block, duplicate
 * checks in orderMap and logicalOrderMap, ratio scaling, the reverse guard, a position clamp, an
 * exit or protective-family budget, a max-contracts precheck and CheckAccountRisk.
 * SyncWorkingOrder and SyncProtectiveOrderPrices later resize, reprice or cancel an existing copy
 * using the same position and budget helpers. EvaluatePositionRisk and OnRiskAccountItemUpdate
 * react to account events. Log text is sent through LogThreadSafe so that the log box is only
 * touched on the window's dispatcher thread.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Code;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class FTCopyRiskManagerWindow : NTWindow
    {
        private enum FollowerManagementMode
        {
            Independent,
            FollowMasterProtection
        }
        /// <summary>
        /// Per-account risk settings and state, looked up by account name in accountRiskProfiles.
        /// In this code, EvaluatePositionRisk reads MaxContracts and Blocked, and SubmitReplica
        /// refuses exposure-increasing copies while Blocked is true.
        /// </summary>
        private sealed class AccountRiskProfile
        {
            public double DailyClosedLoss;
            public double FloatingLoss;
            public int MaxContracts;
            public bool FlattenAndBlock;
            public bool Blocked;
        }
        /// <summary>
        /// Static, so one lock object is shared by every instance of this window rather than one
        /// per window.
        /// </summary>
        private static readonly object persistentRiskOwnerSync = new object();

        /// <summary>
        /// Only unrealized and realized profit/loss items reach EvaluateLiveRisk. Evaluation runs
        /// inside the sync lock, so it cannot interleave with other code holding that same lock.
        /// </summary>
        private void OnRiskAccountItemUpdate(object sender, AccountItemEventArgs e)
        {
            if (e == null || e.Account == null) return;
            if (e.AccountItem != AccountItem.UnrealizedProfitLoss && e.AccountItem != AccountItem.RealizedProfitLoss) return;
            lock (sync)
            {
                EvaluateLiveRisk(e.Account, e.AccountItem, e.Value);
            }
        }


        /// <summary>
        /// Acts only when risk is enabled, the account has a profile, the profile is not blocked
        /// and MaxContracts is positive. A MaxContracts of 0 or less therefore means no limit here.
        /// </summary>
        private void EvaluatePositionRisk(Account account, Position position)
        {
            // Real safety fallback: PositionChanged is event-driven and does not require
            // AccountItemUpdate. This catches imported/net mode/NT rejection scenarios that
            // slip past NT preflight but still leave the account over MAX CTOS.
            if (!riskEnabled || account == null || position == null) return;
            AccountRiskProfile profile;
            if (!accountRiskProfiles.TryGetValue(account.Name, out profile)) return;
            if (profile.Blocked || profile.MaxContracts <= 0) return;

            // Abs makes a short count the same as a long. Example: a position of -5 with a limit
            // of 3 gives actual 5 and excess 2, and ReducePositionToMax is asked to bring it down
            // to 3 without blocking the account.
            int actual = Math.Abs(position.Quantity);
            if (actual <= profile.MaxContracts) return;

            SetFollowerStatus(account.Name, "MAX CTOS");
            LogThreadSafe("RISK MAX CTOS FAILSAFE TRIM " + account.Name +
                          " | actual=" + actual.ToString() +
                          " | límite=" + profile.MaxContracts.ToString() +
                          " | exceso=" + (actual - profile.MaxContracts).ToString() +
                          " | cuenta NO bloqueada");
            ReducePositionToMax(account, position, profile.MaxContracts);
        }

        /// <summary>
        /// True when the order's side is opposite the follower's current position on that
        /// instrument: Sell or SellShort against a long, Buy or BuyToCover against a short. A flat
        /// position or any null input gives false, so no order is treated as reducing while the
        /// follower is flat.
        /// </summary>
        private bool IsReducingOrderForCurrentPosition(Account follower, Order order)
        {
            if (follower == null || order == null || order.Instrument == null) return false;

            int pos = SignedQty(FindPosition(follower, order.Instrument));
            if (pos == 0) return false;

            bool sellLike = order.OrderAction == OrderAction.Sell || order.OrderAction == OrderAction.SellShort;
            bool buyLike = order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover;

            return (pos > 0 && sellLike) || (pos < 0 && buyLike);
        }

        /// <summary>
        /// Returns how many contracts of the follower position are not yet covered by live reducing
        /// orders on the same instrument. Returns int.MaxValue when the follower is flat, and 0 on
        /// null input.
        /// </summary>
        private int GetAvailableExitBudget(Account follower, Order masterOrder, Order excludeFollowerOrder)
        {
            // Budget de salidas vivas NO canceladas. No intenta adivinar si una exit
            // es Profit o Stop por nombre; sólo cuenta contra el follower ya ordeñado.
            if (follower == null || masterOrder == null || masterOrder.Instrument == null) return 0;

            // A flat follower returns int.MaxValue, which callers read as "no budget applies" and
            // use to skip the clamp entirely.
            int currentPos = Math.Abs(SignedQty(FindPosition(follower, masterOrder.Instrument)));
            if (currentPos <= 0) return int.MaxValue;

            bool sellLike = masterOrder.OrderAction == OrderAction.Sell || masterOrder.OrderAction == OrderAction.SellShort;
            bool buyLike = masterOrder.OrderAction == OrderAction.Buy || masterOrder.OrderAction == OrderAction.BuyToCover;
            int pos = SignedQty(FindPosition(follower, masterOrder.Instrument));
            bool reducingSide = (pos > 0 && sellLike) || (pos < 0 && buyLike);
            // An order that would open or add to the follower position is not an exit, so it is
            // likewise left unbudgeted with int.MaxValue.
            if (!reducingSide) return int.MaxValue;

            // Stays empty when the master order has no OCO, which turns off the same-group skip
            // below.
            string followerOco = string.IsNullOrWhiteSpace(masterOrder.Oco) ? string.Empty :
                                 "FT_" + follower.Name + "_" + Sanitize(masterOrder.Oco);

            // Legs sharing an OCO cannot all fill, so each OCO group counts once, at its largest
            // remaining quantity, while orders without an OCO are summed. Example: long 3, an OCO
            // pair of 2-lot target and 2-lot stop, plus a lone 1-lot reducer covers 2+1=3, leaving
            // 0.
            Dictionary<string, int> workingByFollowerOco = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int workingWithoutOco = 0;

            try
            {
                // Holds the follower's Orders collection locked for the whole scan, so other code
                // locking it cannot change it mid-enumeration.
                lock (follower.Orders)
                {
                    foreach (Order o in follower.Orders)
                    {
                        // excludeFollowerOrder lets a caller that is resizing an existing copy
                        // leave that copy out, so it does not use up its own budget.
                        if (o == null || o == excludeFollowerOrder) continue;
                        if (o.Instrument == null || o.Instrument.FullName != masterOrder.Instrument.FullName) continue;
                        if (Order.IsTerminalState(o.OrderState)) continue;
                        if (o.OrderState == OrderState.Cancelled || o.OrderState == OrderState.Filled) continue;
                        if (!IsReducingOrderForCurrentPosition(follower, o)) continue;
                        // Skips the other legs of this follower's own OCO group for the master
                        // order, so a second leg of the same bracket is not counted against the
                        // first. This string must be built the same way as followerOco in
                        // SubmitReplica, or the skip never matches.
                        if (!string.IsNullOrWhiteSpace(followerOco) && !string.IsNullOrWhiteSpace(o.Oco) &&
                            string.Equals(o.Oco, followerOco, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Partly filled orders count only their unfilled part. Example: quantity 4
                        // with 1 filled counts 3.
                        int remaining = Math.Max(0, o.Quantity - o.Filled);
                        if (remaining <= 0) continue;

                        if (!string.IsNullOrWhiteSpace(o.Oco))
                        {
                            int old;
                            if (!workingByFollowerOco.TryGetValue(o.Oco, out old) || remaining > old)
                                workingByFollowerOco[o.Oco] = remaining;
                        }
                        else
                        {
                            workingWithoutOco += remaining;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the totals gathered before the failure are still used for the
                // result below.
                LogThreadSafe("EXIT BUDGET WARN " + follower.Name + " | " + ex.Message);
            }

            int coveredByWorkingReducers = workingWithoutOco + workingByFollowerOco.Values.Sum();
            // Floors at zero. Example: position 3 with 5 contracts covered returns 0, which
            // callers read as the position being fully covered.
            return Math.Max(0, currentPos - coveredByWorkingReducers);
        }

        // Profit/Stop protection budget.
        // Keeps Target and StopMarket/StopLimit as separate families.
        // A follower with Target already covering the whole position must not receive
        // another Target replica, but it can still receive its own StopMarket/StopLimit.
        private bool IsStopProtectionOrder(Order order)
        {
            if (order == null) return false;
            return order.OrderType == OrderType.StopMarket || order.OrderType == OrderType.StopLimit;
        }

        /// <summary>
        /// Counts the same way as GetAvailableExitBudget, but only within one family: stop-market
        /// and stop-limit when the master order is a stop, any other reducing order type otherwise.
        /// A flat follower gives 0 here, not int.MaxValue. There is no same-OCO skip and no check
        /// of the master's side. Example: long 4 with a working 4-lot target leaves a target budget
        /// of 0 but a stop budget of 4.
        /// </summary>
        private int GetAvailableProtectiveFamilyBudget(Account follower, Order masterOrder, Order excludeFollowerOrder)
        {
            if (follower == null || masterOrder == null || masterOrder.Instrument == null) return 0;

            int currentPos = Math.Abs(SignedQty(FindPosition(follower, masterOrder.Instrument)));
            if (currentPos <= 0) return 0;

            bool wantStopFamily = IsStopProtectionOrder(masterOrder);
            Dictionary<string, int> workingByFollowerOco = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int workingWithoutOco = 0;

            try
            {
                lock (follower.Orders)
                {
                    foreach (Order o in follower.Orders)
                    {
                        if (o == null || o == excludeFollowerOrder) continue;
                        if (o.Instrument == null || o.Instrument.FullName != masterOrder.Instrument.FullName) continue;
                        if (Order.IsTerminalState(o.OrderState)) continue;
                        if (o.OrderState == OrderState.Cancelled || o.OrderState == OrderState.Filled) continue;
                        if (!IsReducingOrderForCurrentPosition(follower, o)) continue;
                        // The family filter: a target never uses up stop budget, and a stop never
                        // uses up target budget.
                        if (IsStopProtectionOrder(o) != wantStopFamily) continue;

                        int remaining = Math.Max(0, o.Quantity - o.Filled);
                        if (remaining <= 0) continue;

                        if (!string.IsNullOrWhiteSpace(o.Oco))
                        {
                            int old;
                            if (!workingByFollowerOco.TryGetValue(o.Oco, out old) || remaining > old)
                                workingByFollowerOco[o.Oco] = remaining;
                        }
                        else
                        {
                            workingWithoutOco += remaining;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogThreadSafe("PROTECTION FAMILY BUDGET WARN " + follower.Name + " | " + ex.Message);
            }

            int covered = workingWithoutOco + workingByFollowerOco.Values.Sum();
            return Math.Max(0, currentPos - covered);
        }

        /// <summary>
        /// Each guard may return early without sending anything, and every later clamp can only
        /// lower safeQty. The copy is written into orderMap (and logicalOrderMap for OCO orders)
        /// before follower.Submit is called.
        /// </summary>
        private void SubmitReplica(Account follower, Order masterOrder, string masterKey, string logicalKey)
        {
            // Última barrera de riesgo: si esta cuenta esta bloqueada, no se crean entradas nuevas
            // de aumento. Las protecciones, cancelaciones y reducciones siguen funcionando.
            AccountRiskProfile preSubmitRisk;
            // The size passed is at least 1, so a fully filled master still gets a positive size
            // for the exposure test. Protective, cancelling and reducing copies pass through while
            // the account is blocked.
            if (riskEnabled && accountRiskProfiles.TryGetValue(follower.Name, out preSubmitRisk) &&
                preSubmitRisk.Blocked && IsOrderIncreasingExposure(follower, masterOrder, Math.Max(1, masterOrder.Quantity - masterOrder.Filled)))
            {
                SetFollowerStatus(follower.Name, "RISK BLOCK");
                LogThreadSafe("RISK BLOCK FOLLOWER REPLICA IGNORED | " + follower.Name + " | " + masterOrder.Instrument.FullName + " | " + masterOrder.OrderAction.ToString());
                return;
            }


            // Indexing rather than TryGetValue throws if the follower has no entry, so both maps
            // must be set up for every follower before copies are sent.
            Dictionary<string, Order> map = orderMap[follower.Name];
            Dictionary<string, Order> logicalMap = logicalOrderMap[follower.Name];

            Order logicalExisting;
            // A logical entry whose order is null or terminal is dropped here, so the relink check
            // below cannot bind the master to a dead copy.
            if (CanLogicalRelink(masterOrder) && logicalMap.TryGetValue(logicalKey, out logicalExisting))
            {
                if (logicalExisting == null || Order.IsTerminalState(logicalExisting.OrderState))
                {
                    logicalMap.Remove(logicalKey);
                    LogThreadSafe("STALE LOGICAL MAP REMOVED BEFORE SUBMIT | " + follower.Name +
                                  " | logical=" + logicalKey +
                                  " | oldFollowerOrder=" + (logicalExisting == null ? "(null)" : logicalExisting.Name));
                }
            }

            // An existing masterKey entry blocks resubmission for that master order, even when the
            // stored value is null.
            if (map.ContainsKey(masterKey))
            {
                LogThreadSafe("DUPLICATE BLOCKED | " + follower.Name + " | key=" + masterKey + " | existing=" + (map[masterKey] == null ? "null" : map[masterKey].Name));
                return;
            }

            // Relink: for OCO orders, a master key not yet mapped but whose logical key points at
            // a live copy is bound to that copy and synced instead of creating a second one.
            if (CanLogicalRelink(masterOrder) && logicalMap.ContainsKey(logicalKey) && logicalMap[logicalKey] != null && !Order.IsTerminalState(logicalMap[logicalKey].OrderState))
            {
                map[masterKey] = logicalMap[logicalKey];
                LogThreadSafe("LOGICAL DUPLICATE BLOCKED | " + follower.Name + " | logical=" + logicalKey + " | existing=" + logicalMap[logicalKey].Name);
                SyncWorkingOrder(follower, masterOrder, logicalMap[logicalKey]);
                return;
            }

            // Works on the unfilled part of the master order only; a fully filled master produces
            // no copy.
            int remaining = Math.Max(0, masterOrder.Quantity - masterOrder.Filled);
            if (remaining <= 0)
                return;

            int ratio = GetFollowerRatio(follower);
            // checked turns an overflow of remaining * ratio into an OverflowException instead of
            // a wrapped value, and nothing here catches it. Example: 3 remaining with ratio 2
            // requests 6.
            int requestedQty = checked(remaining * ratio);

            
            // Zero means the reverse guard found the follower and master holding opposite sides
            // for an order that would add to the follower, so nothing is sent.
            int safeQty = GetReverseSafeQuantity(follower, masterOrder, requestedQty);
            if (safeQty <= 0)
            {
                LogThreadSafe("BLOQUEADO Reverse Guard: " + follower.Name + " | " + masterOrder.Instrument.FullName + " | " + masterOrder.OrderAction.ToString() + " x" + requestedQty.ToString());
                return;
            }
            safeQty = Math.Min(safeQty, requestedQty);

            // --- ANTI-OVERACCUM: una salida no puede pedir más de lo que el follower tiene ---
            // Ejemplo: follower Buy=1. Si llega Sell x20, NO se crea Sell x20.
            // Se crea sólo lo necesario para cerrar/reducir lo que existe.
            Position fp = FindPosition(follower, masterOrder.Instrument);
            int currentFollowerPos = SignedQty(fp);
            bool followerLong = currentFollowerPos > 0;
            bool followerShort = currentFollowerPos < 0;
            bool orderSell = masterOrder.OrderAction == OrderAction.Sell || masterOrder.OrderAction == OrderAction.SellShort;
            bool orderBuy = masterOrder.OrderAction == OrderAction.Buy || masterOrder.OrderAction == OrderAction.BuyToCover;
            bool isReducerForFollower = (followerLong && orderSell) || (followerShort && orderBuy);
            // Caps a reducing order at the follower's absolute position. Example: long 1 with a
            // master Sell x20 at ratio 1 sends at most 1.
            if (isReducerForFollower && safeQty > Math.Abs(currentFollowerPos))
            {
                LogThreadSafe("QTY CLAMP | " + follower.Name + " | key=" + masterKey +
                              " | requested=" + requestedQty.ToString() +
                              " | followerPos=" + currentFollowerPos.ToString());
                safeQty = Math.Abs(currentFollowerPos);
            }
            if (safeQty <= 0) return;

            // Permite replicar SIEMPRE exits maestras cuando el follower realmente tiene posición.
            // El Reverse Guard ya bloqueó estructuras imposibles tipo Buy follower + Sell primaria.
            bool isMasterProtective = IsMasterProtectiveOrder(masterOrder) ||
                                      knownMasterProtectiveOrderRefs.Contains(masterOrder) ||
                                      (CanLogicalRelink(masterOrder) && knownMasterProtectiveLogicalKeys.Contains(logicalKey));

            // Protective master orders are budgeted per family (targets and stops separately); any
            // other order uses the general exit budget.
            int exitBudget = isMasterProtective
                ? GetAvailableProtectiveFamilyBudget(follower, masterOrder, null)
                : GetAvailableExitBudget(follower, masterOrder, null);

            // int.MaxValue means no budget applies. The family budget never returns it, so a
            // protective copy for a flat follower gets 0 and is blocked.
            if (exitBudget != int.MaxValue)
            {
                if (exitBudget <= 0)
                {
                    LogThreadSafe((isMasterProtective ? "PROTECTION FAMILY BUDGET BLOCK | " : "EXIT BUDGET BLOCK | ") + follower.Name + " | " + masterOrder.Instrument.FullName +
                                  " | posición ya totalmente cubierta por exits working");
                    return;
                }

                if (safeQty > exitBudget)
                {
                    LogThreadSafe((isMasterProtective ? "PROTECTION FAMILY BUDGET CLAMP | " : "EXIT BUDGET CLAMP | ") + follower.Name + " | requested=" + safeQty.ToString() +
                                  " | available=" + exitBudget.ToString());
                    safeQty = exitBudget;
                }
            }

            if (safeQty <= 0) return;

            // Validación preventiva por cuenta antes de crear la orden.
            // Evita que una orden Stop/Limit pase solo por precio y luego se rechace por MaxContracts/RiskDll.
            AccountRiskProfile profile;
            int ordenYPosProyectada;
            // ExceedsMaxContractsDirect also outputs the projected size, which is used only in the
            // log. The order is dropped, but the account is not blocked.
            if (riskEnabled && accountRiskProfiles.TryGetValue(follower.Name, out profile) && ExceedsMaxContractsDirect(follower, masterOrder, safeQty, profile, out ordenYPosProyectada))
            {
                SetFollowerStatus(follower.Name, "MAX CTOS");
                LogThreadSafe("RISK PRECHECK MAX CTOS " + follower.Name +
                              " | actual=" + Math.Abs(SignedQty(FindPosition(follower, masterOrder.Instrument))).ToString() +
                              " | nueva=" + safeQty.ToString() +
                              " | proyectado=" + ordenYPosProyectada.ToString() +
                              " | límite=" + profile.MaxContracts.ToString() +
                              " | ORDEN NO ENVIADA | cuenta NO bloqueada");
                return;
            }


            string riskReason;
            if (!CheckAccountRisk(follower, masterOrder, safeQty, out riskReason))
            {
                SetFollowerStatus(follower.Name, "RISK BLOCK");
                LogThreadSafe("RISK BLOCK " + follower.Name + " | " + riskReason);
                // Flattening is skipped when the reason starts with "máx. contratos", so a
                // contract-limit failure only refuses the order. Other reasons flatten only when
                // ShouldFlattenOnRisk allows it.
                if (ShouldFlattenOnRisk(follower) && !riskReason.StartsWith("máx. contratos", StringComparison.OrdinalIgnoreCase)) FlattenAccountRisk(follower);
                return;
            }

            // Prefixing "FT_" and the account name gives each follower's bracket legs their own
            // OCO group, apart from the master's and other followers'. GetAvailableExitBudget
            // rebuilds this exact string.
            string followerOco = string.IsNullOrWhiteSpace(masterOrder.Oco) ? string.Empty : "FT_" + follower.Name + "_" + Sanitize(masterOrder.Oco);
            string replicaName = NaturalReplicaName(masterOrder, "Order");
            // A GTD expiry is carried over only for GTD master orders; other orders get the
            // platform's maximum date.
            DateTime replicaGtd = masterOrder.TimeInForce == TimeInForce.Gtd ? masterOrder.Gtd : NinjaTrader.Core.Globals.MaxDate;
            try
            {
                LogThreadSafe("CREATE REPLICA -> " + follower.Name + " | " + masterOrder.Instrument.FullName + " | " + masterOrder.OrderAction.ToString() + " " + masterOrder.OrderType.ToString() + " | qty=" + safeQty.ToString());
                Order copy = follower.CreateOrder(masterOrder.Instrument, masterOrder.OrderAction, masterOrder.OrderType,
                    OrderEntry.Manual, masterOrder.TimeInForce, safeQty, masterOrder.LimitPrice, masterOrder.StopPrice,
                    followerOco, replicaName, replicaGtd, null);
                if (copy == null)
                {
                    LogThreadSafe("ERROR CreateOrder devolvió NULL -> " + follower.Name);
                    return;
                }

                // Registered as copier-owned before Submit is called.
                TrackCopierOwnedOrder(copy);
                // Repeats the isMasterProtective test so the copy is also recorded as protective,
                // under its own lock, for later family handling.
                if (IsMasterProtectiveOrder(masterOrder) || knownMasterProtectiveOrderRefs.Contains(masterOrder) || (CanLogicalRelink(masterOrder) && knownMasterProtectiveLogicalKeys.Contains(logicalKey)))
                {
                    lock (followerProtectiveOrderRefsSync)
                    {
                        followerProtectiveOrderRefs.Add(copy);
                    }
                }
                // Written before Submit so that both maps already point at the copy when it is
                // sent.
                orderMap[follower.Name][masterKey] = copy;
                if (CanLogicalRelink(masterOrder))
                {
                    logicalOrderMap[follower.Name][logicalKey] = copy;
                }
                LogThreadSafe("SUBMIT BEGIN -> " + follower.Name + " | localName=" + copy.Name + " | state=" + copy.OrderState.ToString());
                follower.Submit(new[] { copy });
                LogThreadSafe("SUBMIT SENT -> " + follower.Name + " | " + masterOrder.Instrument.FullName + " | " + masterOrder.OrderAction.ToString() + " " + masterOrder.OrderType.ToString() + " x" + safeQty.ToString() + " L=" + masterOrder.LimitPrice.ToString() + " S=" + masterOrder.StopPrice.ToString());
            }
            catch (Exception ex)
            {
                LogThreadSafe("SUBMIT EXCEPTION -> " + follower.Name + " | " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Follow Master Protection (CrossTrader/GridTrader/TrailBuddy):
        // - El follower puede tener una entrada operada por su propio robot.
        // - NO copiamos entradas del follower al master.
        // - La orden maestra Profit/Stop se maneja por familia separada.
        // - NO reducimos la protección sólo porque el follower ya tiene targets de su EA.
        private void SyncProtectiveOrderPrices(Account follower, Order masterOrder, Order followerOrder)
        {
            // Keeps a follower protective copy at the master's prices, sized to the smallest of:
            // the scaled master remainder, the follower position, and the family budget. If any of
            // these is zero, the copy is cancelled.
            if (follower == null || masterOrder == null || followerOrder == null) return;
            if (Order.IsTerminalState(followerOrder.OrderState)) return;

            Position fp = FindPosition(follower, masterOrder.Instrument);
            int currentPos = Math.Abs(SignedQty(fp));
            // With the follower flat there is nothing left to protect, so the copy is cancelled.
            if (currentPos <= 0)
            {
                CancelOrderSafe(follower, followerOrder);
                LogThreadSafe("FOLLOW MASTER PROTECTION CANCEL FLAT | " + follower.Name + " | " + masterOrder.Instrument.FullName + " | followerOrder=" + followerOrder.Name);
                return;
            }

            int ratio = GetFollowerRatio(follower);
            int masterRemaining = Math.Max(0, masterOrder.Quantity - masterOrder.Filled);
            // Same checked scaling as SubmitReplica; a fully filled master gives 0 and cancels the
            // copy.
            int desiredForFamily = checked(masterRemaining * ratio);
            if (desiredForFamily <= 0)
            {
                CancelOrderSafe(follower, followerOrder);
                LogThreadSafe("FOLLOW MASTER PROTECTION CANCEL ZERO | " + follower.Name + " | " + masterOrder.Instrument.FullName + " | followerOrder=" + followerOrder.Name);
                return;
            }

            // Example: master remaining 3 at ratio 2 wants 6; a follower long 4 caps it at 4;
            // another working 1-lot stop leaves a stop budget of 3, so the copy becomes 3.
            int maxQtyFollower = Math.Min(desiredForFamily, currentPos);

            // Presupuesto por familia: no reducimos una protección existente por targets ajenos.
            int availableFamily = GetAvailableProtectiveFamilyBudget(follower, masterOrder, followerOrder);
            maxQtyFollower = Math.Min(maxQtyFollower, availableFamily);

            if (maxQtyFollower <= 0)
            {
                CancelOrderSafe(follower, followerOrder);
                return;
            }

            // Skips the Change call when quantity and both prices already match.
            bool needsChange = followerOrder.Quantity != maxQtyFollower ||
                               followerOrder.LimitPrice != masterOrder.LimitPrice ||
                               followerOrder.StopPrice != masterOrder.StopPrice;

            if (!needsChange) return;

            try
            {
                // The *Changed properties stage the new values, and follower.Change sends them as
                // a single modification.
                followerOrder.QuantityChanged = maxQtyFollower;
                followerOrder.LimitPriceChanged = masterOrder.LimitPrice;
                followerOrder.StopPriceChanged = masterOrder.StopPrice;
                follower.Change(new[] { followerOrder });
                LogThreadSafe("FOLLOW MASTER PROTECTION CHANGE | " + follower.Name + " | " + masterOrder.Instrument.FullName +
                              " | followerOrder=" + followerOrder.Name + " | qty=" + followerOrder.Quantity.ToString() + "->" + maxQtyFollower.ToString() +
                              " | L=" + masterOrder.LimitPrice.ToString() + " S=" + masterOrder.StopPrice.ToString());
            }
            catch (Exception ex)
            {
                LogThreadSafe("FOLLOW MASTER PROTECTION ERROR | " + follower.Name + " | " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Resizes and reprices an existing copy. Unlike SubmitReplica, it always uses the general
        /// exit budget and has no max-contracts precheck, and a failed guard cancels the follower
        /// order instead of only skipping it.
        /// </summary>
        private void SyncWorkingOrder(Account follower, Order masterOrder, Order followerOrder)
        {
            if (followerOrder == null || Order.IsTerminalState(followerOrder.OrderState)) return;

            int remaining = Math.Max(0, masterOrder.Quantity - masterOrder.Filled);
            int ratio = GetFollowerRatio(follower);
            int desiredQty = checked(remaining * ratio);
            // A zero from the reverse guard cancels the copy rather than leaving it working at an
            // old size.
            int safeQty = GetReverseSafeQuantity(follower, masterOrder, desiredQty);
            if (safeQty <= 0)
            {
                CancelOrderSafe(follower, followerOrder);
                LogThreadSafe("CANCEL por Reverse Guard: " + follower.Name + " | " + masterOrder.Instrument.FullName);
                return;
            }

            // Anti-overaccum también en cambios de exits/protecciones.
            int exitBudget = GetAvailableExitBudget(follower, masterOrder, followerOrder);
            if (exitBudget != int.MaxValue)
            {
                if (exitBudget <= 0)
                {
                    CancelOrderSafe(follower, followerOrder);
                    LogThreadSafe("EXIT BUDGET CANCEL | " + follower.Name + " | " + masterOrder.Instrument.FullName +
                                  " | sin exposición disponible para esta salida");
                    return;
                }

                if (safeQty > exitBudget)
                {
                    LogThreadSafe("EXIT BUDGET CHANGE CLAMP | " + follower.Name + " | requested=" + safeQty.ToString() +
                                  " | available=" + exitBudget.ToString());
                    safeQty = exitBudget;
                }
            }

            string riskReason;
            // A risk failure cancels the copy and may also flatten the account, under the same
            // "máx. contratos" exclusion as in SubmitReplica.
            if (!CheckAccountRisk(follower, masterOrder, safeQty, out riskReason))
            {
                CancelOrderSafe(follower, followerOrder);
                SetFollowerStatus(follower.Name, "RISK BLOCK");
                LogThreadSafe("RISK CANCEL " + follower.Name + " | " + riskReason);
                if (ShouldFlattenOnRisk(follower) && !riskReason.StartsWith("máx. contratos", StringComparison.OrdinalIgnoreCase)) FlattenAccountRisk(follower);
                return;
            }

            // No change request is sent when quantity and both prices already match.
            if (followerOrder.Quantity == safeQty &&
                followerOrder.LimitPrice == masterOrder.LimitPrice &&
                followerOrder.StopPrice == masterOrder.StopPrice)
                return;

            followerOrder.QuantityChanged = safeQty;
            followerOrder.LimitPriceChanged = masterOrder.LimitPrice;
            followerOrder.StopPriceChanged = masterOrder.StopPrice;
            follower.Change(new[] { followerOrder });
            LogThreadSafe("CHANGE EXISTING " + follower.Name + " | " + masterOrder.Instrument.FullName + " | followerOrder=" + followerOrder.Name + " x" + safeQty.ToString() + " L=" + masterOrder.LimitPrice.ToString() + " S=" + masterOrder.StopPrice.ToString());
        }

        /// <summary>
        /// Looks the copy up by master key first and falls back to the logical key only when that
        /// gives nothing or null. Neither map entry is removed here.
        /// </summary>
        private void CancelReplica(Account follower, string masterKey, string logicalKey)
        {
            Dictionary<string, Order> map = orderMap[follower.Name];
            Dictionary<string, Order> logicalMap = logicalOrderMap[follower.Name];
            Order o = null;

            if (map.ContainsKey(masterKey))
                o = map[masterKey];
            if (o == null && logicalMap.ContainsKey(logicalKey))
                o = logicalMap[logicalKey];

            if (o != null)
                CancelOrderSafe(follower, o);
        }



        private void CancelOrderSafe(Account follower, Order order)
        {
            if (follower == null || order == null) return;

            // Orders in states that IsSafeCancelableState rejects are left alone with no log line.
            if (!IsSafeCancelableState(order.OrderState))
            {
                return;
            }

            follower.Cancel(new[] { order });
        }

        /// <summary>
        /// Example: follower short 2, master Buy 5 returns 2; follower long 3, master Sell 1
        /// returns 1. Otherwise the order would open or add to the follower, and the result is 0
        /// when follower and master hold opposite sides, else the full request. A request of 0 or
        /// less returns 0.
        /// </summary>
        private int GetReverseSafeQuantity(Account follower, Order masterOrder, int requestedQty)
        {
            Position fp = FindPosition(follower, masterOrder.Instrument);
            int followerPos = SignedQty(fp);

            if (requestedQty <= 0) return 0;

            bool isBuyLike = masterOrder.OrderAction == OrderAction.Buy || masterOrder.OrderAction == OrderAction.BuyToCover;
            bool isSellLike = masterOrder.OrderAction == OrderAction.Sell || masterOrder.OrderAction == OrderAction.SellShort;

            if (isBuyLike && followerPos < 0) return Math.Min(requestedQty, Math.Abs(followerPos));
            if (isSellLike && followerPos > 0) return Math.Min(requestedQty, followerPos);

            // Reads the master account's position through the master field for the same
            // instrument.
            Position mp = FindPosition(master, masterOrder.Instrument);
            int masterPos = SignedQty(mp);
            if (followerPos != 0 && masterPos != 0 && Math.Sign(followerPos) != Math.Sign(masterPos)) return 0;

            return requestedQty;
        }

        /// <summary>
        /// Matches positions by instrument FullName under a lock on the Positions collection,
        /// returning the first match or null.
        /// </summary>
        private Position FindPosition(Account account, Instrument instrument)
        {
            if (account == null || instrument == null) return null;
            lock (account.Positions)
            {
                return account.Positions.FirstOrDefault(p => p.Instrument != null && p.Instrument.FullName == instrument.FullName);
            }
        }

        /// <summary>
        /// Long is positive, short is negative, and null or flat is 0. Example: short 3 gives -3.
        /// </summary>
        private int SignedQty(Position p)
        {
            if (p == null || p.MarketPosition == MarketPosition.Flat) return 0;
            return p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity;
        }

        // Logical key intentionally does NOT include OrderId, because GridTrader/CrossTrader can reconnect
        // and recreate exits with a different local OrderId. It includes account/instrument/action/type/TIF/OCO/name.
        // This prevents duplicate follower exits when the master keeps its original OCO/name stable.
        private bool CanLogicalRelink(Order o)
        {
            if (o == null) return false;
            // Safety: only relink real OCO orders. Non-OCO orders can have identical generic names
            // and would risk mixing unrelated exits.
            return !string.IsNullOrWhiteSpace(o.Oco);
        }

        /// <summary>
        /// Joins account, instrument, action, type, TIF, OCO and name with "|", putting
        /// placeholders in for blank OCO or name. Any two master orders that agree on all of these
        /// share one logical key.
        /// </summary>
        private string LogicalMasterOrderKey(Order o)
        {
            if (o == null) return "NULL";
            string oco = string.IsNullOrWhiteSpace(o.Oco) ? "(no-oco)" : o.Oco.Trim();
            string nm = string.IsNullOrWhiteSpace(o.Name) ? "(no-name)" : o.Name.Trim();
            return o.Account.Name + "|" + o.Instrument.FullName + "|" + o.OrderAction.ToString() + "|" + o.OrderType.ToString() + "|" + o.TimeInForce.ToString() + "|" + oco + "|" + nm;
        }

        /// <summary>
        /// masterOrderKeys is keyed by the Order object, so repeated updates for the same object
        /// reuse one key.
        /// </summary>
        private string MasterOrderKey(Order o)
        {
            if (o == null) return "NULL";

            // Una misma orden maestra puede llegar varias veces a OrderUpdate
            // mientras todavía está Working. Si generamos una clave nueva en cada
            // evento, se crean réplicas distintas y se pierde la relación con el
            // follower. Por eso guardamos la primera clave y la reutilizamos.
            string existing;
            if (masterOrderKeys.TryGetValue(o, out existing))
                return existing;

            // Pre-increment, so the first key is "M000001". D6 pads to six digits; past 999999 the
            // key simply gets longer.
            string key = "M" + (++masterKeySequence).ToString("D6");
            masterOrderKeys[o] = key;

            LogThreadSafe("MASTER KEY ASSIGNED | key=" + key + " | orderId=" + (string.IsNullOrEmpty(o.OrderId) ? "(empty)" : o.OrderId) + " | name=" + o.Name + " | instrument=" + o.Instrument.FullName);
            return key;
        }

        /// <summary>
        /// Additions are made under copierOwnedOrderRefsSync, the lock guarding
        /// copierOwnedOrderRefs.
        /// </summary>
        private void TrackCopierOwnedOrder(Order order)
        {
            if (order == null) return;
            lock (copierOwnedOrderRefsSync)
            {
                copierOwnedOrderRefs.Add(order);
            }
        }

        // Nombre replicado para canales externos/GridTrader/CrossTrader.
        // NO sufijamos "-FTC": muchos servicios validan o usan ese patrón como interno.
        // Si el master usa nombre lógico estable, se conserva tal cual; si viene vacío se usa
        // el tipo de orden como fallback seguro.
        private string NaturalReplicaName(Order masterOrder, string fallback)
        {
            string baseName = masterOrder == null ? string.Empty : masterOrder.Name;
            // A null master or blank name uses the fallback, and the trim happens after that
            // choice. Example: a blank name with fallback "Order" gives "Order".
            if (string.IsNullOrWhiteSpace(baseName)) baseName = fallback;
            baseName = baseName.Trim();

            // Nombres demasiado largos pueden rechazarse en ciertos canales.
            // Se recorta sin tocar el prefijo lógico típico de GridTrader/CrossTrader.
            if (baseName.Length > 50) baseName = baseName.Substring(0, 50);

            return baseName;
        }

        private string Sanitize(string value)
        {
            // Blank input becomes "ORDER". Spaces, pipes and colons become underscores, and the
            // result is cut to 24 characters. Example: "Grid 1:A" becomes "Grid_1_A".
            if (string.IsNullOrWhiteSpace(value)) return "ORDER";
            string s = value.Replace(" ", "_").Replace("|", "_").Replace(":", "_");
            if (s.Length > 24) s = s.Substring(0, 24);
            return s;
        }

        private void LogThreadSafe(string text)
        {
            // On the UI thread the text is logged at once; from any other thread it is queued with
            // BeginInvoke, which returns without waiting for the write.
            if (Dispatcher.CheckAccess())
                Log(text);
            else
                Dispatcher.BeginInvoke(new Action(() => Log(text)));
        }

        /// <summary>
        /// Does nothing when logBox is null. Otherwise it appends a line stamped to the
        /// millisecond, scrolls to it, and copies the text to the platform's first output tab.
        /// </summary>
        private void Log(string text)
        {
            if (logBox == null) return;
            logBox.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + " | " + text + Environment.NewLine);
            logBox.ScrollToEnd();
            NinjaTrader.Code.Output.Process("LORVETRO Account Copier | " + text, PrintTo.OutputTab1);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Persistent risk state is saved only after the risk terms were accepted.
            if (riskAccepted)
            {
                SavePersistentRiskState();
            }

            // The reset timer is stopped and released first, so it cannot fire again after the
            // window has closed.
            if (riskResetTimer != null)
            {
                riskResetTimer.Stop();
                riskResetTimer = null;
            }
            // Stops a running copier before unsubscribing from account events, then lets the base
            // window finish closing.
            if (running)
                StopCopier("Ventana cerrada; copier detenido.");
            RemoveAccountEventSubscriptions();
            base.OnClosed(e);
        }
    }
}
