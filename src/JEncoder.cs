using System;

namespace jalroVex.jrcs
{

	/// <summary>
	/// Abstract class to encode/decode data sent between JCML and the client.
	/// </summary>
	internal abstract class JEncoder
	{
		/// <summary>
		/// Decodes the data in "src" 
		/// </summary>
		/// <param name="src">has to be non null. But can have 0 length.</param>
		public abstract byte[] Decode(System.String src);
		/// <summary>
		/// Encodes the data in "src".
		/// </summary>
		/// <param name="src">has to be non null. But can have 0 length.</param>
		public abstract System.String Encode(byte[] src);

		/// <summary>
		/// The constructor is internal, so only types in this assembly can derive from the class.
		/// </summary>
		internal JEncoder()
		{
		}
	}
}
