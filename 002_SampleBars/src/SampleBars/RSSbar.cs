/*
 * Shows feed headlines as link labels that scroll sideways in a panel inside an Explorer toolbar
 * band. The constructor builds the helpers and controls, then ReadConfig loads settings from
 * Config.xml; Dispose stops the timer and writes the settings back through SaveConfig. One timer
 * tick runs the scheduled refresh, the random channel change and the one-pixel scroll step. The
 * refresh paths stop the timer, clear the labels, call rssRead and restart the timer. rssRead
 * checks that the URL answers, loads the XML and passes the root to readRSS or readATOM, which lay
 * the labels end to end and size the panel.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml;
using System.Security.Permissions;
using System.Resources;
using Microsoft.Win32;
using BandObjectLib;

namespace SampleBars
{
	[BandObject("RSSbar", BandObjectStyle.Horizontal | BandObjectStyle.ExplorerToolbar, HelpText = "RSS Aggregator in the tool bar")]
	[Guid("2B188AE2-8D03-46bb-825E-0E1DCB141690")]
	public class RSSBar : BandObject
	{
		private EnableVS context;
		private ToolBar toolBar1;
		public System.Windows.Forms.Timer timer1;
		public Panel panel1;
		private System.ComponentModel.IContainer components;
		public LinkLabelArray lblArray;
		public MenuItemArray1 menuArray1;
		private ToolBarButton toolBarButton1;
		public ContextMenu contextMenu1;
		/// <summary>
		/// Static, so every RSSBar instance shares it; it caps how many headlines one read turns
		/// into labels.
		/// </summary>
		static private int maxItems;
		private ImageList imageList1;
		public Hashtable title_urlHT;
		/// <summary>
		/// Static; rssRead resets the panel to this width before each read so that readRSS or
		/// readATOM can shrink it.
		/// </summary>
		private static int defaultPanelWidth;
		public bool bUpdateTitles;
		public bool bRandomChannel;
		public bool bSelectedChannelOnly;
		/// <summary>
		/// The next due time for a scheduled refresh. timer1_Tick compares only its hour and minute
		/// with the clock.
		/// </summary>
		private DateTime timeUpdate;
		private TimeSpan timeUpdateSpan;
		private DateTime timeChangeChannel;
		private TimeSpan timeChangeChannelSpan;
		/// <summary>
		/// ReadConfig and SaveConfig both load this file. If it cannot be loaded, both methods
		/// return without changing anything.
		/// </summary>
		private string configFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RSSbar\\Config.xml";
		/// <summary>
		/// Holds boxed Int16 values parsed from the config, and SaveConfig reads them back as
		/// short, so any added entry must be a short.
		/// </summary>
		public ArrayList selectedChannelsIdx;

		/// <summary>
		/// Order matters here: menuArray1 and selectedChannelsIdx must exist before ReadConfig,
		/// which calls menuArray1.ChangeChannel and adds to the list.
		/// </summary>
		public RSSBar() : base()
		{
			context = new EnableVS();
			lblArray = new LinkLabelArray(this);
			InitializeComponent();
			defaultPanelWidth = 2000;
			menuArray1 = new MenuItemArray1(this);
			menuArray1.setContextMenu();
			selectedChannelsIdx = new ArrayList();
			ReadConfig();
		}

		/// <summary>
		/// デバッグ用にExplorerへのアクセスを行うためだけにある
		/// </summary>
		public SHDocVw.WebBrowserClass getExplorer{
			get{ return this.Explorer; }
		}

		public DateTime TimeUpdate{
			set{ timeUpdate = value; }
		}
		
		/// <summary>
		/// The value is in whole minutes. For example, 90 becomes a TimeSpan of 1h30m, and the
		/// getter returns 90. The setter moves neither timeUpdate nor bUpdateTitles.
		/// </summary>
		public int TimeUpdateSpan{
			get{ return (int)timeUpdateSpan.TotalMinutes; }
			set{ timeUpdateSpan = new TimeSpan(0,value,0); }
		}
		
		public DateTime TimeChangeChannel{
			set{ timeChangeChannel = value; }
		}
		
		public int TimeChangeChannelSpan{
			get{ return (int)timeChangeChannelSpan.TotalMinutes; }
			set{ timeChangeChannelSpan = new TimeSpan(0,value,0); }
		}

		/// <summary>
		/// The timer is stopped before saving so that no tick runs while the settings are written.
		/// The save happens whether disposing is true or false.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			timer1.Enabled = false;
			SaveConfig();
			context.DisableVS();
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		public int MaxItems{
			get{ return maxItems; }
			set{ maxItems = value; menuArray1.ChangeTitleNum(); }
		}
		
		public int ScrollSpeed{
			// The value is the tick interval in milliseconds, and each tick moves the labels one
			// pixel, so a smaller value scrolls faster. It also sets how often the schedules are
			// checked.
			get{ return this.timer1.Interval; }
			set{ this.timer1.Interval = value; }
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RSSBar));
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.panel1 = new System.Windows.Forms.Panel();
			toolBar1 = new ToolBar();
			this.toolBarButton1 = new System.Windows.Forms.ToolBarButton();
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// panel1
			// 
			this.panel1.Location = new System.Drawing.Point(54, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(846, 24);
			this.panel1.TabIndex = 0;
			// 
			// toolBar1
			// 
			this.toolBar1.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.toolBarButton1});
			this.toolBar1.ButtonSize = new System.Drawing.Size(100, 7);
			this.toolBar1.ContextMenu = this.contextMenu1;
			this.toolBar1.Divider = false;
			this.toolBar1.Dock = System.Windows.Forms.DockStyle.None;
			this.toolBar1.DropDownArrows = true;
			this.toolBar1.ImageList = this.imageList1;
			this.toolBar1.Location = new System.Drawing.Point(0, -2);
			this.toolBar1.Name = "toolBar1";
			this.toolBar1.ShowToolTips = true;
			this.toolBar1.Size = new System.Drawing.Size(448, 28);
			this.toolBar1.TabIndex = 0;
			this.toolBar1.Wrappable = false;
			this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			// 
			// toolBarButton1
			// 
			this.toolBarButton1.ImageIndex = 1;
			this.toolBarButton1.Name = "toolBarButton1";
			this.toolBarButton1.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.toolBarButton1.ToolTipText = "RSS配信　変更/登録";
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "");
			this.imageList1.Images.SetKeyName(1, "rss.bmp");
			// 
			// RSSBar
			// 
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.toolBar1);
			this.Name = "RSSBar";
			this.Size = new System.Drawing.Size(679, 24);
			this.ResumeLayout(false);
			this.PerformLayout();
		
		}
		
		/// <summary>
		/// 設定ファイルを読み込む
		/// </summary>
		private void ReadConfig(){
			// Elements with unknown names are ignored. The numeric fields go through Int32.Parse
			// outside the try, so a non-numeric value throws from here.
			XmlDocument document = new XmlDocument();
			
			//設定ファイルの文書オブジェクトを開く
			try {
				document.Load (configFile);
			}
		    	catch (Exception ){
				MessageBox.Show ("Config.xmlを読み込めません!");
				return;
			}
			
			//ドキュメント要素を取得
			XmlElement root = document.DocumentElement;
			//Configの全てのノードを取得
			XmlNodeList elemList =  root.ChildNodes;
			
			foreach (XmlNode node in elemList) {
				switch(node.Name){
					
					//最大表示件数
					case "TitleNum":
						maxItems =  Int32.Parse(node.InnerText);
						break;
					
					//記事の取得間隔
					case "UpdateInterval":
						int timeNum = Int32.Parse(node.InnerText);
						timeUpdateSpan = new TimeSpan(0,timeNum,0);
						// An interval of 0 turns off scheduled refresh. Otherwise the first
						// refresh falls due one interval from now.
						if( timeNum == 0 )
							bUpdateTitles = false;
						else{
							bUpdateTitles = true;
							timeUpdate = DateTime.Now + timeUpdateSpan;
						}
						break;
					
					//スクロールの速さ
					case "ScrollSpeed":
						this.timer1.Interval = Int32.Parse(node.InnerText);
						break;
					
					//最後に見たチャンネル
					case "LastChannel":
						if( node.InnerText!="" )
							menuArray1.ChangeChannel ( node.InnerText );
						break;
					
					//ランダムチャンネルの設定
					case "RandomChannel":
						// The children are read by position, not by name: first on/off, second
						// minutes, third selected-only on/off, fourth a comma list of indexes. For
						// example, "2,5" adds 2 and 5.
						int timeRandom =  Int32.Parse ( node.FirstChild.NextSibling.InnerText );
						timeChangeChannelSpan = new TimeSpan( 0,timeRandom,0 );
						string strIdx =  node.FirstChild.NextSibling.NextSibling.NextSibling.InnerText;
						if( !strIdx.Equals("") ){
							string[] idx = strIdx.Split(',');
							foreach(string i in idx ){
								selectedChannelsIdx.Add(Int16.Parse(i));
							}
						}
						// Random switching needs both "on" and a non-zero interval.
						// bSelectedChannelOnly is only ever set true here.
						if( node.FirstChild.InnerText == "on" &&  timeRandom != 0){
							bRandomChannel = true;
							if( node.FirstChild.NextSibling.NextSibling.InnerText == "on" )
								bSelectedChannelOnly = true;
							timeChangeChannel = DateTime.Now  + timeChangeChannelSpan;
						}else
							bRandomChannel = false;
						break;
					
					default:
						break;
				}
			}
		}//readConfig
		
		/// <summary>
		/// 設定ファイルを保存する
		/// </summary>		
		private void SaveConfig(){
			// Only the elements already in the file are rewritten, using the same positional child
			// layout that ReadConfig reads.
			XmlDocument document = new XmlDocument();
			//設定ファイルの文書オブジェクトを開く
			try{
				document.Load (configFile);
			}catch (Exception ){
				MessageBox.Show ("Config.xmlを読み込めません!");
				return;
			}
			
			//ドキュメント要素を取得
			XmlElement root = document.DocumentElement;
			//Configの全てのノードを取得
			XmlNodeList elemList =  root.ChildNodes;
			//全てのノードに対してループ処理
			foreach (XmlNode node in elemList){
				switch(node.Name){
					//TitleNum
					case "TitleNum":
						node.InnerText = maxItems.ToString();
						break;
					
					//UpdateInterval
					case "UpdateInterval":
						node.InnerText = ((int)timeUpdateSpan.TotalMinutes).ToString ();
						break;
					
					//ScrollSpeed
					case "ScrollSpeed":
						node.InnerText = timer1.Interval.ToString();
						break;
					
					//LastChannel
					case "LastChannel":
						node.InnerText = menuArray1.getTargetChannel ();
						break;
					
					//RandomChannel
					case "RandomChannel":
						if( bRandomChannel)
							node.FirstChild.InnerText = "on";
						else
							node.FirstChild.InnerText = "off";
						if( bSelectedChannelOnly)
							node.FirstChild.NextSibling.NextSibling.InnerText = "on";
						else
							node.FirstChild.NextSibling.NextSibling.InnerText = "off";
						// An empty index list saves "". Otherwise the
						// trailing comma is cut, e.g. 1,3 builds "1,3," and saves "1,3".
						if(selectedChannelsIdx.Count != 0){
							StringBuilder strIdx = new StringBuilder();
							foreach(short i in selectedChannelsIdx){
								strIdx.Append(i.ToString() + ",");
							}
							string strSelectedChannelIdx = strIdx.ToString();
							node.FirstChild.NextSibling.NextSibling.NextSibling.InnerText = strSelectedChannelIdx.Substring(0,strSelectedChannelIdx.Length - 1);
						}else
							node.FirstChild.NextSibling.NextSibling.NextSibling.InnerText = "";
						node.FirstChild.NextSibling.InnerText = ((int)timeChangeChannelSpan.TotalMinutes).ToString ();
						break;
					
					default:
						break;
				}
			}
			document.Save (configFile);
		}//SaveConfig
		
		/// <summary>
		/// 記事列を更新する
		/// </summary>
		private void UpdateTitles(){
			// With no channel chosen yet, nothing happens and the timer is left as it was.
			if( menuArray1.targetUrl != null ){
				timer1.Stop();
				lblArray.Clear();
				// The message shows only when the read succeeded but gave no labels; rssRead
				// already reports its own failures.
				if( rssRead( menuArray1.targetUrl ) && lblArray.Count == 0 )
					MessageBox.Show("記事はありません");
				// The timer also drives the schedules, so it runs again after every read;
				// timer1_Tick scrolls only two or more headlines.
				timer1.Start();
			}
		}
		
		/// <summary>
		/// チャンネルを変更する
		/// </summary>
		private void ChangeChannel(){
			timer1.Stop();
			lblArray.Clear();
			// The next channel comes from menuArray1, given the stored index list.
			if( rssRead( menuArray1.getRandomChannel ( selectedChannelsIdx ) ) && lblArray.Count == 0 )
				MessageBox.Show("記事はありません");
			timer1.Start();
		}

		/// <summary>
		/// A schedule fires on the first tick whose hour and minute match the due time. The due
		/// time is then pushed one span ahead, so it fires once; with a 30-minute span, a 10:15
		/// match sets the next run for 10:45.
		/// </summary>
		private void timer1_Tick(object sender, EventArgs e){
			//配信更新
			if( bUpdateTitles ){
				if( DateTime.Now.Hour == timeUpdate.Hour ){
					if( DateTime.Now.Minute == timeUpdate.Minute ){
						timeUpdate = DateTime.Now + timeUpdateSpan;
						UpdateTitles();
					}
				}
			}
			
			//チャンネル変更
			if( bRandomChannel ){
				if( DateTime.Now.Hour == timeChangeChannel.Hour ){
					if( DateTime.Now.Minute == timeChangeChannel.Minute ){
						timeChangeChannel = DateTime.Now + timeChangeChannelSpan;
						ChangeChannel();
					}
				}
			}
			
			//記事の移動
			// Only two or more headlines scroll. A single headline stays still.
			for( int i=0; lblArray.Count > 1 && i<lblArray.Count; i++ ){
				lblArray[i].Left -= 1;
				// Label i jumps back to the right edge only when it is fully off the left and its
				// predecessor's right edge sits exactly at the panel's width; the predecessor of
				// label 0 is the last label. This keeps the labels a closed ring.
				if( lblArray[i==0 ? lblArray.Count - 1 : i-1].Right == this.panel1.Width && lblArray[i].Right < 0){
					lblArray[i].Left = this.panel1.Width;
				}
			}
		}//timer1_Tick
		
		/// <summary>
		/// 指定したURLからRSSあるいはAtomを読み出す
		/// </summary>
		/// <param name="Url">RSSの配信URL</param>
		/// <returns>正常に取得ならtrue、エラーならfalse</returns>
		public bool rssRead(string Url){
			// An empty URL means no channel could be picked.
			if( Url.Equals("") ){
				MessageBox.Show ( "チャンネル選択に失敗しました", "選択失敗", MessageBoxButtons.OK, MessageBoxIcon.Warning );
				return false;
			}
			
			//オブジェクトの作成
			WebRequest webreq;
			webreq = WebRequest.Create( Url );
			webreq.Timeout = 3000;
			
			try{
				// This probe only tests whether the server answers within 3000 ms. The response is
				// closed at once, and document.Load then fetches the feed again.
				webreq.GetResponse ().Close();
			}catch ( WebException ){
				MessageBox.Show ( "サーバが応答しません\nしばらくしてからもう一度試みてください", "タイムアウト", MessageBoxButtons.OK, MessageBoxIcon.Warning );
				return false;
			}
			
			//初期化
			panel1.Width = defaultPanelWidth;
			
			XmlDocument document = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while the feed loads.
			document.XmlResolver = null;
			try{
				document.Load(Url);
			} catch (WebException){
				MessageBox.Show ( "サーバが応答しません\nしばらくしてからもう一度試みてください", "タイムアウト", MessageBoxButtons.OK, MessageBoxIcon.Warning );
				return false;
			} catch (Exception){
				MessageBox.Show ( "RSS配信のURLではありません!" );
				return false;
			}
			XmlElement root = document.DocumentElement;
			
			// A root named rss or rdf:RDF goes to readRSS. A feed root is accepted only with
			// version="0.3", so a feed root with no version attribute ends in the error message.
			if(root.Name == "rss" || root.Name == "rdf:RDF" ){
				readRSS(root);
				return true;
			}else if(root.Name == "feed" && root.Attributes["version"] != null && root.Attributes["version"].Value == "0.3"){
				readATOM(root);
				return true;
			}else{
				MessageBox.Show ( "RSS配信のURLではありません!" );
				return false;
			}
		}//rssRead
		
		/// <summary>
		/// RSSの読み込み
		/// </summary>
		/// <param name="root"></param>
		public void readRSS(XmlElement root){
			// GetElementsByTagName searches at any depth, so it finds items that are children of
			// channel as well as items that are siblings of it. The count is the smaller of the
			// item count and maxItems; for example, 15 items with maxItems 10 give 10 labels.
			XmlNodeList items = root.GetElementsByTagName("item");

			if(items.Count != 0){
				int count;
				if(items.Count < maxItems ) count = items.Count;
				else count = maxItems;
				
				string title = null;
				string link = null;
				int  pos_index = 0;
				
				//RSS上限までのリンク貼り付けを行う
				for(int i = 0;i < count;i++){
					title = link = "";
					XmlNode l_item = items[i];
					// The label just added is taken to be lblArray[i], which holds only because
					// every caller clears lblArray first.
					lblArray.AddNewLinkLabel();
					
					for(int j = 0; j < l_item.ChildNodes.Count;j++){
						XmlNode n_node = l_item.ChildNodes[j];
						switch(n_node.Name){
							case "title":
								title = n_node.InnerText;
								break;
							case "link":
								link = n_node.InnerText;
								break;
							default:
								break;
						}//switch end
						// The scan stops once both values are found. A missing title or link stays
						// "".
						if( title != "" && link != "" ) break;
					}//for j

					//表示設定
					lblArray[i].Text = title;
					// The whole text forms one link, and the feed URL is its link data.
					lblArray[i].Links.Add(0,lblArray[i].Text.Length,link);
					lblArray[i].Left = pos_index;
					// Labels are placed end to end. Widths 120, 80 and 200 give Left values 0, 120
					// and 200, with pos_index ending at 400.
					pos_index += lblArray[i].Width; //後に表示させる文字列の位置を変数に格納しておく
				}//for i

				//パネル幅を変更する
				if(panel1.Width > pos_index - lblArray.maxlblWidth) panel1.Width = pos_index - lblArray.maxlblWidth;
				// The line above narrows the panel to the total width minus the widest label (400
				// - 200 = 200) unless it is already narrower. A lone headline instead gets a panel
				// exactly as wide as itself.
				if( count==1) panel1.Width = pos_index;
			}//ifrd end
		}//readRSS
		
		/// <summary>
		/// ATOM 0.3を読み込む
		/// </summary>
		/// <param name="root"></param>
		public void readATOM(XmlElement root){
			XmlNodeList items = root.GetElementsByTagName("entry");
			if(items.Count != 0){
				int count;
				if(items.Count < maxItems ) count = items.Count;
				else count = maxItems;
				
				string title = null;
				string link = null;
				int pos_index = 0;
				
				for(int i = 0;i < count;i++){
					title = link = "";
					XmlNode l_item = items[i];
					lblArray.AddNewLinkLabel();
					
					for(int j = 0; j < l_item.ChildNodes.Count;j++){
						XmlNode n_node = l_item.ChildNodes[j];
						switch(n_node.Name){
							case "title":
								title = n_node.InnerText;
								break;
							case "link":
								// Only link elements of type text/html supply the href.
								if( n_node.Attributes["type"].Value == "text/html" )
									link = n_node.Attributes["href"].Value;
								break;
							default:
								break;
						}//switch end
						if( title != "" && link != "" ) break;
					}//for j

						lblArray[i].Text = title;
						lblArray[i].Links.Add(0,lblArray[i].Text.Length,link);
						lblArray[i].Left = pos_index;
						pos_index += lblArray[i].Width;
				}//for i
				if(panel1.Width > pos_index - lblArray.maxlblWidth ) panel1.Width = pos_index - lblArray.maxlblWidth;
				if( count == 1 ) panel1.Width = pos_index;
			}
		}//readATOM 0.3

		private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e){
			// The drop-down opens the context menu at y = 24, just below the 24-pixel-high bar.
			contextMenu1.Show( this, new Point(0,24) );
		}//toolBar1_ButtonClick

	}

}
