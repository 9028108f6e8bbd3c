/*
 * Locks per-account risk limits for a copier group and arms or disarms the copier that replicates
 * master entries to follower accounts. AcceptRiskConfiguration validates the selection, loads
 * limits, sets a UTC reset deadline, subscribes account events, locks the UI and saves the state.
 * RestorePersistentRiskState rebuilds that state from the file after a relaunch while the deadline
 * is still ahead, and CheckRiskSessionReset releases it once the deadline passes. StartCopier and
 * StopCopier share the master, followers, running, riskAccepted, riskEnabled and
 * accountEventsSubscribed fields with the risk code, so event subscriptions outlive the copier
 * while risk stays accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Timers;
using System.Collections.Concurrent;
using System.Windows.Interop;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.Input;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class FTCopyRiskManagerWindow : NTWindow
    {
        /* Restaura risk válido tras crash/relanzamiento. */
        private void RestorePersistentRiskState()
        {
            // When the ownership claim fails, this window only loads the list of accounts blocked
            // by another group and restores nothing else from the file.
            if (!TryClaimPersistentRiskOwner())
            {
                LoadExternalBlockedAccountsOnly();
                return;
            }
            // An acceptance already made in this session takes precedence over whatever the file
            // holds.
            if (riskAccepted) return;
            string path = GetRiskStateFilePath();
            if (!System.IO.File.Exists(path)) return;
            try
            {
                // Each line is a pipe-separated record whose first field is the key (UNTIL, HOURS,
                // MASTER, FOLLOWER or PROFILE); blank lines, lines with fewer than two fields and
                // unknown keys are skipped.
                string[] lines = System.IO.File.ReadAllLines(path);
                DateTime until = DateTime.MinValue;
                // Defaults to 4 when HOURS is missing or holds any value other than 4, 8 or 20.
                int hours = 4;
                string masterName = string.Empty;
                List<string> followerNames = new List<string>();
                Dictionary<string, AccountRiskProfile> profiles = new Dictionary<string, AccountRiskProfile>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] parts = line.Split('|');
                    if (parts.Length < 2) continue;
                    if (parts[0] == "UNTIL")
                    {
                        DateTime parsed;
                        // RoundtripKind keeps a stored UTC or offset marker; a value without one
                        // parses as Unspecified, and ToUniversalTime then treats it as local time.
                        if (DateTime.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out parsed)) until = parsed.ToUniversalTime();
                    }
                    else if (parts[0] == "HOURS")
                    {
                        int parsedHours;
                        // Only the three values that map to the reset combo entries are accepted,
                        // so index selection at the combo step always finds a match.
                        if (int.TryParse(parts[1], out parsedHours) && (parsedHours == 4 || parsedHours == 8 || parsedHours == 20)) hours = parsedHours;
                    }
                    else if (parts[0] == "MASTER") masterName = DecodeRiskStateValue(parts[1]);
                    else if (parts[0] == "FOLLOWER")
                    {
                        string followerName = DecodeRiskStateValue(parts[1]);
                        if (!string.IsNullOrEmpty(followerName)) followerNames.Add(followerName);
                    }
                    else if (parts[0] == "PROFILE" && parts.Length >= 7)
                    {
                        string name = DecodeRiskStateValue(parts[1]);
                        double dailyClosed, floating; int maxContracts;
                        // A record whose name is empty or whose numbers fail to parse is dropped
                        // without a log entry.
                        if (!string.IsNullOrEmpty(name) &&
                            double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dailyClosed) &&
                            double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out floating) &&
                            int.TryParse(parts[4], out maxContracts))
                        {
                            // FlattenAndBlock is always set to true on restore; with repeated
                            // names the last record wins, since the dictionary ignores case.
                            profiles[name] = new AccountRiskProfile
                            {
                                DailyClosedLoss = dailyClosed,
                                FloatingLoss = floating,
                                MaxContracts = maxContracts,
                                FlattenAndBlock = true,
                                Blocked = parts[6] == "1"
                            };
                        }
                    }
                }
                // With no deadline or a deadline already reached, the file is deleted and nothing
                // is restored, so a lock never outlives its reset time across a relaunch.
                if (until == DateTime.MinValue || DateTime.UtcNow >= until)
                {
                    DeletePersistentRiskState();
                    return;
                }
                riskAccepted = true;
                riskEnabled = true;
                riskLockUntilUtc = until;
                riskLockHours = hours;
                // Maps hours to combo index: 4 gives 0, 8 gives 1 and 20 gives 2.
                if (riskResetModeCombo != null) riskResetModeCombo.SelectedIndex = hours == 4 ? 0 : (hours == 8 ? 1 : 2);
                if (riskEnabledCheck != null) riskEnabledCheck.IsChecked = true;
                // Matched by name ignoring case among the currently loaded accounts; if none
                // matches, master stays null and event subscription below is skipped.
                master = availableAccounts.FirstOrDefault(a => a != null && string.Equals(a.Name, masterName, StringComparison.OrdinalIgnoreCase));
                if (masterCombo != null && master != null) masterCombo.SelectedItem = master;
                // Followers are rebuilt only from accounts that exist now; names with no matching
                // account are dropped without a log entry.
                followers.Clear();
                foreach (string followerName in followerNames)
                {
                    Account f = availableAccounts.FirstOrDefault(a => a != null && string.Equals(a.Name, followerName, StringComparison.OrdinalIgnoreCase));
                    if (f != null)
                    {
                        followers.Add(f);
                        CheckBox fCheck;
                        if (followerChecks.TryGetValue(f.Name, out fCheck)) fCheck.IsChecked = true;
                    }
                }
                // Replaces all in-memory profiles with the restored ones and writes them back into
                // the matching text boxes; "0.##" gives 150.5 as "150.5" and 200 as "200".
                accountRiskProfiles.Clear();
                foreach (KeyValuePair<string, AccountRiskProfile> item in profiles)
                {
                    accountRiskProfiles[item.Key] = item.Value;
                    TextBox box;
                    if (riskClosedBoxes.TryGetValue(item.Key, out box)) box.Text = item.Value.DailyClosedLoss.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    if (riskFloatingBoxes.TryGetValue(item.Key, out box)) box.Text = item.Value.FloatingLoss.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    if (riskMaxContractBoxes.TryGetValue(item.Key, out box)) box.Text = item.Value.MaxContracts.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (item.Value.Blocked) SetFollowerStatus(item.Key, "RISK BLOCK");
                }
                // The lock is applied while riskAccepted is already true, so the externalRiskView
                // override inside SetRiskConfigurationLocked cannot unlock it.
                SetRiskConfigurationLocked(true);
                if (master != null) EnsureAccountEventSubscriptions();
                TimeZoneInfo centralZone = GetRiskCentralTimeZone();
                // The deadline is kept in UTC and only converted to the central zone for display.
                DateTime untilCentral = TimeZoneInfo.ConvertTimeFromUtc(riskLockUntilUtc, centralZone);
                if (acceptRiskButton != null) { acceptRiskButton.Content = "RISK ACTIVO · BLOQUEADO"; acceptRiskButton.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74)); }
                if (riskLockStatusText != null) { riskLockStatusText.Text = "RISK ACTIVO HASTA " + untilCentral.ToString("HH:mm") + " CT"; riskLockStatusText.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74)); riskLockStatusText.FontSize = 13; }
                Log("RISK RESTAURADO DESDE DISCO | " + riskLockHours + " hs | hasta " + untilCentral.ToString("yyyy-MM-dd HH:mm") + " CT.");
            }
            catch (Exception ex)
            {
                // Any read or parse exception ends the restore here with a log entry and is not
                // rethrown.
                Log("RISK RESTORE ERROR | " + ex.Message);
            }
        }

        /// <summary>
        /// Reads master from the combo and followers from checked boxes, then validates in order:
        /// master present, master not blocked by another group, no follower blocked by another
        /// group, at least one follower, master not among followers. Master and followers are
        /// overwritten before validation, so a failed check leaves them holding the rejected
        /// selection. Ratios are snapshotted only on success.
        /// </summary>
        private bool CaptureSelectedRiskAccounts()
        {
            master = masterCombo == null ? null : masterCombo.SelectedItem as Account;
            followers.Clear();
            foreach (Account a in availableAccounts)
            {
                CheckBox cb;
                if (followerChecks.TryGetValue(a.Name, out cb) && cb.IsChecked == true) followers.Add(a);
            }
            if (master == null) { Log("ERROR RISK: seleccionar cuenta MASTER antes de ACEPTAR."); return false; }
            if (IsExternallyBlockedAccount(master.Name)) { Log("ERROR RISK: la cuenta MASTER " + master.Name + " está en RISK BLOCK por otro grupo."); return false; }
            Account externalFollower = followers.FirstOrDefault(f => f != null && IsExternallyBlockedAccount(f.Name));
            if (externalFollower != null) { Log("ERROR RISK: la cuenta " + externalFollower.Name + " está en RISK BLOCK por otro grupo y no puede agregarse."); return false; }
            if (followers.Count == 0) { Log("ERROR RISK: seleccionar al menos una cuenta FOLLOWER antes de ACEPTAR."); return false; }
            if (followers.Any(f => f == master)) { Log("ERROR RISK: MASTER no puede ser FOLLOWER."); return false; }
            SnapshotFollowerRatios();
            return true;
        }

        private void SetRiskConfigurationLocked(bool locked)
        {
            // A window showing another group's blocks stays editable until it accepts its own
            // risk; the blocked accounts are then disabled one by one further down.
            if (externalRiskView && !riskAccepted)
            {
                locked = false;
            }

            // Risk controls follow only the lock, while account and limit controls below are also
            // disabled while the copier is running.
            if (riskEnabledCheck != null) riskEnabledCheck.IsEnabled = !locked;
            if (riskResetModeCombo != null) riskResetModeCombo.IsEnabled = !locked;
            if (acceptRiskButton != null) acceptRiskButton.IsEnabled = !locked;

            if (masterCombo != null) masterCombo.IsEnabled = !locked && !running;
            foreach (CheckBox cb in followerChecks.Values) cb.IsEnabled = !locked && !running;
            foreach (ComboBox ratioCombo in followerRatioSelectors.Values) ratioCombo.IsEnabled = !locked && !running;
            // El modo de administración puede cambiarse con Copier OFF aunque el risk siga bloqueado.
            foreach (ComboBox managementCombo in followerManagementSelectors.Values) managementCombo.IsEnabled = !running;
            foreach (TextBox tb in riskClosedBoxes.Values) tb.IsEnabled = !locked && !running;
            foreach (TextBox tb in riskFloatingBoxes.Values) tb.IsEnabled = !locked && !running;
            foreach (TextBox tb in riskMaxContractBoxes.Values) tb.IsEnabled = !locked && !running;
            if (refreshButton != null) refreshButton.IsEnabled = !locked && !running;
            if (filterBox != null) filterBox.IsEnabled = !locked && !running;
            if (groupNameBox != null) groupNameBox.IsEnabled = !locked && !running;
            if (instrumentLabelBox != null) instrumentLabelBox.IsEnabled = !locked && !running;

            // Runs after the general loops so it overrides them: every externally blocked account
            // is unchecked, disabled and marked RISK BLOCK on each call, whatever the lock state.
            if (externalRiskView)
            {
                foreach (string accountName in externallyBlockedAccountNames)
                {
                    CheckBox cb;
                    if (followerChecks.TryGetValue(accountName, out cb)) { cb.IsChecked = false; cb.IsEnabled = false; }
                    ComboBox ratioCombo;
                    if (followerRatioSelectors.TryGetValue(accountName, out ratioCombo)) ratioCombo.IsEnabled = false;
                    ComboBox managementCombo;
                    if (followerManagementSelectors.TryGetValue(accountName, out managementCombo)) managementCombo.IsEnabled = false;
                    TextBox tb;
                    if (riskClosedBoxes.TryGetValue(accountName, out tb)) tb.IsEnabled = false;
                    if (riskFloatingBoxes.TryGetValue(accountName, out tb)) tb.IsEnabled = false;
                    if (riskMaxContractBoxes.TryGetValue(accountName, out tb)) tb.IsEnabled = false;
                    SetFollowerStatus(accountName, "RISK BLOCK");
                }
            }
        }

        /// <summary>
        /// The flag prevents adding the same handlers twice, which would make each event fire them
        /// twice. Only the master gets ExecutionUpdate; master and every follower share
        /// OnRiskAccountItemUpdate.
        /// </summary>
        private void EnsureAccountEventSubscriptions()
        {
            if (accountEventsSubscribed || master == null) return;
            master.OrderUpdate += OnMasterOrderUpdate;
            master.ExecutionUpdate += OnMasterExecutionUpdate;
            master.PositionUpdate += OnMasterPositionUpdate;
            master.AccountItemUpdate += OnRiskAccountItemUpdate;
            foreach (Account f in followers)
            {
                f.OrderUpdate += OnFollowerOrderUpdate;
                f.PositionUpdate += OnFollowerPositionUpdate;
                f.AccountItemUpdate += OnRiskAccountItemUpdate;
            }
            accountEventsSubscribed = true;
        }

        private void RemoveAccountEventSubscriptions()
        {
            // Removal walks the current master and followers, so it must run while they still hold
            // the accounts that were subscribed.
            if (!accountEventsSubscribed) return;
            if (master != null)
            {
                master.OrderUpdate -= OnMasterOrderUpdate;
                master.ExecutionUpdate -= OnMasterExecutionUpdate;
                master.PositionUpdate -= OnMasterPositionUpdate;
                master.AccountItemUpdate -= OnRiskAccountItemUpdate;
            }
            foreach (Account f in followers)
            {
                f.OrderUpdate -= OnFollowerOrderUpdate;
                f.PositionUpdate -= OnFollowerPositionUpdate;
                f.AccountItemUpdate -= OnRiskAccountItemUpdate;
            }
            accountEventsSubscribed = false;
        }

        private void AcceptRiskConfiguration()
        {
            // Acceptance happens once per lock period; only CheckRiskSessionReset clears
            // riskAccepted.
            if (riskAccepted) return;
            if (riskEnabledCheck == null || riskEnabledCheck.IsChecked != true)
            {
                Log("ERROR RISK: activar RISK MANAGER POR CUENTA antes de ACEPTAR.");
                return;
            }
            // The checks run in order: checkbox, reset hours, account selection, risk settings.
            // Any failure returns before ownership is claimed or any lock state is set.
            int selectedResetHours;
            if (!TryGetRiskResetHours(out selectedResetHours)) return;
            if (!CaptureSelectedRiskAccounts()) return;
            if (!LoadRiskSettings()) return;
            ClaimPersistentRiskOwner();
            // Accepting makes this window the owner, so the external-block view and its account
            // list are dropped.
            externalRiskView = false;
            externallyBlockedAccountNames.Clear();

            riskAccepted = true;
            riskLockHours = selectedResetHours;
            // The deadline is set before subscribing and locking so that it is in place when the
            // state is saved at the end.
            riskLockUntilUtc = CalculateNextRiskResetUtc(selectedResetHours);
            riskEnabled = true;
            EnsureAccountEventSubscriptions();
            SetRiskConfigurationLocked(true);

            TimeZoneInfo centralZone = GetRiskCentralTimeZone();
            DateTime untilCentral = TimeZoneInfo.ConvertTimeFromUtc(riskLockUntilUtc, centralZone);
            if (acceptRiskButton != null) { acceptRiskButton.Content = "RISK ACTIVO · BLOQUEADO"; acceptRiskButton.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74)); }
            if (riskLockStatusText != null)
            {
                riskLockStatusText.Text = "RISK ACTIVO HASTA " + untilCentral.ToString("HH:mm") + " CT";
                riskLockStatusText.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                riskLockStatusText.FontSize = 13;
            }
            // Saving comes last, after every field it may record has been set.
            SavePersistentRiskState();
            Log("RISK ACEPTADO Y BLOQUEADO por " + riskLockHours + " hs, hasta " + untilCentral.ToString("yyyy-MM-dd HH:mm") + " CT.");
        }

        /// <summary>
        /// Once the UTC deadline is reached, it clears acceptance, deletes the saved state, clears
        /// every profile's Blocked flag and unlocks the configuration. Limits and riskEnabled stay
        /// as they are.
        /// </summary>
        private void CheckRiskSessionReset()
        {
            // DateTime.MinValue stands for no deadline, so nothing resets in that case.
            if (!riskAccepted || riskLockUntilUtc == DateTime.MinValue) return;
            if (DateTime.UtcNow < riskLockUntilUtc) return;

            riskAccepted = false;
            riskLockUntilUtc = DateTime.MinValue;
            riskLockHours = 4;
            DeletePersistentRiskState();
            foreach (AccountRiskProfile p in accountRiskProfiles.Values) p.Blocked = false;
            if (acceptRiskButton != null) { acceptRiskButton.Content = "ACTIVAR Y BLOQUEAR RISK"; acceptRiskButton.Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)); }
            if (riskLockStatusText != null) { riskLockStatusText.Text = "RESET DISPONIBLE · CONFIGURABLE"; riskLockStatusText.Foreground = new SolidColorBrush(Color.FromRgb(86, 104, 136)); }
            SetRiskConfigurationLocked(false);
            // While the copier is running its handlers are still needed, so subscriptions are
            // kept; StopCopier removes them later once risk is no longer accepted.
            if (!running) RemoveAccountEventSubscriptions();
            Log("RISK RESET COMPLETADO. Configuración desbloqueada. Los otros grupos pueden pulsar ACTUALIZAR CUENTAS para liberar estas cuentas.");
        }

        // ============================================================
        // ENTRIES COPIADOS POR DELTA REAL DE POSICIÓN.
        // ============================================================

        private void SnapshotMasterPositionsForEntryMode()
        {
            // Maps each instrument's full name to the master's signed quantity. The map is cleared
            // first, so a null master leaves it empty.
            masterPositionSnapshot.Clear();
            if (master == null) return;
            try
            {
                // The positions collection is locked while it is enumerated; an exception is only
                // logged and leaves a partial snapshot.
                lock (master.Positions)
                {
                    foreach (Position p in master.Positions)
                    {
                        if (p != null && p.Instrument != null) masterPositionSnapshot[p.Instrument.FullName] = SignedQty(p);
                    }
                }
            }
            catch (Exception ex) { LogThreadSafe("ENTRY SNAPSHOT WARN | " + ex.Message); }
        }

        private bool IsAccountBlockedByRisk(Account account)
        {
            // Returns false when risk is off, the account is null or it has no profile; only a
            // profile with Blocked set gives true.
            if (!riskEnabled || account == null) return false;
            AccountRiskProfile p;
            return accountRiskProfiles.TryGetValue(account.Name, out p) && p != null && p.Blocked;
        }

        private void SubmitPositionDeltaEntry(Account follower, Instrument instrument, OrderAction action, int masterDeltaQty)
        {
            // Only positive master deltas are copied; the caller passes the direction through
            // action.
            if (follower == null || instrument == null || masterDeltaQty <= 0) return;

            int ratio = GetFollowerRatio(follower);
            // checked makes an overflow throw OverflowException; this line sits outside the try
            // block, so the exception reaches the caller. Example: delta 2 at ratio 3 gives 6; a
            // ratio of zero or less ends the call at the next line.
            int followerDeltaQty = checked(masterDeltaQty * ratio);
            if (followerDeltaQty <= 0) return;

            Position existing = FindPosition(follower, instrument);
            int currentFollowerSigned = SignedQty(existing);
            bool buyAction = action == OrderAction.Buy || action == OrderAction.BuyToCover;
            bool sellAction = action == OrderAction.Sell || action == OrderAction.SellShort;
            // An entry never reduces or reverses a follower: a follower long 2 that gets a Sell or
            // SellShort is skipped, as is a short follower that gets a Buy or BuyToCover.
            if ((currentFollowerSigned > 0 && sellAction) || (currentFollowerSigned < 0 && buyAction))
            {
                LogThreadSafe("ENTRY DELTA SKIP OPPOSITE | " + follower.Name + " | current=" + currentFollowerSigned + " | requested=" + followerDeltaQty);
                return;
            }

            AccountRiskProfile p;
            if (riskEnabled && accountRiskProfiles.TryGetValue(follower.Name, out p) && p != null)
            {
                if (p.Blocked)
                {
                    SetFollowerStatus(follower.Name, "RISK BLOCK");
                    LogThreadSafe("ENTRY DELTA RISK BLOCK | " + follower.Name);
                    return;
                }
                if (p.MaxContracts > 0)
                {
                    // The limit applies to the absolute size after the fill. Example: long 3 plus
                    // a buy of 6 with MaxContracts 8 projects 9, so the whole entry is refused and
                    // nothing partial is sent. MaxContracts of 0 or less means no limit.
                    int projected = Math.Abs(currentFollowerSigned) + followerDeltaQty;
                    if (projected > p.MaxContracts)
                    {
                        SetFollowerStatus(follower.Name, "MAX CTOS");
                        LogThreadSafe("ENTRY DELTA MAX REJECT | " + follower.Name + " | current=" + Math.Abs(currentFollowerSigned) + " | requested=" + followerDeltaQty + " | projected=" + projected + " | límite=" + p.MaxContracts + " | entrada NO enviada");
                        return;
                    }
                }
            }

            string deltaEntryName = NaturalReplicaName(null, "Entry");
            try
            {
                // A Market, Day order with no limit or stop price, sized at the follower quantity.
                Order replica = follower.CreateOrder(instrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                    followerDeltaQty, 0, 0, string.Empty, deltaEntryName, Globals.MaxDate, null);
                if (replica == null) return;
                // The order is registered as copier-owned before Submit, so it is already tracked
                // when submission begins.
                TrackCopierOwnedOrder(replica);
                follower.Submit(new[] { replica });
                LogThreadSafe("ENTRY POSITION DELTA SENT | " + follower.Name + " | " + instrument.FullName + " | " + action + " | masterDelta=" + masterDeltaQty + " | ratio=" + ratio + " | followerQty=" + followerDeltaQty);
            }
            catch (Exception ex) { LogThreadSafe("ENTRY POSITION DELTA ERROR | " + follower.Name + " | " + ex.Message); }
        }

        // ============================================================
        // ARMADO / OFF
        // ============================================================
        private void StartCopier()
        {
            if (running) return;
            // Selection is captured again here; failed checks only log and return while running is
            // still false.
            master = masterCombo.SelectedItem as Account;
            followers.Clear();
            foreach (Account a in availableAccounts)
            {
                CheckBox cb;
                if (followerChecks.TryGetValue(a.Name, out cb) && cb.IsChecked == true) followers.Add(a);
            }

            if (master == null) { Log("ERROR: seleccionar cuenta MASTER."); return; }
            if (followers.Count == 0) { Log("ERROR: seleccionar al menos una cuenta FOLLOWER."); return; }
            if (followers.Any(f => f == master)) { Log("ERROR: MASTER no puede ser FOLLOWER."); return; }
            SnapshotFollowerRatios();
            SnapshotFollowerManagementModes();

            // With the risk checkbox on, a prior acceptance is required; otherwise
            // LoadRiskSettings decides, and a false return aborts the start.
            if (riskEnabledCheck != null && riskEnabledCheck.IsChecked == true)
            {
                if (!riskAccepted) { Log("ERROR RISK: primero presionar ACEPTAR RIESGO."); return; }
                riskEnabled = true;
            }
            else if (!LoadRiskSettings()) return;

            string groupName = string.IsNullOrWhiteSpace(groupNameBox.Text) ? "Grupo" : groupNameBox.Text.Trim();
            string instrumentLabel = string.IsNullOrWhiteSpace(instrumentLabelBox.Text) ? "SIN ETIQUETA" : instrumentLabelBox.Text.Trim();
            Caption = "FT-Copy&RiskManager · " + groupName + " · " + instrumentLabel + " · ON";
            // Per-run order maps, master key tracking and the sequence counter start empty. Each
            // follower gets fresh maps keyed by account name before running is set and events are
            // subscribed.
            orderMap.Clear();
            logicalOrderMap.Clear();
            observedMasterExecutionKeys.Clear();
            masterOrderKeys.Clear();
            knownMasterProtectiveOrderRefs.Clear();
            knownMasterProtectiveLogicalKeys.Clear();
            masterKeySequence = 0;
            SnapshotMasterPositionsForEntryMode();
            foreach (Account f in followers)
            {
                orderMap[f.Name] = new Dictionary<string, Order>();
                logicalOrderMap[f.Name] = new Dictionary<string, Order>();
            }
            running = true;
            EnsureAccountEventSubscriptions();
            // Reconciliation runs after subscription, with the per-run maps already rebuilt.
            ReconcileExistingProtectionAfterRestart();

            startButton.IsEnabled = false;
            stopButton.IsEnabled = true;
            refreshButton.IsEnabled = false;
            masterCombo.IsEnabled = false;
            if (followersScroll != null) followersScroll.IsEnabled = true;
            foreach (CheckBox cb in followerChecks.Values) cb.IsEnabled = false;
            foreach (ComboBox ratioCombo in followerRatioSelectors.Values) ratioCombo.IsEnabled = false;
            // Durante la corrida no se cambia la ruta de una cuenta seleccionada; detener el copier para reasignarla.
            foreach (ComboBox managementCombo in followerManagementSelectors.Values) managementCombo.IsEnabled = false;
            foreach (TextBox tb in riskClosedBoxes.Values) tb.IsEnabled = false;
            foreach (TextBox tb in riskFloatingBoxes.Values) tb.IsEnabled = false;
            foreach (TextBox tb in riskMaxContractBoxes.Values) tb.IsEnabled = false;
            if (filterBox != null) filterBox.IsEnabled = false;
            if (groupNameBox != null) groupNameBox.IsEnabled = false;
            if (instrumentLabelBox != null) instrumentLabelBox.IsEnabled = false;
            if (riskEnabledCheck != null) riskEnabledCheck.IsEnabled = false;

            statusText.Text = "Estado: ARMADO";
            if (copierStateText != null) copierStateText.Text = "ACTIVADO";
            if (copierStateBadge != null) copierStateBadge.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            // The status shows each follower's ratio, for example "ARMADA x2".
            foreach (Account f in followers) SetFollowerStatus(f.Name, "ARMADA x" + GetFollowerRatio(f));
            Log("ARMADO. GRUPO=" + groupName + " | INSTRUMENTO=" + instrumentLabel + " | MASTER=" + master.Name + " | FOLLOWERS=" + string.Join(", ", followers.Select(f => f.Name + " x" + GetFollowerRatio(f) + " [" + GetFollowerManagementLabel(f) + "]")));
            Log("Reverse Guard ACTIVO. Nunca se permite que una sola orden de réplica cruce FLAT.");
            // The safety check only logs opposite positions and does not block arming.
            InitialSafetyCheck();
        }

        private void StopCopier(string reason)
        {
            running = false;
            // While risk is accepted and enabled, account subscriptions stay in place so
            // OnRiskAccountItemUpdate keeps getting updates with the copier off.
            if (!riskAccepted || !riskEnabled) RemoveAccountEventSubscriptions();
            foreach (Account f in followers) SetFollowerStatus(f.Name, "DETENIDA");
            // No conservar multiplicadores ni modos de la corrida anterior.
            activeFollowerRatios.Clear();
            activeFollowerManagementModes.Clear();
            startButton.IsEnabled = true;
            stopButton.IsEnabled = false;
            if (followersScroll != null) followersScroll.IsEnabled = true;
            foreach (ComboBox managementCombo in followerManagementSelectors.Values) managementCombo.IsEnabled = true;
            // Re-applies the lock now that running is false, which re-enables the account controls
            // when risk is not accepted.
            SetRiskConfigurationLocked(riskAccepted);
            string groupName = groupNameBox == null || string.IsNullOrWhiteSpace(groupNameBox.Text) ? "Grupo" : groupNameBox.Text.Trim();
            string instrumentLabel = instrumentLabelBox == null || string.IsNullOrWhiteSpace(instrumentLabelBox.Text) ? "SIN ETIQUETA" : instrumentLabelBox.Text.Trim();
            Caption = "FT-Copy&RiskManager · " + groupName + " · " + instrumentLabel + " · OFF";
            statusText.Text = riskAccepted ? "Estado: COPIER OFF · RISK ACTIVO" : "Estado: DETENIDO";
            if (copierStateText != null) copierStateText.Text = riskAccepted ? "COPIER OFF · RISK ON" : "DESACTIVADO";
            if (copierStateBadge != null) copierStateBadge.Background = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            Log(reason);
        }

        private void InitialSafetyCheck()
        {
            // Iterates a ToList copy of the master positions. A warning is logged only when both
            // sides are non-flat and on opposite sides, and a follower with no position is
            // skipped.
            foreach (Account f in followers)
            {
                foreach (Position mp in master.Positions.ToList())
                {
                    Position fp = FindPosition(f, mp.Instrument);
                    if (fp == null) continue;
                    if (mp.MarketPosition != MarketPosition.Flat && fp.MarketPosition != MarketPosition.Flat && mp.MarketPosition != fp.MarketPosition)
                        Log("BLOQUEO SEGURIDAD: " + f.Name + " tiene posición opuesta al MASTER en " + mp.Instrument.FullName + ". Corregir manualmente antes de operar.");
                }
            }
        }

        /// <summary>
        /// A master order counts as protective when its side would reduce the current master
        /// position, such as a sell while long or a buy while short. Example: master long 2 and a
        /// Sell gives true; master short and a SellShort gives false; a flat master always gives
        /// false. Quantity and order type are not considered.
        /// </summary>
        private bool IsMasterProtectiveOrder(Order order)
        {
            if (master == null || order == null || order.Instrument == null) return false;
            int masterQty = SignedQty(FindPosition(master, order.Instrument));
            if (masterQty == 0) return false;
            bool sellAction = order.OrderAction == OrderAction.Sell || order.OrderAction == OrderAction.SellShort;
            bool buyAction = order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover;
            return (masterQty > 0 && sellAction) || (masterQty < 0 && buyAction);
        }
    }
}
