/*
 * Carries four values, a capture string with a JCapture and a return string with a JSelectList,
 * set once by the internal constructor and exposed only through read-only properties.
 */
using System;

namespace jalroVex.jrcs
{
	public class JExecuteResults
	{
		private String capturing;
		private String returning;
		private JSelectList returnList;
		private JCapture captureObj;
	
		public String CaptureString { get { return capturing; } }
		
		public JCapture Capture { get { return captureObj; } }
		
		public String ReturnString { get { return returning; } }
		
		public JSelectList ReturnList { get { return returnList; } }
		
		internal JExecuteResults(String capturing, JCapture captureObj, String returning, JSelectList returnList)
		{
			this.capturing = capturing;
			this.captureObj = captureObj;
			this.returning = returning;
			this.returnList = returnList;
		}
	}
}
