// Stand-in for the NinjaTrader 8 API, used only to build the add-on here: the platform's window
// base class, its menu item, and a Control Center that holds only the New menu.
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Gui.Tools
{
    public class NTWindow : Window
    {
        public NTWindow()
        {
            // As the platform does, every add-on hears of each window that opens or closes.
            Loaded += delegate { AddOnBase.RaiseWindowCreated(this); };
            Closed += delegate { AddOnBase.RaiseWindowDestroyed(this); };
        }

        public string Caption
        {
            get { return Title; }
            set { Title = value; }
        }

        public DependencyObject FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }

    public class NTMenuItem : MenuItem { }
}

namespace NinjaTrader.Gui
{
    public class ControlCenter : NTWindow
    {
        public ControlCenter()
        {
            Caption = "Control Center";
            Width = 480;
            Height = 240;
            Menu menu = new Menu();
            menu.Items.Add(new NTMenuItem { Header = "New", Name = "ControlCenterMenuItemNew" });
            DockPanel panel = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(menu, Dock.Top);
            panel.Children.Add(menu);
            Content = panel;
        }
    }
}
