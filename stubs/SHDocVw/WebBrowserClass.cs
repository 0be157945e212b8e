// Stand-in for the browser's COM class SHDocVw.WebBrowserClass, which no package serves.
// It renders nothing: it writes each navigation and status text to standard output and keeps
// the last of each.
using System;

namespace SHDocVw
{
	public class WebBrowserClass
	{
		private string statusText;

		/// <summary>The last URL passed to Navigate.</summary>
		public string LocationURL;

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			LocationURL = URL;
			Console.WriteLine(URL);
		}

		public string StatusText
		{
			get { return statusText; }
			set { statusText = value; Console.WriteLine(value); }
		}
	}
}
