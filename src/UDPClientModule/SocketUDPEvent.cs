/*
 * Holds a named event whose comma-separated data is split into pack. Null data gives an empty
 * pack, "a,b" gives two entries, and ToString joins them back with commas.
 */
using System;

namespace UDPClientModule
{
    public class SocketUDPEvent
    {
        private static readonly char[] Delimiter = new char[] { ',' };

        public string name { get; set; }
        public string[] pack { get; set; }

        public SocketUDPEvent(string name) : this(name, null)
        {
        }

        public SocketUDPEvent(string name, string data)
        {
            this.name = name;

            this.pack = data != null ? data.Split(Delimiter) : new string[0];
        }


        public override string ToString()
        {
            return string.Format("[SocketIOEvent: name={0}, data={1}]", name, string.Join(",", pack));
        }
    }
}
