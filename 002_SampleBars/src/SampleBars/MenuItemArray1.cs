/*
 * Builds the host's context menu from an OPML file in the user's application-data folder. It also
 * keeps a table from channel title to its description, xmlUrl and htmlUrl, and a list of the menu
 * items it created. setContextMenu clears everything and reads the file. Outlines with one
 * attribute become submenus through the recursive AppendItems, and outlines with more than two
 * attributes become channel items. AddMenuConfig then appends the fixed entries. The checked
 * channel item and targetUrl mark the current channel. Clicking a channel, ChangeChannel and
 * ChangeTitleNum stop the host's timer, clear its labels, call rssRead with the channel's xmlUrl
 * and restart the timer. getRandomChannel only changes the checks and targetUrl.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Xml;
using SHDocVw;

namespace SampleBars
{
    public class MenuItemArray1 : System.Collections.CollectionBase
    {
        readonly UserControl hostControl;
        SHDocVw.WebBrowserClass webControl;
        /// <summary>
        /// Resolves to ApplicationData\RSSbar\RSSbar.opml for the current user.
        /// </summary>
        string opmlFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\RSSbar\\RSSbar.opml";
        /// <summary>
        /// Maps each title to string[3] {description, xmlUrl, htmlUrl}. A repeated title overwrites
        /// the earlier entry.
        /// </summary>
        Hashtable title_urlHT;
        /// <summary>
        /// Holds the xmlUrl of the current channel. An empty string means no channel is selected.
        /// </summary>
        public string targetUrl = "";
        /// <summary>
        /// Kept as a field so that the finally block in setContextMenu can close it.
        /// </summary>
        XmlTextReader myXmlReader;
        /// <summary>
        /// The channel shown before a random pick, which the pick does not repeat.
        /// </summary>
        string previousKey = ""; // 連続して同じものを選択しないように。
        public ConfigForm1 frmConfig;
        Random rdm = new Random();
        /// <summary>
        /// A counter shared by the recursive getCheckedTitle calls. It is reset to 0 before each
        /// tree walk.
        /// </summary>
        int nodeIndex;
        string selectedKey;

        public MenuItemArray1(UserControl host)
        {
            hostControl = host;
            title_urlHT = new Hashtable();
        }

        /// <summary>
        /// Copies every listed item into a new array, folder items included.
        /// </summary>
        public MenuItem[] menuItems
        {
            get
            {
                MenuItem[] arrItems = new MenuItem[Count];
                this.List.CopyTo(arrItems, 0);
                return arrItems;
            }
        }

        /// <summary>
        /// Keeps drawing until a key is found that differs from the channel shown, unless only one
        /// channel exists. Each entry of selectedNodeIdx must be a boxed short, or the unboxing
        /// cast throws.
        /// </summary>
        public string getRandomChannel(ArrayList selectedNodeIdx)
        {
            short randIdx=0; // タイトルは１から数えられているのでゼロ以外なら何でも。
            previousKey = getTargetChannel();

            do
            {
                selectedKey = "";
                // The tree path is taken only when the host flag is set and more than one index is
                // given. Otherwise the pick is made from every channel in the table.
                if (((RSSBar)hostControl).bSelectedChannelOnly && 
                    selectedNodeIdx.Count > 1)
                {
                    nodeIndex = 0;
                    // The dialog numbers the channels, also when it has not been opened.
                    if (frmConfig == null)
                        frmConfig = new ConfigForm1(hostControl);
                    TreeNodeCollection myNodes = frmConfig.treeView1.Nodes;

                    // rdm.Next(Count) returns a position from 0 to Count-1. With the list {3, 7},
                    // randIdx becomes 3 or 7.
                    randIdx=(short)selectedNodeIdx[rdm.Next(selectedNodeIdx.Count)];

                    foreach (TreeNode tnParent in myNodes)
                    {
                        getCheckedTitle(tnParent, randIdx, ref selectedKey);
                        if (selectedKey != "")
                            break;
                    }
                }
                else
                {
                    // xml全体から選択
            string[] ch=new string[title_urlHT.Count];
            // Copies the keys to an array so that one can be chosen by position.
            title_urlHT.Keys.CopyTo(ch,0);
            selectedKey = ch[rdm.Next(title_urlHT.Count)]; // OPMLから
                }
            } while (selectedKey == "" || (selectedKey == previousKey && title_urlHT.Count > 1));

            // Checks only the item whose text equals the chosen key and unchecks every other item,
            // folders included.
            foreach (MenuItem mi in this)
            {
                if (mi.Text==selectedKey)
                    mi.Checked = true;
                else
                    mi.Checked = false;
            }

            // Both stores and returns element 1 of the table entry, the xmlUrl.
            string[] val=(string[])title_urlHT[selectedKey];
            return targetUrl=val[1];
        }

        /// <summary>
        /// Numbers nodes in pre-order by incrementing nodeIndex on entry. For top nodes A (children
        /// B, C) and D, the numbers are A=1, B=2, C=3, D=4. The text of the node whose number
        /// equals idx is written to title.
        /// </summary>
        private void getCheckedTitle(
            TreeNode treeNode, short idx, ref string title)
        {
            nodeIndex++;

            if (nodeIndex == idx)
            {
                title = treeNode.Text;
                return;
            }

            foreach (TreeNode tnChild in treeNode.Nodes)
            {
                getCheckedTitle(tnChild, idx, ref title);
                // Stops visiting siblings once a deeper call has set the title.
                if (title != "")
                    break;
            }
        }

        public string[] getValues(String title)
        {
            // A linear scan that compares each key's string form. It returns null when no key
            // matches.
            IDictionaryEnumerator  iEnum = title_urlHT.GetEnumerator();
            while (iEnum.MoveNext())
                if (iEnum.Key.ToString() == title)
                    return (string[])iEnum.Value;

            return null;
        }

        public string getTargetChannel()
        {
            if (targetUrl == "")
                return "";

            string[] val=null;
            // A reverse lookup: it returns the first key whose xmlUrl equals targetUrl. If two
            // channels share a feed URL, which one is returned depends on Hashtable order.
            IDictionaryEnumerator  iEnum = title_urlHT.GetEnumerator();
            while (iEnum.MoveNext())
            {
                val = (string[])iEnum.Value;
                if (val[1] == targetUrl)
                    return iEnum.Key.ToString();
            }
            return "";
        }
        
        public void setContextMenu()
        {
            // Empties the context menu, the list and the table before reading, so nothing from the
            // last build remains.
            Clear();
            try
            {
                myXmlReader = new XmlTextReader(opmlFile);
                // Skipping whitespace matters because AppendItems ends a folder on any node that
                // is not an element or an end element.
                myXmlReader.WhitespaceHandling = WhitespaceHandling.None;

                while(myXmlReader.Read())
                {
                    if (myXmlReader.NodeType == XmlNodeType.Element)
                    {
                        // A folder needs exactly one attribute with non-empty text. A channel
                        // needs more than two attributes. Outlines with exactly two attributes are
                        // skipped.
                        if (myXmlReader.Name == "outline" && myXmlReader.AttributeCount == 1 &&  myXmlReader["text"] != System.String.Empty )
                        {
                            MenuItem miChildren = this.AppendItems(
                                myXmlReader["text"], myXmlReader);
                            ((RSSBar)hostControl).contextMenu1.MenuItems.Add(miChildren);
                        }
                        else if (myXmlReader.Name == "outline" && myXmlReader.AttributeCount > 2)
                        {
                            // XmlNode内でサーチすると、無関係なノードhtml以下まで
                            // touch入られてしまう。( parentNの子ノードサーチすると
                            // html以下まで入られる。
                            string[] hash={myXmlReader["description"],
                            myXmlReader["xmlUrl"],
                            myXmlReader["htmlUrl"]};

                            // The menu text is the same title, so the click and select handlers
                            // find the entry by mi.Text.
                            title_urlHT[myXmlReader["title"]] = hash;

                            MenuItem menuItem = new MenuItem(myXmlReader["title"]);
                            menuItem.Click += new EventHandler(this.menuItem_Click);
                            menuItem.Select += new EventHandler(this.menuItem_Select);
                            List.Add(menuItem);
                            ((RSSBar)hostControl).contextMenu1.MenuItems.Add(menuItem);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any read error shows the message and returns before AddMenuConfig. The menu then
                // keeps only the items added before the failure.
                System.Windows.Forms.MessageBox.Show("OPMLを読み込めません!");
                return;
            }
            finally
            {
                // Also runs when the catch block returns, so the file is closed on both paths.
                if (myXmlReader != null)
                    myXmlReader.Close();
            }

            AddMenuConfig();

            // Re-checks the current channel, because the rebuilt items all start unchecked.
            selectedKey = getTargetChannel();
            if (selectedKey == "")
                return;

            foreach (MenuItem mi in this)
            {
                if (mi.Text==selectedKey)
                    mi.Checked = true;
                else
                    mi.Checked = false;
            }
        }

        /// <summary>
        /// Reads until the matching outline end tag. Channel outlines are empty elements, so they
        /// produce no EndElement and leave the folder open.
        /// </summary>
        public MenuItem AppendItems(string node, XmlTextReader xmlReader)
        {
            // The folder item goes into the list too. Its text is not a table key.
            MenuItem parentNode = new MenuItem(node);
            List.Add(parentNode);

            while(xmlReader.Read())
            {
                switch(xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        // Inside a folder, any element that is not a channel outline is read as a
                        // nested folder by using its text attribute.
                        if (xmlReader.Name=="outline" && xmlReader.AttributeCount>2)
                        {
                            string[] hash={xmlReader["description"],
                            xmlReader["xmlUrl"],
                            xmlReader["htmlUrl"]};

                            title_urlHT[xmlReader["title"]] = hash;

                            MenuItem menuItem = new MenuItem(xmlReader["title"]);
                            menuItem.Click += new EventHandler(this.menuItem_Click);
                            menuItem.Select += new EventHandler(this.menuItem_Select);
                            List.Add(menuItem);
                            parentNode.MenuItems.Add(menuItem);
                        }
                        else
                        {
                            MenuItem menuChildren=this.AppendItems(xmlReader["text"], xmlReader);
                            parentNode.MenuItems.Add(menuChildren);
                        }
                        break;

                    case XmlNodeType.EndElement:
                        // The closing outline tag ends this folder. The caller keeps reading from
                        // the node after it.
                        if (xmlReader.Name=="outline")
                            return parentNode;
                        break;

                    default:
                        // Any other node type, such as a comment, ends the folder early.
                        return parentNode;
                }
            }
            return parentNode;
        }

        /// <summary>
        /// Adds a new MenuItem entry to the list
        /// </summary>
        /// <param name="title">The text of the entry</param>
        public void AddMenuItem(string title)
        {
            // The item is only listed. It is neither added to the context menu nor entered in the
            // table.
            MenuItem menuItem = new MenuItem(title);

            List.Add(menuItem);

            menuItem.Click += new EventHandler(this.menuItem_Click);
            menuItem.Select += new EventHandler(this.menuItem_Select);
        }

        // コンテキストメニューの設定
        public void AddMenuConfig()
        {
            // The entries are a separator, no-selection, a separator and settings. Only the two
            // labelled entries get handlers.
            MenuItem[] menuItemConfig=new MenuItem[4];
            menuItemConfig[0]=new MenuItem("-");
            menuItemConfig[1]=new MenuItem("無選択");
            menuItemConfig[1].Click += new EventHandler(this.NoSelection_Click);
            menuItemConfig[1].Select += new EventHandler(this.NoSelection_Select);
            menuItemConfig[2]=new MenuItem("-");
            menuItemConfig[3]=new MenuItem("設定");
            menuItemConfig[3].Click += new EventHandler(this.menuItemConfig_Click);
            menuItemConfig[3].Select += new EventHandler(this.menuItemConfig_Select);
            ((RSSBar)hostControl).contextMenu1.MenuItems.AddRange(menuItemConfig);
        }

        public void ChangeTitleNum()
        {
            MenuItem selectedMenuItem=null;
            ((RSSBar)hostControl).timer1.Stop();

            foreach (MenuItem selMi in this)
                if (selMi.Checked)
                {
                    selectedMenuItem=selMi;
                    break;
                }

            // When no item is checked, nothing is read and the timer stays stopped.
            if (selectedMenuItem != null)
            {
                ((RSSBar)hostControl).lblArray.Clear();
                string[] val=(string[])title_urlHT[selectedMenuItem.Text];
               string url = val[1];
               // The message shows only when rssRead returns true yet no labels were created.
               if (((RSSBar)hostControl).rssRead(url) && ((RSSBar)hostControl).lblArray.Count == 0)
                   System.Windows.Forms.MessageBox.Show("記事はありません");

                // The timer also drives the schedules, so it runs again after every read; it
                // scrolls only two or more headlines.
                ((RSSBar)hostControl).timer1.Start();
            }
        }

        // 別インスタンスからのターゲット切り替え
        public void ChangeChannel(String title)
        {
            ((RSSBar)hostControl).timer1.Stop();

            // bFound ensures that only the first item with a matching title is checked.
            bool bFound=false;
            foreach (MenuItem mi in this)
                if (mi.Text==title && !bFound)
                {
                    mi.Checked=true;
                    bFound=true;
                }
                else
                    mi.Checked=false;

            ((RSSBar)hostControl).lblArray.Clear();

            // For an unknown title, all items end up unchecked and the labels cleared. targetUrl
            // is unchanged and the timer stays stopped.
            if (!bFound)
                return;

            string[] val=(string[])title_urlHT[title];
            targetUrl=val[1];
            if (((RSSBar)hostControl).rssRead(targetUrl) && ((RSSBar)hostControl).lblArray.Count == 0)
                System.Windows.Forms.MessageBox.Show("記事はありません");

            ((RSSBar)hostControl).timer1.Start();
        }

        // リンクラベル表示位置のToolTip
        private void menuItem_Select(Object sender, System.EventArgs e)
        {
            if (webControl == null)
                webControl=((RSSBar)hostControl).getExplorer;
                
            MenuItem mi=(MenuItem)sender;
            // A channel item's text is its table key, and element 0 is the description.
            String[] val=(string[])title_urlHT[mi.Text];

            webControl.StatusText=val[0];
        }

        // 設定のToolTip
        private void menuItemConfig_Select(Object sender, System.EventArgs e)
        {
            if (webControl == null)
                webControl=((RSSBar)hostControl).getExplorer;
                
            webControl.StatusText="チャンネルの登録/削除および各種設定ができます";
        }

        // 無選択のToolTip
        private void NoSelection_Select(Object sender, System.EventArgs e)
        {
            if (webControl == null)
                webControl=((RSSBar)hostControl).getExplorer;

            webControl.StatusText="いずれのチャンネルも選択されていない状態にします";
        }

        // チャンネルメニューSelect時
        private void menuItem_Click(Object sender, System.EventArgs e)
        {
            MenuItem clickedMenuItem = (MenuItem) sender;
            if (clickedMenuItem.Checked)    // 選択済みは書き換え不要
                return;

            ((RSSBar)hostControl).timer1.Stop();

            // Unchecks every listed item, folders included, before checking the clicked one.
            foreach (MenuItem mi in this)
                mi.Checked=false;

            clickedMenuItem.Checked=true;

            // 記事取得
            ((RSSBar)hostControl).lblArray.Clear();

            string[] val=(string[])title_urlHT[clickedMenuItem.Text];
            // targetUrl is updated before the read, so getTargetChannel reports this channel from
            // now on.
            targetUrl=val[1];
            if (((RSSBar)hostControl).rssRead(targetUrl) && ((RSSBar)hostControl).lblArray.Count == 0)
                System.Windows.Forms.MessageBox.Show("記事はありません");

            ((RSSBar)hostControl).timer1.Start();
        }

        // 設定ダイアログ呼び出し
        private void menuItemConfig_Click(Object sender, System.EventArgs e)
        {
            // 設定ダイアログ呼び出し
            frmConfig=new ConfigForm1(hostControl);
            // Each click creates a new dialog and replaces frmConfig, which getRandomChannel then
            // uses for numbering.
            frmConfig.Show();
        }

        // 選択解除
        private void NoSelection_Click(Object sender, System.EventArgs e)
        {
            MenuItem selectedMenuItem=null;
            ((RSSBar)hostControl).timer1.Stop();

            // Only the first checked item is found and unchecked.
            foreach (MenuItem selMi in this)
                if (selMi.Checked)
                {
                    selectedMenuItem=selMi;
                    selectedMenuItem.Checked=false;
                    break;
                }

            if (selectedMenuItem != null)
            {
                ((RSSBar)hostControl).lblArray.Clear();
                // An empty targetUrl makes getTargetChannel return "". The timer is not restarted.
                targetUrl="";
            }
        }

        // Indexer
        public MenuItem this[int Index] 
        {
            get { return (MenuItem)List[Index]; }
        }
        /// <summary>
        /// Empties the entire context menu, the fixed entries included, along with the list and the
        /// table.
        /// </summary>
        public void Clear()
        {
            ((RSSBar)hostControl).contextMenu1.MenuItems.Clear();
            List.Clear();
            title_urlHT.Clear();
        }
    }
}
