namespace jalroVex.jrcs
{
    using System.Net.Sockets;

    /// <summary>
    /// Class to add timeout capability to sockets and to translate socket exceptions
    /// </summary>
    class JSocketStream : NetworkStream
    {
	protected Socket			sock;	/* socket used for this connection */
	protected int				timeout;	/* read timeout */

	/// <summary>
	///		Class constructor
	/// </summary>
	/// <param name="sock"></param>
	/// <param name="timeout"></param>
	public JSocketStream(Socket sock, int timeout) : base(sock)
	{
		// The socket is made non-blocking so that every wait happens in Poll below, and the read
		// and write timeouts govern it.
		sock.Blocking = false;
		this.sock = sock;
		this.timeout = timeout;
	}

	public override bool CanSeek
	{
		get
		{
			return false;
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!sock.Connected) {
			throw new JException(JErrorConstants.JE_CONN_NOT_ACTIVE);
		}
		
		try {
			bool timedout = false;

			while (true) {
				if (sock.Available > 0) {
					//	This hack is here to circumvent a bug in Mono (at least in 0.21) in which one byte is lost every 1024 bytes.

					if (count % 1024 == 0) {
						count--;
					}
					int available = sock.Receive(buffer, offset, count, SocketFlags.None);
					return available;
				}
				// Poll reported the socket readable but nothing is available, as happens once the
				// peer has closed; this is returned as 0 bytes, the end of stream.
				if (timedout) {
					return 0;
				}
				timedout = true;
				// Only the low 24 bits of timeout count, taken as seconds and turned into
				// microseconds for Poll (5 becomes 5,000,000, at most Int32.MaxValue); a negative
				// timeout waits without limit.
				if (!sock.Poll((timeout < 0) ? -1 : (int)System.Math.Min((timeout & 0xffffff) * 1000000L, int.MaxValue), SelectMode.SelectRead)) {
					break;
				}
			}
		} catch (SocketException) {
			throw new JException(JErrorConstants.JE_CONN_CLOSED_BY_HOST);
		}
		// Reached only when Poll ran out of time before any data arrived.
		throw new JException(JErrorConstants.JE_REQUEST_TIMED_OUT);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (!sock.Connected) {
			throw new JException(JErrorConstants.JE_CONN_NOT_ACTIVE);
		}
		
		int n = 0;

		try {
			//	This line is a hack in response to a bug in mono (at least in version 0.21) which incorrectly
			//	resets the state of the socket (it always returns 0 from the .Available property directly after 
			//	the first time this property is used in this mode. The workaround is to call the property before
			//	proceeding. Go figure!

			sock.Available.ToString();

			do {
				if (sock.Poll((timeout < 0) ? -1 : (int)System.Math.Min((timeout & 0xffffff) * 1000000L, int.MaxValue), SelectMode.SelectWrite)) {
					int available = sock.Send(buffer, offset + n, count - n, SocketFlags.None);
					n += available;
				} else {
					throw new JException(JErrorConstants.JE_REQUEST_TIMED_OUT);
				}
			} while (n < count);
		} catch (SocketException) {
			throw new JException(JErrorConstants.JE_CONN_CLOSED_BY_HOST);
		}
	}

	public int Timeout
	{
		set
		{
			timeout = value;
		}
	}
    }
}
