/*
 * Lets an XML reader take each reply from a socket as its own document: reading stops right after
 * a closing jcml tag and reports end of input until Reset is called, while any characters after
 * the tag stay buffered for the next reply.
 */
namespace jalroVex.jrcs
{
	using System.IO;

	/// <summary>
	///		Stream reader that reports end of input after each closing jcml tag.
	/// </summary>
	class JCMLStreamReader : StreamReader
	{
		internal JCMLStreamReader(Stream stream) : base(stream)
		{
		}

		/// <summary>
		/// Refills the private buffer only when it is used up; the match state carries over between
		/// calls, so a tag split across two reads is still found.
		/// </summary>
		public override int Read(char [] buffer, int index, int count)
		{
			if (fakeEOF) {
				return 0;
			}
			
			if (limit - this.index == 0) {
				limit = base.Read(this.buffer, 0, this.buffer.Length);
				this.index = 0;
			}
			
			if (limit - this.index == 0) {
				return 0;
			}
			
			int c = 0;
			
			while (this.index < limit && c < count) {
				char ch = this.buffer[this.index++];
				
				switch (readerState) {
					case ReaderState.Initial :
						if (ch == '<') {
							readerState = ReaderState.LT;
						}
						break;
					
					case ReaderState.LT :
						readerState = (ch == '/')? ReaderState.Slash : ReaderState.Initial;
						break;
					
					case ReaderState.Slash :
						readerState = (ch == 'j')? ReaderState.J : ReaderState.Initial;
						break;
					
					case ReaderState.J :
						readerState = (ch == 'c')? ReaderState.C : ReaderState.Initial;
						break;
					
					case ReaderState.C :
						readerState = (ch == 'm')? ReaderState.M : ReaderState.Initial;
						break;
					
					case ReaderState.M :
						readerState = (ch == 'l')? ReaderState.L : ReaderState.Initial;
						break;
					
					// After </jcml, characters are passed over until the next '>'.
					case ReaderState.L :
						if (ch == '>') {
							fakeEOF = true;
							readerState = ReaderState.Initial;
						}
						break;
				}
				buffer[index + c++] = ch;
				if (fakeEOF) {
					break;
				}
			}
			return c;
		}

		/// <summary>
		/// Does not close the underlying stream.
		/// </summary>
		public override void Close()
		{
			Reset();
		}

		public void Reset()
		{
			fakeEOF = false;
		}

		internal enum ReaderState
		{
			Initial = 0,
			LT,
			Slash,
			J,
			C,
			M,
			L,
			GT
		}

		private char[]				buffer = new char[4096];
		private int					index;
		private int					limit;
		private ReaderState		readerState;
		private bool				fakeEOF;
	}
}
