/*
 * Static debug helpers: ASSERT throws an Exception carrying msg when the condition is false, and
 * Log prints only if globalPrint and the call's flag are both true.
 */
using UnityEngine;

namespace BlackTheFall
{
	public static class DebugUtils 
	{
		public static bool globalPrint = true;

		public static void ASSERT(bool cond, string msg = "")
		{
			if(cond == false)
			{
				throw new System.Exception(msg);
			}
		}
		
		public static void Log(System.Object message, bool print = true)
        {
            if(globalPrint && print)
            {
                Debug.Log(message);
            }
        }

		public static void Log(DebugChannel channel, string message, params System.Object[] parameters){
		}
	}
}
