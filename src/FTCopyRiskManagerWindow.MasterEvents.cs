/*
 * Mirrors a master account's trading onto follower accounts and applies per-account risk limits.
 * Growth of the master position reaches followers through OnMasterPositionUpdate, which compares
 * each update with masterPositionSnapshot and sends the contract difference. Confirmed market
 * reductions and reversals reach them through OnMasterExecutionUpdate. Working non-market orders
 * and protective orders are copied or kept in sync through OnMasterOrderUpdate. These handlers
 * share orderMap, logicalOrderMap and the known-protective sets, which also let
 * ReconcileExistingProtectionAfterRestart relink follower protection that already exists. Risk
 * profiles can cancel master orders or stop follower orders before anything is submitted.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
#endregion
//This namespace holds Add ons in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.AddOns
{
	public partial class FTCopyRiskManagerWindow : NTWindow
	{
		/// <summary>
		/// Reads the master position after the fill and returns true only when the order's side
		/// matches that position's sign. Master long 2 after a Buy gives true. A Sell that took
		/// long 1 to short 2 also gives true, because the position is now negative and Sell is a
		/// sell side.
		/// </summary>
		private bool FilledMarketOrderIncreasesCurrentMasterExposure(Order order)
		{
			if (master == null || order == null || order.Instrument == null)
				return false;

			if (order.OrderType != OrderType.Market)
				return false;

			Position position = FindPosition(master, order.Instrument);
			int currentMasterSigned = SignedQty(position);
			// A flat master position leaves nothing the order could have added to, so the result
			// is false.
			if (currentMasterSigned == 0)
				return false;

			bool buySide = order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover;
			bool sellSide = order.OrderAction == OrderAction.Sell || order.OrderAction == OrderAction.SellShort;

			return (currentMasterSigned > 0 && buySide) || (currentMasterSigned < 0 && sellSide);
		}

		/// <summary>
		/// Sends a market replica sized from one execution quantity times the follower ratio, after
		/// the reverse-safe cap and both risk checks. The replica is stored under masterKey, so a
		/// second call for the same key returns at the ContainsKey check and does not send twice.
		/// </summary>
		private void SubmitExecutionEntryFallback(Account follower,
			Order masterOrder,
			int executionQty,
			string masterKey,
			string logicalKey)
		{
			if (follower == null || masterOrder == null || executionQty <= 0)
				return;

			Dictionary<string, Order> map = orderMap[follower.Name];
			if (map.ContainsKey(masterKey))
				return;

			int ratio = GetFollowerRatio(follower);
			// For executionQty 2 and ratio 3, desired is 6. An overflow throws OverflowException,
			// and because that happens before the try block below, it reaches the caller.
			int desired = checked(executionQty * ratio);
			int followerQty = GetReverseSafeQuantity(follower, masterOrder, desired);
			// Even if the reverse-safe quantity comes back larger than desired, the replica never
			// exceeds executionQty times ratio.
			followerQty = Math.Min(followerQty, desired);
			if (followerQty <= 0)
				return;

			AccountRiskProfile riskFollower;
			// Runs the direct max-contracts check first and the general account check second.
			// Either rejection sets the "MAX CTOS" status and returns without blocking the
			// account.
			if (riskEnabled &&
				accountRiskProfiles.TryGetValue(follower.Name, out riskFollower) &&
				ExceedsMaxContractsDirect(follower, masterOrder, followerQty, riskFollower, out int projectedAbs))
			{
				SetFollowerStatus(follower.Name, "MAX CTOS");
				LogThreadSafe("ENTRY EXEC MAX CTOS REJECT | " + follower.Name +
					" | requested=" + followerQty + " | projected=" + projectedAbs +
					" | límite=" + riskFollower.MaxContracts + " | cuenta NO bloqueada");
				return;
			}

			string riskReason;
			if (!CheckAccountRisk(follower, masterOrder, followerQty, out riskReason))
			{
				SetFollowerStatus(follower.Name, "MAX CTOS");
				LogThreadSafe("ENTRY EXEC MAX CTOS REJECT | " + follower.Name + " | " + riskReason);
				return;
			}
			string execEntryName = NaturalReplicaName(masterOrder, "Entry");
			try
			{
				Order replica = follower.CreateOrder(masterOrder.Instrument, masterOrder.OrderAction, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
					followerQty, 0, 0, "", execEntryName, Globals.MaxDate, null);

				if (replica == null)
					return;

				// The replica is tracked and mapped before Submit, so the copier already owns it
				// when the submission goes out.
				TrackCopierOwnedOrder(replica);
				map[masterKey] = replica;
				follower.Submit(new [] { replica });

				LogThreadSafe("ENTRY EXECUTION SENT | " + follower.Name + " | " + masterOrder.Instrument.FullName + " | " + masterOrder.OrderAction.ToString() + " | masterFill=" + executionQty + " | ratio=" + ratio + " | followerQty=" + followerQty);
			}
			catch (Exception ex)
			{
				LogThreadSafe("ENTRY EXECUTION ERROR | " + follower.Name + " | " + ex.Message);
			}
		}

		/// <summary>
		/// Same flow as the execution fallback, but the size comes from the master order itself.
		/// Its Filled count is used first, and its Quantity when nothing is filled yet. For
		/// example, Filled 0 and Quantity 3 give masterQty 3. A negative value is clamped to 0 and
		/// ends the call.
		/// </summary>
		private void SubmitFilledMarketEntryFallback(Account follower,
			Order masterOrder,
			string masterKey,
			string logicalKey)
		{
			if (follower == null || masterOrder == null)
				return;

			Dictionary<string, Order> map = orderMap[follower.Name];

			if (map.ContainsKey(masterKey))
				return;

			int masterQty = Math.Max(0, masterOrder.Filled);
			if (masterQty <= 0)
				masterQty = Math.Max(0, masterOrder.Quantity);

			if (masterQty <= 0)
				return;

			int ratio = GetFollowerRatio(follower);
			int desired = checked(masterQty * ratio);

			// Applies the reverse-safe cap, then clips the result back to desired.
			int followerQty = GetReverseSafeQuantity(
				follower,
				masterOrder,
				desired);

			followerQty = Math.Min(followerQty, desired);
			if (followerQty <= 0)
				return;

			AccountRiskProfile riskFollower;
			if (riskEnabled &&
				accountRiskProfiles.TryGetValue(follower.Name, out riskFollower) &&
				ExceedsMaxContractsDirect(
					follower,
					masterOrder,
					followerQty,
					riskFollower,
					out int projectedAbs))
			{
				SetFollowerStatus(follower.Name, "MAX CTOS");
				LogThreadSafe("ENTRY FALLBACK MAX CTOS REJECT | " + follower.Name +
					" | requested=" + followerQty +
					" | projected=" + projectedAbs +
					" | límite=" + riskFollower.MaxContracts +
					" | cuenta NO bloqueada");
				return;
			}
			string riskReason;
			if (!CheckAccountRisk(follower, masterOrder, followerQty, out riskReason))
			{
				SetFollowerStatus(follower.Name, "MAX CTOS");
				LogThreadSafe("ENTRY FALLBACK MAX CTOS REJECT | " + follower.Name + " | " + riskReason);
				return;
			}
			string fallbackEntryName = NaturalReplicaName(masterOrder, "Entry");

			try
			{
				Order replica = follower.CreateOrder(
					masterOrder.Instrument,
					masterOrder.OrderAction,
					OrderType.Market,
					OrderEntry.Manual,
					TimeInForce.Day,
					followerQty,
					0,
					0,
					"",
					fallbackEntryName,
					Globals.MaxDate,
					null);

				if (replica == null)
					return;

				TrackCopierOwnedOrder(replica);
				map[masterKey] = replica;

				follower.Submit(new [] { replica });

				LogThreadSafe("ENTRY FILLED FALLBACK SENT | " + follower.Name +
					" | " + masterOrder.Instrument.FullName +
					" | " + masterOrder.OrderAction.ToString() + " x" + followerQty);
			}
			catch (Exception ex)
			{
				LogThreadSafe("ENTRY FILLED FALLBACK ERROR | " + follower.Name + " | " + ex.Message);
			}
		}

		/// <summary>
		/// Snapshots the master's live non-market protective orders under a lock. It then pairs
		/// each with an existing live protective order on each follower that uses master
		/// protection. Pairs are written into both order maps and the known-protective sets so
		/// later events find them, and their prices are synced. Master protections that are still
		/// unmatched are then seeded per instrument.
		/// </summary>
		private void ReconcileExistingProtectionAfterRestart()
		{
			if (!running || master == null)
				return;

			List<Order> masterProtective = new List<Order>();
			try
			{
				// Holds the master.Orders lock only while building the list, so relinking and
				// submitting run without it.
				lock (master.Orders)
				{
					foreach (Order masterOrder in master.Orders)
					{
						if (masterOrder == null || masterOrder.Instrument == null)
							continue;

						// Terminal, Unknown and CancelPending orders cannot carry protection
						// forward, so they are not relinked.
						if (Order.IsTerminalState(masterOrder.OrderState) ||
							masterOrder.OrderState == OrderState.Unknown ||
							masterOrder.OrderState == OrderState.CancelPending)
							continue;

						if (masterOrder.OrderType != OrderType.Market &&
							IsMasterProtectiveOrder(masterOrder))
						{
							masterProtective.Add(masterOrder);
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogThreadSafe("RESTART RELINK MASTER SNAPSHOT ERROR | " + ex.Message);
				// A failed snapshot leaves every follower unlinked for this pass.
				return;
			}

			foreach (Account follower in followers)
			{
				// Followers that manage their own protection keep their orders out of the master
				// links.
				if (!FollowerUsesMasterProtection(follower))
					continue;

				List<Order> followerOrders = new List<Order>();
				lock (followerProtectiveOrderRefsSync)
				{
					foreach (Order fo in followerProtectiveOrderRefs)
					{
						if (fo == null || fo.Account != follower || fo.Instrument == null)
							continue;

						if (Order.IsTerminalState(fo.OrderState) ||
							fo.OrderState == OrderState.Unknown ||
							fo.OrderState == OrderState.CancelPending)
							continue;

						followerOrders.Add(fo);
					}
				}

				// The comparer keys the set on object identity, so two distinct orders with equal
				// fields both stay eligible.
				HashSet<Order> used = new HashSet<Order>(new FTRiskReferenceComparer<Order>());

				foreach (Order masterOrder in masterProtective)
				{
					// A flat follower has no position to protect on that instrument, so this
					// master order is not linked for it.
					Position pos = FindPosition(follower, masterOrder.Instrument);
					if (pos == null || pos.MarketPosition == MarketPosition.Flat)
						continue;

					// Candidates must match instrument, action, type and the replica name that
					// SubmitReplica gave the master order (case-insensitive); among them the
					// nearest price wins. The used set keeps one follower order
					// from being linked to two master orders, and the first master order in
					// snapshot order gets the first pick.
					Order bestMatch = followerOrders
						.Where(fo =>
							!used.Contains(fo) &&
							fo.Instrument.FullName == masterOrder.Instrument.FullName &&
							fo.OrderAction == masterOrder.OrderAction &&
							fo.OrderType == masterOrder.OrderType &&
							string.Equals(fo.Name ?? "", NaturalReplicaName(masterOrder, "Order"), StringComparison.OrdinalIgnoreCase))
						.OrderBy(fo => ProtectionPriceDistance(fo, masterOrder))
						.FirstOrDefault();

					if (bestMatch == null)
						continue;

					used.Add(bestMatch);
					string masterKey = MasterOrderKey(masterOrder);
					string logicalKey = LogicalMasterOrderKey(masterOrder);
					// The exact-key link is always written. The logical-key link and logical-key
					// memory are added only when CanLogicalRelink allows it.
					orderMap[follower.Name][masterKey] = bestMatch;
					if (CanLogicalRelink(masterOrder))
						logicalOrderMap[follower.Name][logicalKey] = bestMatch;

					knownMasterProtectiveOrderRefs.Add(masterOrder);
					if (CanLogicalRelink(masterOrder))
						knownMasterProtectiveLogicalKeys.Add(logicalKey);

					LogThreadSafe("RESTART PROTECTION RELINK | " + follower.Name + " | " + masterOrder.Instrument.FullName +
						" | master=" + masterOrder.Name + " | follower=" + bestMatch.Name +
						" | state=" + bestMatch.OrderState.ToString());

					// Brings the linked follower order to the master's current prices right after
					// linking.
					SyncProtectiveOrderPrices(follower, masterOrder, bestMatch);
				}

				// Tras el relink, sembrar la protección activa del Master
				// en la cuenta para cada instrumento detectado.
				foreach (Instrument inst in masterProtective
					.Where(m => m.Instrument != null)
					.Select(m => m.Instrument)
					.GroupBy(i => i.FullName)
					.Select(g => g.First()))
				{
					// Grouping by FullName makes one seed call per instrument, even when the
					// master has several protective orders on it. Orders linked above are already
					// in orderMap and are not submitted again.
					SeedActiveProtectionForFollower(follower, inst);
				}
			}
		}

		/// <summary>
		/// Compares LimitPrice for Limit orders and StopPrice for every other type. A follower stop
		/// at 100.25 against a master stop at 100.00 gives 0.25. A null order gives
		/// double.MaxValue, which sorts it last.
		/// </summary>
		private double ProtectionPriceDistance(Order followerOrder, Order masterOrder)
		{
			if (followerOrder == null || masterOrder == null)
				return double.MaxValue;

			double followerPrice = followerOrder.OrderType == OrderType.Limit
				? followerOrder.LimitPrice
				: followerOrder.StopPrice;

			double masterPrice = masterOrder.OrderType == OrderType.Limit
				? masterOrder.LimitPrice
				: masterOrder.StopPrice;

			return Math.Abs(followerPrice - masterPrice);
		}

		// Colocar en la cuenta seguidora con posición abierta las protecciones
		// activas del Master que aún no tienen réplica.
		private void SeedActiveProtectionForFollower(Account follower, Instrument instrument)
		{
			// Does nothing unless the copier is running and the follower holds a non-flat position
			// in this instrument.
			if (!running || master == null || follower == null || instrument == null)
				return;

			Position followerPos = FindPosition(follower, instrument);
			if (followerPos == null || followerPos.MarketPosition == MarketPosition.Flat)
				return;

			// La protección activa del Master vive en master.Orders.
			List<Order> masterWorking = new List<Order>();
			try
			{
				// Collects the master's live protective orders for this instrument only, while
				// holding the orders lock.
				lock (master.Orders)
				{
					foreach (Order mo in master.Orders)
					{
						if (mo == null || mo.Instrument == null ||
							mo.Instrument.FullName != instrument.FullName)
						{
							continue;
						}

						if (Order.IsTerminalState(mo.OrderState) ||
							mo.OrderState == OrderState.Unknown ||
							mo.OrderState == OrderState.CancelPending)
						{
							continue;
						}

						if (IsMasterProtectiveOrder(mo))
							masterWorking.Add(mo);
					}
				}

				foreach (Order masterOrder in masterWorking)
				{
					string masterKey = MasterOrderKey(masterOrder);
					string logicalKey = LogicalMasterOrderKey(masterOrder);

					// Only the exact-key map is checked here. A master order linked only through
					// logicalOrderMap is submitted again.
					if (!orderMap[follower.Name].ContainsKey(masterKey))
					{
						LogThreadSafe("PROTECTION RETRY AFTER FOLLOWER FILL | " +
							follower.Name + " | " + masterOrder.Name);
						SubmitReplica(follower, masterOrder, masterKey, logicalKey);
					}
				}
			}
			catch (Exception ex)
			{
				// An exception stops seeding of the remaining master orders for this follower
				// only.
				LogThreadSafe("PROTECTION RETRY ERROR | " + follower.Name +
					" | " + ex.Message);
			}
		}
		/// <summary>
		/// Runs entirely under the sync lock. The order of steps is: skip risk-internal orders,
		/// apply the master risk gate (even while the copier is off), stop if not running, classify
		/// the order as protective or entry, then act for each follower according to the event
		/// state.
		/// </summary>
		private void OnMasterOrderUpdate(object sender, OrderEventArgs e)
		{
			if (e == null || e.Order == null)
				return;

			lock (sync)
			{
				try
				{
					Order masterOrder = e.Order;

					// Las órdenes internas del módulo de riesgo no entran al copiador.
					if (IsRiskInternalOrder(masterOrder))
					{
						LogThreadSafe("RISK INTERNAL MASTER ORDER IGNORED | " +
							masterOrder.Instrument.FullName +
							" | " + masterOrder.Name +
							" | state=" + e.OrderState.ToString());
						return;
					}

					// Riesgo interno del Master.
					// El módulo NO inventa reglas: si el cuadro FT_Copy_Risk ya estableció un límite
					// y cerró/bloqueó al Master, aquí SOLO bloqueamos nuevas órdenes/replicas que
					// aumentan la exposición hasta que quitemos expresamente la restricción.
					AccountRiskProfile riskMaster = null;
					// The risk gate applies only when risk is enabled and the master has a
					// profile.
					bool masterHasRisk = riskEnabled && master != null && accountRiskProfiles.TryGetValue(master.Name, out riskMaster);

					if (masterHasRisk && riskMaster != null)
					{
						bool increases = IsOrderIncreasingExposureNow(master, masterOrder);

						// While the master is blocked, any exposure-increasing order is cancelled
						// if its state allows that. A fill is only logged, with correction left to
						// position handling. In every case the method returns, so followers never
						// see the order.
						if (riskMaster.Blocked && increases)
						{
							if (IsSafeCancelableState(e.OrderState))
							{
								LogThreadSafe("RISK HARD LOCK MASTER CANCEL | " + masterOrder.Name + " | state=" + e.OrderState.ToString());
								CancelOrderSafe(master, masterOrder);
							}
							else if (e.OrderState == OrderState.Filled)
							{
								LogThreadSafe("RISK HARD LOCK MASTER FILLED | " + masterOrder.Name + " | corrección por PositionUpdate");
							}

							return;
						}

						// With a limit set and the account not blocked, a live increasing order is
						// cancelled when the projected exposure from other orders exceeds the
						// limit. For example, limit 5 and projected 6 cause a cancel. The account
						// is not blocked, and the method returns even if the state could not be
						// cancelled.
						if (!riskMaster.Blocked && riskMaster.MaxContracts > 0 && increases)
						{
							if (e.OrderState == OrderState.Submitted ||
								e.OrderState == OrderState.Accepted ||
								e.OrderState == OrderState.Working ||
								e.OrderState == OrderState.TriggerPending)
							{
								int projectedMasterAbs = GetProjectedMasterExposureExcludingCurrent(masterOrder);
								if (projectedMasterAbs > riskMaster.MaxContracts)
								{
									LogThreadSafe("RISK PRECHECK MASTER MAX CTOS | actual=" +
										Math.Abs(SignedQty(FindPosition(master, masterOrder.Instrument))) +
										" | proyectado=" + projectedMasterAbs +
										" | límite=" + riskMaster.MaxContracts + " | ORDEN MASTER CANCELADA | cuenta NO bloqueada");

									if (IsSafeCancelableState(e.OrderState))
										CancelOrderSafe(master, masterOrder);

									return;
								}
							}
						}
					}

						// No procesar nada del copiador si está apagado.
						if (!running)
							return;
					// The exact key finds this specific order. The logical key can relink a
					// follower order to a replacement master order when CanLogicalRelink permits
					// it.
					string masterKey = MasterOrderKey(masterOrder);
					string logicalKey = LogicalMasterOrderKey(masterOrder);

					// Si la detectamos como SL/TP de protección del Master, sincronizamos la réplica existente.
					bool isProtectiveOrder = masterOrder.OrderType != OrderType.Market && IsMasterProtectiveOrder(masterOrder);

					// Una orden Market que no es protección no se copia aquí como entrada nueva:
					// se difiere a PositionUpdate, que carga el fill confirmado y evita doble envío.
					if (isProtectiveOrder)
					{
						// Remembering the order by reference and by logical key lets later events
						// for it take the protective path even if IsMasterProtectiveOrder no
						// longer recognizes it.
						knownMasterProtectiveOrderRefs.Add(masterOrder);
						if (CanLogicalRelink(masterOrder))
							knownMasterProtectiveLogicalKeys.Add(logicalKey);
					}
					else if (masterOrder.OrderType != OrderType.Market)
					{
						if (knownMasterProtectiveOrderRefs.Contains(masterOrder) ||
							(CanLogicalRelink(masterOrder) && knownMasterProtectiveLogicalKeys.Contains(logicalKey)))
						{
							isProtectiveOrder = true;
						}
					}

					if (!isProtectiveOrder && masterOrder.OrderType == OrderType.Market)
					{
						LogThreadSafe("ENTRY MARKET DEFERRED TO POSITIONUPDATE | " +
							masterOrder.Instrument.FullName +
							" | " + masterOrder.Name + " | state=" + e.OrderState.ToString());
						return;
					}

					LogThreadSafe("MASTER ORDER EVENT | key=" + masterKey + " | logical=" + logicalKey +
						" | mode=" + (isProtectiveOrder ? "PROTECTIVE_SEED" : "ENTRY") + " | " +
						masterOrder.Account.Name +
						" | " + masterOrder.Instrument.FullName + " | " + masterOrder.OrderAction.ToString() +
						" " + masterOrder.OrderType.ToString() + " | state=" + e.OrderState.ToString() +
						" | qty=" + masterOrder.Quantity + " filled=" + masterOrder.Filled +
						" | limit=" + masterOrder.LimitPrice + " stop=" + masterOrder.StopPrice +
						" | name=" + masterOrder.Name);

					foreach (Account followerAccount in followers)
					{
						Dictionary<string, Order> map = orderMap[followerAccount.Name];

						// In live states the exact map is checked first and the logical map
						// second. A live logical hit is copied into the exact map so the next
						// event finds it directly. A null or terminal logical entry is removed.
						// With no follower order a replica is submitted, and otherwise the
						// existing order is synced.
						if (e.OrderState == OrderState.Submitted ||
							e.OrderState == OrderState.Accepted ||
							e.OrderState == OrderState.Working ||
							e.OrderState == OrderState.TriggerPending)
						{
							// Validamos por clave exacta y por llave lógica.
							Order followerOrder = null;
							if (map.ContainsKey(masterKey))
								followerOrder = map[masterKey];

							if (followerOrder == null && CanLogicalRelink(masterOrder) && logicalOrderMap[followerAccount.Name].ContainsKey(logicalKey))
							{
								Order logicalFollower = logicalOrderMap[followerAccount.Name][logicalKey];
								if (logicalFollower != null && !Order.IsTerminalState(logicalFollower.OrderState))
								{
									followerOrder = logicalFollower;
									map[masterKey] = followerOrder;
									LogThreadSafe("RELINK MASTER ORDER | " + followerAccount.Name + " | logical=" + logicalKey + " | followerOrder=" + followerOrder.Name + " | state=" + followerOrder.OrderState.ToString());
								}
								else
								{
									logicalOrderMap[followerAccount.Name].Remove(logicalKey);
									LogThreadSafe("STALE LOGICAL RELINK REMOVED | " + followerAccount.Name + " | logical=" + logicalKey + " | oldFollowerOrder=" + (logicalFollower == null ? "(null)" : logicalFollower.Name) + " | oldState=" + (logicalFollower == null ? "(null)" : logicalFollower.OrderState.ToString()));
								}
							}

								if (followerOrder == null)
								{
									SubmitReplica(followerAccount, masterOrder, masterKey, logicalKey);
								}
								else
								{
									if (!isProtectiveOrder)
									{
										SyncWorkingOrder(followerAccount, masterOrder, followerOrder);
									}
									else
									{
										// Protective prices are synced only for followers in
										// master-protection mode. Independent followers keep their
										// own prices.
										if (FollowerUsesMasterProtection(followerAccount))
										{
											SyncProtectiveOrderPrices(followerAccount, masterOrder, followerOrder);
										}
										else
										{
											// El update directo del Master NO se copia.
											LogThreadSafe("INDEPENDENT PROTECTION | " + followerAccount.Name +
												" | master update ignorado | " + masterOrder.Name);
										}
									}
								}
						}
						else if (e.OrderState == OrderState.Filled &&
							!isProtectiveOrder && FilledMarketOrderIncreasesCurrentMasterExposure(masterOrder))
						{
							SubmitFilledMarketEntryFallback(followerAccount, masterOrder, masterKey, logicalKey);
						}
						else if (e.OrderState == OrderState.Cancelled || e.OrderState == OrderState.Rejected)
						{
							// Si el Master cancela/rechaza una entrada, se cancela su réplica.
							// La protección en modo PROT MASTER se conserva mientras el Master
							// está plano y la cuenta seguidora mantiene su posición.
							if (!isProtectiveOrder)
							{
								CancelReplica(followerAccount, masterKey, logicalKey);
							}
							else if (FollowerUsesMasterProtection(followerAccount))
							{
								// With the master flat at 0 and the follower long 2, the
								// follower's protection is kept. With the master long 1, the
								// replica is cancelled.
								int masterPosSigned = SignedQty(FindPosition(master, masterOrder.Instrument));
								int followerPosSigned = SignedQty(FindPosition(followerAccount, masterOrder.Instrument));
								if (masterPosSigned == 0 && followerPosSigned != 0)
								{
									LogThreadSafe("KEEP FOLLOWER PROTECTION DURING MASTER FLAT | " +
										followerAccount.Name + " | " + masterOrder.Name + " | followerPos=" + followerPosSigned);
								}
								else
								{
									CancelReplica(followerAccount, masterKey, logicalKey);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// An exception ends this event's handling, so followers after the failing one
					// are not processed for it.
					LogThreadSafe("ERROR OnMasterOrderUpdate: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Sends a market order for one confirmed master reduction or reversal, scaled by the
		/// ratio, to followers in master-protection mode. Example: master pre +5, post +2 (Sell 3),
		/// ratio 2 gives qty 6. Because the sign is unchanged, qty is capped at the follower's
		/// size. A follower at +10 then goes to +4, and Sell 6 is sent.
		/// </summary>
		private void SubmitConfirmedMasterMarketReduction(Account follower, Execution execution, int masterPreSigned, int masterPostSigned)
		{
			if (follower == null || execution == null || execution.Instrument == null || execution.Order == null)
				return;

			// Solo las cuentas en PROT MASTER siguen las reducciones Market confirmadas del Master.
			if (!FollowerUsesMasterProtection(follower))
				return;

			int ratio = GetFollowerRatio(follower);
			int qty = checked(execution.Quantity * ratio);
			if (qty <= 0)
				return;

			Position pos = FindPosition(follower, execution.Instrument);
			// When the master only reduces or closes, qty is capped at the follower's absolute
			// position so the follower cannot cross zero. A master reversal keeps the full scaled
			// qty. For example, pre +2, post -1 with ratio 1 sends Sell 3, taking a follower at +2
			// to -1.
			int currentSigned = SignedQty(pos);
			// Si el Master solo reduce o cierra, la cuenta no pasa de su propia posición.
			if (masterPostSigned == 0 || Math.Sign(masterPostSigned) == Math.Sign(masterPreSigned))
				qty = Math.Min(qty, Math.Abs(currentSigned));
			int actionSigned = execution.Order.OrderAction == OrderAction.Buy || execution.Order.OrderAction == OrderAction.BuyToCover ? qty : -qty;
			// Buy and BuyToCover add to the signed position and every other action subtracts. The
			// halt check below needs the follower's projected position.
			int followerAfter = currentSigned + actionSigned;

			// Solo se envía si la cuenta tiene posición y la orden la reduce, la cierra o la invierte.
			if (currentSigned == 0 ||
				!(Math.Abs(followerAfter) < Math.Abs(currentSigned) ||
				 followerAfter == 0 ||
				 Math.Sign(followerAfter) != Math.Sign(currentSigned)))
			{
				// A flat follower, or an order that would grow the follower position, sends
				// nothing and marks the follower "DESYNC".
				LogThreadSafe("EXEC REDUCTION HALT | " + follower.Name +
					" | followerBefore=" + currentSigned + " | requestedDelta=" + actionSigned +
					" | masterPre=" + masterPreSigned + " | masterPost=" + masterPostSigned);
				SetFollowerStatus(follower.Name, "DESYNC");
				return;
			}

			AccountRiskProfile risk;
			// A blocked profile stops even a reduction. The limit is tested on the position after
			// the order, which matters for a reversal into a larger opposite position.
			if (riskEnabled && accountRiskProfiles.TryGetValue(follower.Name, out risk) && risk != null)
			{
				if (risk.Blocked)
				{
					SetFollowerStatus(follower.Name, "RISK BLOCK");
					return;
				}

				if (risk.MaxContracts > 0 && Math.Abs(followerAfter) > risk.MaxContracts)
				{
					SetFollowerStatus(follower.Name, "MAX CTOS");
					LogThreadSafe("EXEC REDUCTION/REVERSAL MAX REJECT | " + follower.Name +
						" | projected=" + Math.Abs(followerAfter) + " | límite=" + risk.MaxContracts);
					return;
				}
			}

			try
			{
				Order replica = follower.CreateOrder(
					execution.Instrument,
					execution.Order.OrderAction,
					OrderType.Market,
					OrderEntry.Manual,
					TimeInForce.Day,
					qty,
					0,
					0,
					"",
					NaturalReplicaName(execution.Order, "Sync"),
					Globals.MaxDate,
					null);

				if (replica == null)
					return;

				// The order is tracked as copier-owned but not stored in orderMap, since no later
				// master order event refers to it.
				TrackCopierOwnedOrder(replica);
				follower.Submit(new [] { replica });

				LogThreadSafe("MASTER EXECUTION DELTA SENT | " + follower.Name + " | " + execution.Instrument.FullName +
					" | " + execution.Order.OrderAction.ToString() + " x" + qty +
					" | masterPre=" + masterPreSigned + " | masterPost=" + masterPostSigned);
			}
			catch (Exception ex)
			{
				LogThreadSafe("MASTER EXECUTION DELTA ERROR | " + follower.Name + " | " +
					ex.GetType().Name + ": " + ex.Message);
				// A failed send marks the follower "ERROR SYNC". No retry is attempted here.
				SetFollowerStatus(follower.Name, "ERROR SYNC");
			}
		}

		/// <summary>
		/// Deduplicates executions under the sync lock, then handles each new one outside the lock.
		/// Only master market executions that reduce or reverse the position are forwarded to
		/// followers.
		/// </summary>
		private void OnMasterExecutionUpdate(object sender, ExecutionEventArgs e)
		{
			if (e == null || e.Execution == null || e.Execution.Order == null || e.Execution.Instrument == null)
				return;

			Execution execution = e.Execution;

			bool firstObservation = false;
			lock (sync)
			{
				try
				{
					// The key combines account, instrument, order id and execution id, so a
					// repeated report of the same execution is processed once.
					string executionKey = execution.Account.Name + "|" + execution.Instrument.FullName + "|" + execution.OrderId + "|" + execution.ExecutionId;
					if (observedMasterExecutionKeys.Contains(executionKey))
						return;

					observedMasterExecutionKeys.Add(executionKey);
					firstObservation = true;
				}
				catch (Exception ex)
				{
					LogThreadSafe("ERROR OnMasterExecutionUpdate KEY: " + ex.Message);
					return;
				}
			}

			if (!firstObservation)
				return;

			try
			{
				LogThreadSafe("MASTER EXECUTION OBSERVED | " + execution.Instrument.FullName +
					" | qty=" + execution.Quantity + " | price=" + execution.Price +
					" | orderId=" + execution.OrderId + " | execId=" + execution.ExecutionId);

				// PositionUpdate es la única fuente para entradas/cargas positivas.
				// Execution/Fill queda SOLO para reducciones Market reales sobre una posición
				// vigente del Master.
				if (!running || execution.Account != master)
					return;

				// Risk-internal orders and non-market executions stop here. Non-market protection
				// is handled through order events.
				if (IsRiskInternalOrder(execution.Order))
					return;

				if (execution.Order.OrderType != OrderType.Market)
					return;

				// Buy and BuyToCover count as positive and every other action as negative, giving
				// the signed master change.
				int executionMasterDeltaSigned = execution.Order.OrderAction == OrderAction.Buy ||
					execution.Order.OrderAction == OrderAction.BuyToCover ?
					execution.Quantity : -execution.Quantity;

				// The pre-fill position is derived by removing this execution from the current
				// position. Post +2 after Sell 3 gives delta -3 and pre +5, which is a reduction.
				// Post -1 after Sell 3 gives pre +2, which is a reversal.
				int masterPostSigned = SignedQty(FindPosition(master, execution.Instrument));
				int masterPreSigned = masterPostSigned - executionMasterDeltaSigned;

				// When post is 0, pre is compared with itself, so a full close such as pre +3 to
				// post 0 still counts as a reduction.
				bool reductionCandidate = (masterPreSigned != 0 &&
					Math.Sign(masterPreSigned) == Math.Sign(masterPostSigned == 0 ? masterPreSigned : masterPostSigned) &&
					Math.Abs(masterPostSigned) < Math.Abs(masterPreSigned));

				bool reverseCandidate = masterPreSigned != 0 &&
					masterPostSigned != 0 &&
					Math.Sign(masterPreSigned) != Math.Sign(masterPostSigned);

				// Entrada pura / aumento no va por Execution.
				// Se deja exclusivamente a PositionUpdate para evitar doble orden.
				if (!reductionCandidate && !reverseCandidate)
				{
					LogThreadSafe("MASTER EXECUTION ENTRY/INCREASE -> POSITIONUPDATE | " +
						execution.Instrument.FullName + " | pre=" + masterPreSigned +
						" | post=" + masterPostSigned);
					return;
				}

				// Works on a copy of the followers list for this pass.
				List<Account> targets = followers.ToList();
				foreach (Account followerAccount in targets)
				{
					SubmitConfirmedMasterMarketReduction(followerAccount, execution, masterPreSigned, masterPostSigned);
				}
			}
			catch (Exception ex)
			{
				LogThreadSafe("ERROR OnMasterExecutionUpdate: " + ex.Message);
			}
		}

		/// <summary>
		/// Runs the master risk evaluation first. It then turns the change against
		/// masterPositionSnapshot into entry orders for followers, but only when the master
		/// position grows in the same direction or opens from flat.
		/// </summary>
		private void OnMasterPositionUpdate(object sender, PositionEventArgs e)
		{
			if (e == null || e.Position == null || e.Position.Instrument == null)
				return;

			// Evaluar el riesgo de la posición del Master.
			EvaluatePositionRisk(master, e.Position);

			string instrumentName = e.Position.Instrument.FullName;
			int current = SignedQty(e.Position);

			int previous;
			// An instrument with no snapshot counts as flat. The first update for a position that
			// is already open therefore counts as a new entry of its full size.
			if (!masterPositionSnapshot.TryGetValue(instrumentName, out previous))
				previous = 0;

			// The snapshot is updated before the running check. A position built while the copier
			// is off is therefore not replayed as a delta later.
			masterPositionSnapshot[instrumentName] = current;

			LogThreadSafe("MASTER POS " + instrumentName + " | prev=" + previous + " | current=" + current + " | copier=" + (running ? "ON" : "OFF"));

			// PositionUpdate es la fuente primaria de entrada/crecimiento.
			// Execution/Fill se usa solo como reducción/reversión.
			if (!running)
				return;

			if (IsAccountBlockedByRisk(master))
			{
				LogThreadSafe("ENTRY DELTA MASTER RISK BLOCK | " + instrumentName + " | prev=" + previous + " | current=" + current);
				return;
			}

			int delta = current - previous;
			if (delta == 0)
				return;

			// Solo aumento puro de la posición.
			bool increasesExposure =
				(previous == 0 && current != 0) ||
				(previous > 0 && current > 0 && Math.Abs(current) > Math.Abs(previous)) ||
				(previous < 0 && current < 0 && Math.Abs(current) > Math.Abs(previous));

			// Reductions and reversals are ignored here. For example, prev +2 to current +5
			// passes, while prev -1 to current +2 is left to the execution path.
			if (!increasesExposure)
			{
				LogThreadSafe("ENTRY DELTA IGNORE REDUCTION/REVERSAL | " + instrumentName + " | prev=" + previous + " | current=" + current);
				return;
			}

			// The entry size is the growth in absolute size. Prev 2 and current 5 give 3, and prev
			// 0 and current -3 give 3 with SellShort.
			int deltaAbs = Math.Abs(current) - Math.Abs(previous);
			if (deltaAbs <= 0)
				return;

			OrderAction action = current > 0 ? OrderAction.Buy : OrderAction.SellShort;

			foreach (Account followerAccount in followers)
			{
				SubmitPositionDeltaEntry(followerAccount, e.Position.Instrument, action, deltaAbs);
			}

			foreach (Account followerAccount in followers)
			{
				// After sending, a flat follower shows "ARMADA x" with its ratio. A non-flat
				// follower shows its protection mode.
				Position followerPos = FindPosition(followerAccount, e.Position.Instrument);
				if (followerPos != null)
					SetFollowerStatus(followerAccount.Name, followerPos.MarketPosition == MarketPosition.Flat
						? "ARMADA x" + GetFollowerRatio(followerAccount)
						: (FollowerUsesMasterProtection(followerAccount) ? "PROT MASTER" : "INDEPENDIENTE"));
			}
		}
	}
}
