/*
 * Pairs a sent request with its response list, and through Age measures the time elapsed since the
 * object was built, using UTC.
 */
using System;
using System.Net.Sockets;

namespace Brivato.EKKR
{
    class executed_command
    {
        public readonly string request;
        public readonly ResponseMessageList response;
        DateTime timestamp = DateTime.UtcNow;

        public executed_command(string request, ResponseMessageList response)
        {
            this.request = request;
            this.response = response;
        }

        public TimeSpan Age { get { return DateTime.UtcNow - timestamp; } }
    }
}
