/*
 * Holds the state of a copy-trading and risk-control window and sets it up. Fields keyed by
 * account name track each follower row's controls, ratio, management mode and risk limits. Other
 * fields track orders by object identity. The constructor builds the UI, loads the accounts and
 * restores the saved risk state, in that order. It then starts a 15-second timer that checks for a
 * risk session reset. The header logo is decoded from an embedded image string. The generic
 * comparer below lets order sets and maps match by object identity.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class FTCopyRiskManagerWindow : NTWindow
    {
		/// <summary>
		/// Decodes FatLogoBase64 into a frozen bitmap inside a fixed 145x62 Image. If decoding or
		/// loading throws, the catch returns an empty Image of the same size, so the header layout
		/// never changes.
		/// </summary>
		private Image CreateFatLogo()
		{
			try
			{
				// Malformed Base64 throws FormatException here, and the catch below handles it
				// like any other failure.
				var bytes = Convert.FromBase64String(FatLogoBase64);
				var bmp = new System.Windows.Media.Imaging.BitmapImage();

				using (var ms = new MemoryStream(bytes))
				{
					bmp.BeginInit();
					// OnLoad makes EndInit read every byte at once. Without it the bitmap would
					// read lazily from the MemoryStream after the using block had disposed it.
					bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
					bmp.StreamSource = ms;
					bmp.EndInit();
					// A frozen bitmap is read-only and can be used from threads other than the one
					// that built it.
					bmp.Freeze();
				}

				// Uniform stretch scales the bitmap to fit inside 145x62 while keeping its aspect
				// ratio.
				return new Image
				{
					Source = bmp,
					Width = 145,
					Height = 62,
					Stretch = System.Windows.Media.Stretch.Uniform,
					VerticalAlignment = VerticalAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Left
				};
			}
			catch
			{
				// This Image has no Source, so it draws nothing but still takes up the same space
				// in the layout.
				return new Image
				{
					Width = 145,
					Height = 62
				};
			}
		}

		private readonly HashSet<string> externallyBlockedAccountNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// These row maps use OrdinalIgnoreCase keys, so "Sim101" and "sim101" share one entry and
		/// one set of controls.
		/// </summary>
		private readonly Dictionary<string, System.Windows.Controls.CheckBox> followerChecks = new Dictionary<string, System.Windows.Controls.CheckBox>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, System.Windows.Controls.ComboBox> followerRatioSelectors = new Dictionary<string, System.Windows.Controls.ComboBox>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, System.Windows.Controls.ComboBox> followerManagementSelectors = new Dictionary<string, System.Windows.Controls.ComboBox>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, FollowerManagementMode> activeFollowerManagementModes = new Dictionary<string, FollowerManagementMode>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, System.Windows.Controls.TextBlock> followerStatusLabels = new Dictionary<string, System.Windows.Controls.TextBlock>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, System.Windows.Controls.Border> followerStatusBadges = new Dictionary<string, System.Windows.Controls.Border>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, int> activeFollowerRatios = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		// Last row state by account name, kept across RenderFollowerRows calls.
		private readonly Dictionary<string,bool> oldChecked = new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// These snapshots are keyed the same way as the row maps, so a row rebuilt for a name in
		/// any casing finds its earlier state.
		/// </summary>
		private readonly Dictionary<string,int> oldRatios = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string,string> oldRiskClosed = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string,string> oldRiskFloating = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string,string> oldRiskMaxContracts = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string,int> oldManagementModes = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The lock length defaults to 4 hours.
		/// </summary>
		private int riskLockHours = 4;
		/// <summary>
		/// DateTime.MinValue is earlier than any real UTC time, so a check for a lock still running
		/// is false until a real time is stored here.
		/// </summary>
		private DateTime riskLockUntilUtc = DateTime.MinValue;
		private readonly Dictionary<string, int> masterPositionSnapshot = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, AccountRiskProfile> accountRiskProfiles = new Dictionary<string, AccountRiskProfile>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, System.Windows.Controls.TextBox> riskClosedBoxes = new Dictionary<string, System.Windows.Controls.TextBox>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, System.Windows.Controls.TextBox> riskFloatingBoxes = new Dictionary<string, System.Windows.Controls.TextBox>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, System.Windows.Controls.TextBox> riskMaxContractBoxes = new Dictionary<string, System.Windows.Controls.TextBox>(StringComparer.OrdinalIgnoreCase);
		private readonly List<Account> followers = new List<Account>();
        private readonly List<Account> availableAccounts = new List<Account>();
        /// <summary>
        /// The outer key uses the default string comparer, so unlike the account maps above its
        /// lookups are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Order>> orderMap = new Dictionary<string, Dictionary<string, Order>>();
		private readonly Dictionary<string, Dictionary<string, Order>> logicalOrderMap =
			new Dictionary<string, Dictionary<string, Order>>();
		/// <summary>
		/// With FTRiskReferenceComparer, an Order is only found in this set if it is the same
		/// object that was added, whatever Equals the Order type defines.
		/// </summary>
		private readonly System.Collections.Generic.HashSet<Order> knownMasterProtectiveOrderRefs = new HashSet<Order>(new FTRiskReferenceComparer<Order>());
		private readonly HashSet<string> knownMasterProtectiveLogicalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> observedMasterExecutionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Maps each master Order object, by identity, to its key string.
		/// </summary>
		private readonly Dictionary<Order, string> masterOrderKeys = new Dictionary<Order, string>(new FTRiskReferenceComparer<Order>());
		private readonly object copierOwnedOrderRefsSync = new object();
		/// <summary>
		/// Each of these two order sets has its own lock object declared just before it, separate
		/// from the general sync object.
		/// </summary>
		private readonly HashSet<Order> copierOwnedOrderRefs = new HashSet<Order>(new FTRiskReferenceComparer<Order>());
		private readonly object followerProtectiveOrderRefsSync = new object();
		private readonly HashSet<Order> followerProtectiveOrderRefs = new HashSet<Order>(new FTRiskReferenceComparer<Order>());
        private readonly object sync = new object();
		private System.Windows.Controls.Button newGroupButton;
		private System.Windows.Controls.Button refreshButton;
		private System.Windows.Controls.Button startButton;
		private System.Windows.Controls.Button stopButton;
		private System.Windows.Controls.Button acceptRiskButton;
		private System.Windows.Controls.TextBlock copierStateText;
		private System.Windows.Controls.TextBlock riskLockStatusText;
		private System.Windows.Controls.TextBlock statusText;
		private System.Windows.Controls.Border copierStateBadge;
		private System.Windows.Controls.TextBox groupNameBox;
		private System.Windows.Controls.TextBox instrumentLabelBox;
		private System.Windows.Controls.TextBox filterBox;
		private System.Windows.Controls.TextBox logBox;
		private System.Windows.Controls.ComboBox masterCombo;
		private System.Windows.Controls.ComboBox riskResetModeCombo;
		private System.Windows.Controls.CheckBox riskEnabledCheck;
		private System.Windows.Controls.StackPanel followerRowsPanel;
		private System.Windows.Controls.ScrollViewer followersScroll;
		private Account master;
		private bool running;
		private bool riskEnabled;
		private bool riskAccepted;
		private bool externalRiskView;
		private bool accountEventsSubscribed;
		/// <summary>
		/// Counter behind the "M000001" master order keys.
		/// </summary>
		private int masterKeySequence;
		private System.Windows.Threading.DispatcherTimer riskResetTimer;
		/// <summary>
		/// Shared by every window and guarded by persistentRiskOwnerSync: only the first window
		/// restores the saved risk lock, and each later group only loads the accounts it blocked.
		/// </summary>
		private static bool persistentRiskOwnerClaimed;
		/// <summary>
		/// Blank placeholder for the header logo: a 1x1 transparent PNG.
		/// </summary>
		private const string FatLogoBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

        /// <summary>
        /// The UI is built and assigned to Content first, then the account list is refreshed, then
        /// the saved risk state is restored. The timer is created and started last.
        /// </summary>
        public FTCopyRiskManagerWindow()
        {
            Caption = "ObneLin · FT-Copy&RiskManager v1.0.3";
            Width = 1180;
            Height = 760;
            Content = BuildUi();
            RefreshAccounts();
            RestorePersistentRiskState();

            riskResetTimer = new System.Windows.Threading.DispatcherTimer();
            riskResetTimer.Interval = TimeSpan.FromSeconds(15);
            // The DispatcherTimer raises Tick on the dispatcher of the thread that created it, so
            // CheckRiskSessionReset runs there. The first tick comes 15 seconds after Start.
            riskResetTimer.Tick += (s, e) => { CheckRiskSessionReset(); };
            riskResetTimer.Start();
        }
    }

    /// <summary>
    /// Compares by reference identity, so two distinct objects never collide even if they compare
    /// equal.
    /// </summary>
    public sealed class FTRiskReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        /// <summary>
        /// Two different Order objects never compare equal, even if an Equals override would say
        /// they do. Two nulls are equal.
        /// </summary>
        public bool Equals(T x, T y)
        {
            return ReferenceEquals(x, y);
        }

        /// <summary>
        /// The hash comes from object identity and ignores any GetHashCode override, which keeps it
        /// consistent with ReferenceEquals. For null it returns 0.
        /// </summary>
        public int GetHashCode(T obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
