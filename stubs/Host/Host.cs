// Stand-in for the web browser that hosts the band. It does what the browser does through COM
// and nothing more: creates the band, sites it with a service provider that answers with the
// browser (the SHDocVw stand-in), puts it in a window of the size GetBandInfo asks for, shows
// it, and closes it when the window closes.
using System;
using System.Drawing;
using System.Windows.Forms;
using BandObjectLib;

namespace Host
{
	public class Site : BandObjectLib.IServiceProvider
	{
		public readonly SHDocVw.WebBrowserClass Browser = new SHDocVw.WebBrowserClass();

		public void QueryService(ref Guid guidService, ref Guid riid, out object ppvObject)
		{
			ppvObject = Browser;
		}
	}

	static class Program
	{
		[STAThread]
		static void Main()
		{
			SampleBars.RSSBar band = new SampleBars.RSSBar();
			((IObjectWithSite)band).SetSite(new Site());

			DESKBANDINFO info = new DESKBANDINFO();
			// DBIM_MINSIZE | DBIM_MAXSIZE | DBIM_INTEGRAL | DBIM_ACTUAL | DBIM_TITLE | DBIM_MODEFLAGS
			info.dwMask = 0x3F;
			((IDeskBand)band).GetBandInfo(0, 0, ref info);

			Form window = new Form();
			window.Text = info.wszTitle;
			window.ClientSize = new Size(info.ptActual.x, info.ptActual.y);
			window.Controls.Add(band);
			((IDeskBand)band).ShowDW(true);
			window.FormClosed += delegate { ((IDeskBand)band).CloseDW(0); };
			Application.Run(window);
		}
	}
}
