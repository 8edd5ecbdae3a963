/*
 * Pairs an automatic jump-list destination with a timestamp in an immutable holder whose two
 * properties are set only by its constructor.
 */
using System;

using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        public AutomaticDestination AutomaticDestination { get; }
        public DateTime Timestamp { get; }

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            AutomaticDestination = automaticDestination;
            Timestamp = timestamp;
        }
    }
}
