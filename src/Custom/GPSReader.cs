/*
 * Runs a full-screen GPS panel whose bottom button bar opens four sliding menus. Their choices
 * switch between a terrain map, a satellite page, map lists, setup, readme and POI picture
 * overlays. GPS reader events reach gps_GPSStateUpdated and gps_PositionUpdated, which route every
 * control update through Invoke and feed the terrain map either a ten-field string array or a
 * one-entry array. Pages are swapped by ClearPage plus a panel method, and overlays are added to
 * and removed from Controls, so Controls.Contains is the shared test for what is open. Settings
 * and the current map folder are kept in two text files, read at construction and written from
 * setup and at exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Resources;

namespace Custom
{
    /// <summary>
    /// Default size is a 480x640 portrait screen; OnResize switches to a side-by-side satellite
    /// layout once the width exceeds 480.
    /// </summary>
    public class GPSReader : Panel
    {
        #region Viriabili
        /// <summary>
        /// HB2 and HB3 bind ApplicationKey2 and ApplicationKey3 to this panel, so those presses
        /// arrive in OnKeyDown as key codes.
        /// </summary>
        private HardwareButton HB2 = new HardwareButton();
        private HardwareButton HB3 = new HardwareButton();
        /// <summary>
        /// Records whether the soft keyboard was last shown, so the hardware key and bar item 11
        /// can toggle it.
        /// </summary>
        private bool keyboard = false;
        private CustomGPS.GPSRead gps = null;
        /// <summary>
        /// Latest satellite array taken from the GPS reader, null when none are reported or after
        /// Stop; the satellite map and the selection list both read it, and the list order follows
        /// it.
        /// </summary>
        private CustomGPS.Satellite[] Sats;
        /// <summary>
        /// Satellite count at the last refresh; gps_PositionUpdated redraws the satellite views
        /// only when the reported count differs from this value.
        /// </summary>
        private int SatCount = 0;
        /// <summary>
        /// Set once a position has been accepted; until then, losing the position does not
        /// overwrite the status text set by the state handler.
        /// </summary>
        private bool GotValidSignal = false;
        public CustomLabel GPSStatus;
        private ButtonBar BtnBar;
        private SatsMap SatMap;
        private CustomList SatSelect;
        private TerrMap TrnMap;
        public ItemWindow Gadget;
        private CustomList maplist;
        /// <summary>
        /// Folder paths behind the map list: entry 0 is the literal "default", and entry i always
        /// matches list item i.
        /// </summary>
        private string[] folders;
        public OSMapPicker NewOSMap;        
        public POIPic PoiPic;
        private MotionMenu BtnMenu;
        /// <summary>
        /// Which bar menu (0 to 3) BtnMenu was built for; BtnMenu_ItemSelected uses it to interpret
        /// the selected item index.
        /// </summary>
        private int menuIndex = 0;
        /// <summary>
        /// When true, menus slide in and out through BarMenuAnim instead of appearing at once.
        /// </summary>
        private bool menuAnim = true;
        /// <summary>
        /// Values read from the configuration file: GPS start at launch, load the default map, and
        /// a location string handed to the gadget window.
        /// </summary>
        private bool cfgGps = false;
        private bool cfgMap = false;
        private string cfgLoc = "";
        public Panel ReadmePanel;
        public Panel SetupPanel;
        /// <summary>
        /// Backing delegate for ClosingRequest, invoked directly when the exit item is chosen.
        /// </summary>
        private EventHandler closingRequest;
        /// <summary>
        /// Supplies the four menu bitmaps, looked up by name in BarMenu.
        /// </summary>
        private ComponentResourceManager resources;
        #endregion

        #region Delegates
        /// <summary>
        /// These delegates match the private updaters below so they can be passed to Control.Invoke
        /// from the GPS event handlers, which run the updates on the panel's thread.
        /// </summary>
        private delegate void MessageHandler(Control control, string message);

        private delegate void SatsMapUpdate(SatsMap sm, CustomGPS.Satellite[] sats);

        private delegate void SatsListUpdate(CustomList satlist);

        private delegate void TerrMapUpdate(TerrMap tm, string[] satdata);

        private void UpdateControl(Control control, string message)
        {
            control.Text = message;
        }

        /// <summary>
        /// Skips the redraw while the satellite page is hidden, because ClearPage disables the map;
        /// SatellitePanel calls Update itself when the page is shown.
        /// </summary>
        private void SMapUpdate(SatsMap sm, CustomGPS.Satellite[] sats)
        {
            if (sm.Enabled) sm.Update(sats);
        }

        /// <summary>
        /// Same gating as SMapUpdate: the list is rebuilt from Sats only while the satellite page
        /// is active.
        /// </summary>
        private void SListUpdate(CustomList satlist)
        {
            if (satlist.Enabled) SatSelectUpdate();
        }

        private void TMapUpdate(TerrMap tm, string[] satdata)
        {
            tm.Update(satdata);
        }
        #endregion

        #region Custom Events

        /// <summary>
        /// Both accessors lock on the instance, so subscribers added and removed from different
        /// threads update the multicast delegate one at a time.
        /// </summary>
        public event EventHandler ClosingRequest
        {
            add
            {
                lock (this)
                {
                    this.closingRequest += value;
                }
            }
            remove
            {
                lock (this)
                {
                    this.closingRequest -= value;
                }
            }
        }
        #endregion

        #region Initialize
        /// <summary>
        /// Order matters: Initialize creates the child controls, the GPS reader must exist before
        /// LoadSettings because that method may call Start, and LoadSettings loads the saved map
        /// into TrnMap.
        /// </summary>
        public GPSReader()
        {
            Initialize();
            gps = new CustomGPS.GPSRead();
            LoadSettings();
        }

        /// <summary>
        /// Builds the child controls once; the satellite map, satellite list and terrain map start
        /// hidden and disabled until one of the page methods enables them.
        /// </summary>
        private void Initialize()
        {
            // Initial status text; Stop restores the same string.
            GPSStatus = new CustomLabel("   GPS off");
            BtnBar = new ButtonBar();
            SatMap = new SatsMap();
            SatSelect = new CustomList();
            TrnMap = new TerrMap();
            Gadget = new ItemWindow();
            resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));
            
            // The hardware buttons deliver their presses to this panel, where OnKeyDown compares
            // the key code against the same HardwareKeys values.
            HB2.AssociatedControl = this;
            HB3.AssociatedControl = this;
            HB2.HardwareKey = HardwareKeys.ApplicationKey2;
            HB3.HardwareKey = HardwareKeys.ApplicationKey3;
            Controls.Add(GPSStatus);
            Controls.Add(SatMap);
            Controls.Add(SatSelect);
            Controls.Add(TrnMap);
            Controls.Add(Gadget);
            Controls.Add(BtnBar);

            // this
            this.Size = new Size(480, 640);
            this.Location = new Point(0, 0);
            this.BackColor = Color.LightBlue;
            this.Name = "GPSReader";
            // BtnBar
            this.BtnBar.Size = new Size(0, 112);
            this.BtnBar.Dock = DockStyle.Bottom;
            this.BtnBar.ItemSelected += new System.EventHandler(this.BtnBar_ItemSelected);
            // GPSStatus
            this.GPSStatus.Size = new Size(142, 36);
            this.GPSStatus.BackColor = Color.FromArgb(200, 200, 200);
            this.GPSStatus.Font = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold);
            this.GPSStatus.CaretX = 4;
            this.GPSStatus.CaretY = 3;
            this.GPSStatus.BringToFront();
            // SatMap
            this.SatMap.Enabled = false;
            this.SatMap.Visible = false;
            this.SatMap.Location = new Point(0, 0);
            this.SatMap.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            // SatSelect
            this.SatSelect.Enabled = false;
            this.SatSelect.Visible = false;
            this.SatSelect.AutoHandleHeight = false;
            this.SatSelect.BackColor = Color.LightBlue;
            this.SatSelect.BorderStyle = BorderStyle.FixedSingle;
            this.SatSelect.ItemSelected += new System.EventHandler(this.SatSelect_ItemSelected);
            // TrnMap
            this.TrnMap.Enabled = false;
            this.TrnMap.Visible = false;
            this.TrnMap.Location = new Point(0, 0);
            this.TrnMap.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }        

        #endregion


        #region Form methods
        /// <summary>
        /// Recomputes the layout for the current client size; an open sliding menu is closed first
        /// because its position is computed from Height. At 480x640 the satellite map gets 480x324
        /// and the list is 204 high, docked at the bottom, and 324 + 204 + 112 fills the 640.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            ClearBarMenu();

            int w = this.ClientSize.Width;
            int h = this.ClientSize.Height;

            // Wide screens put the list on the left and give the satellite map 50 pixels more than
            // half the width; at 960 wide that is 530 for the map and 430 for the list.
            if (w > 480)
            { //960
                this.SatMap.Size = new Size(w / 2 + 50, h - 112); // 430 (+50)
                this.SatSelect.Size = new Size(w / 2 - 50, 0);
                this.SatSelect.Dock = DockStyle.Left;
                this.TrnMap.Size = new Size(w, h - 112);
            }
            else
            { // 480
                this.SatMap.Size = new Size(w, h / 2 + 4); // 320 (+4)
                this.SatSelect.Size = new Size(0, h / 2 - 116);
                this.SatSelect.Dock = DockStyle.Bottom;
                this.TrnMap.Size = new Size(w, h - 112);
            }
                        
            this.GPSStatus.Location = new Point(w - 142, 0);
            // The gadget window starts 240 pixels from the right edge, over the status label's
            // corner; BarButtonSet shows only one of the two at a time.
            this.Gadget.Location = new Point(w - 240, 0);

            // An open POI picture overlay is recentered on the terrain map.
            if (Controls.Contains(PoiPic))
                this.PoiPic.Location = new Point(this.TrnMap.Width / 2 - PoiPic.Width / 2, 
                                                 this.TrnMap.Height / 2 - PoiPic.Height / 2);

            // At most one of these overlays is adjusted. Readme and Setup are rebuilt from scratch
            // at the new size, and Setup is recreated from the stored cfg values.
            if (Controls.Contains(maplist))
                this.maplist.Size = new Size(this.TrnMap.Width, this.TrnMap.Height);
            else if (Controls.Contains(ReadmePanel))
                this.Readme();
            else if (Controls.Contains(SetupPanel))
                this.Setup();
            else if (Controls.Contains(NewOSMap))
                this.NewOSMap.Size = new Size(w, h - 112);
            
            // Hiding the keyboard also resets the map picker's height if it is open.
            ShowKeyboard(false);
        }        

        /// <summary>
        /// Application key 2 returns to the navigator page and key 3 toggles the soft keyboard;
        /// other keys are not handled here.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == (System.Windows.Forms.Keys)HardwareKeys.ApplicationKey2)
            {
                NavigatorPanel();
            }
            else if (e.KeyCode == (System.Windows.Forms.Keys)HardwareKeys.ApplicationKey3)
            {
                ShowKeyboard(!keyboard);
            }
        }

        /// <summary>
        /// Moves the keyboard position to just above the 112-pixel bar, then shows or hides it.
        /// With the keyboard up, the map picker shrinks by a further 160 pixels (Height - 272
        /// instead of Height - 112).
        /// </summary>
        private void ShowKeyboard(bool enable)
        {
            Mtd.MoveKeyboard(this.Height - 112);

            if (enable)
            {
                if (Controls.Contains(NewOSMap))
                    NewOSMap.Height = this.Height - 272;

                Mtd.SipShowIM(1);
                Mtd.HideKeyboardIcon();
            }
            else
            {
                Mtd.SipShowIM(0);
                Mtd.HideKeyboardIcon();

                if (Controls.Contains(NewOSMap))
                    NewOSMap.Height = this.Height - 112;
            }

            keyboard = enable;
        }
        #endregion


        #region Bar Menu
        /// <summary>
        /// Bar item indexes 0 to 3 open the four sliding menus. The higher indexes are actions from
        /// the other button sets chosen by BarButtonSet: area download, load and delete map, track
        /// view, save settings and keyboard toggle.
        /// </summary>
        private void BtnBar_ItemSelected(object sender, EventArgs e)
        {
            switch (BtnBar.Index)
            {
                case 0:
                    BarMenu(0);
                    break;
                case 1:
                    BarMenu(1);
                    break;
                case 2:
                    BarMenu(2);
                    break;
               case 3:
                    BarMenu(3);
                    break;
               case 4:
                    NavigatorPanel();
                    break;
               case 5:
                    // Leaves area selection before returning to the navigator.
                    TrnMap.EnableDArea(false);
                    NavigatorPanel();
                    break;
                case 6:
                    TrnMap.DownloadArea();
                    break;
                case 7:
                    // LoadMap and DeleteMap read maplist.Index, so they expect the map list built
                    // by TrnMapList to be present.
                    LoadMap();
                    break;
                case 8:
                    DeleteMap();
                    break;
                case 9:
                    TrnMap.LoadTrackToBmp(true);
                    TrnMap.Focus();
                    break;
                case 10:
                    // SaveSettings returns at once if the setup page was never opened.
                    SaveSettings();
                    NavigatorPanel();
                    break;
                case 11:
                    ShowKeyboard(!keyboard);
                    break;
            }
        }

        /// <summary>
        /// Set 0 is the navigator: the status label is shown unless the gadget flag is on, in which
        /// case the gadget opens instead. Any other set hides the label and closes the gadget.
        /// </summary>
        private void BarButtonSet(int index)
        {
            if (index > 0)
            {
                GPSStatus.Visible = false;
                Gadget.Close();
            }
            else
            {
                GPSStatus.Visible = !TrnMap.GadgFlag;
                if (TrnMap.GadgFlag)
                    Gadget.Open();
                else GPSStatus.BringToFront();
            }
            
            BtnBar.SelectButtonSet(index);
        }

        /// <summary>
        /// Choosing the bar button whose menu is already open closes it, so each button toggles its
        /// own menu.
        /// </summary>
        private void BarMenu(int index)
        {
            if (menuIndex == index)
            {
                if (Controls.Contains(BtnMenu))
                {
                    ClearBarMenu();
                    return;
                }
            }

            ClearBarMenu();

            // A fresh menu is built each time; four items of 90 pixels make it 360 high.
            BtnMenu = new MotionMenu();
            BtnMenu.Size = new Size(200, 90 * 4);
            BtnMenu.items = 4;
            BtnMenu.itemHeight = 90;

            menuIndex = index;
            switch (menuIndex)
            {
                case 0:
                    BtnMenu.SetBitmap((Bitmap)resources.GetObject("BtnMenuGps"));
                    // Height - 112 - 360 puts the menu's bottom edge on top of the button bar; at
                    // a height of 640 the menu starts at y = 168.
                    BtnMenu.Location = new Point(0, Height - 112 - 360);
                    break;
                case 1:
                    BtnMenu.SetBitmap((Bitmap)resources.GetObject("BtnMenuMap"));
                    BtnMenu.Location = new Point(80, Height - 112 - 360);
                    break;
                case 2:
                    BtnMenu.SetBitmap((Bitmap)resources.GetObject("BtnMenuTrack"));
                    BtnMenu.Location = new Point(200, Height - 112 - 360);
                    break;
                case 3:
                    BtnMenu.SetBitmap((Bitmap)resources.GetObject("BtnMenuMenu"));
                    // On wide screens the last menu sits 40 pixels further right than in the
                    // 480-wide layout.
                    if(Width > 480)
                        BtnMenu.Location = new Point(320, Height - 112 - 360);
                    else BtnMenu.Location = new Point(280, Height - 112 - 360);
                    break;
            }

            BtnMenu.ItemSelected += new System.EventHandler(BtnMenu_ItemSelected);
            Controls.Add(BtnMenu);
            
            // BringToFront comes after the animation, so the animated clip is what is seen while
            // the menu slides in.
            if (menuAnim) BarMenuAnim(true);
            BtnMenu.BringToFront();
        }

        /// <summary>
        /// Imitates a slide by growing or shrinking a PictureBox that shows the menu's clip bitmap,
        /// keeping its bottom on the menu's bottom edge, in 45-pixel steps with 10 ms pauses on the
        /// UI thread. For example, i = 3 gives a clip 135 high whose top is 135 pixels above the
        /// menu's bottom.
        /// </summary>
        private void BarMenuAnim(bool rising)
        {
            // Slide motion clips
            PictureBox clip = new PictureBox();
            Controls.Add(clip);

            clip.BringToFront();
                 
            bool poiPicOpen = Controls.Contains(PoiPic);

           
            if (rising)
            {
                // Rising stops after i = 7, a clip 315 pixels high; BarMenu then brings the real
                // 360-pixel menu to the front.
                for (int i = 1; i != 8; ++i)
                {
                    clip.Size = new Size(200, 45 * i);
                    clip.Location = new Point(BtnMenu.Left, BtnMenu.Bottom - (45 * i));
                    clip.Image = new Bitmap(BtnMenu.clip);
                    clip.Refresh();
                    Thread.Sleep(10);
                    // Each frame gets its own bitmap copy, disposed after the pause, so the frames
                    // do not pile up.
                    clip.Image.Dispose();
                }
            }
            else
            {
                // Falling runs from 315 down to 0 pixels. Each step refreshes the terrain map so
                // it repaints what the clip uncovered, or refreshes the whole panel when a POI
                // picture is open over it.
                for (int i = 7; i >= 0; --i)
                {
                    clip.Size = new Size(200, 45 * i);
                    clip.Location = new Point(BtnMenu.Left, BtnMenu.Bottom - (45 * i));
                    clip.Image = new Bitmap(BtnMenu.clip);
                    if (!poiPicOpen) { clip.Refresh(); TrnMap.Refresh(); }
                    else this.Refresh();
                    Thread.Sleep(10);
                    clip.Image.Dispose();
                }
            }

            Controls.Remove(clip);
            clip.Dispose();
        }

        /// <summary>
        /// The selected item is read before ClearBarMenu because that call disposes BtnMenu.
        /// </summary>
        private void BtnMenu_ItemSelected(object sender, EventArgs e)
        {
            int index = BtnMenu.index;

            ClearBarMenu();

            switch (menuIndex)
            {
                case 0:
                    if (index == 0)
                    {
                        Start();
                    }
                    else if (index == 1)
                    {
                        Stop();
                    }
                    else if (index == 2)
                    {
                        SatellitePanel();
                    }
                    else if (index == 3)
                    {
                        // Button set 4 is chosen before the terrain map switches its GPS info
                        // display.
                        BarButtonSet(4);
                        TrnMap.SwitchGpsInfo();
                    }
                    break;
                case 1:
                    // While a track is recording, the first three map items are refused; loading
                    // POIs (index 3) is still allowed.
                    if (index < 3 && TrnMap.RecFlag)
                    {
                        MessageBox.Show("Close current tracking session before add, load or delete a map.", " Warning");
                    }
                    else if (index == 0)
                    {
                        BarButtonSet(1);
                        TrnMap.EnableDArea(true);
                        TrnMap.NaviFlag = false;
                        TrnMap.ShowPosition();
                    }
                    else if (index == 1)
                    {
                        BarButtonSet(2);
                        TrnMapList(false);
                    }
                    else if (index == 2)
                    {
                        BarButtonSet(3);
                        TrnMapList(false);
                    }
                    else if (index == 3)
                    {
                        // An empty filename returns without loading; otherwise the Refresh
                        // repaints the panel before the load runs.
                        string filename = "";
                        filename = TrnMap.LoadPOIsToMapDialog();
                        if (filename == "") return;
                        this.Refresh();
                        TrnMap.LoadPOIsToMap(filename);
                    }
                    break;
                case 2:
                    if (index == 0)
                    {
                        TrnMap.StartTracking();
                    }
                    else if (index == 1)
                    {
                        TrnMap.StopTracking();
                    }
                    else if (index == 2)
                    {
                        string filename = "";
                        filename = TrnMap.LoadTrackToMapDialog();
                        if (filename == "") return;
                        this.Refresh();
                        TrnMap.LoadTrackToMap(filename);
                    }
                    if (index == 3)
                    {
                        TrackviewPanel();
                    }
                    break;
                case 3:
                    if (index == 0)
                    {
                        // The terrain map flag and the gadget window are switched together, and
                        // the status label is shown exactly when the gadget flag is off.
                        TrnMap.SwitchGadget();
                        Gadget.Switch();
                        GPSStatus.Visible = !TrnMap.GadgFlag;
                        GPSStatus.BringToFront();
                    }
                    else if (index == 1)
                    {
                        Setup();
                    }
                    else if (index == 2)
                    {
                        Readme();
                    }
                    else if (index == 3)
                    {
                        // Shutdown order: TrnMap cleanup and update disabling, then Stop, which
                        // detaches the GPS handlers. Next the keyboard position is moved, and
                        // SaveMapCfg writes the current map folder that LoadSettings reads next
                        // time, before ClosingRequest is raised.
                        TrnMap.DeleteRecycle();
                        Gadget.Close();
                        TrnMap.EnableUpdate = false;
                        Stop();
                        Mtd.MoveKeyboard(this.Height - 52);
                        SaveMapCfg();
                        closingRequest(this, e);
                    }
                    break;
            }
        }

        /// <summary>
        /// Does nothing when no menu is shown. Otherwise the menu is sent to the back so the
        /// falling clip covers it, then animated away, removed and disposed.
        /// </summary>
        private void ClearBarMenu()
        {
            if (!Controls.Contains(BtnMenu)) return;

            BtnMenu.SendToBack();
            if (menuAnim) BarMenuAnim(false);

            Controls.Remove(BtnMenu);
            BtnMenu.Dispose();
        }
        #endregion

        #region GPS Methods
        /// <summary>
        /// The GPS reader may raise this on another thread, so the status label is changed through
        /// Invoke. An empty device name shows " No device"; any other name shows " Searching".
        /// </summary>
        private void gps_GPSStateUpdated(object sender, EventArgs e)
        {
            MessageHandler messageHandler = new MessageHandler(UpdateControl);
            if (gps.GPSDevice == "")
            { // no device
                this.Invoke(messageHandler, new object[] { GPSStatus, " No device" });
            }
            else
            { // gps on
                this.Invoke(messageHandler, new object[] { GPSStatus, " Searching" });
            }
        }

        /// <summary>
        /// Handles three cases. With no satellites, everything is cleared and the terrain map gets
        /// a one-entry array. With satellites and a usable position, ten fields are sent and the
        /// signal is marked valid. With satellites but no usable position, the display reverts to
        /// searching only if a position was seen before.
        /// </summary>
        private void gps_PositionUpdated(object sender, EventArgs e)
        {
            MessageHandler messageHandler = new MessageHandler(UpdateControl);
            TerrMapUpdate tmapUpdate = new TerrMapUpdate(TMapUpdate);
            SatsMapUpdate smapUpdate = new SatsMapUpdate(SMapUpdate);
            SatsListUpdate slistUpdate = new SatsListUpdate(SListUpdate);
            string[] satdata;

            if (gps.Satellites == null)
            {   
                // The count is cleared with Sats, so satellites that return with the same count
                // fill Sats again.
                Sats = null;
                SatCount = 0;

                if (GotValidSignal)
                    this.Invoke(messageHandler, new object[] { GPSStatus, " Searching" });

                this.Invoke(tmapUpdate, new object[] { TrnMap, new string[] { "999" } });
                this.Invoke(smapUpdate, new object[] { SatMap, Sats });
                this.Invoke(slistUpdate, new object[] { SatSelect });
            }
            else
            {
                // A position is accepted only when Sats was filled on an earlier event, the
                // latitude is non-empty, and the precision string differs from "666,6". So the
                // first event that carries satellites never sends a position, because Sats is
                // assigned further down.
                if (Sats != null && gps.Latitude != "" && gps.PositionPrecision != "666,6")
                {
                    this.Invoke(messageHandler, new object[] { GPSStatus, " Receiving" });

                    // The field order here is the layout handed to TerrMap.Update through
                    // TMapUpdate.
                    satdata = new string[10] { gps.Latitude, 
                                                gps.Longitude, 
                                                gps.EllipsoidAltitude, 
                                                gps.Heading, 
                                                gps.Speed,
                                                gps.PositionPrecision,
                                                gps.HorizontalPrecision,
                                                gps.VerticalPrecision,
                                                gps.SatellitesCount,
                                                gps.Time };

                    this.Invoke(tmapUpdate, new object[] { TrnMap, satdata });
                    GotValidSignal = true;
                }
                else if (GotValidSignal)
                {
                    this.Invoke(messageHandler, new object[] { GPSStatus, " Searching" });
                    this.Invoke(tmapUpdate, new object[] { TrnMap, new string[] { "999" } });
                }
               

                // Convert.ToInt32 parses the count string; a null string gives 0.
                int count = System.Convert.ToInt32(gps.SatellitesCount);

                // The same count means the satellite views are not redrawn, even if the satellites
                // themselves changed. For example, with SatCount at 6 a new report of 6 returns
                // here, while a report of 7 stores 7, replaces Sats and redraws both views.
                if (count == SatCount) return;

                SatCount = count;

                Sats = gps.Satellites;
                this.Invoke(smapUpdate, new object[] { SatMap, Sats });
                this.Invoke(slistUpdate, new object[] { SatSelect });
            }
        }


        private void Start()
        {
            // Removed first, so a second Start does not subscribe the handlers twice.
            gps.GPSStateUpdated -= new EventHandler(gps_GPSStateUpdated);
            gps.PositionUpdated -= new EventHandler(gps_PositionUpdated);
            gps.GPSStateUpdated += new EventHandler(gps_GPSStateUpdated);
            gps.PositionUpdated += new EventHandler(gps_PositionUpdated);
            gps.Start();
        }

        /// <summary>
        /// Resets state so the next Start begins as if no signal had been seen and stops an active
        /// recording first. It then runs the position handler directly, which pushes the GPS
        /// reader's current state to the maps and the list.
        /// </summary>
        private void Stop()
        {
            // Removal with a fresh delegate works because delegates compare equal by target and
            // method. Start attaches at most one pair, so a single Stop detaches them all.
            gps.GPSStateUpdated -= new EventHandler(gps_GPSStateUpdated);
            gps.PositionUpdated -= new EventHandler(gps_PositionUpdated);
            gps.Stop();

            if(TrnMap.RecFlag) TrnMap.StopTracking();

            Sats = null;
            GotValidSignal = false;
            GPSStatus.Text = "   GPS off";
            this.gps_PositionUpdated(this, EventArgs.Empty);
        }
        #endregion


        #region Pages Methods
        /// <summary>
        /// Removes the map list, readme and setup overlays and hides and disables the three page
        /// views; the map picker and POI picture overlays are left in place.
        /// </summary>
        private void ClearPage()
        {
            ClearMaplist();
            ClearReadme();
            ClearSetup();

            this.SatMap.Enabled = false;
            this.SatMap.Visible = false;

            this.SatSelect.Enabled = false;
            this.SatSelect.Visible = false;

            this.TrnMap.Enabled = false;
            this.TrnMap.Visible = false;
        }

        private void SatellitePanel()
        {
            BarButtonSet(4);
            ClearPage();
            this.SatMap.Enabled = true;
            this.SatMap.Visible = true;
            // Called directly because SMapUpdate skipped the map while the page was disabled.
            SatMap.Update(Sats);

            this.SatSelect.Enabled = true;
            this.SatSelect.Visible = true;
            SatSelectUpdate();
        }

        /// <summary>
        /// Rebuilds the list from Sats; item i describes Sats[i], which is the index
        /// SatSelect_ItemSelected passes to the satellite map. With no satellites, a single entry
        /// is shown and selection is turned off.
        /// </summary>
        private void SatSelectUpdate()
        {
            SatSelect.Clear();

            if (Sats == null)
            {
                this.SatSelect.EnableSelection = false;
                SatSelect.Add("NO SATELLITES");
            }
            else
            {
                this.SatSelect.EnableSelection = true;
                int count = Sats.Length;
                for (int i = 0; i < count; ++i)
                {
                    SatSelect.Add("Scan Satellite [SatID" + Sats[i].Id + "]");
                }
            }
        }

        private void SatSelect_ItemSelected(object sender, EventArgs e)
        {
            SatMap.ShowSatInfo(SatSelect.Index);
        }

        /// <summary>
        /// Public so other controls can return the panel to the map page; button set 0 also
        /// restores the status label or the gadget.
        /// </summary>
        public void NavigatorPanel()
        {
            BarButtonSet(0);
            ClearPage();
            this.TrnMap.Enabled = true;
            this.TrnMap.Visible = true;
            TrnMap.ShowPosition();
        }

        private void TrackviewPanel()
        {
            BarButtonSet(5);
            ClearPage();
            this.TrnMap.Enabled = true;
            this.TrnMap.Visible = true;
            TrnMap.ShowTrackBmp();
            TrnMap.Focus();
        }
        #endregion


        #region TrnMap && files browsing

        /// <summary>
        /// With redraw false the call acts as a toggle: an open list is closed, area selection is
        /// left if it was active, and nothing is rebuilt. Otherwise the list is rebuilt from the
        /// subfolders of the application folder.
        /// </summary>
        private void TrnMapList(bool redraw)
        {
            if (!redraw)
                if (Controls.Contains(maplist))
                {
                    ClearMaplist();
                    if (TrnMap.areaFlag)
                    {
                        TrnMap.EnableDArea(false);
                        TrnMap.ShowPosition();
                    }
                    return;
                }

            string appFolder = Mtd.getAppDir();
            // Directory.GetDirectories returns full paths, which is why Recycle is compared as a
            // full path and the names are trimmed below.
            List<string> l = new List<string>(Directory.GetDirectories(appFolder));
            appFolder += "\\Recycle";
            if (l.Contains(appFolder)) l.Remove(appFolder);

            folders = null;
            // One extra slot holds the default entry; sorting applies only to the real folders,
            // copied from index 1 onward.
            folders = new string[l.Count + 1];
            folders[0] = "default";

            if (l.Count > 0)
            {
                l.Sort();
                l.CopyTo(folders, 1);
            }

            ClearMaplist();
            InitializeMapList();

            maplist.Add("> default map");

            for (int i = 1; i < folders.Length; i++)
            {
                // Shows only the last path segment, so a folder ending in \Alps is listed as Alps.
                // With no separator, LastIndexOfAny returns -1 and the whole string is shown.
                maplist.Add(folders[i].Substring(folders[i].LastIndexOfAny(new char[] {'\\', '/'}) + 1));
            }
        }

        /// <summary>
        /// The list covers the terrain map area, is brought to the front and takes focus.
        /// </summary>
        private void InitializeMapList()
        {
            this.maplist = new CustomList();
            this.maplist.Size = new Size(this.TrnMap.Width, this.TrnMap.Height);
            this.maplist.AutoHandleHeight = false;
            this.Controls.Add(this.maplist);
            this.maplist.BringToFront();
            this.maplist.Focus();
        }

        private void ClearMaplist()
        {
            if (!Controls.Contains(maplist)) return;

            this.Controls.Remove(this.maplist);
            this.maplist.Dispose();
        }

        /// <summary>
        /// Opens the map picker over the page with button set 7; its KeyboardReset event hides the
        /// soft keyboard.
        /// </summary>
        public void NewMap()
        {
            BarButtonSet(7);
            Mtd.EnableTaskBar(false);
            NewOSMap = new OSMapPicker();
            NewOSMap.Size = new Size(this.Width, this.Height - 112);
            Controls.Add(NewOSMap);
            NewOSMap.KeyboardReset += new EventHandler(NewOSMap_KeyboardReset);
            NewOSMap.BringToFront();
            NewOSMap.Focus();
            Mtd.EnableTaskBar(true);
        }

        private void NewOSMap_KeyboardReset(object sender, EventArgs e)
        {
            ShowKeyboard(false);
        }

        /// <summary>
        /// The list index picks the folder path, and "default" is passed through as-is to
        /// TrnMap.LoadMap.
        /// </summary>
        private void LoadMap()
        {
            int index = maplist.Index;
            string path = folders[index];
            string mapn = maplist.getFocusedItem().desc;

            ClearMaplist();
            TrnMap.LoadMap(path);
            BarButtonSet(0);
        }

        /// <summary>
        /// Refuses to delete the default entry or the folder currently loaded; the confirmation
        /// dialog's default button is No.
        /// </summary>
        private void DeleteMap()
        {
            string path = folders[maplist.Index];

            if (path == "default" || path == TrnMap.GetCurrentMapFolder())
            {
                if(path == "default")
                    MessageBox.Show("Cannot delete the default map.", " Warning");
                else
                    MessageBox.Show("Cannot delete this item cause currently in use.", " Warning");
                
                maplist.Controls[maplist.Index].Focus();
            }
            else if (MessageBox.Show("The selected item will be deleted, continue?", " Confirm",MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                // The wait label is painted with Refresh before Directory.Delete holds the UI
                // thread during the recursive delete.
                this.Refresh();
                CustomLabel lbl = new CustomLabel("Please wait...");
                lbl.Size = new Size(460, 80);
                lbl.Location = new Point(this.Width / 2 - 230, this.Height / 2 - 40);
                lbl.BackColor = Color.White;
                lbl.Font = new Font("", 18, FontStyle.Bold);
                lbl.CaretX = 50;
                lbl.CaretY = 5;
                lbl.Thickness = 3;
                Controls.Add(lbl);
                lbl.BringToFront();
                this.Refresh();

                Directory.Delete(path, true);

                Controls.Remove(lbl);
                lbl.Dispose();

                // Redraw true skips the toggle in TrnMapList, so the list is rebuilt without the
                // deleted folder.
                TrnMapList(true);
            }
            else maplist.Controls[maplist.Index].Focus();
        }
        
        #endregion

        #region POIPic

        /// <summary>
        /// Only one POI picture overlay can be open, so a second call returns early. The overlay is
        /// centered on the terrain map, and OnResize recenters it.
        /// </summary>
        public void NewPOIPic(double poiLon, double poiLat)
        {
            if (Controls.Contains(PoiPic)) return;

            BarButtonSet(7);
            Mtd.EnableTaskBar(false);
            PoiPic = new POIPic(poiLon, poiLat, TrnMap.GetMapID());
            PoiPic.Location = new Point(this.TrnMap.Width / 2 - PoiPic.Width / 2,
                                                 this.TrnMap.Height / 2 - PoiPic.Height / 2);
            this.PoiPic.ItemSelected += new EventHandler(PoiPic_ItemSelected);
            Controls.Add(PoiPic);
            PoiPic.BringToFront();
            PoiPic.Focus();
            Mtd.EnableTaskBar(true);
        }

        /// <summary>
        /// Opens an existing POI; unlike NewPOIPic, it leaves the current button set unchanged.
        /// </summary>
        public void ShowPOIPic(POI cp)
        {
            if (Controls.Contains(PoiPic)) return;
            
            Mtd.EnableTaskBar(false);
            PoiPic = new POIPic(cp);
            PoiPic.Location = new Point(this.TrnMap.Width / 2 - PoiPic.Width / 2,
                                                 this.TrnMap.Height / 2 - PoiPic.Height / 2);
            this.PoiPic.ItemSelected += new EventHandler(PoiPic_ItemSelected);
            Controls.Add(PoiPic);
            PoiPic.BringToFront();
            PoiPic.Focus();
            Mtd.EnableTaskBar(true);
        }

        /// <summary>
        /// Item 0 keeps the overlay open after the message, item 1 saves the POI before closing,
        /// and any higher item closes without saving.
        /// </summary>
        private void PoiPic_ItemSelected(object sender, EventArgs e)
        {
            if(PoiPic.Index == 0)
                MessageBox.Show("Picture acquired!");

            if (PoiPic.Index == 1)
                TrnMap.LoadAndSaveSinglePOI(PoiPic.poi);

            if (PoiPic.Index >= 1) ClearPOIPic();
        }

        /// <summary>
        /// Closing also hides the keyboard and returns to the navigator page.
        /// </summary>
        private void ClearPOIPic()
        {
            if (!Controls.Contains(PoiPic)) return;
            
            Controls.Remove(PoiPic);
            this.PoiPic.ItemSelected -= new EventHandler(PoiPic_ItemSelected);
            PoiPic.Dispose();

            ShowKeyboard(false);
            NavigatorPanel();
        }

        #endregion

        #region Settings
        /// <summary>
        /// The settings page is recreated from the stored cfg values on each call, replacing any
        /// existing one.
        /// </summary>
        private void Setup()
        {
            BarButtonSet(6);
            Mtd.EnableTaskBar(false);

            ClearSetup();
            this.SetupPanel = new Settings(cfgGps, cfgMap, cfgLoc);
            this.SetupPanel.Size = new Size(this.Width, this.Height - 112);
            this.SetupPanel.Location = new Point(0, 0);
            Controls.Add(this.SetupPanel);
            this.SetupPanel.BringToFront();
            this.SetupPanel.Focus();
            Mtd.EnableTaskBar(true);
        }

        /// <summary>
        /// The cfg file holds three lines: the GPS start and default map flags as strings
        /// Convert.ToBoolean accepts ("True"/"False"), then the location text. If a line fails to
        /// parse, the catch closes the file and keeps the fields already read; a bad second line,
        /// for example, leaves cfgGps set and cfgMap false.
        /// </summary>
        private void LoadSettings()
        {
            string path = "\\My Documents\\LiteTrack\\LiteTrack.cfg";

            if (File.Exists(path))
            {
                StreamReader r = null;
                try
                {
                    r = new StreamReader(path);
                    this.cfgGps = Convert.ToBoolean(r.ReadLine());
                    this.cfgMap = Convert.ToBoolean(r.ReadLine());
                    this.cfgLoc = r.ReadLine();
                    r.Close();
                    this.Gadget.wLocation = this.cfgLoc;
                }
                catch { if (r != null) r.Close(); }
            }

            // Map choice: the default map when cfgMap is set; otherwise the first line of the map
            // file if that folder exists or equals "default"; otherwise null when the file or the
            // folder is missing.
            if (cfgMap) path = "default";
            else
            {
                path = "\\My Documents\\LiteTrack\\LiteTrack.map";

                if (File.Exists(path))
                {
                    StreamReader r = new StreamReader(path);
                    path = r.ReadLine();
                    r.Close();

                    if (!Directory.Exists(path))
                    {
                        if (path != "default")
                            path = null;
                    }
                }
                else path = null;
            }

            TrnMap.LoadMap(path);
            TrnMap.ShowPosition();

            // Start runs last, after the map has been loaded and positioned.
            if (cfgGps) Start();
        }

        /// <summary>
        /// Asks the setup page to save, then copies its values back into the cfg fields and the
        /// gadget location.
        /// </summary>
        private void SaveSettings()
        {
            if (this.SetupPanel == null) return; 

            ((Settings)this.SetupPanel).SaveCfg();
            this.cfgGps = ((Settings)this.SetupPanel).gpsAuto;
            this.cfgMap = ((Settings)this.SetupPanel).mapDefault;
            this.cfgLoc = ((Settings)this.SetupPanel).zipCode;
            this.Gadget.wLocation = this.cfgLoc;
        }

        /// <summary>
        /// Overwrites the map file with the folder in use; LoadSettings reads its first line on the
        /// next construction.
        /// </summary>
        private void SaveMapCfg()
        {
            string path = "\\My Documents\\LiteTrack";

            if (!Directory.Exists(path)) Directory.CreateDirectory(path);

            StreamWriter w = new StreamWriter(Path.Combine(path, "LiteTrack.map"), false);
            w.WriteLine(TrnMap.GetCurrentMapFolder());
            w.Close();
        }

        private void ClearSetup()
        {
            if (!Controls.Contains(SetupPanel)) return;

            Controls.Remove(this.SetupPanel);
            this.SetupPanel.Dispose();

            ShowKeyboard(false);
        }
        #endregion


        #region Readme
        /// <summary>
        /// Rebuilds the guide page on each call, so OnResize can call it again to lay it out at the
        /// new size.
        /// </summary>
        private void Readme()
        {
            BarButtonSet(4);
            ClearReadme();

            string STR = 
                "LiteTrack v0.1\n" +
                "Please read License file in application folder.\n" +
                "Info and donations (truly appreciated!) at:\n" +
                "http://www.trackmaker.example/litetrack\n\n" +
                "\u0008OVERVIEW\n\n" +
                "LiteTrack is a GPS tracking software with a rich set of features:\n\n" +
                "Position tracker\n" +
                "  * Get your position displayed on the map\n"+
                "  * Use maps offline, no internet connection\n\n" +
                "Map wizard\n"+
                "  * Download maps directly to your device\n"+
                "  * Easy selection of the area to download\n\n" +
                "Track recording\n"+
                "  * Record and save your tracks to files\n"+
                "  * Track with and without map (offroad)\n\n"+
                "Track handling\n"+
                "  * Load saved tracks directly into the map\n"+
                "  * Append new data to existing tracks\n\n"+
                "Track viewer\n"+
                "  * Watch saved tracks without map support\n"+
                "  * Get coordinates of the points recorded\n\n"+
                "Point of interest\n"+
                "  * Save the point where you are as new POI\n"+
                "  * Attach comment and picture to your POIs\n\n"+
                "Overlaps and widgets\n"+
                "  * Compass, clock, weather and track monitor\n"+
                "  * Get extra info about gps data\n\n"+
                "Satellites scanner\n"+
                "  * Get realtime view of all satellites detected\n"+
                "  * Retrieve info about each satellite\n\n"+
                "Rich interface\n"+
                "  * New graphical menu with icons and tips\n"+
                "  * Built-in guide\n\n"+
                "\u0008CONTROLS\n\n"+
                "The main panel of LiteTrack provides a set of buttons (bar at the bottom) from which you can access the menus and then all the program's features.\n" +
                "Gps menu conrols: turn gps on, turn gps off, display all the data received, obtain real-time graphics and info about satellites detected (sat view).\n"+
                "Map menu controls: get new maps, open or delete an existing map, load your POIs into the map in use.\n" +
                "Track menu controls: start a new track or stop the one in progress, load saved tracks into the map in use, launch the track viewer - a tool to open track files and get routes displayed without map.\n" +
                "The last menu is dedicated to widget's box, settings, guide and exit.\n\n" +

                "WIDGETS\n\n" +
                "Touch the icon \"menu\" then tap \"widgets\" to show or hide the widget's window. Dragging your finger over the window you can switch between 4 widgets: compass, clock, weather and track monitor (which is active during tracking time).\n" +
                "Note: the compass only works when moving.\n\n" +
                "\u0008TRACKING\n\n" +
                "Once you start a new tracking session you will see the progress of your track on the map, and also on the track viewer.\n\n" +
                "Once you close a tracking session, the track is saved to file (filetype LTF), you will find it in \"\\My Documents\\LiteTrack\\\" folder. This file contains all the points (latitude,longitude) covered during your trip.\n\n" +
                "Saved tracks can be reloaded into any map (track menu -> load), provided that they are within the map's bounds. Otherwise you can view saved tracks by using the track viewer, which is map-independent and also useful while sailing or when there's no map available due to an offroad path.\n" +
                "Note: If a track has already been loaded into the map in use you can choose between start a new track or add data to the existing one.\n\n"+
                "\u0008MAPS\n\n" +
                "At the first launch of LiteTrack you just have a global map of the world (default map). To get new and more detailed maps touch the map icon and select \"new\". Now select a portion of the map you see on the screen, the bounds of selected area will be automatically calculated. Skip this step to set the bounds manually.\n" +
                "In the download section (map wizard) then choose zoom levels and download source for your map.\n" +
                "The wizard will download the map from selected source directly to device.\n" +
                "You can download up to 1000 tiles per map.\n" +
                "If you need more precision repeat the process using the map just downloaded.\n\n" +
                "Note: The Autoscale mode (faster - no tiles) saves map to a single large image; bigger areas will have lower zoom, whereas smaller areas will be more detailed.\n"+
                "Note: Internet connection required during download time.\n\n"+
                "Since LiteTrack can use any map supplied with coordinates of its edges, you can import maps saved to png, jpg or bmp format.\n" +
                "Go to map wizard and select \"From file\" in the source menu, click \"open file\" to import the image file and then fill the four fields above (bounds). Click \"Start\".\n\n" +
                "MAP CONTROLS\n\n" +
                "Drag map -> Scrolling (locked while tracking).\n" +
                "Top icon   -> Center to position.\n" +
                "Left icon   -> Adjust zoom level.\n" +
                "Right icon -> Add new POI with picture.\n\n" +
                "\u0008F.A.Q.\n\n" +
                "- What's the meaning of \"DOP\" in gps data?\n" +
                "- In GPS and geomatics engineering DOP means Dilution Of Precision, this is a value determined by the angular distance between the satellites in view. A low DOP value indicates a good geometry in the position of satellites therefore high accuracy of GPS data.";
                    
            ReadmePanel = new Panel();
            this.ReadmePanel.Size = new Size(this.Width, this.Height - 112);
            this.ReadmePanel.Location = new Point(0, 0);
            this.ReadmePanel.BackColor = Color.FromArgb(80, 120, 160);
            this.ReadmePanel.AutoScroll = true;

           
            CustomLabel lab = new CustomLabel();
            lab.Size = new Size(this.Width - 40, 0);
            lab.Location = new Point(10, 5);
            lab.Font = new Font("", 8, FontStyle.Regular);
            lab.ForeColor = Color.White;
            lab.BackColor = Color.FromArgb(80, 120, 160);
            lab.NoBorder = true;
            lab.Text = STR;
            // Set after Text, because TextHeight measures the assigned text; the extra 20 pixels
            // and AutoScroll let the panel scroll through the whole guide.
            lab.Height = lab.TextHeight() + 20;

            this.ReadmePanel.Controls.Add(lab);
            Controls.Add(this.ReadmePanel);
            this.ReadmePanel.BringToFront();
            this.ReadmePanel.Focus();
        }

        private void ClearReadme()
        {
            if (!Controls.Contains(ReadmePanel)) return;

            Controls.Remove(this.ReadmePanel);
            this.ReadmePanel.Dispose();
        }
        #endregion
    }
}
