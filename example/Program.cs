// Stand-in for the host's part, used only to try the add-on outside NinjaTrader: a connection in
// state Connected with three simulated accounts, the add-on set to its defaults, and the Control
// Center, whose New menu then opens the add-on's window.
using System;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace FTCopyRiskManagerExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Connection connection = new Connection { Status = ConnectionStatus.Connected };
            connection.Accounts.Add(new Account { Name = "Sim101" });
            connection.Accounts.Add(new Account { Name = "Sim102" });
            connection.Accounts.Add(new Account { Name = "Sim103" });
            Connection.Connections.Add(connection);

            new FTCopyRiskManager().SetState(State.SetDefaults);
            new Application().Run(new ControlCenter());
        }
    }
}
