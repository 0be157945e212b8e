/*
 * Keeps the link labels shown on the host's panel1 and opens the link data of a clicked label in
 * the browser that the host supplies. AddNewLinkLabel puts each new label both in this list and on
 * the panel. Clear disposes the listed labels and then empties the panel and the list. maxlblWidth
 * scans the list for the widest label. Every panel or browser access casts the host to RSSBar.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using SHDocVw;
using System.Drawing;

namespace SampleBars
{
	public class LinkLabelArray : System.Collections.CollectionBase
	{
		readonly UserControl hostControl;
		SHDocVw.WebBrowserClass webControl;

        /// <summary>
        /// The host is cast to RSSBar only when it is used, so a host of another type throws
        /// InvalidCastException at the first add, clear or click, not here.
        /// </summary>
        public LinkLabelArray(UserControl host)
		{
			hostControl = host;
		}

		public void AddNewLinkLabel()
		{
			LinkLabel linkLabel = new LinkLabel();
			// Labels are listed in creation order, so the indexer returns them in the order they
			// were added.
			List.Add(linkLabel);

            ((RSSBar)hostControl).panel1.Controls.Add(linkLabel);
    
			linkLabel.AutoSize = true;
			linkLabel.LinkVisited = true;
			linkLabel.Visible = true;

            // Every label gets the same Top of 5. Horizontal placement is not set here.
            linkLabel.Top = 5;
            linkLabel.Height = 15;
			linkLabel.TextAlign = ContentAlignment.MiddleCenter;

            // ClickHandler calls ToString on e.Link.LinkData, so the caller must give each label's
            // link its data before it can be clicked.
            linkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.ClickHandler);
        }

        // Indexer
        public LinkLabel this[int Index] 
        {
            get 
            { 
                return (LinkLabel)List[Index];
            }
        }
        
        public int maxlblWidth
        {
            get
            {
                // Starts at 0, so an empty list gives 0. Widths 40, 75 and 60 give 75.
                int mw=0;
                foreach (LinkLabel ml in this )
                    if (ml.Width > mw)
                        mw=ml.Width;
                return mw;
            }
        }
        /// <summary>
        /// Disposes the labels in this list, then removes every control on panel1.
        /// </summary>
        public void Clear()
        {
            // The labels are disposed while the list still refers to them. The list is emptied
            // last.
            foreach (LinkLabel ml in this)
                ml.Dispose();
            ((RSSBar)hostControl).panel1.Controls.Clear();
            List.Clear();
        }

        /// <summary>
        /// The browser is fetched from the host on the first click and then reused for later
        /// clicks.
        /// </summary>
        public void ClickHandler (object sender, LinkLabelLinkClickedEventArgs e)
        {
            // WebBrowserClassに高速アクセスさせるためにKeyDownイベント以外に
            // 移送。
            if (webControl == null)
                webControl=((RSSBar)hostControl).getExplorer;

            // Missing.Value fills the four optional COM arguments of Navigate, which must be
            // passed by ref.
            object nil = System.Reflection.Missing.Value;
            // VisitedのところをNavigate前に。
            ((LinkLabel) sender).Links[0].Visited = true;
            webControl.Navigate(e.Link.LinkData.ToString(),
                ref nil, ref nil, ref nil, ref nil);
        }
    }
}
