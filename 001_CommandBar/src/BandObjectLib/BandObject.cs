using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BandObjectLib
{
	/// <summary>
	/// Base class of a toolbar band: the COM interfaces through which a browser creates, sites,
	/// shows and closes the band, and the registration that tells Explorer of it.
	/// </summary>
	public class BandObject : UserControl, IObjectWithSite, IDeskBand, IDockingWindow, IOleWindow
	{
		/// <summary>The web browser service and its interface, IWebBrowserApp.</summary>
		static readonly Guid IWebBrowserAppGuid = new Guid("0002DF05-0000-0000-C000-000000000046");
		const uint DBIM_BKCOLOR = 0x0040;
		const string HorizontalBarCategory = "{00021494-0000-0000-C000-000000000046}";
		const string ToolbarListKey = "Software\\Microsoft\\Internet Explorer\\Toolbar";

		/// <summary>The browser that hosts the band; null while the band has no site.</summary>
		protected SHDocVw.WebBrowserClass Explorer;
		protected object BandObjectSite;

		public virtual void SetSite(object pUnkSite)
		{
			BandObjectSite = pUnkSite;
			Explorer = null;
			if (pUnkSite == null)
				return;

			Guid service = IWebBrowserAppGuid;
			Guid riid = IWebBrowserAppGuid;
			object browser;
			((IServiceProvider)pUnkSite).QueryService(ref service, ref riid, out browser);
			Explorer = (SHDocVw.WebBrowserClass)browser;
		}

		public virtual void GetSite(ref Guid riid, out object ppvSite)
		{
			ppvSite = BandObjectSite;
		}

		public virtual void GetBandInfo(uint dwBandID, uint dwViewMode, ref DESKBANDINFO pdbi)
		{
			BandObjectAttribute attr = (BandObjectAttribute)Attribute.GetCustomAttribute(GetType(), typeof(BandObjectAttribute));
			pdbi.wszTitle = attr == null ? Name : attr.Name;
			pdbi.ptMinSize.x = pdbi.ptActual.x = Size.Width;
			pdbi.ptMinSize.y = pdbi.ptActual.y = Size.Height;
			// -1: no limit.
			pdbi.ptMaxSize.x = pdbi.ptMaxSize.y = -1;
			pdbi.ptIntegral.x = pdbi.ptIntegral.y = 1;
			pdbi.dwModeFlags = 0;
			// The band keeps the host's background colour.
			pdbi.dwMask &= ~DBIM_BKCOLOR;
		}

		public virtual void ShowDW(bool fShow)
		{
			if (fShow)
				Show();
			else
				Hide();
		}

		public virtual void CloseDW(uint dwReserved)
		{
			Dispose();
		}

		public virtual void ResizeBorderDW(IntPtr prcBorder, object punkToolbarSite, bool fReserved)
		{
			// Never called for a band object.
		}

		public virtual void GetWindow(out IntPtr phwnd)
		{
			phwnd = Handle;
		}

		public virtual void ContextSensitiveHelp(bool fEnterMode)
		{
		}

		/// <summary>
		/// Called by RegistrationServices.RegisterAssembly for each band class: tells Explorer
		/// and the browser of the band, as its BandObjectAttribute says.
		/// </summary>
		[ComRegisterFunction]
		public static void Register(Type t)
		{
			string guid = t.GUID.ToString("B");
			BandObjectAttribute attr = (BandObjectAttribute)Attribute.GetCustomAttribute(t, typeof(BandObjectAttribute));

			using (RegistryKey classKey = Registry.ClassesRoot.CreateSubKey("CLSID\\" + guid))
			{
				classKey.SetValue(null, attr.Name);
				classKey.SetValue("HelpText", attr.HelpText);
				if ((attr.Style & BandObjectStyle.Horizontal) != 0)
					classKey.CreateSubKey("Implemented Categories\\" + HorizontalBarCategory).Close();
			}

			if ((attr.Style & BandObjectStyle.ExplorerToolbar) != 0)
				using (RegistryKey toolbarKey = Registry.LocalMachine.CreateSubKey(ToolbarListKey))
					toolbarKey.SetValue(guid, attr.Name);
		}

		/// <summary>
		/// Called by RegistrationServices.UnregisterAssembly: removes what Register wrote.
		/// </summary>
		[ComUnregisterFunction]
		public static void Unregister(Type t)
		{
			string guid = t.GUID.ToString("B");

			using (RegistryKey classKey = Registry.ClassesRoot.OpenSubKey("CLSID\\" + guid, true))
				if (classKey != null)
				{
					classKey.DeleteValue("", false);
					classKey.DeleteValue("HelpText", false);
					classKey.DeleteSubKey("Implemented Categories\\" + HorizontalBarCategory, false);
				}

			using (RegistryKey toolbarKey = Registry.LocalMachine.OpenSubKey(ToolbarListKey, true))
				if (toolbarKey != null)
					toolbarKey.DeleteValue(guid, false);
		}
	}
}
