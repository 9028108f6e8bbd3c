#region Using declarations
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
#endregion

//This namespace holds Add ons in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Starts the add-on: adds its entry to the Control Center's New menu, which opens a
    /// FTCopyRiskManagerWindow, and removes it when the Control Center closes.
    /// </summary>
    public class FTCopyRiskManager : AddOnBase
    {
        private NTMenuItem menuItem;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "FTCopyRiskManager";
                Description = "Copier de cuentas MASTER a FOLLOWERS con Risk Manager por cuenta.";
            }
        }

        protected override void OnWindowCreated(Window window)
        {
            ControlCenter controlCenter = window as ControlCenter;
            if (controlCenter == null) return;
            NTMenuItem newMenu = controlCenter.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (newMenu == null) return;
            menuItem = new NTMenuItem { Header = "FT-Copy&RiskManager" };
            menuItem.Click += OnMenuItemClick;
            newMenu.Items.Add(menuItem);
        }

        protected override void OnWindowDestroyed(Window window)
        {
            ControlCenter controlCenter = window as ControlCenter;
            if (controlCenter == null || menuItem == null) return;
            NTMenuItem newMenu = controlCenter.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (newMenu != null && newMenu.Items.Contains(menuItem)) newMenu.Items.Remove(menuItem);
            menuItem.Click -= OnMenuItemClick;
            menuItem = null;
        }

        // Each click opens a new window, as the window's own "+ NUEVO GRUPO" button does.
        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            new FTCopyRiskManagerWindow().Show();
        }
    }
}
