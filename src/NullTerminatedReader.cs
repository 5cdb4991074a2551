/*
 * Assembles characters into lines separated by NUL characters, keeps every finished line in Log
 * and raises LineAddedHandler for each line as it completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ActiveRoute
{
    internal class NullTerminatedReader
    {
        private StringBuilder sb = new StringBuilder();
        private List<string> log = new List<string>();

        public List<string> Log
        {
            get { return log; }
        }

        public event EventHandler<LineAddedEventArgs> LineAddedHandler;

        internal void Add(int c)
        {
            if (c == -1)
            {
                return;
            }
            // A NUL ends the current line even when it is empty, so two NULs in a row record an
            // empty string; the buffer is cleared only after the event is raised.
            if (c == '\x0')
            {
                var line = sb.ToString();
                log.Add(line);
                OnLineAdded(line);
                sb.Clear();
            }
            else
            {
                sb.Append((char)c);
            }
        }

        internal void Flush(string p)
        {
            if (p == null)
            {
                return;
            }

            foreach (char c in p)
            {
                this.Add(c);
            }
            // Text left without a closing NUL is ended here, so Flush("ab") logs "ab"; a null
            // argument does nothing.
            if (sb.Length > 0)
            {
                this.Add('\x0');
            }
        }

        private void OnLineAdded(string line)
        {
            // Copying the delegate first keeps a concurrent unsubscribe from nulling it between
            // the check and the call.
            var handler = LineAddedHandler;
            if (handler != null)
            {
                handler(this, new LineAddedEventArgs { Line = line });
            }
        }
    }
}
