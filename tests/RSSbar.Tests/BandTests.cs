/*
 * Exercises the band end to end through its fixture: each test writes the config, OPML and feed
 * files, calls Start, then works the context menu, the headline labels or the settings dialog. It
 * asserts on what the band exposes: menu texts and check marks, shown headlines, the timer, the
 * browser's status text and location, and the message boxes raised. Item, Headlines, Titles,
 * MessageBoxes and Find come from the fixture that every test shares.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using SampleBars;
using Xunit;

namespace RSSbar.Tests
{
	public class BandTests : BandFixture
	{
		/// <summary>
		/// Top-level channels and folder F come first, then separators around the two fixed items;
		/// B sits inside F and is checked and loaded because the config names it as the last
		/// channel, and the timer runs once a channel is loaded.
		/// </summary>
		[Fact]
		public void StartBuildsTheMenuFromTheOpmlAndLoadsTheLastChannel()
		{
			WriteConfig(lastChannel: "B");
			Start();

			Assert.Equal(new[] { "A", "F", "-", "無選択", "-", "設定" }, bar.contextMenu1.MenuItems.Cast<MenuItem>().Select(m => m.Text));
			Assert.Equal(new[] { "B", "C" }, Item("F").MenuItems.Cast<MenuItem>().Select(m => m.Text));
			Assert.True(Item("B").Checked);
			Assert.Equal(Titles("B", 3), Headlines);
			Assert.True(bar.timer1.Enabled);

			// Another instance switches the channel: the one shown before is unchecked.
			bar.menuArray1.ChangeChannel("A");
			// ChangeChannel moves the check mark without any click, so the mark follows the
			// channel actually shown.
			Assert.True(Item("A").Checked);
			Assert.False(Item("B").Checked);
		}

		/// <summary>
		/// With a cap of 5, A shows 5 headlines while B and C still show 3, so the count is
		/// whichever is smaller, the cap or what the feed gives.
		/// </summary>
		[Fact]
		public void ChoosingAChannelShowsAtMostTitleNumHeadlinesOfEachFormat()
		{
			WriteConfig(titleNum: 5);
			Start();

			Item("A").PerformClick();
			Assert.Equal(Titles("A", 5), Headlines);
			Assert.True(Item("A").Checked);

			Item("B").PerformClick();
			Assert.Equal(Titles("B", 3), Headlines);
			// Choosing B clears A's mark, so only one channel is checked at a time.
			Assert.False(Item("A").Checked);

			Item("C").PerformClick();
			Assert.Equal(Titles("C", 3), Headlines);
			Assert.True(Item("C").Checked);
		}

		[Fact]
		public void ClickingAHeadlineNavigatesTheBrowserToItsLink()
		{
			WriteConfig(lastChannel: "C");
			Start();
			// The second label is expected to carry the link of the channel's second item.
			LinkLabel headline = bar.lblArray[1];

			// OnLinkClicked is protected, so reflection raises LinkClicked as a real click would,
			// with no mouse input.
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(headline, new object[] { new LinkLabelLinkClickedEventArgs(headline.Links[0]) });

			Assert.Equal("http://feeds.test/C/2", site.Browser.LocationURL);
			Assert.True(headline.Links[0].Visited);
		}

		[Fact]
		public void HoveringAMenuItemShowsItsDescriptionOrHelpText()
		{
			Start();

			// PerformSelect raises Select as hovering does; a channel shows its own description,
			// and the fixed items show fixed help text.
			Item("B").PerformSelect();
			Assert.Equal("about B", site.Browser.StatusText);
			Item("無選択").PerformSelect();
			Assert.Equal("いずれのチャンネルも選択されていない状態にします", site.Browser.StatusText);
			Item("設定").PerformSelect();
			Assert.Equal("チャンネルの登録/削除および各種設定ができます", site.Browser.StatusText);
		}

		[Fact]
		public void NoSelectionUnchecksTheChannelAndClearsTheHeadlines()
		{
			WriteConfig(lastChannel: "A");
			Start();

			// After "無選択" no channel is checked, the labels are gone and the timer is stopped, so
			// no refresh can bring headlines back.
			Item("無選択").PerformClick();

			Assert.False(Item("A").Checked);
			Assert.Empty(Headlines);
			Assert.False(bar.timer1.Enabled);
		}

		[Fact]
		public void WrongInputEndsInTheCodesOwnMessages()
		{
			// Port 0 takes a free port; the listener accepts connections but never answers, so
			// requests to it get no reply.
			TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			WriteFeed("page", "<html><body>not a feed</body></html>");
			WriteFeed("none", Rss("none", 0));
			// Four channels that each go wrong in a different way: an empty URL, an HTML page, a
			// server that never replies, and a feed with zero items.
			WriteOpml(Channel("empty", "") + Channel("page") + Channel("silent", "http://localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/feed.xml") + Channel("none"));
			Start();

			foreach (var channel in new[] {
				new { Title = "empty", Message = "チャンネル選択に失敗しました" },
				new { Title = "page", Message = "RSS配信のURLではありません!" },
				new { Title = "silent", Message = "サーバが応答しません\nしばらくしてからもう一度試みてください" },
				new { Title = "none", Message = "記事はありません" } })
			{
				// Exactly one message per channel, and no headline may survive the failure.
				Assert.Equal(new[] { channel.Message }, MessageBoxes(() => Item(channel.Title).PerformClick()));
				Assert.Empty(Headlines);
			}
			// The listener stays open for the whole loop so that the "silent" channel meets a
			// server that accepts but stays quiet.
			silent.Stop();
		}

		[Fact]
		public void TheSettingsDialogRegistersAndDeletesChannels()
		{
			WriteConfig(lastChannel: "B");
			Start();
			ConfigForm1 form = OpenSettings();
			TreeView tree = form.treeView1;

			// With folder F selected, Add files the new channel inside it: D becomes F's third
			// child in both the tree and the menu, and B keeps its mark.
			tree.SelectedNode = tree.Nodes[1];
			Find<TextBox>(form, "textBoxTitle").Text = "D";
			Find<TextBox>(form, "textBoxXmlUrl").Text = FeedUrl("A");
			Find<Button>(form, "buttonAdd").PerformClick();

			Assert.Equal(new[] { "B", "C", "D" }, Item("F").MenuItems.Cast<MenuItem>().Select(m => m.Text));
			Assert.Equal("D", tree.Nodes[1].Nodes[2].Text);
			Assert.True(Item("B").Checked);
			Item("D").PerformClick();
			// D was given A's feed URL, so it shows A's headlines, ten under this config.
			Assert.Equal(Titles("A", 10), Headlines);

			// Snapshot the OPML so the failed add can be shown to leave the file untouched.
			string opml = File.ReadAllText(Opml);
			Find<TextBox>(form, "textBoxTitle").Text = "";
			Assert.Equal(new[] { "タイトルとRSSのURLを入力してください" }, MessageBoxes(() => Find<Button>(form, "buttonAdd").PerformClick()));
			Assert.Equal(opml, File.ReadAllText(Opml));

			tree.SelectedNode = tree.Nodes[1];
			// Deleting F removes B, C and D with it, leaving A and the fixed items in the menu and
			// a single tree node.
			Find<Button>(form, "buttonDelete").PerformClick();

			Assert.Equal(new[] { "A", "-", "無選択", "-", "設定" }, bar.contextMenu1.MenuItems.Cast<MenuItem>().Select(m => m.Text));
			// Quotes are normalised so the check holds whichever quote style the OPML attributes
			// use.
			Assert.DoesNotContain("'F'", File.ReadAllText(Opml).Replace('"', '\''));
			Assert.Single(tree.Nodes);
		}

		[Fact]
		public void TheSettingsDialogAppliesOnOkAndNothingOnCancel()
		{
			// Channel indexes count tree nodes from 1 with the folder included (A=1, F=2, B=3,
			// C=4), so "3" checks B; checking A below adds 1, giving {1, 3}.
			WriteConfig(lastChannel: "A", channels: "3");
			Start();
			ConfigForm1 form = OpenSettings();
			Assert.True(form.treeView1.Nodes[1].Nodes[0].Checked);

			form.treeView1.Nodes[0].Checked = true;
			Find<NumericUpDown>(form, "numericUpDownTitleNum").Value = 3;
			Find<NumericUpDown>(form, "numericUpDownScrollSpeed").Value = 50;
			Find<NumericUpDown>(form, "numericUpDownUpdate").Value = 90;
			Find<CheckBox>(form, "checkBoxRandom").Checked = true;
			Find<NumericUpDown>(form, "numericUpDownRandom").Value = 2;
			Find<CheckBox>(form, "checkBoxSelectedOnly").Checked = true;
			Find<Button>(form, "buttonOK").PerformClick();

			Assert.Equal(Titles("A", 3), Headlines);
			Assert.Equal(50, bar.ScrollSpeed);
			Assert.True(bar.bUpdateTitles);
			Assert.Equal(90, bar.TimeUpdateSpan);
			Assert.True(bar.bRandomChannel);
			Assert.Equal(2, bar.TimeChangeChannelSpan);
			Assert.True(bar.bSelectedChannelOnly);
			Assert.Equal(new short[] { 1, 3 }, bar.selectedChannelsIdx.Cast<short>());

			// Cancel discards the edits: the cap stays 3 and random switching stays on.
			form = OpenSettings();
			Find<NumericUpDown>(form, "numericUpDownTitleNum").Value = 7;
			Find<NumericUpDown>(form, "numericUpDownRandom").Value = 0;
			Find<Button>(form, "buttonCancel").PerformClick();

			Assert.Equal(3, bar.MaxItems);
			Assert.True(bar.bRandomChannel);
		}
	}
}
