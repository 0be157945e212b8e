/*
 * Serves as a base for xUnit tests of RSSBar. The constructor gives each instance its own
 * temporary config folder, points XDG_CONFIG_HOME at it and writes the feeds, the OPML and
 * Config.xml before any band exists, so a test can rewrite them and then call Start. The helpers
 * reach into the band's menus, labels and settings dialog, close message boxes as they appear and
 * pump the message loop while the band works. Dispose closes the band if it is still open and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BandObjectLib;
using SampleBars;
using Xunit;

// The config folder is the process's XDG_CONFIG_HOME, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RSSbar.Tests
{
	/// <summary>
	/// Starts the band as the host joins it, with its config folder in a temporary directory
	/// holding Config.xml, RSSbar.opml and the feeds: A (RSS 2.0, 12 items) at the top, then the
	/// folder F with B (RSS 1.0) and C (Atom 0.3). The dialog numbers them A 1, F 2, B 3, C 4.
	/// </summary>
	public class BandFixture : IDisposable
	{
		protected readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		protected readonly Host.Site site = new Host.Site();
		protected RSSBar bar;

		public BandFixture()
		{
			Directory.CreateDirectory(Path.Combine(dir, "RSSbar"));
			// The variable is process-wide, which is why parallel test runs are disabled above.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
			WriteFeed("A", Rss("A", 12));
			WriteFeed("B", "<rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#' xmlns='http://purl.org/rss/1.0/'>" + Items("item", "B", 3, i => "<link>http://feeds.test/B/" + i + "</link>") + "</rdf:RDF>");
			WriteFeed("C", "<feed version='0.3' xmlns='http://purl.org/atom/ns#'>" + Items("entry", "C", 3, i => "<link rel='alternate' type='text/html' href='http://feeds.test/C/" + i + "'/>") + "</feed>");
			// F carries only a text attribute, so the dialog and menu treat it as a folder.
			WriteOpml(Channel("A") + "<outline text='F'>" + Channel("B") + Channel("C") + "</outline>");
			WriteConfig();
		}

		public void Dispose()
		{
			// CloseDW disposes the band, so it is skipped when a test has already closed it.
			if (bar != null && !bar.IsDisposed)
				((IDeskBand)bar).CloseDW(0);
			Directory.Delete(dir, true);
		}

		protected string Config { get { return Path.Combine(dir, "RSSbar", "Config.xml"); } }
		protected string Opml { get { return Path.Combine(dir, "RSSbar", "RSSbar.opml"); } }

		protected string FeedUrl(string name)
		{
			// Feeds are read from local files through file URIs, so no network is needed.
			return new Uri(Path.Combine(dir, name + ".xml")).AbsoluteUri;
		}

		protected void WriteFeed(string name, string xml)
		{
			File.WriteAllText(Path.Combine(dir, name + ".xml"), xml);
		}

		protected static string Rss(string name, int count)
		{
			return "<rss version='2.0'><channel>" + Items("item", name, count, i => "<link>http://feeds.test/" + name + "/" + i + "</link>") + "</channel></rss>";
		}

		static string Items(string tag, string name, int count, Func<int, string> link)
		{
			// For example, Items("item", "A", 2, f) gives "<item><title>A
			// 1</title>f(1)</item><item><title>A 2</title>f(2)</item>".
			return string.Concat(Enumerable.Range(1, count).Select(i => "<" + tag + "><title>" + name + " " + i + "</title>" + link(i) + "</" + tag + ">"));
		}

		protected string Channel(string title, string url = null)
		{
			return "<outline text='" + title + "' title='" + title + "' xmlUrl='" + (url ?? FeedUrl(title)) + "' htmlUrl='http://feeds.test/' description='about " + title + "'/>";
		}

		protected void WriteOpml(string outlines)
		{
			File.WriteAllText(Opml, "<opml version='1.1'><head><title>t</title></head><body>" + outlines + "</body></opml>");
		}

		/// <summary>
		/// The defaults give 10 headlines, no updating, no last channel and random switching off.
		/// </summary>
		protected void WriteConfig(int titleNum = 10, int update = 0, string lastChannel = "", string random = "off", int interval = 0, string selectedOnly = "off", string channels = "")
		{
			File.WriteAllText(Config, string.Format("<Config><TitleNum>{0}</TitleNum><UpdateInterval>{1}</UpdateInterval><ScrollSpeed>20</ScrollSpeed><LastChannel>{2}</LastChannel>"
				+ "<RandomChannel><Enabled>{3}</Enabled><Interval>{4}</Interval><SelectedOnly>{5}</SelectedOnly><SelectedChannels>{6}</SelectedChannels></RandomChannel></Config>",
				titleNum, update, lastChannel, random, interval, selectedOnly, channels));
		}

		/// <summary>Creates the band and sites it, as the host does.</summary>
		protected void Start()
		{
			bar = new RSSBar();
			((IObjectWithSite)bar).SetSite(site);
		}

		protected void Close()
		{
			((IDeskBand)bar).CloseDW(0);
		}

		protected MenuItem Item(string text)
		{
			// First throws when no item of the band menu or the context menu has this text.
			return bar.menuArray1.menuItems.Concat(bar.contextMenu1.MenuItems.Cast<MenuItem>()).First(m => m.Text == text);
		}

		protected string[] Headlines
		{
			get { return bar.lblArray.Cast<LinkLabel>().Select(l => l.Text).ToArray(); }
		}

		protected static string[] Titles(string name, int count)
		{
			return Enumerable.Range(1, count).Select(i => name + " " + i).ToArray();
		}

		protected ConfigForm1 OpenSettings()
		{
			Item("設定").PerformClick();
			return bar.menuArray1.frmConfig;
		}

		protected static T Find<T>(Form form, string name) where T : Control
		{
			// Find searches nested controls too, and indexing [0] throws when nothing has that
			// name.
			return (T)form.Controls.Find(name, true)[0];
		}

		/// <summary>Runs the action, closing each message box it shows; returns their texts.</summary>
		protected static List<string> MessageBoxes(Action action)
		{
			List<string> texts = new List<string>();
			// A Forms timer ticks on this thread, so it still fires while a modal message box runs
			// its own loop inside action.
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
			{
				timer.Interval = 50;
				timer.Tick += delegate
				{
					// ToList copies the matches before any is closed, because closing changes
					// OpenForms. The text is read from a private field by reflection, so this
					// depends on that internal type and field name.
					foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
					{
						texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
						box.Close();
					}
				};
				timer.Start();
				action();
			}
			return texts;
		}

		/// <summary>Runs the band's message loop until the condition holds, for at most ten seconds.</summary>
		protected static void Pump(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			// DoEvents lets timers, downloads and layout run on this thread; the loop stops when
			// the condition holds or after ten seconds.
			while (!condition() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			// The condition is checked once more, so a timeout fails the test.
			Assert.True(condition());
		}
	}
}
