// Stand-in for the licensing library's obfuscated UDP helper (je) and NTP client (mq), not in the tree:
// neither opens a socket or sends anything. A licence server is never reached, so every message is
// refused, and no time server answers, so License.Now falls back to local time.
namespace Cylarel.Licensing
{
	using System;

	public sealed class je
	{
		internal je(string asAddress, int aiPort) { }

		/// <summary>Sends a message to the licence server: refused, nothing is sent.</summary>
		internal bool bpm(string asAddress, int aiPort, string asMessage) { return false; }

		/// <summary>Closes the socket: there is none.</summary>
		internal void bpp() { }
	}

	internal sealed class mq
	{
		internal mq(string asTimeServer) { }

		/// <summary>Queries the time server: none is contacted.</summary>
		internal void cga() { throw new NotSupportedException("No time server is contacted."); }

		internal DateTime dig() { throw new NotSupportedException("No time server is contacted."); }
	}
}
