/*
 * Holds the durations of the initialization, routing and finalization phases, and reports their
 * sum as the total time.
 */
using System;

namespace ActiveRoute
{
    internal class AutoRouterTimings
    {
        public TimeSpan InitializationTime { get; set; }
        public TimeSpan RoutingTime { get; set; }
        public TimeSpan FinalizationTime { get; set; }
        public TimeSpan TotalTime
        {
            get { return InitializationTime + RoutingTime + FinalizationTime; }
        }
    }
}
