/*
 * Renders a client request as a UTF-8 jcml XML document: a header typed req or termin, obj and cmd
 * elements for requests only, then one data element per parameter. A set Encoder overrides each
 * parameter's own encoding.
 */
using System;
using System.Text;

namespace jalroVex.jrcs
{
	internal sealed class JRequest:JMessage
	{
		private string func;
		private JRequestType type;
		private int handle;
		private JEncoder encoder;
		/// <summary>
		/// Indexed by casting a JEncoding value, so this order must match that enum's values;
		/// ET_ENCRYPTED picks the entry used whenever an encoder is set.
		/// </summary>
		private static string[] encTypes = {"esc","base64","enc"};

		internal JRequest(JRequestType type, string func, int handle):base()
		{
			this.func = func;
			this.type = type;
			this.handle = handle;
		}

		public JRequestType GetRequestType() 
		{
			return type;
		}
		public string GetFunction() 
		{
			return func;
		}
		public int GetHandle()
		{
			return handle;
		}
		public override string ToString() 
		{
			StringBuilder str = new StringBuilder();
			str.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
			str.Append("<jcml src=\"client\" type=\"");
			// Any type other than RQT_REQUEST is written as termin.
			str.Append(type == JRequestType.RQT_REQUEST? "req" : "termin");
			str.Append("\">\n");
			// Only a request names the target object and command; terminal input carries only data
			// elements.
			if (type == JRequestType.RQT_REQUEST) 
			{
				// objref
				str.Append("\t<obj>");
				str.Append(handle);
				str.Append("</obj>\n");
				// funcref
				str.Append("\t<cmd>");
				str.Append(func);
				str.Append("</cmd>\n");
			}

			for(int i=0; i < GetParmCount(); i ++)
			{
				JParm parm = this[i];
				String encStr = "";
				if(encoder != null)
				{
					encStr = encTypes[(int)JEncoding.ET_ENCRYPTED];    
				}
				else
				{
					encStr = encTypes[(int)parm.Encoding];    
				}
				str.Append("\t<data enc=\"");
				str.Append(encStr);
				str.Append("\">");
				
				if(encoder != null)
				{
					// Set before parm.ToString so the parameter renders through this encoder; the
					// assignment stays on the parameter afterwards.
					parm.Encoder = encoder;
				}
				str.Append(parm.ToString());
				str.Append("</data>\n");
			}
			str.Append("</jcml>");
			return str.ToString();
		}

        internal JEncoder Encoder
        {
            get {return encoder;}
            set {encoder = value;}
        }
	}
}
