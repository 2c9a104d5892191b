using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dazzle.Logger;

namespace Dazzle.Model
{
    /// <summary>
    /// The names of the properties that one change touched, gathered before PropertyChanged is
    /// raised for each of them.
    /// </summary>
    public struct PropertyChangeBlock
    {
        private List<string> names;

        public IEnumerable<string> Names
        {
            get { return names ?? Enumerable.Empty<string>(); }
        }

        public void Add(string name)
        {
            if (names == null)
                names = new List<string>();
            if (!names.Contains(name))
                names.Add(name);
        }

        /// <summary>Traces an assertion when the owner has no public property of that name.</summary>
        internal static void CheckName(object owner, string name)
        {
            if (!owner.GetType().GetProperties().Any(p => p.Name == name))
                Tracer.Misc.AssertFailed("No property " + name + " on " + owner.GetType().Name);
        }

        internal void Raise(object owner, PropertyChangedEventHandler handler)
        {
            if (handler != null)
            {
                foreach (string name in Names)
                    handler(owner, new PropertyChangedEventArgs(name));
            }
        }
    }

    public static class SubscriptionStateUtils
    {
        /// <summary>Subscribed, or asked to be.</summary>
        public static bool IsLogicallySubscribed(SubscriptionState s)
        {
            return (s & (SubscriptionState.Subscribed | SubscriptionState.SubscriptionRequested)) != 0;
        }

        public static bool LocallyInstalled(SubscriptionState s)
        {
            return (s & SubscriptionState.LocallyInstalled) != 0;
        }
    }

    public static class ObrotroOnlinePromptModeParser
    {
        /// <summary>The first value that names a mode, ignoring case; values that do not are traced.</summary>
        public static ObrotroOnlinePromptMode? ParseFromDescriptionFieldProperty(IEnumerable<string> values, Tracer tracer)
        {
            foreach (string value in values)
            {
                ObrotroOnlinePromptMode mode;
                if (System.Enum.TryParse(value, true, out mode) && System.Enum.IsDefined(typeof(ObrotroOnlinePromptMode), mode))
                    return mode;
                tracer.Trace("Ignoring ObrotroOnlinePromptMode value {0}", value);
            }
            return null;
        }
    }
}
