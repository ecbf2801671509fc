using System;
using System.Runtime.InteropServices;

namespace VelsaLia.Designer.Tools {

	/// <summary>
	/// Algorithm for reducing application memory
	/// </summary>
	public class MemoryManager {
		
		[DllImport("KERNEL32.DLL", EntryPoint="SetProcessWorkingSetSize", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
		internal static extern bool SetProcessWorkingSetSize(IntPtr pProcess,IntPtr dwMinimumWorkingSetSize, IntPtr dwMaximumWorkingSetSize); 
		[DllImport("KERNEL32.DLL", EntryPoint="GetCurrentProcess", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
		internal static extern IntPtr GetCurrentProcess();
		 
		/// <summary>
		/// release memory which is not used by application
		/// </summary>
		public static void ReleaseMemory()
		{
			// Collect first so the freed pages can be handed back to the system.
			System.GC.Collect(GC.MaxGeneration,GCCollectionMode.Forced);
			// Passing -1 for both sizes asks Windows to trim the working set; the pages fault back
			// in when used.
			SetProcessWorkingSetSize(GetCurrentProcess(),(IntPtr)(-1),(IntPtr)(-1));

		}
 
	}

}
