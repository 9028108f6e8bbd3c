// Stand-in for the NinjaTrader 8 API, used only to build the add-on here: the platform's globals,
// its output window, and the namespaces that the add-on's using lines name.
using System;
using System.IO;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly DateTime MaxDate = DateTime.MaxValue;
        public static readonly string UserDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");
    }
}

namespace NinjaTrader.Code
{
    public static class Output
    {
        public static void Process(string message, NinjaTrader.NinjaScript.PrintTo printTo)
        {
            Console.WriteLine(message);
        }
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum PrintTo { OutputTab1 }
}

// Named by the add-on's using lines and otherwise unused: one empty type each makes them exist.
namespace NinjaTrader.Core.FloatingPoint
{
    public static class FloatingPointNamespace { }
}

namespace NinjaTrader.Data
{
    public static class DataNamespace { }
}

namespace NinjaTrader.Input
{
    public static class InputNamespace { }
}
