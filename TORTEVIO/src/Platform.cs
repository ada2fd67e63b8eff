using System;
using System.Runtime.InteropServices;

namespace TORTEVIO
{
	/// <summary>
	/// What the running system lets a program do at shutdown and sleep. Windows NT 6.0 and later
	/// neither let a program veto sleep nor wait for its questions at shutdown, and want a block
	/// reason registered instead.
	/// </summary>
	public class Platform
	{
		[DllImport("user32.dll", CharSet=CharSet.Unicode)]
		private static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string pwszReason);

		[DllImport("user32.dll")]
		private static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

		private static Platform current = new Platform(Environment.OSVersion);

		private bool bNT6;
		private bool bReasonRegistered;

		private Platform(OperatingSystem os)
		{
			bNT6 = os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
			bReasonRegistered = false;
		}

		public static Platform Current
		{
			get { return current; }
		}

		public bool CanPreventSleepOrHibernate
		{
			get { return !bNT6; }
		}

		public bool CanPromptOnShutdown
		{
			get { return !bNT6; }
		}

		public bool IsRegisterShutdownBlockReasonRequired
		{
			get { return bNT6; }
		}

		public bool IsShutdownBlockReasonRegistered
		{
			get { return bReasonRegistered; }
		}

		public bool CreateShutdownBlockReason(IntPtr hWnd, string sReason)
		{
			bReasonRegistered = ShutdownBlockReasonCreate(hWnd, sReason);
			return bReasonRegistered;
		}

		public bool DestroyShutdownBlockReason(IntPtr hWnd)
		{
			bool b = ShutdownBlockReasonDestroy(hWnd);
			if (b)
				bReasonRegistered = false;
			return b;
		}
	}
}
