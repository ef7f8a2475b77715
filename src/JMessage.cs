/*
 * Holds an ordered list of JParm parameters; GetElementAt and the indexer cast the stored entries
 * back to JParm.
 */
using System.Collections;
namespace jalroVex.jrcs
{
	internal class JMessage
	{
		private ArrayList parmVector = new ArrayList();

		internal JMessage()
		{
		}
		public int GetParmCount() 
		{
			return parmVector.Count;
		}

		public void AddParm(JParm parm) 
		{
			parmVector.Add(parm);
		}
			
		public JParm GetElementAt(int index)
		{
			return (JParm)parmVector[index];
		}

		public JParm this[int index]
		{
			get { return GetElementAt(index);}
		}
	}
}
