/*
 * Vendor declares native imports for vendor information, bitmaps and icons. Its constructor
 * allocates the 5.1 and 5.2 vendor info objects and has the native initializers fill them. The
 * filled objects are exposed as public fields.
 */
using System;
using System.Runtime.InteropServices;
using Talvivel;

namespace TORTEVIO.Vendor
{
	public class Vendor
	{
		#region Windows API Methods
		/// <summary>
		/// DeleteObject releases a GDI object handle. Handles are declared as int throughout this
		/// class, so they pass as 32-bit values.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(int resourceID);

		[DllImport("VVVendor.dll")]
		public static extern int LoadResourceBitmap(int resourceID);

		/// <summary>
		/// The info object is passed as an out parameter, so the native side writes into the
		/// instance the caller supplies.
		/// </summary>
		[DllImport("VVVendor.dll")]
		public static extern int VDR51Initialize([MarshalAs(UnmanagedType.LPStruct),Out] VENDOR51INFO pVendorInfo);

		[DllImport("VVVendor.dll")]
		public static extern int VDR52Initialize([MarshalAs(UnmanagedType.LPStruct),Out] VENDOR52INFO pVendorInfo);

		[DllImport("VVVendor.dll", CharSet=CharSet.Ansi)]
		public static extern int VDRGet51InfoById(int vendorID, [MarshalAs(UnmanagedType.LPStruct),Out] VENDOR51INFO pVendorInfo);

		[DllImport("VVVendor.dll", CharSet=CharSet.Ansi)]
		public static extern int VDRGet52InfoById(int vendorID, [MarshalAs(UnmanagedType.LPStruct),Out] VENDOR52INFO pVendorInfo);

		[DllImport("VVVendor.dll")]
		public static extern int GetVendorID([MarshalAs(UnmanagedType.LPStr)] string processDLLDir);

		[DllImport("kernel32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		public static extern int LoadLibrary(string resourceName);

		/// <summary>
		/// The resource name is an IntPtr so that, as usual with Win32 LoadIcon, either a string
		/// pointer or an integer resource id can be passed.
		/// </summary>
		[DllImport("user32", CharSet=CharSet.Ansi, SetLastError=true)]
		public static extern int LoadIcon(int hInstance, IntPtr resourceName);
		#endregion

		#region Public Members
		public VENDOR51INFO vendorInfo;
		public VENDOR52INFO vendorInfo52;
		#endregion

		public Vendor()
		{
			vendorInfo = new VENDOR51INFO();
			vendorInfo52 = new VENDOR52INFO();

			// The return codes of both initializers are discarded, so the fields hold whatever the
			// native calls wrote.
			VDR51Initialize(vendorInfo);
			VDR52Initialize(vendorInfo52);
		}         
	
	}
}
