/*
 * Shows a full-screen file picker for opening or saving a file, built from stacked child controls:
 * a label showing the current folder, a file-name input row in save mode only, a navigation bar,
 * and a scrolling list of subfolders and matching files. OpenDialog or SaveDialog sets the start
 * folder, the '|'-separated filter list and the dialog type, then ShowDialog rebuilds every child.
 * Picking a folder in the list descends into it and updates the label. Picking a file finishes an
 * open dialog, or copies the name into the input row of a save dialog. Exit, save and open choices
 * raise GotSelection, after which the host calls Close to remove the picker and read SelectedFile.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Custom
{
    public class FileBrowser : UserControl
    {
        /// <summary>
        /// Loads the folder and file bitmaps by name from the LiteTrack resources.
        /// </summary>
        private System.ComponentModel.ComponentResourceManager resources;
        /// <summary>
        /// Raised on an open choice, on save and on exit. It is invoked with no null check, so a
        /// handler must be attached before a dialog is shown.
        /// </summary>
        public event EventHandler GotSelection;

        /// <summary>
        /// Full path of the chosen file, or "" after exit.
        /// </summary>
        public string SelectedFile;
        /// <summary>
        /// The child controls are rebuilt on every ShowDialog. tbf stays null except in save mode.
        /// </summary>
        FileBrowserBox box;
        FileBrowserBar bar;
        FileBrowserLabel lab;
        FileBrowserInput tbf;
        string iniFile;
        string iniFolder;
        string iniFilter;
        /// <summary>
        /// The filter tokens, with cFilter as the index of the one in use.
        /// </summary>
        string [] filters;
        int cFilter;
        /// <summary>
        /// A new menu is built each time it opens and is disposed when it closes.
        /// </summary>
        CustomMenu filtermenu;
        int dialogType; // 0=select file dialog, 1=save file dialog
        /// <summary>
        /// When true, a single tap acts as a double tap. It is copied into the bar and the list
        /// only when ShowDialog builds them, so set it before opening a dialog.
        /// </summary>
        public bool sClick;

        /// <summary>
        /// No child controls exist until OpenDialog or SaveDialog runs. The control starts at the
        /// size of the primary screen's working area.
        /// </summary>
        public FileBrowser()
        {
            resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));
            this.Size = Screen.PrimaryScreen.WorkingArea.Size;
            this.BackColor = Color.White;
            this.SelectedFile = "";
            this.iniFile = "";
            this.iniFolder = "";
            this.iniFilter = "";
            this.cFilter = 0;
            sClick = false;
        }

        /// <summary>
        /// Before the first dialog there are no children, so lab and bar are still null. inc is the
        /// height of the rows above the list: 96 for label and bar, or 144 with the input row. For
        /// example, a height of 268 in save mode leaves 124 for the list.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (this.Controls.Count == 0) return;
            int inc = 96;
            lab.Size = bar.Size = new Size(this.Width, 48);
            if (tbf != null)
            {
                tbf.Size = new Size(this.Width, 48);
                inc += 48;
            }
            if (box != null)
                box.Size = new Size(this.Width, this.Height - inc);
        }

        /// <summary>
        /// Starts an open dialog after normalizing its inputs. "Maps" becomes "\Maps". An empty or
        /// null folder becomes the root. A folder that does not exist falls back to "\My
        /// Documents". An empty filter becomes "all".
        /// </summary>
        public void OpenDialog(string dir, string ext)
        {
            iniFolder = dir;
            iniFilter = ext;
            if (iniFolder == "" || iniFolder == null) iniFolder = "\\";
            else if (!iniFolder.StartsWith("\\")) iniFolder = "\\" + iniFolder;
            if (!Directory.Exists(iniFolder)) iniFolder = "\\My Documents";
            if (iniFilter == "" || iniFilter == null) iniFilter = "all";
            // Mtd.tokens turns the '|'-separated string into the filter list. For example,
            // "tracks|all" gives two menu choices.
            filters = Mtd.tokens(iniFilter, '|');
            dialogType = 0;
            ShowDialog();
        }

        /// <summary>
        /// Starts a save dialog that offers a folder and a file name. Unlike OpenDialog, the folder
        /// is used as given, without an existence check.
        /// </summary>
        public void SaveDialog(string fileFullPath, string ext)
        {
            // A plain file name goes to the root; it is the name the dialog offers.
            if (fileFullPath.IndexOfAny(new char[] {'\\', '/'}) < 0)
            {
                iniFolder = "\\";
                iniFile = fileFullPath;
            }
            else
            {
                int x = fileFullPath.LastIndexOfAny(new char[] {'\\', '/'});
                // The split is at the last '\' or '/'. For "\a.ltf" it gives folder "\" and file
                // "a.ltf". For "\My Documents\a.ltf" it gives "\My Documents" and "a.ltf".
                if (x == 0) iniFolder = "\\";
                else iniFolder = fileFullPath.Substring(0, x);
                iniFile = fileFullPath.Substring(x + 1);
            }
            // With no extension, the only filter is "all", which the list turns into "*.*".
            if (ext == "")
            {
                iniFilter = "all";
                filters = new string[] { iniFilter };
            }
            else
            {
                iniFilter = ext;
                filters = Mtd.tokens(iniFilter, '|');
            }
            dialogType = 1;
            ShowDialog();
        }

        /// <summary>
        /// Builds the rows from top to bottom: the label at y 0, the input at y 48 in save mode,
        /// the bar just below, and the list below the bar. In open mode the bar sits at 48 and the
        /// list at 96. In save mode they sit at 96 and 144.
        /// </summary>
        private void ShowDialog()
        {
            this.Controls.Clear();
            // Each dialog starts at its first filter, without the input row of an earlier save
            // dialog: an index into an earlier list means nothing in the new one.
            cFilter = 0;
            tbf = null;
            int Ypos = 0;
            lab = new FileBrowserLabel((Bitmap)resources.GetObject("FolderOpen"), iniFolder);
            this.Controls.Add(lab);
            lab.Location = new Point(0, 0);
            if (dialogType == 1)
            {
                Ypos = 48;
                tbf = new FileBrowserInput((Bitmap)resources.GetObject("FileSave"), iniFile, filters[cFilter]);
                // The input row's filter cell toggles the same menu as the bar's filter cell.
                tbf.FilterMenu += new EventHandler(bar_Menu);
                this.Controls.Add(tbf);
                tbf.Location = new Point(0, 48);
            }
            bar = new FileBrowserBar(dialogType, (Bitmap)resources.GetObject("FolderUpper"), filters[cFilter]);
            this.Controls.Add(bar);
            bar.Location = new Point(0, Ypos + 48);
            bar.KeyDown += new KeyEventHandler(bar_KeyDown);
            bar.Exit += new EventHandler(bar_Exit);
            bar.UpOneLevel += new EventHandler(bar_Uplevel);
            bar.FilterMenu += new EventHandler(bar_Menu);
            bar.SaveFile += new EventHandler(bar_Save);
            bar.sClick = sClick;

            // The list gets the folder and filter strings, not a copy of the filter list. Later
            // navigation changes box.cFolder, which other methods read as the current folder.
            box = new FileBrowserBox(iniFolder, filters[cFilter]);
            this.Controls.Add(box);
            box.Size = new Size(this.Width, this.Height - (Ypos+96));
            box.Location = new Point(0, Ypos + 96);
            box.NewFolder += new EventHandler(box_NewFolder);
            box.Done += new EventHandler(box_Done);
            box.sClick = sClick;
            // box.ShowDialog casts its Parent to FileBrowser and focuses the bar, so it must run
            // after the box and bar have been added.
            this.Refresh();
            box.ShowDialog();
        }

        /// <summary>
        /// Removes the picker from its parent and returns the choice. This requires the picker to
        /// still have a parent.
        /// </summary>
        public string Close()
        {
            this.Parent.Controls.Remove(this);
            return this.SelectedFile;
        }

        void bar_Save(object sender, EventArgs e)
        {
            // Joins the list's current folder with the typed name. For example, "\My Documents"
            // and "a.ltf" give "\My Documents\a.ltf".
            this.SelectedFile = Path.Combine(box.cFolder, tbf.FileName);
            this.GotSelection.Invoke(this, EventArgs.Empty);
        }

        void bar_Exit(object sender, EventArgs e)
        {
            // An empty SelectedFile tells the GotSelection handler that nothing was chosen.
            this.SelectedFile = "";
            this.GotSelection.Invoke(this, EventArgs.Empty);
        }

        void bar_Uplevel(object sender, EventArgs e)
        {
            // Cut the last path segment at '\' or '/': "\My Documents\Maps" becomes "\My
            // Documents". From "\My Documents" or from the root "\", the cut leaves "", which the
            // next line turns back into the root.
            box.cFolder = box.cFolder.Substring(0, box.cFolder.LastIndexOfAny(new char[] {'\\', '/'}));
            if (box.cFolder == "" || box.cFolder == null) box.cFolder = "\\";
            // The label is updated first, then the list is reloaded from the new folder.
            box_NewFolder(this, EventArgs.Empty);
            box.ShowDialog();
        }

        /// <summary>
        /// Enter on the bar goes up a level. Down moves focus into the list at box.index, which is
        /// 0 after each reload, or the last item tapped.
        /// </summary>
        void bar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) bar_Uplevel(sender, EventArgs.Empty);
            if (e.KeyCode == Keys.Down)
                if (box.Controls.Count > 0)
                    box.Controls[box.index].Focus();
        }

        void bar_Menu(object sender, EventArgs e)
        {
            // On first use filtermenu is null and not among the Controls, so the menu opens. Later
            // calls toggle it.
            if (!this.Controls.Contains(filtermenu)) OpenFilterMenu();
            else CloseFilterMenu();
        }

        /// <summary>
        /// The menu drops just below the row that holds the filter cell, at y 95. In save mode it
        /// aligns with the input row's 96-pixel cell. In open mode it aligns with the bar's cell,
        /// which starts 144 pixels from the right.
        /// </summary>
        private void OpenFilterMenu()
        {
            filtermenu = new CustomMenu();
            filtermenu.Width = 97;
            if (dialogType == 1) filtermenu.Location = new Point(this.Width - 96, 95);
            else filtermenu.Location = new Point(this.Width - 144, 95);
            filtermenu.Font = new Font("Tahoma", 12, FontStyle.Regular);
            filtermenu.Add(filters);
            this.Controls.Add(filtermenu);
            filtermenu.BringToFront();
            filtermenu.Focus();
            filtermenu.SetIndex(cFilter);
            filtermenu.GotSelection += new EventHandler(filtermenu_GotSelection);
        }

        /// <summary>
        /// The menu is disposed here, so any later read of its Index must happen before this call.
        /// </summary>
        private void CloseFilterMenu()
        {
            this.Controls.Remove(filtermenu);
            filtermenu.Dispose();
        }

        /// <summary>
        /// Applies the filter chosen in the menu. Index is read before the menu is disposed.
        /// Choosing the current filter only closes the menu.
        /// </summary>
        private void SetFilter()
        {
            int curFilter = filtermenu.Index;
            CloseFilterMenu();
            if (cFilter == curFilter) return;
            cFilter = curFilter;
            if (dialogType == 1)
            {
                tbf.ifilter = filters[cFilter];
                if (tbf.ifilter != "all")
                {
                    // In save mode, the typed name's extension is swapped for the filter's. For
                    // "tracks", FormatFilter gives "*.ltf" and Substring(2) gives "ltf", so
                    // "a.txt" becomes "a.ltf". A name with no dot, or a dot only at position 0,
                    // gets ".ltf" appended. Setting the text updates FileName through TextChanged.
                    string ext = box.FormatFilter(tbf.ifilter).Substring(2);
                    int i = tbf.FileName.LastIndexOf(".");
                    if (i <= 0) tbf.tbf.Text = tbf.FileName + "." + ext;
                    else tbf.tbf.Text = tbf.FileName.Substring(0, i + 1) + ext;
                }
                tbf.Refresh();
            }
            // The bar shows the new filter, and the list reloads with it.
            bar.ifilter = filters[cFilter];
            box.cFilter = filters[cFilter];
            box.ShowDialog();
        }

        void filtermenu_GotSelection(object sender, EventArgs e)
        {
            SetFilter();
        }

        /// <summary>
        /// Keeps the label in step with the folder the list is showing.
        /// </summary>
        void box_NewFolder(object sender, EventArgs e)
        {
            lab.itext = box.cFolder;
            lab.Refresh();
        }

        /// <summary>
        /// Open mode ends the dialog with the full path. Save mode stays open and puts only the
        /// part after the last separator into the name box. A later save rebuilds SelectedFile from
        /// the folder and the typed name.
        /// </summary>
        void box_Done(object sender, EventArgs e)
        {
            SelectedFile = box.SelectedItem;
            if (dialogType == 1)
                tbf.tbf.Text = SelectedFile.Substring(SelectedFile.LastIndexOfAny(new char[] {'\\', '/'}) + 1);
            else this.GotSelection.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lists subfolders first and then files, each as a 48-pixel item. count is the number of
        /// items and index is the position of the current one. Folder selection descends in place.
        /// File selection raises Done with the full path in SelectedItem.
        /// </summary>
        public class FileBrowserBox : UserControl // shows folders and files in the selected directory
        {
            public event EventHandler NewFolder;
            public event EventHandler Done;
            System.ComponentModel.ComponentResourceManager resources;
            List<string> files;
            List<string> subfolders;
            Bitmap icofolder;
            Bitmap icofile;
            public int count = 0;
            public int index = 0;
            public string SelectedItem = "";
            public string cFolder = "";
            public string cFilter = "";
            public bool sClick = false;

            public FileBrowserBox(string dir, string ext)
                : base()
            {
                cFolder = dir;
                cFilter = ext;
                Initialize();
            }

            private void Initialize()
            {
                resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));
                icofolder = (Bitmap)resources.GetObject("FolderClose");
                icofile = (Bitmap)resources.GetObject("FileGeneric");
                // Starts with the screen height minus the 96 pixels of the label and bar.
                // ShowDialog and OnResize of the picker later set the real size.
                this.Size = new Size(Screen.PrimaryScreen.WorkingArea.Width, Screen.PrimaryScreen.WorkingArea.Height - 96);
                this.AutoScroll = true;
                this.BackColor = Color.White;
            }

            /// <summary>
            /// Rebuilds the list from cFolder and cFilter. The children are copied to an array
            /// before disposal, because disposing a child removes it from Controls while it is
            /// being enumerated. Directory.GetDirectories and GetFiles throw if cFolder does not
            /// exist.
            /// </summary>
            public void ShowDialog()
            {
                foreach (Control c in this.Controls.Cast<Control>().ToArray()) c.Dispose();
                this.Controls.Clear();
                string[] tfolder;
                int i;

                if (subfolders != null) subfolders.Clear();
                if (files != null) files.Clear();

                tfolder = Directory.GetDirectories(cFolder);
                for (i = 0; i < tfolder.Length; i++)
                    tfolder[i] = tfolder[i].Substring(tfolder[i].LastIndexOfAny(new char[] {'\\', '/'}) + 1);
                subfolders = tfolder.ToList();
                subfolders.Sort();

                tfolder = Directory.GetFiles(cFolder, FormatFilter(cFilter));
                for (i = 0; i < tfolder.Length; i++)
                    tfolder[i] = tfolder[i].Substring(tfolder[i].LastIndexOfAny(new char[] {'\\', '/'}) + 1);
                files = tfolder.ToList();
                files.Sort();

                // SetupItem uses count as the Controls index of the item it just added. This holds
                // only because Controls was emptied above.
                count = 0;
                for (i = 0; i < subfolders.Count; i++)
                    SetupItem(icofolder, subfolders[i]);
                for (i = 0; i < files.Count; i++)
                    SetupItem(icofile, files[i]);

                index = 0;
                ((FileBrowser)this.Parent).bar.Focus();
            }

            /// <summary>
            /// Each item sits 48 pixels below the previous one. For example, the third item (count
            /// 2) is placed at y 96. sClick goes into the item's Tag, which OnMouseDown reads.
            /// </summary>
            private void SetupItem(Image icon, string text)
            {
                this.Controls.Add(new FileBrowserItem(icon, text));
                this.Controls[count].Location = new Point(0, 48 * count);
                this.Controls[count].KeyDown += new KeyEventHandler(Item_KeyDown);
                this.Controls[count].Tag = sClick;
                ((FileBrowserItem)this.Controls[count]).NewIndex += new EventHandler(Item_NewIndex);
                ((FileBrowserItem)this.Controls[count]).ItemSelected += new EventHandler(Item_ItemSelected);
                count++;
            }

            /// <summary>
            /// Maps filter names to wildcard patterns. "exec" and "text" are aliases for "exe" and
            /// "txt". An unknown name is returned unchanged, so "*.csv" works directly as a
            /// pattern. In SetFilter, that same string gives "csv" as the extension.
            /// </summary>
            public string FormatFilter(string filter)
            {
                if (filter == "all") return "*.*";
                if (filter == "java") return "*.java";
                if (filter == "exe") return "*.exe";
                if (filter == "exec") return "*.exe";
                if (filter == "txt") return "*.txt";
                if (filter == "text") return "*.txt";
                if (filter == "doc") return "*.doc";
                if (filter == "log") return "*.log";
                if (filter == "html") return "*.html";
                if (filter == "xml") return "*.xml";
                if (filter == "bmp") return "*.bmp";
                if (filter == "jpg") return "*.jpg";
                if (filter == "gif") return "*.gif";
                if (filter == "png") return "*.png";
                if (filter == "tracks") return "*.ltf";
                if (filter == "POIs") return "*.lpf";
                return filter;
            }

            private void Item_ItemSelected(object sender, EventArgs e)
            {
                // Items are ordered as folders and then files, so index tells them apart. With 3
                // folders, index 4 means files[1]. A folder is appended to cFolder and the list
                // reloads. A file raises Done with its full path.
                if (index < subfolders.Count)
                {
                    SelectedItem = subfolders[index];
                    cFolder = Path.Combine(cFolder, SelectedItem);
                    this.NewFolder.Invoke(this, EventArgs.Empty);
                    this.ShowDialog();
                }
                else
                {
                    SelectedItem = files[index - subfolders.Count];
                    SelectedItem = Path.Combine(cFolder, SelectedItem);
                    this.Done.Invoke(this, EventArgs.Empty);
                }
            }

            private void Item_NewIndex(object sender, EventArgs e)
            {
                // An item's position in Controls equals its list position, because items are added
                // in display order.
                index = this.Controls.IndexOf((Control)sender);
            }

            /// <summary>
            /// Enter acts on the item at index, whichever item raised the key. Up from the first
            /// item returns focus to the bar. Down stops at the last item.
            /// </summary>
            private void Item_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    Item_ItemSelected(this, EventArgs.Empty);
                    return;
                }
                if (e.KeyCode == Keys.Up && index == 0)
                {
                    ((FileBrowser)this.Parent).bar.Focus();
                    return;
                }
                if (e.KeyCode == Keys.Up && index > 0)
                {
                    index--;
                    this.Controls[index].Focus();
                    return;
                }
                if (e.KeyCode == Keys.Down && index < count - 1)
                {
                    index++;
                    this.Controls[index].Focus();
                }
            }
        }

        /// <summary>
        /// Draws one entry with an icon and a name. It reports taps through NewIndex, and choosing
        /// it through ItemSelected.
        /// </summary>
        public class FileBrowserItem : UserControl // used for each item in the list
        {
            public event EventHandler NewIndex;
            public event EventHandler ItemSelected;
            public bool sClick;
            Image iicon;
            string itext;
            Pen pen;
            Color bkcolor;

            /// <summary>
            /// The width is 60 plus the text width, but never less than the screen width minus 26.
            /// Long names therefore widen the item, and the list's AutoScroll lets them scroll
            /// sideways. Tag stays false until the list sets it.
            /// </summary>
            public FileBrowserItem(Image icon, string text)
                : base()
            {
                iicon = icon;
                itext = text;
                base.Tag = false;
                int w;
                using (Graphics g = base.CreateGraphics()) using (Font f = new Font("Tahoma", 12, FontStyle.Regular))
                    w = 60 + (int)g.MeasureString(text, f).Width;
                if (w < Screen.PrimaryScreen.WorkingArea.Width - 26) w = Screen.PrimaryScreen.WorkingArea.Width - 26;
                base.Size = new Size(w, 48);
                SetStyle(0);
            }

            /// <summary>
            /// Style 0 gives white with a lavender rule, and style 1 gives beige with a black rule.
            /// Other values change nothing. bkcolor is the color restored when focus leaves.
            /// </summary>
            public void SetStyle(int style)
            {
                if (style == 0)
                {
                    pen = new Pen(Color.Lavender);
                    this.BackColor = bkcolor = Color.White;
                }
                if (style == 1)
                {
                    pen = new Pen(Color.Black);
                    this.BackColor = bkcolor = Color.Beige;
                }
            }

            /// <summary>
            /// The icon is drawn at the left, the text from x 56, and a separator along the bottom
            /// pixel row, y 47.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                if (iicon != null)
                    e.Graphics.DrawImage(iicon, 0, 0);
                using (Font f = new Font("Tahoma", 12, FontStyle.Regular)) using (SolidBrush b = new SolidBrush(Color.Black))
                    e.Graphics.DrawString(itext, f, b, 56, 0);
                e.Graphics.DrawLine(pen, 0, 47, Screen.PrimaryScreen.WorkingArea.Width, 47);
            }

            protected override void OnGotFocus(EventArgs e)
            {
                this.BackColor = Color.Lavender;
            }

            protected override void OnLostFocus(EventArgs e)
            {
                this.BackColor = bkcolor;
            }

            /// <summary>
            /// With Tag true, one tap both selects and chooses the item. Otherwise a tap only
            /// focuses it and updates the list's index.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                if ((bool)base.Tag) this.OnDoubleClick(e);
                else
                {
                    this.Focus();
                    this.NewIndex.Invoke(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// NewIndex must come before ItemSelected, because the list chooses by its stored
            /// index, not by the sender.
            /// </summary>
            protected override void OnDoubleClick(EventArgs e)
            {
                this.Focus();
                this.NewIndex.Invoke(this, EventArgs.Empty);
                this.Parent.Refresh();
                this.ItemSelected.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Draws the up-level area on the left, a filter cell (open mode) or a save cell (save
        /// mode) 96 pixels wide, and an exit cell 48 pixels wide at the right edge.
        /// </summary>
        public class FileBrowserBar : UserControl // shows buttons to navigate, exit and select filter
        {
            public event EventHandler Exit;
            public event EventHandler UpOneLevel;
            public event EventHandler FilterMenu;
            public event EventHandler SaveFile;
            public string ifilter;
            Image iicon;
            Pen pen;
            int dtype;
            public bool sClick;

            public FileBrowserBar(int dialogType, Image icon, string filter) : base()
            {
                pen = new Pen(Color.Black);
                sClick = false;
                dtype = dialogType;
                iicon = icon;
                ifilter = filter;
                base.Tag = false;
                base.Size = new Size(Screen.PrimaryScreen.WorkingArea.Width, 48);
                this.BackColor = Color.Beige;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                if (iicon != null) e.Graphics.DrawImage(iicon, 0, 0);
                e.Graphics.DrawString("[..]", new Font("Tahoma", 12, FontStyle.Regular), new SolidBrush(Color.Black), 56, 0);
                e.Graphics.FillRectangle(new SolidBrush(Color.BlanchedAlmond), this.Width - 143, 0, Width - 2, 46);
                e.Graphics.DrawLine(pen, this.Width - 144, 0, this.Width - 144, 47);
                e.Graphics.DrawLine(new Pen(Color.Black), this.Width - 48, 0, this.Width - 48, 47);
                e.Graphics.DrawLine(pen, this.Width - 1, 0, this.Width - 1, this.Height - 1);
                e.Graphics.DrawLine(pen, 0, 47, this.Width, 47);
                e.Graphics.DrawString("x", new Font("Tahoma", 12, FontStyle.Bold), new SolidBrush(Color.Red), Width - 32, 0);
                if (dtype == 1)
                    e.Graphics.DrawString("save", new Font("Tahoma", 12, FontStyle.Regular), new SolidBrush(Color.Red), this.Width - 130, 2);
                else
                    e.Graphics.DrawString(ifilter, new Font("Tahoma", 12, FontStyle.Regular), new SolidBrush(Color.Blue), this.Width - 96 - (int)
                        e.Graphics.MeasureString(ifilter, new Font("Tahoma", 12, FontStyle.Regular)).Width / 2, 2);
            }

            protected override void OnGotFocus(EventArgs e)
            {
                this.BackColor = Color.Lavender;
            }

            protected override void OnLostFocus(EventArgs e)
            {
                this.BackColor = Color.Beige;
            }

            /// <summary>
            /// Zones are tested from the right edge. With a width of 240, a tap at x above 192
            /// exits, and a tap from 97 to 192 saves or opens the menu. Further left, it goes up a
            /// level when sClick is set, or else only takes focus.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                if (e.X > this.Width - 48) Exit.Invoke(this, EventArgs.Empty);
                else
                if (e.X > this.Width - 144 && dtype == 1) SaveFile.Invoke(this, EventArgs.Empty);
                else
                    if (e.X > this.Width - 144 && dtype == 0) FilterMenu.Invoke(this, EventArgs.Empty);
                    else
                        if (sClick) OnDoubleClick(e);
                        else this.Focus();
            }

            protected override void OnDoubleClick(EventArgs e)
            {
                // This tests Control.MousePosition, which is in screen coordinates, against the
                // left edge of the filter cell.
                if (Control.MousePosition.X < Width - 144) UpOneLevel.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Shows the current folder path next to an open-folder icon. FileBrowser sets itext and
        /// repaints it on each folder change.
        /// </summary>
        public class FileBrowserLabel : UserControl // shows current folder
        {
            public string itext;
            Image iicon;

            public FileBrowserLabel(Image icon, string cFolder) : base()
            {
                iicon = icon;
                itext = cFolder;
                base.Size = new Size(Screen.PrimaryScreen.WorkingArea.Width, 48);
                this.BackColor = Color.Khaki;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                if (iicon != null)
                    e.Graphics.DrawImage(iicon, 0, 0);
                e.Graphics.DrawString(itext, new Font("Tahoma", 12, FontStyle.Regular), new SolidBrush(Color.Black), 56, 0);
                e.Graphics.DrawRectangle(new Pen(Color.Black), 0, 0, this.Width - 1, 47);
            }
        }

        /// <summary>
        /// Holds an editable file name, with a 96-pixel filter cell at the right that toggles the
        /// filter menu.
        /// </summary>
        public class FileBrowserInput : UserControl // shows file name and allow to click to choose a filter
        {
            public event EventHandler FilterMenu;
            public string FileName;
            public string ifilter;
            public TextBox tbf;
            Image iicon;
            Pen pen;

            public FileBrowserInput(Image icon, string filename, string filter) : base()
            {
                FileName = "";
                pen = new Pen(Color.Black);
                FileName = filename;
                ifilter = filter;
                // With no name given, "Untitled.txt" is offered.
                if (FileName == null || FileName == "")
                    FileName = "Untitled.txt";
                iicon = icon;
                base.Size = new Size(Screen.PrimaryScreen.WorkingArea.Width, 48);
                this.BackColor = Color.Beige;
                tbf = new TextBox();
                // The text box runs from x 52 to 97 pixels from the right edge, leaving the filter
                // cell free. With a width of 240, it is 91 pixels wide.
                tbf.Size = new Size(this.Width - 53 - 96, 48);
                tbf.Location = new Point(52, 0);
                tbf.BackColor = Color.Beige;
                tbf.BorderStyle = BorderStyle.None;
                tbf.Font = new Font("Tahoma", 12, FontStyle.Regular);
                tbf.Text = FileName;
                tbf.TextChanged += new EventHandler(tbf_TextChanged);
                base.Controls.Add(tbf);
            }

            void tbf_TextChanged(object sender, EventArgs e)
            {
                // Keeps FileName equal to the box text, including text set by code in SetFilter
                // and box_Done.
                FileName = tbf.Text;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                if (iicon != null)
                    e.Graphics.DrawImage(iicon, 0, 0);
                e.Graphics.FillRectangle(new SolidBrush(Color.BlanchedAlmond), this.Width - 95, 0, Width - 2, 46);
                e.Graphics.DrawLine(pen, this.Width - 96, 0, this.Width - 96, 47);
                // The filter name is centred on x Width-50, inside the right-hand cell.
                e.Graphics.DrawString(ifilter, new Font("Tahoma", 12, FontStyle.Regular), new SolidBrush(Color.Blue), this.Width - 50 -
                    (int)e.Graphics.MeasureString(ifilter, new Font("Tahoma", 12, FontStyle.Regular)).Width/2, 2);
                e.Graphics.DrawLine(pen, 0, 47, this.Width - 1, 47);
                e.Graphics.DrawLine(pen, this.Width - 1, 0, this.Width - 1, 47);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Only taps in the right 96 pixels act here. Taps on the text box go to the text
                // box itself.
                if (e.X > this.Width - 96) FilterMenu.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
