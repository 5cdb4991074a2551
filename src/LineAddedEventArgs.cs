/*
 * Event data carrying the text of one completed line.
 */
using System;

namespace ActiveRoute
{
    internal class LineAddedEventArgs : EventArgs
    {
        public string Line { get; set; }
    }
}
