/*
 * Covers the band's timed behaviour: scheduled refresh, random channel switching, and settings
 * that outlast a Close and Start. The schedules compare clock minutes, so each test sets the due
 * time to now and then pumps messages until the expected change appears. Feeds are rewritten
 * between steps so that every refresh shows up as different headlines.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RSSbar.Tests
{
	public class ScheduleTests : BandFixture
	{
		/// <summary>The schedules compare the clock minute: keep clear of its end.</summary>
		static DateTime NowWithinTheMinute()
		{
			if (DateTime.Now.Second >= 58)
				Thread.Sleep(3000);
			return DateTime.Now;
		}

		[Fact]
		public void ScheduledRefreshReadsTheChannelAgainWhenItsMinuteComes()
		{
			WriteFeed("A", Rss("A1", 1));
			WriteConfig(update: 1, lastChannel: "A");
			Start();
			// One headline stands still, and the refreshes go on after it.
			Thread.Sleep(100);
			Application.DoEvents();
			Assert.Equal(0, bar.lblArray[0].Left);

			WriteFeed("A", Rss("A2", 1));
			// A due time of now makes the refresh fire on a coming tick.
			bar.TimeUpdate = NowWithinTheMinute();
			Pump(() => Headlines.SequenceEqual(Titles("A2", 1)));

			// Four items where there was one, so the label count must follow the new feed.
			WriteFeed("A", Rss("A3", 4));
			bar.TimeUpdate = NowWithinTheMinute();
			Pump(() => Headlines.SequenceEqual(Titles("A3", 4)));
		}

		[Fact]
		public void RandomSwitchingKeepsToTheCheckedChannelsAfterAStartAndNeverRepeats()
		{
			// "3,4" checks B and C, counting tree nodes from 1 with folder F at 2; the start on A
			// is outside that set.
			WriteConfig(lastChannel: "A", random: "on", interval: 1, selectedOnly: "on", channels: "3,4");
			Start();
			string[] checkedUrls = { FeedUrl("B"), FeedUrl("C") };

			bar.TimeChangeChannel = NowWithinTheMinute();
			Pump(() => checkedUrls.Contains(bar.menuArray1.targetUrl));
			Assert.Equal(Titles(Item("B").Checked ? "B" : "C", 3), Headlines);

			for (int i = 0; i < 20; i++)
			{
				string previous = bar.menuArray1.targetUrl;
				// getRandomChannel returns the URL it switches to and sets targetUrl; with two
				// candidates that never repeat, it alternates.
				Assert.Contains(bar.menuArray1.getRandomChannel(bar.selectedChannelsIdx), checkedUrls);
				Assert.NotEqual(previous, bar.menuArray1.targetUrl);
			}
			// Nor does it repeat the channel the user chose.
			for (int i = 0; i < 2; i++)
			{
				// Once the user has chosen B, C is the only candidate left.
				Item("B").PerformClick();
				Assert.Equal(FeedUrl("C"), bar.menuArray1.getRandomChannel(bar.selectedChannelsIdx));
			}

			// With every channel eligible, 30 picks must reach all three, with no two in a row
			// equal.
			bar.bSelectedChannelOnly = false;
			string[] picked = new string[30];
			for (int i = 0; i < picked.Length; i++)
				picked[i] = bar.menuArray1.getRandomChannel(bar.selectedChannelsIdx);
			Assert.Equal(3, picked.Distinct().Count());
			for (int i = 1; i < picked.Length; i++)
				Assert.NotEqual(picked[i - 1], picked[i]);

			// A switch that brings one headline, and the next switch still comes.
			foreach (string name in new[] { "A", "B", "C" })
				WriteFeed(name, Rss(name, 1));
			// Each due time must move the band to a different channel.
			for (int i = 0; i < 2; i++)
			{
				string previous = bar.menuArray1.targetUrl;
				bar.TimeChangeChannel = NowWithinTheMinute();
				Pump(() => bar.menuArray1.targetUrl != previous);
			}
		}

		[Fact]
		public void SettingsWrittenAtCloseAreReadAtTheNextStart()
		{
			WriteConfig(titleNum: 4, random: "on", interval: 5, selectedOnly: "on", channels: "1,3");
			Start();
			Item("B").PerformClick();
			// These values are set on the band directly, so only Close can have written them to
			// the config.
			bar.ScrollSpeed = 70;
			bar.TimeUpdateSpan = 90;
			bar.TimeChangeChannelSpan = 60;
			// An empty index list with selected-only still on must also come back empty.
			bar.selectedChannelsIdx.Clear();
			Close();
			// A setting left untouched is written back as read.
			Assert.Contains("<TitleNum>4</TitleNum>", File.ReadAllText(Config));

			Start();

			Assert.True(Item("B").Checked);
			Assert.Equal(70, bar.ScrollSpeed);
			Assert.True(bar.bUpdateTitles);
			Assert.Equal(90, bar.TimeUpdateSpan);
			Assert.True(bar.bRandomChannel);
			Assert.Equal(60, bar.TimeChangeChannelSpan);
			Assert.True(bar.bSelectedChannelOnly);
			Assert.Empty(bar.selectedChannelsIdx);
		}
	}
}
