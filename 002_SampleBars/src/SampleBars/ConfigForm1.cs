/*
 * A settings dialog that edits the RSSbar.opml channel list and the band's options. The
 * constructor copies the band's values into the controls, loads the OPML file and builds a
 * checkable tree. Channels are identified to the band by depth-first numbers shared with
 * selectedChannelsIdx. Adding or deleting saves the file at once, rebuilds the band's menu and
 * renumbers the checks. OK writes the options back to the band.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Xml;

namespace SampleBars
{
	/// <summary>
	/// 設定ダイアログ: registers and deletes the channels of RSSbar.opml, checks the channels that
	/// random switching picks from, and sets the headline count, scroll speed and intervals.
	/// </summary>
	public class ConfigForm1 : System.Windows.Forms.Form
	{
		public System.Windows.Forms.TreeView treeView1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox textBoxTitle;
		private System.Windows.Forms.TextBox textBoxXmlUrl;
		private System.Windows.Forms.TextBox textBoxHtmlUrl;
		private System.Windows.Forms.TextBox textBoxDescription;
		private System.Windows.Forms.NumericUpDown numericUpDownTitleNum;
		private System.Windows.Forms.NumericUpDown numericUpDownScrollSpeed;
		private System.Windows.Forms.NumericUpDown numericUpDownUpdate;
		private System.Windows.Forms.NumericUpDown numericUpDownRandom;
		private System.Windows.Forms.CheckBox checkBoxRandom;
		private System.Windows.Forms.CheckBox checkBoxSelectedOnly;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Button buttonDelete;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private RSSBar bar;
		private XmlDocument opml;
		private string opmlFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RSSbar\\RSSbar.opml";

		public ConfigForm1(UserControl host)
		{
			InitializeComponent();
			bar = (RSSBar)host;
			// Setting Value outside Minimum..Maximum throws ArgumentOutOfRangeException, so
			// MaxItems and ScrollSpeed must be 1 to 10000 and the other two values 0 to 10000.
			numericUpDownTitleNum.Value = bar.MaxItems;
			numericUpDownScrollSpeed.Value = bar.ScrollSpeed;
			numericUpDownUpdate.Value = bar.TimeUpdateSpan;
			checkBoxRandom.Checked = bar.bRandomChannel;
			numericUpDownRandom.Value = bar.TimeChangeChannelSpan;
			checkBoxSelectedOnly.Checked = bar.bSelectedChannelOnly;
			opml = new XmlDocument();
			// A missing or malformed file makes Load throw, and the dialog is not built.
			opml.Load(opmlFile);
			BuildTree(null);
		}

		private void InitializeComponent()
		{
			this.treeView1 = new System.Windows.Forms.TreeView();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.textBoxTitle = new System.Windows.Forms.TextBox();
			this.textBoxXmlUrl = new System.Windows.Forms.TextBox();
			this.textBoxHtmlUrl = new System.Windows.Forms.TextBox();
			this.textBoxDescription = new System.Windows.Forms.TextBox();
			this.numericUpDownTitleNum = new System.Windows.Forms.NumericUpDown();
			this.numericUpDownScrollSpeed = new System.Windows.Forms.NumericUpDown();
			this.numericUpDownUpdate = new System.Windows.Forms.NumericUpDown();
			this.numericUpDownRandom = new System.Windows.Forms.NumericUpDown();
			this.checkBoxRandom = new System.Windows.Forms.CheckBox();
			this.checkBoxSelectedOnly = new System.Windows.Forms.CheckBox();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.buttonDelete = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownTitleNum)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownScrollSpeed)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownUpdate)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownRandom)).BeginInit();
			this.SuspendLayout();
			// 
			// treeView1
			// 
			this.treeView1.CheckBoxes = true;
			this.treeView1.HideSelection = false;
			this.treeView1.Location = new System.Drawing.Point(12, 12);
			this.treeView1.Name = "treeView1";
			this.treeView1.Size = new System.Drawing.Size(220, 356);
			this.treeView1.TabIndex = 0;
			this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(244, 15);
			this.label1.Name = "label1";
			this.label1.TabIndex = 1;
			this.label1.Text = "タイトル";
			// 
			// textBoxTitle
			// 
			this.textBoxTitle.Location = new System.Drawing.Point(340, 12);
			this.textBoxTitle.Name = "textBoxTitle";
			this.textBoxTitle.Size = new System.Drawing.Size(208, 19);
			this.textBoxTitle.TabIndex = 2;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(244, 40);
			this.label2.Name = "label2";
			this.label2.TabIndex = 3;
			this.label2.Text = "RSSのURL";
			// 
			// textBoxXmlUrl
			// 
			this.textBoxXmlUrl.Location = new System.Drawing.Point(340, 37);
			this.textBoxXmlUrl.Name = "textBoxXmlUrl";
			this.textBoxXmlUrl.Size = new System.Drawing.Size(208, 19);
			this.textBoxXmlUrl.TabIndex = 4;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(244, 65);
			this.label3.Name = "label3";
			this.label3.TabIndex = 5;
			this.label3.Text = "サイトのURL";
			// 
			// textBoxHtmlUrl
			// 
			this.textBoxHtmlUrl.Location = new System.Drawing.Point(340, 62);
			this.textBoxHtmlUrl.Name = "textBoxHtmlUrl";
			this.textBoxHtmlUrl.Size = new System.Drawing.Size(208, 19);
			this.textBoxHtmlUrl.TabIndex = 6;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(244, 90);
			this.label4.Name = "label4";
			this.label4.TabIndex = 7;
			this.label4.Text = "説明";
			// 
			// textBoxDescription
			// 
			this.textBoxDescription.Location = new System.Drawing.Point(340, 87);
			this.textBoxDescription.Name = "textBoxDescription";
			this.textBoxDescription.Size = new System.Drawing.Size(208, 19);
			this.textBoxDescription.TabIndex = 8;
			// 
			// buttonAdd
			// 
			this.buttonAdd.Location = new System.Drawing.Point(392, 112);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.Size = new System.Drawing.Size(75, 23);
			this.buttonAdd.TabIndex = 9;
			this.buttonAdd.Text = "登録";
			this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
			// 
			// buttonDelete
			// 
			this.buttonDelete.Location = new System.Drawing.Point(473, 112);
			this.buttonDelete.Name = "buttonDelete";
			this.buttonDelete.Size = new System.Drawing.Size(75, 23);
			this.buttonDelete.TabIndex = 10;
			this.buttonDelete.Text = "削除";
			this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(244, 160);
			this.label5.Name = "label5";
			this.label5.TabIndex = 11;
			this.label5.Text = "表示件数";
			// 
			// numericUpDownTitleNum
			// 
			this.numericUpDownTitleNum.Location = new System.Drawing.Point(428, 158);
			this.numericUpDownTitleNum.Name = "numericUpDownTitleNum";
			this.numericUpDownTitleNum.Size = new System.Drawing.Size(120, 19);
			this.numericUpDownTitleNum.TabIndex = 12;
			this.numericUpDownTitleNum.Maximum = new decimal(new int[] { 10000, 0, 0, 0});
			this.numericUpDownTitleNum.Minimum = new decimal(new int[] { 1, 0, 0, 0});
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(244, 185);
			this.label6.Name = "label6";
			this.label6.TabIndex = 13;
			this.label6.Text = "スクロール速度(ミリ秒)";
			// 
			// numericUpDownScrollSpeed
			// 
			this.numericUpDownScrollSpeed.Location = new System.Drawing.Point(428, 183);
			this.numericUpDownScrollSpeed.Name = "numericUpDownScrollSpeed";
			this.numericUpDownScrollSpeed.Size = new System.Drawing.Size(120, 19);
			this.numericUpDownScrollSpeed.TabIndex = 14;
			this.numericUpDownScrollSpeed.Maximum = new decimal(new int[] { 10000, 0, 0, 0});
			this.numericUpDownScrollSpeed.Minimum = new decimal(new int[] { 1, 0, 0, 0});
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(244, 210);
			this.label7.Name = "label7";
			this.label7.TabIndex = 15;
			this.label7.Text = "更新間隔(分、0で更新しない)";
			// 
			// numericUpDownUpdate
			// 
			this.numericUpDownUpdate.Location = new System.Drawing.Point(428, 208);
			this.numericUpDownUpdate.Name = "numericUpDownUpdate";
			this.numericUpDownUpdate.Size = new System.Drawing.Size(120, 19);
			this.numericUpDownUpdate.TabIndex = 16;
			this.numericUpDownUpdate.Maximum = new decimal(new int[] { 10000, 0, 0, 0});
			// 
			// checkBoxRandom
			// 
			this.checkBoxRandom.AutoSize = true;
			this.checkBoxRandom.Location = new System.Drawing.Point(244, 235);
			this.checkBoxRandom.Name = "checkBoxRandom";
			this.checkBoxRandom.TabIndex = 17;
			this.checkBoxRandom.Text = "ランダムに変更(分ごと)";
			// 
			// numericUpDownRandom
			// 
			this.numericUpDownRandom.Location = new System.Drawing.Point(428, 233);
			this.numericUpDownRandom.Name = "numericUpDownRandom";
			this.numericUpDownRandom.Size = new System.Drawing.Size(120, 19);
			this.numericUpDownRandom.TabIndex = 18;
			this.numericUpDownRandom.Maximum = new decimal(new int[] { 10000, 0, 0, 0});
			// 
			// checkBoxSelectedOnly
			// 
			this.checkBoxSelectedOnly.AutoSize = true;
			this.checkBoxSelectedOnly.Location = new System.Drawing.Point(260, 260);
			this.checkBoxSelectedOnly.Name = "checkBoxSelectedOnly";
			this.checkBoxSelectedOnly.TabIndex = 19;
			this.checkBoxSelectedOnly.Text = "チェックしたチャンネルからのみ";
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(392, 345);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 20;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(473, 345);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 21;
			this.buttonCancel.Text = "キャンセル";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// ConfigForm1
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(560, 380);
			this.Controls.Add(this.treeView1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.textBoxTitle);
			this.Controls.Add(this.textBoxXmlUrl);
			this.Controls.Add(this.textBoxHtmlUrl);
			this.Controls.Add(this.textBoxDescription);
			this.Controls.Add(this.numericUpDownTitleNum);
			this.Controls.Add(this.numericUpDownScrollSpeed);
			this.Controls.Add(this.numericUpDownUpdate);
			this.Controls.Add(this.numericUpDownRandom);
			this.Controls.Add(this.checkBoxRandom);
			this.Controls.Add(this.checkBoxSelectedOnly);
			this.Controls.Add(this.buttonAdd);
			this.Controls.Add(this.buttonDelete);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "ConfigForm1";
			this.Text = "RSSbar 設定";
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownTitleNum)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownScrollSpeed)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownUpdate)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownRandom)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Builds the tree from the OPML document. A channel starts checked when its outline is in
		/// checkedOutlines or, with none given, when its number is in the band's selectedChannelsIdx.
		/// </summary>
		private void BuildTree(ArrayList checkedOutlines)
		{
			treeView1.Nodes.Clear();
			// The counter starts at 0, so the first outline gets number 1.
			short n = 0;
			AddNodes(treeView1.Nodes, opml.DocumentElement["body"], ref n, checkedOutlines);
			treeView1.ExpandAll();
		}

		/// <summary>
		/// An outline with more than two attributes is a channel, as setContextMenu reads it; any
		/// other is a folder.
		/// </summary>
		private static bool IsChannel(object outline)
		{
			// For example, a folder written with only a text attribute is a folder, while an
			// outline added by buttonAdd_Click carries five attributes and is a channel.
			return ((XmlNode)outline).Attributes.Count > 2;
		}

		/// <summary>
		/// Numbers the nodes from 1, depth first, parent before children, as
		/// MenuItemArray1.getCheckedTitle counts them.
		/// </summary>
		private void AddNodes(TreeNodeCollection nodes, XmlNode parent, ref short n, ArrayList checkedOutlines)
		{
			foreach (XmlNode outline in parent.SelectNodes("outline"))
			{
				n++;
				bool channel = IsChannel(outline);
				// Folders show their text attribute and channels their title; an outline without
				// that attribute throws a NullReferenceException here.
				TreeNode node = nodes.Add(outline.Attributes[channel ? "title" : "text"].Value);
				node.Tag = outline;
				// Contains gets a boxed short and compares by Equals, so the numbers in
				// selectedChannelsIdx must be boxed shorts too: a boxed int 3 does not match short
				// 3.
				node.Checked = channel && (checkedOutlines == null ? bar.selectedChannelsIdx.Contains(n) : checkedOutlines.Contains(outline));
				// The parent is counted before the recursion, which gives the order A 1, F 2, B 3,
				// C 4.
				AddNodes(node.Nodes, outline, ref n, checkedOutlines);
			}
		}

		/// <summary>
		/// Collects the checked channels: their numbers, as boxed short, and their outlines.
		/// </summary>
		private void GetChecked(TreeNodeCollection nodes, ref short n, ArrayList numbers, ArrayList outlines)
		{
			foreach (TreeNode node in nodes)
			{
				n++;
				// Folders still advance the counter so that numbers line up with AddNodes, but
				// they are never collected.
				if (node.Checked && IsChannel(node.Tag))
				{
					numbers.Add(n);
					outlines.Add(node.Tag);
				}
				GetChecked(node.Nodes, ref n, numbers, outlines);
			}
		}

		private ArrayList CheckedNumbers()
		{
			short n = 0;
			ArrayList numbers = new ArrayList();
			GetChecked(treeView1.Nodes, ref n, numbers, new ArrayList());
			return numbers;
		}

		/// <summary>
		/// Writes RSSbar.opml, then rebuilds the band's menu and the tree. The checked channels
		/// stay checked; their numbers change with the file, so the band takes them now.
		/// </summary>
		private void SaveOpml()
		{
			opml.Save(opmlFile);
			bar.menuArray1.setContextMenu();
			short n = 0;
			ArrayList outlines = new ArrayList();
			// The outlines are gathered before BuildTree clears the nodes. The XmlNode references
			// outlive the edit, so a check follows its channel rather than its old number.
			GetChecked(treeView1.Nodes, ref n, new ArrayList(), outlines);
			BuildTree(outlines);
			// For example, with B (3) checked and A deleted, B becomes 2 and the band gets {2}.
			// This happens even if the dialog is then cancelled.
			bar.selectedChannelsIdx = CheckedNumbers();
		}

		private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
		{
			// The values are read as description, xmlUrl and htmlUrl; when getValues returns null,
			// the boxes keep what they held.
			string[] values = bar.menuArray1.getValues(e.Node.Text);
			if (values == null)
				return;
			textBoxTitle.Text = e.Node.Text;
			textBoxDescription.Text = values[0];
			textBoxXmlUrl.Text = values[1];
			textBoxHtmlUrl.Text = values[2];
		}

		/// <summary>
		/// Registers a channel in the selected folder, or at the top when no folder is selected.
		/// </summary>
		private void buttonAdd_Click(object sender, EventArgs e)
		{
			// Only the title and the RSS URL are required; the site URL and the description may be
			// empty.
			if (textBoxTitle.Text == "" || textBoxXmlUrl.Text == "")
			{
				MessageBox.Show("タイトルとRSSのURLを入力してください", "登録失敗", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			XmlElement outline = opml.CreateElement("outline");
			outline.SetAttribute("text", textBoxTitle.Text);
			outline.SetAttribute("title", textBoxTitle.Text);
			outline.SetAttribute("xmlUrl", textBoxXmlUrl.Text);
			outline.SetAttribute("htmlUrl", textBoxHtmlUrl.Text);
			outline.SetAttribute("description", textBoxDescription.Text);

			XmlNode parent = opml.DocumentElement["body"];
			// When a channel is selected, the new one goes under body rather than beside it.
			if (treeView1.SelectedNode != null && !IsChannel(treeView1.SelectedNode.Tag))
				parent = (XmlNode)treeView1.SelectedNode.Tag;
			parent.AppendChild(outline);
			SaveOpml();
		}

		/// <summary>
		/// Deletes the selected channel, or the selected folder with its channels.
		/// </summary>
		private void buttonDelete_Click(object sender, EventArgs e)
		{
			if (treeView1.SelectedNode == null)
				return;
			XmlNode outline = (XmlNode)treeView1.SelectedNode.Tag;
			// Removing a folder's outline also removes every channel inside it.
			outline.ParentNode.RemoveChild(outline);
			SaveOpml();
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			bar.ScrollSpeed = (int)numericUpDownScrollSpeed.Value;
			bar.TimeUpdateSpan = (int)numericUpDownUpdate.Value;
			// An interval of 0 turns updating off; otherwise the next update is due that many
			// minutes from now.
			bar.bUpdateTitles = bar.TimeUpdateSpan != 0;
			bar.TimeUpdate = DateTime.Now.AddMinutes(bar.TimeUpdateSpan);
			bar.TimeChangeChannelSpan = (int)numericUpDownRandom.Value;
			// As ReadConfig: random switching is on only with a nonzero interval.
			bar.bRandomChannel = checkBoxRandom.Checked && bar.TimeChangeChannelSpan != 0;
			bar.TimeChangeChannel = DateTime.Now.AddMinutes(bar.TimeChangeChannelSpan);
			bar.bSelectedChannelOnly = checkBoxSelectedOnly.Checked;
			bar.selectedChannelsIdx = CheckedNumbers();
			// MaxItems reloads the current channel, so it is set last and only when it changes.
			if (bar.MaxItems != (int)numericUpDownTitleNum.Value)
				bar.MaxItems = (int)numericUpDownTitleNum.Value;
			Close();
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
