/*
 * Lists the accounts on live connections as selectable master and follower rows, and keeps each
 * row's tick, ratio, management mode and typed limits across rebuilds by saving them under the
 * account name. When a run starts, the snapshot methods copy the ratio and mode of every entry in
 * followers into the active dictionaries, and the getters read those copies rather than the
 * controls. Status text is set from any thread through the dispatcher, with colors picked by
 * prefix. Risk lock state is written to a pipe-separated file under the user data folder, with
 * Base64-encoded names. Another window can read that file to disable accounts that still have a
 * valid lock.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using Brushes = System.Windows.Media.Brushes;
using TextBox = System.Windows.Controls.TextBox;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class FTCopyRiskManagerWindow : NTWindow
    {
        /// <summary>
        /// Rebuilds availableAccounts from live connections, fills the master combo, then
        /// re-renders the follower rows. It does nothing while running is set, so neither the
        /// account list nor the rows change during a run.
        /// </summary>
        private void RefreshAccounts()
        {
            if (running) return;
            availableAccounts.Clear();
            // Holds the lock on the shared connection collection while enumerating it and its
            // accounts.
            lock (Connection.Connections)
            {
                foreach (Connection conn in Connection.Connections)
                {
                    // Null and not-connected connections are skipped, so accounts of a dropped
                    // connection vanish from the list on the next refresh.
                    if (conn == null || conn.Status != ConnectionStatus.Connected) continue;
                    // An account reachable through two connections is added once, and the
                    // duplicate test is an exact, case-sensitive name match, unlike the sort
                    // below.
                    foreach (Account a in conn.Accounts)
                        if (a != null && !availableAccounts.Any(x=>x.Name==a.Name)) availableAccounts.Add(a);
                }
            }
            // Orders names ignoring case, so "acc2" sorts before "ACC3".
            availableAccounts.Sort((a,b)=>String.Compare(a.Name,b.Name,StringComparison.OrdinalIgnoreCase));
            masterCombo.Items.Clear();
            // Externally blocked accounts are left out of the master choices only; they stay in
            // availableAccounts and still get a disabled follower row.
            foreach (Account a in availableAccounts)
            {
                if (a == null) continue;
                if (externalRiskView && IsExternallyBlockedAccount(a.Name)) continue;
                masterCombo.Items.Add(a);
            }
            // The combo holds Account objects and shows their Name property.
            masterCombo.DisplayMemberPath = "Name";
            RenderFollowerRows();
            Log("Cuentas conectadas detectadas: " + availableAccounts.Count);
            foreach (Account a in availableAccounts) Log("  CONNECTED ACCOUNT: " + a.Name);
        }

        /// <summary>
        /// Rebuilds the whole follower panel, one card per account that passes the filter, and
        /// registers each row's controls in the per-name dictionaries that the snapshot and status
        /// methods later read.
        /// </summary>
        private void RenderFollowerRows()
        {
            // Returns before the panel exists, leaving the saved state and dictionaries untouched.
            if (followerRowsPanel == null) return;
            // Row state is captured by account name, case-insensitively, before the controls are
            // cleared, so a rebuild keeps the user's ticks, ratios, modes and typed limits. The
            // dictionaries are fields, so rows hidden by the filter keep their last state.
            foreach (KeyValuePair<string,TextBox> kv in riskClosedBoxes) oldRiskClosed[kv.Key]=kv.Value.Text;
            foreach (KeyValuePair<string,TextBox> kv in riskFloatingBoxes) oldRiskFloating[kv.Key]=kv.Value.Text;
            foreach (KeyValuePair<string,TextBox> kv in riskMaxContractBoxes) oldRiskMaxContracts[kv.Key]=kv.Value.Text;
            // A null tick state is saved as unchecked.
            foreach (KeyValuePair<string,CheckBox> kv in followerChecks) oldChecked[kv.Key]=(kv.Value.IsChecked ?? false);
            foreach (KeyValuePair<string,ComboBox> kv in followerRatioSelectors)
            {
                // A selector with no integer selected is saved as ratio 1.
                int ratio = 1;
                if (kv.Value.SelectedItem is int) ratio = (int)kv.Value.SelectedItem;
                oldRatios[kv.Key]=ratio;
            }
            // No selection (index -1) is saved as 0, so it restores as "Independiente".
            foreach(KeyValuePair<string,ComboBox> kv in followerManagementSelectors) oldManagementModes[kv.Key]=kv.Value==null?0:Math.Max(0,kv.Value.SelectedIndex);
            // Clearing every registry here means only rows drawn in this pass can be found later.
            // For an account hidden by the filter, SetFollowerStatus does nothing and the
            // snapshots fall back to ratio 1 and Independent.
            followerChecks.Clear();
            followerRatioSelectors.Clear();
            followerManagementSelectors.Clear();
            followerStatusLabels.Clear();
            followerStatusBadges.Clear();
            riskClosedBoxes.Clear();
            riskFloatingBoxes.Clear();
            riskMaxContractBoxes.Clear();
            followerRowsPanel.Children.Clear();
            string filter = (filterBox==null ? String.Empty : (filterBox.Text ?? String.Empty)).Trim();
            foreach (Account a in availableAccounts)
            {
                // Filters by case-insensitive substring, so "sim" matches "Sim101"; an empty or
                // blank filter shows every account.
                if (!String.IsNullOrEmpty(filter) && a.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Declared before assignment so the highlight delegate can capture the checkbox
                // and the card.
                CheckBox enabled;
                Border rowCard;
                Action refreshRowHighlight;

                rowCard = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Margin = new Thickness(0, 2, 0, 2),
                    Padding = new Thickness(4, 4, 4, 4)
                };

                Grid row = new Grid { MinHeight = 38 };

                // Columnas: activo, cuenta, ratio, gestión, cerrada, flotante, contratos, estado
                // Mantiene los controles de riesgo visibles dentro del ancho horizontal del NTWindow.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });

                // A restored tick is kept; accounts with no saved state start unchecked.
                enabled = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    IsChecked = (oldChecked.ContainsKey(a.Name) && oldChecked[a.Name])
                };

                // Repaints the card from the tick: light blue fill and a 2-pixel blue border when
                // active, white with a 1-pixel grey border otherwise.
                refreshRowHighlight = delegate
                {
                    bool active = enabled.IsChecked ?? false;

                    rowCard.Background = active
                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 242, 254))
                        : Brushes.White;

                    rowCard.BorderBrush = active
                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233))
                        : new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));

                    rowCard.BorderThickness = active
                        ? new Thickness(2)
                        : new Thickness(1);
                };

                enabled.Checked += delegate { refreshRowHighlight(); };
                enabled.Unchecked += delegate { refreshRowHighlight(); };
                // Without this first call, a row restored as checked would stay white until the
                // user toggled it.
                refreshRowHighlight();

                TextBlock name = new TextBlock
                {
                    Text = a.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0),
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 35, 58))
                };

                ComboBox ratio = new ComboBox
                {
                    MinHeight = 24,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Multiplicador de contratos"
                };

                // Choices are the integers 1 to 20, stored boxed, so setting SelectedItem to a
                // saved int selects the matching entry by value.
                for (int i = 1; i <= 20; i++)
                    ratio.Items.Add(i);

                int savedRatio = oldRatios.ContainsKey(a.Name) ? oldRatios[a.Name] : 1;
                ratio.SelectedItem = savedRatio;

                ComboBox management = new ComboBox
                {
                    MinHeight = 26,
                    Margin = new Thickness(4, 2, 4, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Independiente: conserva gestión propia. Seguir protección MASTER: replica cambios de Stop/Target, BE y trailing; no replica el cierre final de MASTER."
                };
                management.Items.Add("Independiente");
                management.Items.Add("Seguir protección MASTER");
                // New accounts default to index 1, "Seguir protección MASTER". A saved index is
                // clamped to 0–1, so a stored 5 becomes 1.
                management.SelectedIndex = oldManagementModes.ContainsKey(a.Name) ? Math.Min(1, Math.Max(0, oldManagementModes[a.Name])) : 1;

                // Limit text is restored exactly as typed, with no parsing here. Accounts with no
                // saved text start at "0".
                TextBox dailyClosedLimit = new TextBox
                {
                    Text = oldRiskClosed.ContainsKey(a.Name) ? oldRiskClosed[a.Name] : "0",
                    MinHeight = 24,
                    Margin = new Thickness(4, 2, 4, 2),
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 35, 58)),
                    ToolTip = "Pérdida diaria cerrada máxima en USD. 0 = desactivado."
                };

                TextBox floatingLossLimit = new TextBox
                {
                    Text = oldRiskFloating.ContainsKey(a.Name) ? oldRiskFloating[a.Name] : "0",
                    MinHeight = 24,
                    Margin = new Thickness(4, 2, 4, 2),
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 35, 58)),
                    ToolTip = "Pérdida flotante máxima en USD. 0 = desactivado."
                };

                TextBox maxContractsLimit = new TextBox
                {
                    Text = oldRiskMaxContracts.ContainsKey(a.Name) ? oldRiskMaxContracts[a.Name] : "0",
                    MinHeight = 24,
                    Margin = new Thickness(4, 2, 4, 2),
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 35, 58)),
                    ToolTip = "Máximo de contratos absolutos. 0 = desactivado."
                };

                // Every row starts as "DETENIDA" in neutral grey until SetFollowerStatus restyles
                // it.
                TextBlock statusText = new TextBlock
                {
                    Text = "DETENIDA",
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = FontWeights.Bold,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105))
                };

                Border statusBadge = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(6, 2, 4, 2),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Child = statusText
                };

                // Applies only when externalRiskView is set and the account is in the externally
                // blocked set. Every input is disabled and the badge uses the same red as the
                // "RISK BLOCK" branch of SetFollowerStatus.
                if (externalRiskView && IsExternallyBlockedAccount(a.Name))
                {
                    // Unticking a restored checked row raises Unchecked, which repaints the card
                    // as inactive before the opacity is lowered.
                    enabled.IsChecked = false;
                    enabled.IsEnabled = false;

                    ratio.IsEnabled = false;
                    management.IsEnabled = false;
                    dailyClosedLimit.IsEnabled = false;
                    floatingLossLimit.IsEnabled = false;
                    maxContractsLimit.IsEnabled = false;

                    statusText.Text = "RISK BLOCK";
                    statusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));

                    statusBadge.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242));
                    statusBadge.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));

                    rowCard.Opacity = 0.72;
                    rowCard.ToolTip = "Cuenta bloqueada por Risk Manager en otro grupo hasta su reset.";
                }

                // Column indexes follow the order of the eight column definitions above.
                Grid.SetColumn(enabled, 0);
                Grid.SetColumn(name, 1);
                Grid.SetColumn(ratio, 2);
                Grid.SetColumn(management, 3);
                Grid.SetColumn(dailyClosedLimit, 4);
                Grid.SetColumn(floatingLossLimit, 5);
                Grid.SetColumn(maxContractsLimit, 6);
                Grid.SetColumn(statusBadge, 7);

                row.Children.Add(enabled);
                row.Children.Add(name);
                row.Children.Add(ratio);
                row.Children.Add(management);
                row.Children.Add(dailyClosedLimit);
                row.Children.Add(floatingLossLimit);
                row.Children.Add(maxContractsLimit);
                row.Children.Add(statusBadge);

                rowCard.Child = row;
                followerRowsPanel.Children.Add(rowCard);

                // Registers the row under the account name used by every later lookup; an account
                // rendered twice in one pass would keep only its last row.
                followerChecks[a.Name] = enabled;
                followerRatioSelectors[a.Name] = ratio;
                followerManagementSelectors[a.Name] = management;

                riskClosedBoxes[a.Name] = dailyClosedLimit;
                riskFloatingBoxes[a.Name] = floatingLossLimit;
                riskMaxContractBoxes[a.Name] = maxContractsLimit;

                followerStatusLabels[a.Name] = statusText;
                followerStatusBadges[a.Name] = statusBadge;
            }
        }

        /// <summary>
        /// Returns the ratio frozen by SnapshotFollowerRatios, or 1 for a null follower, a missing
        /// entry or a non-positive value. For example, a follower absent from the snapshot copies
        /// at 1x.
        /// </summary>
        private int GetFollowerRatio(Account follower)
        {
            if (follower == null) return 1;
            int ratio;
            if (activeFollowerRatios.TryGetValue(follower.Name, out ratio) && ratio>0) return ratio;
            return 1;
        }

        /// <summary>
        /// Copies the selected ratio of each entry in followers into activeFollowerRatios. A
        /// missing row, a null selector or no selection gives 1. GetFollowerRatio reads these
        /// copies, not the combo boxes.
        /// </summary>
        private void SnapshotFollowerRatios()
        {
            activeFollowerRatios.Clear();
            foreach (Account f in followers)
            {
                int ratio = 1;
                ComboBox selector;
                if (followerRatioSelectors.TryGetValue(f.Name, out selector) && selector != null && selector.SelectedItem is int) ratio = Math.Max(1,(int)selector.SelectedItem);
                activeFollowerRatios[f.Name]=ratio;
            }
        }

        /// <summary>
        /// Maps each follower's selector to a mode: only index 1 gives FollowMasterProtection.
        /// Anything else, including a row absent because of the filter, gives Independent, even
        /// though new rows display index 1.
        /// </summary>
        private void SnapshotFollowerManagementModes()
        {
            activeFollowerManagementModes.Clear();
            foreach(Account f in followers)
            {
                FollowerManagementMode mode = FollowerManagementMode.Independent;
                ComboBox selector;
                if(followerManagementSelectors.TryGetValue(f.Name,out selector) && selector != null && selector.SelectedIndex == 1) mode = FollowerManagementMode.FollowMasterProtection;
                activeFollowerManagementModes[f.Name]=mode;
            }
        }

        /// <summary>
        /// A null follower or one missing from the snapshot is treated as Independent.
        /// </summary>
        private FollowerManagementMode GetFollowerManagementMode(Account follower)
        {
            if(follower == null) return FollowerManagementMode.Independent;
            FollowerManagementMode mode;
            if(activeFollowerManagementModes.TryGetValue(follower.Name,out mode)) return mode;
            return FollowerManagementMode.Independent;
        }

        private bool FollowerUsesMasterProtection(Account follower)
        {
            return GetFollowerManagementMode(follower) == FollowerManagementMode.FollowMasterProtection;
        }

        /// <summary>
        /// Returns the same strings as the management combo items, derived from the snapshot mode.
        /// </summary>
        private string GetFollowerManagementLabel(Account follower)
        {
            if(!FollowerUsesMasterProtection(follower)) return "Independiente";
            return "Seguir protección MASTER";
        }

        /// <summary>
        /// Sets a row's status text and recolors it from the text's prefix. It may be called from
        /// any thread, and an unknown or empty name has no effect.
        /// </summary>
        private void SetFollowerStatus(string accountName,string text)
        {
            if (String.IsNullOrEmpty(accountName)) return;
            Action act = delegate
            {
                TextBlock label;
                followerStatusLabels.TryGetValue(accountName,out label);
                Border badge;
                followerStatusBadges.TryGetValue(accountName,out badge);
                // No label means the account has no row in the current rendering; a missing badge
                // only skips the background and border colors.
                if (label == null) return;

                label.Text = text;

                System.Windows.Media.Color foreground = System.Windows.Media.Color.FromRgb(71, 85, 105);
                System.Windows.Media.Color background = System.Windows.Media.Color.FromRgb(241, 245, 249);
                System.Windows.Media.Color border = System.Windows.Media.Color.FromRgb(203, 213, 225);

                // Prefixes are matched case-insensitively: "SYNC 3" is green, "DESYNC 2/3",
                // "REJECT…" and "RISK BLOCK" are red, "ARMADA" is blue, "PROT MASTER" is purple,
                // "INDEPENDIENTE" is light blue, and anything else, such as "DETENIDA", keeps the
                // grey defaults.
                if (text.StartsWith("SYNC", StringComparison.OrdinalIgnoreCase))
                {
                    foreground = System.Windows.Media.Color.FromRgb(21,128,61);
                    background = System.Windows.Media.Color.FromRgb(240,253,244);
                    border = System.Windows.Media.Color.FromRgb(134,239,172);
                }
                else if (text.StartsWith("DESYNC", StringComparison.OrdinalIgnoreCase) ||
                         text.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase) ||
                         text.StartsWith("RISK BLOCK", StringComparison.OrdinalIgnoreCase))
                {
                    foreground = System.Windows.Media.Color.FromRgb(185, 28, 28);
                    background = System.Windows.Media.Color.FromRgb(254, 242, 242);
                    border = System.Windows.Media.Color.FromRgb(252, 165, 165);
                }
                else if (text.StartsWith("ARMADA", StringComparison.OrdinalIgnoreCase))
                {
                    foreground = System.Windows.Media.Color.FromRgb(29, 78, 216);
                    background = System.Windows.Media.Color.FromRgb(239, 246, 255);
                    border = System.Windows.Media.Color.FromRgb(147,197,253);
                }
                else if (text.StartsWith("PROT MASTER", StringComparison.OrdinalIgnoreCase))
                {
                    foreground = System.Windows.Media.Color.FromRgb(126,34,206);
                    background = System.Windows.Media.Color.FromRgb(250,245,255);
                    border = System.Windows.Media.Color.FromRgb(216,180,254);
                }
                else if (text.StartsWith("INDEPENDIENTE", StringComparison.OrdinalIgnoreCase))
                {
                    foreground = System.Windows.Media.Color.FromRgb(3,105,161);
                    background = System.Windows.Media.Color.FromRgb(240,249,255);
                    border = System.Windows.Media.Color.FromRgb(125,211,252);
                }

                label.Foreground = new SolidColorBrush(foreground);

                if (badge != null)
                {
                    badge.Background = new SolidColorBrush(background);
                    badge.BorderBrush = new SolidColorBrush(border);
                }
            };
            // Runs at once on the UI thread; from another thread it is queued without waiting, so
            // the label changes after the caller returns.
            if (Dispatcher.CheckAccess()) act(); else Dispatcher.BeginInvoke(act);
        }

        /// <summary>
        /// Compares the follower's quantity with the master's quantity times the follower's frozen
        /// ratio, using SignedQty of each account's position in the instrument. For example, mq 2
        /// with ratio 3 expects 6: fq 6 shows "SYNC 6" and fq 4 shows "DESYNC 4/6". It does nothing
        /// unless running, with a master and a non-null follower and instrument.
        /// </summary>
        private void UpdateFollowerSyncStatus(Account follower,Instrument instrument)
        {
            if (!running || follower==null || instrument==null || master==null) return;
            int ratio=GetFollowerRatio(follower);
            Position mp=FindPosition(master,instrument);
            Position fp=FindPosition(follower,instrument);
            int mq=SignedQty(mp), fq=SignedQty(fp), expected=mq*ratio;
            if (fq==expected) SetFollowerStatus(follower.Name,"SYNC "+fq);
            else SetFollowerStatus(follower.Name,"DESYNC "+fq+"/"+expected);
        }

        /// <summary>
        /// Resolves the Windows time zone id "Central Standard Time". If the lookup throws, it
        /// falls back to the machine's local zone.
        /// </summary>
        private TimeZoneInfo GetRiskCentralTimeZone()
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time"); }
            catch { return TimeZoneInfo.Local; }
        }

        /// <summary>
        /// Maps the reset combo index to hours: 0 or a missing combo gives 4, 1 gives 8 and 2 gives
        /// 20. Any other index, including -1 for no selection, logs an error and returns false with
        /// hours left at 4.
        /// </summary>
        private bool TryGetRiskResetHours(out int hours)
        {
            hours = 4;
            int mode = riskResetModeCombo==null ? 0 : riskResetModeCombo.SelectedIndex;
            if (mode==0) hours=4;
            else if (mode==1) hours=8;
            else if (mode==2) hours=20;
            else { Log("ERROR RISK: modalidad de reset inválida."); return false; }
            return true;
        }

        /// <summary>
        /// The reset time is now plus the given hours in UTC, not aligned to a clock time; 8 hours
        /// requested at 14:00 UTC gives 22:00 UTC.
        /// </summary>
        private DateTime CalculateNextRiskResetUtc(int hours)
        {
            return DateTime.UtcNow.AddHours(hours);
        }

        /// <summary>
        /// Every window reading or writing the risk lock uses this same fixed file under the user
        /// data folder.
        /// </summary>
        private string GetRiskStateFilePath()
        {
            string dir=Path.Combine(NinjaTrader.Core.Globals.UserDataDir,"FT-CopyRiskManager");
            return Path.Combine(dir,"risk-lock-v1.dat");
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes keeps a '|' or line break inside a name from splitting the
        /// line format; null is encoded as an empty string.
        /// </summary>
        private string EncodeRiskStateValue(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? String.Empty));
        }

        /// <summary>
        /// Text that is not valid Base64 decodes to an empty string instead of throwing, and
        /// callers skip empty names.
        /// </summary>
        private string DecodeRiskStateValue(string value)
        {
            try
            {
                byte[] bytes=Convert.FromBase64String(value ?? String.Empty);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return String.Empty; }
        }

        /// <summary>
        /// Does nothing unless riskAccepted is set. Off the UI thread, the save is queued on the
        /// dispatcher, so SavePersistentRiskState runs on the UI thread when called through this
        /// method.
        /// </summary>
        private void PersistRiskStateThreadSafe()
        {
            if (!riskAccepted) return;

            if (Dispatcher.CheckAccess()) SavePersistentRiskState();
            else Dispatcher.BeginInvoke(new Action(delegate
            {
                SavePersistentRiskState();
            }));
        }

        /// <summary>
        /// Writes one VERSION line, one UNTIL line, one HOURS line and one MASTER line, then a
        /// FOLLOWER line per non-null follower and a PROFILE line per non-null risk profile.
        /// PROFILE fields are encoded name, closed loss, floating loss, max contracts, a constant 1
        /// and the blocked flag at index 6. It skips writing until a lock end time is set.
        /// </summary>
        private void SavePersistentRiskState()
        {
            if (!riskAccepted || riskLockUntilUtc == DateTime.MinValue) return;
            try
            {
                string filePath=GetRiskStateFilePath();
                string directory=Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                List<string> lines=new List<string>();
                lines.Add("VERSION|1");
                // Writes the round-trip "o" format with invariant culture, which the loader parses
                // with RoundtripKind to recover the same instant.
                lines.Add("UNTIL|"+riskLockUntilUtc.ToString("o",System.Globalization.CultureInfo.InvariantCulture));
                lines.Add("HOURS|"+riskLockHours.ToString(System.Globalization.CultureInfo.InvariantCulture));
                lines.Add("MASTER|"+EncodeRiskStateValue(master==null ? String.Empty : master.Name));

                foreach (Account follower in followers)
                {
                    if (follower != null) lines.Add("FOLLOWER|"+EncodeRiskStateValue(follower.Name));
                }

                foreach (KeyValuePair<string,AccountRiskProfile> kv in accountRiskProfiles)
                {
                    AccountRiskProfile ar=kv.Value;
                    if (ar == null) continue;
                    lines.Add(
                        "PROFILE|"+
                        EncodeRiskStateValue(kv.Key)+"|"+
                        ar.DailyClosedLoss.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"|"+
                        ar.FloatingLoss.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"|"+
                        ar.MaxContracts.ToString(System.Globalization.CultureInfo.InvariantCulture)+"|1|"+
                        (ar.Blocked ? "1" : "0"));
                }

                // The full content goes to a .tmp file first and is then moved over the old file,
                // so a failed write leaves the previous file in place.
                string tempPath=filePath+".tmp";
                File.WriteAllLines(tempPath,lines.ToArray());
                if (File.Exists(filePath)) File.Delete(filePath);
                File.Move(tempPath,filePath);
            }
            catch (Exception ex) { Log("RISK PERSISTENCIA WARN | "+ex.Message); }
        }

        /// <summary>
        /// Removes both the state file and any leftover temp file; failures are logged, not thrown.
        /// </summary>
        private void DeletePersistentRiskState()
        {
            try
            {
                string filePath=GetRiskStateFilePath();
                if (File.Exists(filePath)) File.Delete(filePath);
                string tempPath=filePath+".tmp";
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch (Exception ex) { Log("RISK PERSISTENCIA DELETE WARN | "+ex.Message); }
        }

        /// <summary>
        /// Test-and-set under the lock: the first caller gets true and sets the flag, and every
        /// caller after that gets false while the flag stays set.
        /// </summary>
        private bool TryClaimPersistentRiskOwner()
        {
            lock (persistentRiskOwnerSync)
            {
                if (persistentRiskOwnerClaimed) return false;
                persistentRiskOwnerClaimed = true;
                return true;
            }
        }

        private void ClaimPersistentRiskOwner()
        {
            // Sets the flag without checking it, under the same lock as
            // TryClaimPersistentRiskOwner.
            lock (persistentRiskOwnerSync) persistentRiskOwnerClaimed=true;
        }

        /// <summary>
        /// Reads the lock file in two passes: first the UNTIL time, then the PROFILE lines flagged
        /// as blocked. It then refreshes the account rows and marks those accounts.
        /// externalRiskView stays set even when the file is missing or expired, which leaves the
        /// blocked set empty.
        /// </summary>
        private void LoadExternalBlockedAccountsOnly()
        {
            // No se heredan el timer, followers ni cuentas activas.
            // Solo se leen cuentas con hard lock activo para bloquearlas
            // dentro de un grupo nuevo.
            externallyBlockedAccountNames.Clear();
            externalRiskView=true;

            string filePath=GetRiskStateFilePath();
            if (!File.Exists(filePath)) return;

            try
            {
                // The whole file is read once, and both passes scan the same lines.
                string[] lines=File.ReadAllLines(filePath);

                DateTime until=DateTime.MinValue;

                foreach (string line in lines)
                {
                    if (String.IsNullOrWhiteSpace(line)) continue;

                    string[] p=line.Split('|');

                    // If several UNTIL lines parse, the last one wins.
                    if (p.Length>=2 && p[0]=="UNTIL")
                    {
                        DateTime parsed;
                        if (DateTime.TryParse(p[1],System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out parsed))
                        {
                            // Normalized to UTC so it can be compared with DateTime.UtcNow below.
                            until=parsed.ToUniversalTime();
                        }
                    }
                }

                // No se copia nada activo.
                // Solo se marcan cuentas con hard lock vigente.
                if (until == DateTime.MinValue || DateTime.UtcNow >= until)
                    return;

                foreach (string line in lines)
                {
                    if (String.IsNullOrWhiteSpace(line)) continue;

                    string[] p=line.Split('|');

                    // Field 6 is the blocked flag written by SavePersistentRiskState, and the
                    // length check skips short or malformed lines.
                    if (p.Length>=7 && p[0]=="PROFILE" && p[6]=="1")
                    {
                        string accountName=DecodeRiskStateValue(p[1]);
                        if (!String.IsNullOrEmpty(accountName)) externallyBlockedAccountNames.Add(accountName);
                    }
                }

                // Runs after the set is filled so the master combo and rows exclude or disable
                // these accounts. RefreshAccounts returns early while running is set, so the rows
                // would then stay as they were.
                RefreshAccounts();

                // Only accounts that have a rendered row show the badge; other names are ignored
                // by SetFollowerStatus.
                foreach (string accountName in externallyBlockedAccountNames)
                    SetFollowerStatus(accountName,"RISK BLOCK");

                Log("MULTI-GRUPO | "+externallyBlockedAccountNames.Count+" cuenta(s) con hard lock heredadas. El grupo actual permanece libre.");
            }
            catch(Exception ex)
            {
                Log("RISK EXTERNAL LOCK WARN | "+ex.Message);
            }
        }

        /// <summary>
        /// A null or empty name is never blocked; otherwise the name must be in the set filled by
        /// LoadExternalBlockedAccountsOnly.
        /// </summary>
        private bool IsExternallyBlockedAccount(string accountName)
        {
            return !String.IsNullOrEmpty(accountName) && externallyBlockedAccountNames.Contains(accountName);
        }
    }
}
