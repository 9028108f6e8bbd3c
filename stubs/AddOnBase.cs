// Stand-in for the NinjaTrader 8 API, used only to build the add-on here: the base class through
// which the platform starts an add-on and tells it of each window that opens or closes.
using System.Collections.Generic;
using System.Windows;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults }

    public abstract class AddOnBase
    {
        private static readonly List<AddOnBase> addOns = new List<AddOnBase>();

        protected AddOnBase()
        {
            lock (addOns) addOns.Add(this);
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }

        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }

        internal static void RaiseWindowCreated(Window window)
        {
            foreach (AddOnBase addOn in Snapshot()) addOn.OnWindowCreated(window);
        }

        internal static void RaiseWindowDestroyed(Window window)
        {
            foreach (AddOnBase addOn in Snapshot()) addOn.OnWindowDestroyed(window);
        }

        private static AddOnBase[] Snapshot()
        {
            lock (addOns) return addOns.ToArray();
        }
    }
}
