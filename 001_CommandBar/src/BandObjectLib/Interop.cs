/*
 * Declares the COM view of a toolbar band. A host sites the band through IObjectWithSite, gets its
 * window through the IOleWindow methods and sizes and titles it through IDeskBand.GetBandInfo,
 * which fills a DESKBANDINFO. IServiceProvider lets the band reach the browser from its site.
 * Every interface here is IUnknown-based, and its declared method order fixes its vtable slots.
 */
using System;
using System.Runtime.InteropServices;

namespace BandObjectLib
{
	/// <summary>
	/// Sequential layout keeps the fields in declared order, so the struct matches the native
	/// layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct POINTL
	{
		public int x;
		public int y;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct DESKBANDINFO
	{
		/// <summary>
		/// BandObject.GetBandInfo clears the 0x0040 bit from this mask and never writes crBkgnd.
		/// </summary>
		public uint dwMask;
		public POINTL ptMinSize;
		public POINTL ptMaxSize;
		public POINTL ptIntegral;
		public POINTL ptActual;
		/// <summary>
		/// ByValTStr with CharSet.Unicode marshals the title as an inline buffer of 256 UTF-16
		/// characters, so a longer band name is cut to fit.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string wszTitle;
		public uint dwModeFlags;
		public int crBkgnd;
	}

	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
	public interface IObjectWithSite
	{
		void SetSite([In, MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
		void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
	}

	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000114-0000-0000-C000-000000000046")]
	public interface IOleWindow
	{
		void GetWindow(out IntPtr phwnd);
		void ContextSensitiveHelp([In] bool fEnterMode);
	}

	// COM interfaces inherit by vtable order, so each one repeats the methods of its base.
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("012DD920-7B26-11D0-8CA9-00A0C92DBFE8")]
	public interface IDockingWindow
	{
		void GetWindow(out IntPtr phwnd);
		void ContextSensitiveHelp([In] bool fEnterMode);
		void ShowDW([In] bool fShow);
		void CloseDW([In] uint dwReserved);
		void ResizeBorderDW(IntPtr prcBorder, [In, MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite, bool fReserved);
	}

	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("EB0FE172-1A3A-11D0-89B3-00A0C90A90AC")]
	public interface IDeskBand
	{
		void GetWindow(out IntPtr phwnd);
		void ContextSensitiveHelp([In] bool fEnterMode);
		void ShowDW([In] bool fShow);
		void CloseDW([In] uint dwReserved);
		void ResizeBorderDW(IntPtr prcBorder, [In, MarshalAs(UnmanagedType.IUnknown)] object punkToolbarSite, bool fReserved);
		/// <summary>
		/// GetBandInfo takes the slot after the five inherited methods.
		/// </summary>
		void GetBandInfo(uint dwBandID, uint dwViewMode, ref DESKBANDINFO pdbi);
	}

	/// <summary>
	/// The site's service provider, through which a band finds the browser.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
	public interface IServiceProvider
	{
		/// <summary>
		/// BandObject.SetSite passes the IWebBrowserApp guid as both the service and the interface
		/// id.
		/// </summary>
		void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppvObject);
	}
}
