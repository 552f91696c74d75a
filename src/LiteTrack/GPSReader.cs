/*
 * Hosts the main screen of a GPS tracking app: a panel that turns GPS receiver events into a
 * status label, a satellite view and a terrain map, with a mobile-cell fallback position. GPS
 * events arrive off the UI thread, fill a shared GPSDATA record and are marshalled through Invoke
 * to ProcessData, which drives the maps and may put the receiver to sleep. A 10-second Forms timer
 * wakes the receiver after a sleep and looks up the current cell tower in a local database,
 * querying CellTower when the cell is unknown. A bottom button bar and pop-up motion menus switch
 * between overlay pages (file browser, map list, map wizard, POI picture, settings, tools,
 * readme), and each page has a Clear method so only one is shown. Settings are read from and
 * written to a line-per-field config file in the app directory.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using Custom;
using Microsoft.WindowsCE.Forms;
using CustomGPS;

namespace LiteTrack
{
	/// <summary>
	/// Panel that owns the receiver, the cell database, the config record and every child page; it
	/// is meant to fill a 480x640 client area with a 112-pixel button bar at the bottom.
	/// </summary>
	public class GPSReader : System.Windows.Forms.Panel
	{
		/// <summary>
		/// Sentinel for "no value" in every GPSDATA field and for a missing location returned from
		/// the cell database or CellTower.
		/// </summary>
		const int    NODATA = -999;
		/// <summary>
		/// Power timer interval in milliseconds, also the unit in which the sleep time cfg.Slp is
		/// counted down.
		/// </summary>
		const int    POWTCK = 10000;
		/// <summary>
		/// A fix is only copied into the position fields when its position dilution of precision is
		/// below this.
		/// </summary>
		const float  MAXDOP = 5f;
		
		private EventHandler	gpsUpdateHandler;
		private string			GPSDevice;
		private GPSDATA			Data;
		private Satellite[]     Satellites;
		/// <summary>
		/// Time of the last accepted fix; DateTime.MinValue means the next timed fix only sets a
		/// baseline.
		/// </summary>
		private DateTime		gpsLast;
		/// <summary>
		/// True while the receiver is off or sleeping; both GPS event handlers drop events while it
		/// is set.
		/// </summary>
		private bool			gpsStop;
		/// <summary>
		/// Remaining power-timer ticks of sleep; 0 means not sleeping.
		/// </summary>
		private int				gpsSleep;
		private System.Windows.Forms.Timer	powTimer;
		private Microsoft.WindowsCE.Forms.HardwareButton HB2;
		private Microsoft.WindowsCE.Forms.HardwareButton HB3;
		private System.ComponentModel.ComponentResourceManager resources;
		public	Rectangle		sipr;
		public	InputPanel		sip;
		private Gps				gps;
		private DBCell			celldb;
		private LITETRACKCFG	cfg;
		
		/// <summary>
		/// Keep-alive handle taken in Start and released in Stop.
		/// </summary>
		private IntPtr			hGpsPower = IntPtr.Zero;

		public	CustomLabel		GPSStatus;
		private ButtonBar		BtnBar;
		private SatsMap			SatMap;
		private TerrMap			TrnMap;
		public	GadgetBox		Gadget;
		public	POIPic			PoiPic;
		private FileBrowser		filebrowser;
		private CustomList		maplist;
		/// <summary>
		/// Parallel to the rows of maplist: index 0 is "default" and later indices are full .lmf
		/// paths.
		/// </summary>
		private string[]		mapfiles;
		public	OSMapPicker		MapWizard;
		
		private MotionMenu		BtnMenu;
		/// <summary>
		/// Which of the four bar menus is or was last open; BarMenu uses it to toggle.
		/// </summary>
		private	int				menuIndex = 0;
		private bool			menuAnim = true;

		public	Settings		SetupPanel;
		private	Tools			ToolsPanel;
		public	WebBrowser		ReadmePanel;
		
		/**********************************
		 * Event handlers
		**********************************/
		private void gps_DeviceStateChanged(object sender, DeviceStateChangedEventArgs args)
		{
			// Events arriving after Stop or while sleeping are dropped. The handler is read once,
			// as Stop on the UI thread may null it before the Invoke below.
			EventHandler update = gpsUpdateHandler;
			if(gpsStop || update == null) return;
			
			// A null device state means the receiver has no device; ProcessData then shows " No
			// device". The empty string is kept for "GPS off".
			if(args.DeviceState == null)
			{
				GPSDevice = null;
			}
			else
			{
				GPSDevice = args.DeviceState.FriendlyName;			
			}

			Invoke(update);
		}

		private void gps_LocationChanged(object sender, LocationChangedEventArgs args)
		{
			EventHandler update = gpsUpdateHandler;
			if(gpsStop || update == null) return;
				
			// Each event starts from all-NODATA, so a field left unset below reads as missing for
			// this event rather than keeping the previous value.
			ClearData();
				
			GpsPosition pos = args.Position;

			if(pos != null)
			{
				// Satellites is set before the time checks, so an event whose fix is rejected
				// still shows " Searching" rather than " No device".
				Satellites = pos.GetSatellitesInView();
				if(Satellites != null && pos.TimeValid)
				{
					// After start or wake the first timed fix only records its time; data is
					// filled from the next fix with a different time, e.g. a fix at 12:00:00 sets
					// the baseline and the one at 12:00:01 is used.
					if(gpsLast == DateTime.MinValue) gpsLast = pos.Time;
					if(gpsLast != pos.Time && pos.PositionDilutionOfPrecisionValid)
					{
						gpsLast = pos.Time;
						Data.Time = pos.Time.ToString();
						Data.DOP = pos.PositionDilutionOfPrecision;
						if(pos.HorizontalDilutionOfPrecisionValid)
							Data.DOPh = pos.HorizontalDilutionOfPrecision;
						if(pos.VerticalDilutionOfPrecisionValid)
							Data.DOPv = pos.VerticalDilutionOfPrecision;
						if(pos.SatellitesInViewCountValid)
							Data.Sats = pos.SatellitesInViewCount;
						// With DOP 6.2, time, DOP and satellite count are filled but Lat stays
						// NODATA, so ProcessData shows " Searching".
						if(Data.DOP < MAXDOP)
						{
							if(pos.LatitudeValid)
								Data.Lat = pos.Latitude;
							if(pos.LongitudeValid)
								Data.Lon = pos.Longitude;
							if(pos.EllipsoidAltitudeValid)
								Data.Alt = pos.EllipsoidAltitude;
							if(pos.HeadingValid)
								Data.Head = pos.Heading;
							// Speed is scaled by 1.852, e.g. 10 becomes 18.52.
							if(pos.SpeedValid)
								Data.Spd = pos.Speed * 1.852f;
						}
					}
				}
			}
			
			// Control.Invoke runs ProcessData on the UI thread and blocks this thread until it
			// returns, so the UI never reads Data while it is half written.
			Invoke(update);
		}
		
		private void ClearData()
		{
			Data.Lat = Data.Lon = NODATA;
			Data.Head = Data.Spd = Data.Head = Data.Alt = Data.DOP = Data.DOPh = Data.DOPv = NODATA;
			Data.Time = "";
			Data.Sats = NODATA;
			Satellites = null;
		}
		
		/// <summary>
		/// Runs on the UI thread. Status priority is: no device, then no satellites, then no
		/// position, then receiving; the maps only update once satellites are known.
		/// </summary>
		public void ProcessData(object sender, EventArgs args)
		{
			if(GPSDevice == null) GPSStatus.Text = " No device";
			else if(Satellites == null) GPSStatus.Text = " Searching";
			else
			{
				if(Data.Lat == NODATA) GPSStatus.Text = " Searching";
				else GPSStatus.Text = " Receiving";
				
				SatMap.Update(Satellites, GPSDevice);
				TrnMap.Update(Data);
				
				// Called on every event that has satellites; the handler itself waits for a real
				// latitude before sleeping.
				SleepStartHandler();
			}
		}
		
		/* 
		 * GPS Controll
		 */ 
		
		public void Start()
		{
			// Start does nothing while the GPS is on, open or sleeping (closed with its handlers
			// and keep-alive handle kept), so handlers are never subscribed twice.
			if(gpsUpdateHandler != null) return;
				
			// Cleared before Open so events raised during opening are not dropped.
			gpsStop = false;
			gps.Open();
			
			//If updates come on non-GUI thread, you need to use delegate and syncronize with GUI thread.
			gpsUpdateHandler = new EventHandler(ProcessData);
			
			gps.DeviceStateChanged += new DeviceStateChangedEventHandler(gps_DeviceStateChanged);
			gps.LocationChanged += new LocationChangedEventHandler(gps_LocationChanged);
			
		    // The handle is stored so Stop can release the same keep-alive request.
		    hGpsPower = Mtd.KeepGpsAliveStart();
			
			// Removes any cell-based position shown while the GPS was off.
			ClearCellInfo();
		}
		
		public void Stop()
		{
			// Stop works whether the GPS is running or sleeping, as the handlers stay subscribed
			// during sleep.
			Mtd.KeepGpsAliveStop(hGpsPower);
			
			gpsStop = true;
			gps.Close();

			// Unsubscribing with new delegate instances works because delegates compare equal by
			// target and method.
			gps.DeviceStateChanged -= new DeviceStateChangedEventHandler(gps_DeviceStateChanged);
			gps.LocationChanged -= new LocationChangedEventHandler(gps_LocationChanged);
			// A null handler lets Start subscribe again.
			gpsUpdateHandler = null;

			ClearData();
			// The empty string marks "GPS off", which powTimer_Tick checks; a null name from
			// gps_DeviceStateChanged still counts as on.
			GPSDevice = "";

			GPSStatus.Text = "   GPS off";
			SatMap.Update(null, GPSDevice);
			TrnMap.Update(Data);
			// An active track recording is ended along with the receiver.
			if(TrnMap.RecFlag) TrnMap.StopTracking();
		}
		
		/**********************************
		 * Power management
		**********************************/
		
		private void InitializePowTimer()
		{
			powTimer = new System.Windows.Forms.Timer();
			// Windows.Forms timer ticks run on the UI thread, so this handler shares fields with
			// ProcessData without locking.
			powTimer.Interval = POWTCK;
			powTimer.Tick += new EventHandler(powTimer_Tick);
			powTimer.Enabled = true;
		}

		private void powTimer_Tick(object sender, EventArgs e)
		{
			// Nothing to do when the GPS is off and cell lookup is disabled.
			if(GPSDevice == "" && !cfg.Cel ) return;
			
			Mtd.PowerPolicyNotify(3, true);

			bool GPSIsOn;
			
			// A sleeping receiver keeps its device name, so sleep countdown runs here until it
			// wakes.
			GPSIsOn = GPSDevice != "";
			if(GPSIsOn) SleepStopHandler();
			
			// The cell lookup runs on each tick when enabled, filling the database; its position
			// is only shown while the GPS is off.
			NewCellInfo(!GPSIsOn);
		}
		
		private void SleepStartHandler()
		{
			// Sleep is disabled when cfg.Slp is 0, already counting down, or no position has been
			// received yet.
			if(cfg.Slp == 0) return;
			if(gpsSleep > 0) return;
			if(Data.Lat == NODATA) return;
			
			// Handlers stay subscribed and gpsUpdateHandler stays set; gpsStop alone makes them
			// drop events.
			gpsStop = true;
			gps.Close();
			ClearData();
			GPSStatus.Text = "  Sleeping";
			// Converts milliseconds to timer ticks, e.g. cfg.Slp 60000 gives 6 ticks of 10000 ms.
			gpsSleep = cfg.Slp / POWTCK;
		}
		
		private void SleepStopHandler()
		{
			// Each call from powTimer_Tick removes one tick; the receiver reopens on the tick that
			// reaches 0.
			if(gpsSleep == 0) return;
			
			gpsSleep--;
			if(gpsSleep > 0) return;
			
			gpsStop = false;
			// Resets the baseline so the first fix after waking is treated as fresh, as in
			// gps_LocationChanged.
			gpsLast = DateTime.MinValue;
			gps.Open();
		}
		
		/**********************************
		 * Mobile cell
		**********************************/
		private void InitializeCellDB()
		{
			string celldbfile = "CellDB.lcf";
			celldb = new DBCell();
			// Opens an existing database file or creates a new one, then does a first lookup
			// without showing it.
			if(File.Exists(Path.Combine(Mtd.getAppDir(), celldbfile))) celldb.InitConn(celldbfile);
			else celldb.InitDB(celldbfile);
			NewCellInfo(false);
		}
		
		private void NewCellInfo(bool show)
		{
			if(!cfg.Cel) return;
			
			// The returned array is indexed 0 to 3; element 0 is the database key and element 1
			// equal to 0 is treated as no cell.
			uint[] cellinfo = CellTower.GetInfo();
			if(cellinfo == null)
			{
				ClearCellInfo();
				return;
			}
			if(cellinfo[1] == 0)
			{
				ClearCellInfo();
				return;
			}
			
			PointD pd = celldb.GetCellLocation(cellinfo[0]);
			// A stored location of (0,0) marks a cell that is in the database but has no known
			// coordinates yet.
			bool isOrigin = ( ( pd.X == 0d ) && ( pd.Y == 0d ) ) ? true : false;
			if(pd.Y == NODATA || isOrigin)
			{
				// Unknown or unlocated cells are looked up through CellTower with all four values.
				pd = CellTower.GetLocation(cellinfo);
				if(pd.Y == NODATA)
				{
					// A new cell that cannot be located is stored with (0,0) so UpdateCells can
					// retry it; an existing (0,0) row is not added again.
					if(!isOrigin) celldb.AddCell(cellinfo[0], cellinfo[1], cellinfo[2], cellinfo[3], 0d, 0d);
					ClearCellInfo();
					return;
				}
				
				// A new cell is added with its location, while an existing (0,0) row is updated in
				// place.
				if(!isOrigin) celldb.AddCell(cellinfo[0], cellinfo[1], cellinfo[2], cellinfo[3], pd.X, pd.Y);
				else celldb.SetCellLocation(cellinfo[0], cellinfo[1], cellinfo[2], cellinfo[3], pd.X, pd.Y);
			}
			
			// The lookup and database update above happen even when the position is not shown.
			if(!show) return;

			// X holds longitude and Y latitude.
			Data.Lat = pd.Y;
			Data.Lon = pd.X;

			GPSStatus.Text = " MobileCell";
			TrnMap.CellUpdate = true;
			TrnMap.Update(Data);
		}
		
		private void ClearCellInfo()
		{
			// Only acts when the map is showing a cell position, so it does not overwrite a live
			// GPS display.
			if(!TrnMap.CellUpdate) return;

			GPSStatus.Text = "   GPS off";
			ClearData();
			TrnMap.CellUpdate = false;
			TrnMap.Update(Data);
		}
		
		/// <summary>
		/// Walks database rows by index from 1 until a lookup returns NODATA, retries the online
		/// location for each (0,0) row and returns how many were resolved, e.g. rows 1 to 3 with
		/// row 2 resolved returns 1.
		/// </summary>
		public int UpdateCells()
		{
			PointD pd = new PointD();
			int i=1;
			int num=0;
			pd = celldb.GetCellLocation(i);

			while(pd.Y != NODATA)
			{
				// Both coordinates must be 0 for a row to be retried.
				if(pd.X == 0) if(pd.Y == 0)
				{
					uint[] cell = celldb.GetCellData(i);
					pd = CellTower.GetLocation(cell);
					if(pd.Y != NODATA)
					{
						celldb.SetCellLocation(cell[0], cell[1], cell[2], cell[3], pd.X, pd.Y);
						num++;
					}
				}
				i++;
				pd = celldb.GetCellLocation(i);
			}
			
			return num;
		}

		/// <summary>
		/// Truncates rather than rounds and drops the sign, e.g. -45.5 gives "45° 30' 0\"".
		/// </summary>
		public static string DegreesMinSec(double decimalDegrees)
		{
			uint deg = (uint)Math.Abs(decimalDegrees);
			double minutes = (Math.Abs(decimalDegrees) - Math.Abs((double)deg)) * 60d;
			uint min = (uint)minutes;
			uint sec = (uint)((minutes - min) * 60d);
			return deg + "° " + min + "' " + sec + "\"";
		}

		public event EventHandler ClosingRequest;
		
		/// <summary>
		/// The order matters: defaults, controls, config, cell database and timer come before the
		/// receiver, and LoadCfg and InitializeCellDB need TrnMap and Gadget from Initialize.
		/// </summary>
		public GPSReader()
		{
			GPSDevice = "";
			Data = new GPSDATA();
			gpsLast = DateTime.MinValue;
			gpsStop = true;
			gpsSleep = 0;
			HB2 = new Microsoft.WindowsCE.Forms.HardwareButton();
			HB3 = new Microsoft.WindowsCE.Forms.HardwareButton();
			gps = null;
			celldb = null;
			cfg = new LITETRACKCFG {
				Map = "default",
				Loc = "",
				Sms = "",
				Slp = 0,
				Gps = false,
				Cel = false,
				Usm = false
			};
	
			// gps is still null here, so nothing called before the line creating it may use the
			// receiver.
			Initialize();
			
			LoadCfg();
			InitializeCellDB();
			InitializePowTimer();
			
			// The Forms timer cannot tick before this constructor returns to the message loop, so
			// powTimer_Tick never sees a null gps.
			gps = new Gps();
			if(cfg.Gps) Start();
			
			TrnMap.LoadMap(cfg.Map);
			Intro.count = 30;
		}
		
		private void Initialize()
		{
			GPSStatus = new CustomLabel("   GPS off"); 
			BtnBar = new ButtonBar();
			SatMap = new SatsMap();
			TrnMap = new TerrMap();
			Gadget = new GadgetBox();

			resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));
			sipr = Mtd.GetSipBounds();
			sip = new InputPanel();
			this.sip.EnabledChanged += new EventHandler(sip_EnabledChanged);

			// Routes the two hardware keys to this control so OnKeyDown receives them.
			this.HB2.AssociatedControl = this;
			this.HB3.AssociatedControl = this;

			this.HB2.HardwareKey = Microsoft.WindowsCE.Forms.HardwareKeys.ApplicationKey2;
			this.HB3.HardwareKey = Microsoft.WindowsCE.Forms.HardwareKeys.ApplicationKey3;

			// 
			// GPSReader
			// 
			this.Controls.Add(GPSStatus);
			this.Controls.Add(SatMap);
			this.Controls.Add(TrnMap);
			this.Controls.Add(Gadget);
			this.Controls.Add(BtnBar);
			this.Size = new System.Drawing.Size(480, 640);
			this.Location = new System.Drawing.Point(0, 0);
			this.BackColor = Color.Black;
			this.Name = "GPSReader";
			// 
			// BtnBar
			// 
			BtnBar.Size = new System.Drawing.Size(0, 112);
			// The 112-pixel docked bar is why every page height below is Height minus 112.
			BtnBar.Dock = System.Windows.Forms.DockStyle.Bottom;
			BtnBar.ItemSelected+=new EventHandler(BtnBar_ItemSelected);
			// 
			// GPSStatus
			// 
			GPSStatus.Size = new System.Drawing.Size(142, 36);
			GPSStatus.BackColor = Color.FromArgb(200, 200, 200);
			GPSStatus.Font = new Font(FontFamily.GenericSansSerif, 9F, System.Drawing.FontStyle.Bold);
			GPSStatus.CaretX = 4;
			GPSStatus.CaretY = 3;
			GPSStatus.BringToFront();
			// 
			// SatMap
			// 
			SatMap.Enabled = false;
			SatMap.Visible = false;
			SatMap.Location = new System.Drawing.Point(0, 0);
			SatMap.Anchor = System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left;
			// 
			// TrnMap
			// 
			TrnMap.Enabled = false;
			TrnMap.Visible = false;
			TrnMap.Location = new System.Drawing.Point(0, 0);
			TrnMap.Anchor = System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left;
			// 
			// gadget
			// 
			Gadget.CloseBox+=new EventHandler(Gadget_CloseBox);
		}
		
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
		
		protected override void OnResize(EventArgs e)
		{
			// The open bar menu is closed first because its position was computed from the old
			// size.
			ClearBarMenu();
			int w = this.ClientSize.Width;
			int h = this.ClientSize.Height;
			SatMap.Size = new Size(w, h-112);
			TrnMap.Size = new Size(w, h-112);
			GPSStatus.Location = new Point(w-142, 0);
			Gadget.Location = new Point(w-240, 0);
			// Only the first overlay found in this chain is resized, as one page is shown at a
			// time.
			if(Controls.Contains(PoiPic)) PoiPic.Location = new Point(TrnMap.Width/2 - PoiPic.Width/2, TrnMap.Height/2 - PoiPic.Height/2);
			else if(Controls.Contains(maplist))
				maplist.Size = new System.Drawing.Size(TrnMap.Width, TrnMap.Height);
			else if(Controls.Contains(ReadmePanel))
				ReadmePanel.Size = new System.Drawing.Size(w, h-112);
			else if(Controls.Contains(ToolsPanel))
				ToolsPanel.Size = new System.Drawing.Size(w, h-112);
			else if(Controls.Contains(SetupPanel))
				SetupPanel.Size = new System.Drawing.Size(w, h-112);
			else if(Controls.Contains(MapWizard))
				MapWizard.Size = new System.Drawing.Size(w, h-112);
			else if(Controls.Contains(filebrowser))
				filebrowser.Size = new System.Drawing.Size(w, h-112);
		}
		
		private void sip_EnabledChanged(object sender, EventArgs e)
		{
			Mtd.HideSipIcon();
			
			// When the input panel opens over the button bar, found through the window at the
			// bottom-left pixel, it is moved up to sit on top of the bar.
			if(sip.Enabled)
			{
				IntPtr ptr = Mtd.WindowFromPoint(new Point(0, Screen.PrimaryScreen.Bounds.Bottom - 1));
				if(ptr == BtnBar.Handle || ptr == BtnBar.Controls[0].Handle) Mtd.MoveSip(this.Height-112);
			}

			if(Controls.Contains(MapWizard))
			{
				// The map wizard shrinks to end at the top of the input panel so its fields stay
				// visible.
				if(sip.Enabled) MapWizard.Height = sip.Bounds.Top;
				else MapWizard.Height = this.Height - 112;
			}
		}	
		
		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Key codes are compared as integers against the hardware key values set on HB2 and
			// HB3.
			if((int)e.KeyCode == (int)Microsoft.WindowsCE.Forms.HardwareKeys.ApplicationKey2)
			{
				NavigatorPanel();
			}
			else if((int)e.KeyCode == (int)Microsoft.WindowsCE.Forms.HardwareKeys.ApplicationKey3)
			{
				sip.Enabled = !sip.Enabled;
			}
		}
		
		/// <summary>
		/// The file is one value per line in this order, which must match SaveCfg; a missing file
		/// keeps the current cfg values.
		/// </summary>
		private void LoadCfg()
		{
			string cfgfile = Mtd.getAppDir();
			cfgfile = Path.Combine(cfgfile, "LiteTrack.cfg");
			StreamReader sr = null;
			if(File.Exists(cfgfile))
			{
				try
				{
					sr = new StreamReader(cfgfile);
					cfg.Map = sr.ReadLine();
					cfg.Loc = sr.ReadLine();
					cfg.Sms = sr.ReadLine();
					cfg.Slp = Convert.ToInt32(sr.ReadLine());
					cfg.Gps = Convert.ToBoolean(sr.ReadLine());
					cfg.Cel = Convert.ToBoolean(sr.ReadLine());
					cfg.Usm = Convert.ToBoolean(sr.ReadLine());
				}
				catch
				{
					// Any read or parse error resets every field to the constructor defaults,
					// including fields already read.
					cfg.Map = "default";
					cfg.Loc = "";
					cfg.Sms = "";
					cfg.Slp = 0;
					cfg.Gps = false;
					cfg.Cel = false;
					cfg.Usm = false;
				}
			}
			// Closed here so the reader is also released after a parse error.
			if(sr != null) sr.Close();
			// Turning cell lookup off clears any cell position shown.
			if(!cfg.Cel) ClearCellInfo();
			
			// Applies the loaded values to the gadget and map.
			Gadget.wLocation = cfg.Loc;
			TrnMap.SMSDestNumber = cfg.Sms;
			TrnMap.usmsFlag = cfg.Usm;
		}
		
		private void SaveCfg()
		{
			string cfgfile = Mtd.getAppDir();
			cfgfile = Path.Combine(cfgfile, "LiteTrack.cfg");
			// The file is overwritten, not appended.
			StreamWriter sw = new StreamWriter(cfgfile, false);
			sw.WriteLine(cfg.Map);
			sw.WriteLine(cfg.Loc);
			sw.WriteLine(cfg.Sms);
			sw.WriteLine(cfg.Slp.ToString());
			sw.WriteLine(cfg.Gps.ToString());
			sw.WriteLine(cfg.Cel.ToString());
			sw.WriteLine(cfg.Usm.ToString());
			sw.Close();
		}

		public void PrepareToClose()
		{
			// Restores the input panel bounds read in Initialize.
			Mtd.SetSipBounds(sipr);
			// Map updates are switched off before Stop, which pushes a cleared record to TrnMap.
			TrnMap.EnableUpdate = false;
			Stop();
			Gadget.Close();
			TrnMap.DeleteRecycle();
			// Saved last so a map chosen this session is stored as cfg.Map.
			SaveCfg();
		}

		// Big buttons on the bottom bar
		private void BtnBar_ItemSelected(object sender, EventArgs e)
		{
			// Indices 0 to 3 open the four bar menus; higher indices belong to the other button
			// sets chosen through BarButtonSet.
			switch(BtnBar.Index)
			{
				case 0: // GPS
					BarMenu(0);
					break;
				case 1: // Map
					BarMenu(1);
					break;
				case 2: // Track
					BarMenu(2);
					break;
				case 3: // Menu
					BarMenu(3);
					break;
				case 4:
					NavigatorPanel();
					break;
				case 5:
					TrnMap.EnableDArea(false);
					NavigatorPanel();
					break;
				case 6:
					TrnMap.DownloadArea();
					break;
				// Cases 7 and 8 read maplist and mapfiles, so they expect the map list opened by
				// TrnMapList.
				case 7:
					LoadMap();
					break;
				case 8:
					DeleteMap();
					break;
				case 9:
					if(!TrnMap.RecFlag) StartFilebrowser("tracks");
					else MessageBox.Show("Track in progress!\nCannot load a new track now.", " Warning");
					break;
				case 10:
					// Taking cfg from the settings page, saving and reloading applies the new
					// values to the gadget, map and cell state through LoadCfg.
					cfg = SetupPanel.GetCfg();
					SaveCfg();
					LoadCfg();
					NavigatorPanel();
					break;
				case 11:
					sip.Enabled = !sip.Enabled;
					break;
			}
		}

		// set the big buttons on the bottom bar
		private void BarButtonSet(int index)
		{
			// Set 0 is the navigator bar, which shows either the status label or the gadget; every
			// other set hides both.
			if(index > 0)
			{
				GPSStatus.Visible = false;
				Gadget.Close();
			}
			else
			{
				GPSStatus.Visible = !TrnMap.GadgFlag;
				if(TrnMap.GadgFlag) Gadget.Open();
				else GPSStatus.BringToFront();
			}
			
			BtnBar.SelectButtonSet(index);
		}
		
		private void BarMenu(int index)
		{
			// Pressing the button of the menu already open closes it instead of reopening it.
			if(menuIndex == index) if(Controls.Contains(BtnMenu))
			{
				ClearBarMenu();
				return;
			}
						
			ClearBarMenu();
			BtnMenu = new MotionMenu();
			BtnMenu.Size = new System.Drawing.Size(200, 360);
			BtnMenu.items = 4;
			BtnMenu.itemHeight = 90;
			menuIndex = index;

			switch(menuIndex)
			{
				case 0:
					BtnMenu.SetBitmap((System.Drawing.Bitmap)(resources.GetObject("BtnMenuGps")));
					// 472 is the 112-pixel bar plus the 360-pixel menu, so the menu's bottom sits
					// on the bar; with Height 640 the menu spans y 168 to 528.
					BtnMenu.Location = new Point(0, this.Height - 472);
					break;
				case 1:
					BtnMenu.SetBitmap((System.Drawing.Bitmap)(resources.GetObject("BtnMenuMap")));
					BtnMenu.Location = new Point(80, this.Height - 472);
					break;
				case 2:
					BtnMenu.SetBitmap((System.Drawing.Bitmap)(resources.GetObject("BtnMenuTrack")));
					BtnMenu.Location = new Point(200, this.Height - 472);
					break;
				case 3:
					BtnMenu.SetBitmap((System.Drawing.Bitmap)(resources.GetObject("BtnMenuMenu")));
					if(this.Width > 480) BtnMenu.Location = new Point(320, this.Height - 472);
					else BtnMenu.Location = new Point(280, this.Height - 472);
					break;
			}
			
			BtnMenu.ItemSelected += new EventHandler(BtnMenu_ItemSelected);
			Controls.Add(BtnMenu);
			
			if(menuAnim) BarMenuAnim(true);
			BtnMenu.BringToFront();
		}
		
		private void BarMenuAnim(bool rising)
		{
			// A temporary picture box showing a copy of the menu bitmap is resized in 45-pixel
			// steps to animate the menu; each frame sleeps 10 ms on the UI thread.
			PictureBox clip = new PictureBox();
			Controls.Add(clip);
			clip.BringToFront();
			bool poiPicOpen = Controls.Contains(PoiPic);
			int i;
			if(rising)
			{
				// Rising frames grow from 45 to 315 pixels; the real menu is brought to front
				// afterwards by BarMenu.
				for(i = 1; i < 8; i++)
				{
					clip.Size = new System.Drawing.Size(200, 45*i);
					clip.Location = new Point(BtnMenu.Left, BtnMenu.Bottom - 45*i);
					clip.Image = new Bitmap(BtnMenu.clip);
					clip.Refresh();
					Thread.Sleep(10);
					clip.Image.Dispose();
				}
			}
			else
			{
				for(i = 7; i >= 0; i--)
				{
					clip.Size = new System.Drawing.Size(200, 45*i);
					clip.Location = new Point(BtnMenu.Left, BtnMenu.Bottom - 45*i);
					clip.Image = new Bitmap(BtnMenu.clip);
					// With a POI picture open the whole panel is redrawn so the picture is
					// repainted under the shrinking clip.
					if(!poiPicOpen)
					{
						clip.Refresh();
						TrnMap.Refresh();
					}
					else Refresh(); // Refresh Clip and TrnMap
					Thread.Sleep(10);
					clip.Image.Dispose();
				}
			}
			Controls.Remove(clip);
			clip.Dispose();
		}

		private void BtnMenu_ItemSelected(object sender, EventArgs e)
		{
			// The selected index is read before ClearBarMenu disposes the menu.
			int i = BtnMenu.index;
			ClearBarMenu();
			switch(menuIndex)
			{
				case 0: // GPS
					if(i == 0) Start();
					else if(i == 1) Stop();
					else if(i == 2) SatellitePanel();
					else if(i == 3)
					{
						BarButtonSet(4);
						TrnMap.SwitchGpsInfo();
					}
					break;
				
				case 1: // Map
					// While a track is recording, the first three map items are blocked.
					if(i < 3 && TrnMap.RecFlag) MessageBox.Show("Track in progress!\nCannot add, load or delete a map now.", " Warning");
					else if(i == 0)
					{
						BarButtonSet(1);
						TrnMap.EnableDArea(true);
						TrnMap.NaviFlag = false;
						TrnMap.ShowPosition();
					}
					else if(i == 1)
					{
						BarButtonSet(2);
						TrnMapList(false);
					}
					else if(i == 2)
					{
						BarButtonSet(3);
						TrnMapList(false);
					}
					else if(i == 3)
					{
						StartFilebrowser("POIs");
					}
					break;
					
				case 2: // Track
					if(i == 0) TrnMap.StartTracking();
					else if(i == 1) TrnMap.StopTracking();
					else if(i == 2)
					{
						if(!TrnMap.RecFlag) StartFilebrowser("tracks");
						else MessageBox.Show("Track in progress!\nCannot load a new track now.", " Warning");
					}
					else if(i == 3) TrackviewPanel();
					break;
					
				case 3: // Menu
					if(i == 0) this.Tools();
					else if(i == 1) this.Setup();
					else if(i == 2) this.Readme();
					else if(i == 3)
					{
						// Closing is left to the subscriber of ClosingRequest.
						ClosingRequest(this, EventArgs.Empty);
					}
					break;
			}
		}
		
		private void ClearBarMenu()
		{
			if(!Controls.Contains(BtnMenu)) return;

			// Sending the menu to the back lets the shrinking clip and the map cover it during the
			// closing animation.
			BtnMenu.SendToBack();
			if(menuAnim) BarMenuAnim(false);
			Controls.Remove(BtnMenu);
			BtnMenu.Dispose();
		}
		
		private void Gadget_CloseBox(object sender, EventArgs e)
		{
			TrnMap.CloseGadget();
		}
		
		private void ClearPage()
		{
			// Hides every overlay page and both maps so the caller can show exactly one page.
			ClearFilebrowser();
			ClearMapWizard();
			ClearMaplist();
			ClearPOIPic();
			ClearReadme();
			ClearTools();
			ClearSetup();
			SatMap.Enabled = false;
			SatMap.Visible = false;
			TrnMap.Enabled = false;
			TrnMap.Visible = false;
			TrnMap.areaFlag = false;
		}
		
		public void StartFilebrowser(string ext)
		{
			// Only one file browser is open at a time; the documents folder is created on demand.
			if(Controls.Contains(filebrowser)) return;
			string docpath = @"\My Documents\LiteTrack";
			if(!Directory.Exists(docpath)) Directory.CreateDirectory(docpath);
			
			filebrowser = new FileBrowser();
			filebrowser.Parent = this;
			filebrowser.Size = new System.Drawing.Size(Width, Height-112);
			filebrowser.BringToFront();
			filebrowser.sClick = true;
			
			// An argument ending in "bmp" opens a save-image dialog; anything else opens files
			// from the documents folder with it as filter.
			if(!ext.EndsWith("bmp"))
			{
				BarButtonSet(4);
				filebrowser.OpenDialog(docpath, ext);
			}
			else
			{
				BarButtonSet(7);
				filebrowser.SaveDialog(ext, "bmp|jpg|gif|png");
			}
			filebrowser.GotSelection+=new EventHandler(filebrowser_GotSelection);
		}
		
		private void filebrowser_GotSelection(object sender, EventArgs e)
		{
			// An empty path means no file was chosen.
			string fpath = ClearFilebrowser();
			if(TrnMap.BmpFlag) BarButtonSet(5);
			else BarButtonSet(0);
			this.Refresh();
			// The file kind is chosen by extension: lpf for POIs, ltf for tracks, image types for
			// saving the map image.
			if(fpath == "") return;
			else if(fpath.EndsWith("lpf")) //poi
			{
				TrnMap.LoadPOIsToMap(fpath);
			}
			else if(fpath.EndsWith("ltf")) //track
			{
				if(TrnMap.BmpFlag) TrnMap.LoadTrackToBmp(fpath);
				else TrnMap.LoadTrackToMap(fpath, true);
			}
			else if(fpath.EndsWith("bmp") || fpath.EndsWith("jpg") || fpath.EndsWith("gif") || fpath.EndsWith("png"))
			{
				TrnMap.SaveImage(fpath);
			}
		}
		
		private string ClearFilebrowser()
		{
			// Returns "" when no browser is open, which filebrowser_GotSelection treats as no
			// selection.
			if(!Controls.Contains(filebrowser)) return "";
			string fpath = filebrowser.Close();
			filebrowser.Dispose();
			return fpath;
		}
		
		private void SatellitePanel()
		{
			BarButtonSet(4);
			
			ClearPage();
			SatMap.Enabled = true;
			SatMap.Visible = true;
			SatMap.Update(Satellites, GPSDevice);
		}
		
		public void NavigatorPanel()
		{
			// While the readme page is loading its Tag is false, and navigation is refused until
			// DocumentCompleted sets it true.
			if(ReadmePanel != null) if((bool)ReadmePanel.Tag == false) return;
			
			BarButtonSet(0);
				
			ClearPage();
			TrnMap.Enabled = true;
			TrnMap.Visible = true;
			TrnMap.ShowPosition();
		}
		
		private void TrackviewPanel()
		{
			BarButtonSet(5);

			ClearPage();
			TrnMap.Enabled = true;
			TrnMap.Visible = true;
			TrnMap.ShowTrackBmp();
			TrnMap.Focus();
		}

		private void TrnMapList(bool redraw)
		{
			if(!redraw) if(Controls.Contains(maplist))
			{
				ClearMaplist();
				if(TrnMap.areaFlag)
				{
					TrnMap.EnableDArea(false);
					TrnMap.ShowPosition();
				}
				return;
			}
			
			// mapfiles keeps "default" at index 0 and the sorted .lmf paths after it, so a list
			// row index is a mapfiles index; files b.lmf and a.lmf give rows default, a.lmf,
			// b.lmf.
			List<string> files = new List<string>(Directory.GetFiles(Mtd.getAppDir(), "*.lmf"));
			mapfiles = null;
			mapfiles = new string[files.Count + 1];
			mapfiles[0] = "default";
			if(files.Count > 0)
			{
				files.Sort();
				files.CopyTo(mapfiles, 1);
			}

			ClearMaplist();
			InitializeMapList();
			maplist.Add("default map [built-in]");
			for(int i = 1; i < mapfiles.Length; i++)
			{
				// Only the file name after the last slash or backslash is listed.
				maplist.Add(mapfiles[i].Substring(mapfiles[i].LastIndexOfAny(new char[] {'\\', '/'})+1));
			}
		}
		
		private void InitializeMapList()
		{
			maplist = new CustomList();
			maplist.Size = new System.Drawing.Size(TrnMap.Width, TrnMap.Height);
			maplist.AutoHandleHeight = false;
			Controls.Add(maplist);
			maplist.BringToFront();
			maplist.Focus();
		}

		private void ClearMaplist()
		{
			if(!Controls.Contains(maplist)) return;
			Controls.Remove(maplist);
			maplist.Dispose();
		}
		
		public void NewMap()
		{
			BarButtonSet(7);
			
			MapWizard = new OSMapPicker();
			MapWizard.Size = new System.Drawing.Size(Width, Height-112);
			Controls.Add(MapWizard);
			MapWizard.KeyboardReset+=new EventHandler(MapWizard_KeyboardReset);
			// Done or cancelled, the wizard returns to the map page (bar set 7 has no back key).
			MapWizard.Exit+=delegate { NavigatorPanel(); };
			MapWizard.BringToFront();
			MapWizard.Focus();
		}
		
		private void ClearMapWizard()
		{
			if(!Controls.Contains(MapWizard)) return;
			Controls.Remove(MapWizard);
			MapWizard.Dispose();
		}
		
		private void MapWizard_KeyboardReset(object sender, EventArgs e)
		{
			sip.Enabled = false;
		}
		
		private void LoadMap()
		{
			// The list index is read before ClearMaplist disposes the list.
			int i = maplist.Index;
			string m = mapfiles[i];
			ClearMaplist();
			// A cell position from the old map is cleared before loading.
			ClearCellInfo();
			TrnMap.LoadMap(m);
			cfg.Map = TrnMap.GetMapName();
			BarButtonSet(0);
		}
		
		private void DeleteMap()
		{
			string m = mapfiles[maplist.Index];
			// Neither the built-in map nor the map now loaded can be deleted; focus returns to the
			// selected row.
			if(m == "default" || m == TrnMap.GetMapName())
			{
				if(m == "default") MessageBox.Show("Cannot delete the default map.", " Warning");
				else MessageBox.Show("Cannot delete this item cause currently in use.", " Warning");
				maplist.Controls[maplist.Index].Focus();
				return;
			}
			if(MessageBox.Show("The selected item will be deleted, continue?", " Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				// After deleting, the list is rebuilt with redraw true so the toggle in TrnMapList
				// does not close it.
				File.Delete(m);
				TrnMapList(true);
			}
			else maplist.Controls[maplist.Index].Focus();
		}

		public void NewPOIPic(double poiLon, double poiLat)
		{
			// Only one POI picture is shown at a time; it is centred on the map.
			if(Controls.Contains(PoiPic)) return;
			
			BarButtonSet(7);
			GPSStatus.Visible = true;

			PoiPic = new POIPic(poiLon, poiLat, TrnMap.GetMapID());
			PoiPic.Location = new Point(TrnMap.Width/2 - PoiPic.Width/2, TrnMap.Height/2 - PoiPic.Height/2);
			PoiPic.ItemSelected+=new EventHandler(PoiPic_ItemSelected);
			Controls.Add(PoiPic);
			PoiPic.BringToFront();
			PoiPic.Focus();
		}
		
		public void ShowPOIPic(POI cp)
		{
			if(Controls.Contains(PoiPic)) return;
			
			PoiPic = new POIPic(cp);
			PoiPic.Location = new Point(TrnMap.Width/2 - PoiPic.Width/2, TrnMap.Height/2 - PoiPic.Height/2);
			PoiPic.ItemSelected+=new EventHandler(PoiPic_ItemSelected);
			Controls.Add(PoiPic);
			PoiPic.BringToFront();
			PoiPic.Focus();
		}
		
		private void PoiPic_ItemSelected(object sender, EventArgs e)
		{
			// Index 0 keeps the picture open; 1 saves and 3 deletes the POI, and any index from 1
			// closes it.
			if(PoiPic.Index == 0) MessageBox.Show("Picture acquired!");
			if(PoiPic.Index == 1) TrnMap.LoadAndSaveSinglePOI(PoiPic.poi);
			if(PoiPic.Index == 3) TrnMap.DeletePOI(PoiPic.poi);
			if(PoiPic.Index >= 1)
			{
				ClearPOIPic();
				// Closing the POI picture returns to the navigator.
				NavigatorPanel();
			}
		}
		
		private void ClearPOIPic()
		{
			if(!Controls.Contains(PoiPic)) return;
			Controls.Remove(PoiPic);
			// The handler is removed before disposing, and the input panel is hidden.
			PoiPic.ItemSelected -= new EventHandler(PoiPic_ItemSelected);
			PoiPic.Dispose();
			sip.Enabled = false;
		}

		private void Setup()
		{
			BarButtonSet(6);
			
			ClearSetup();
			
			// The page is built from the current cfg; bar button 10 reads it back through GetCfg.
			SetupPanel = new Settings(cfg);
			SetupPanel.Size = new System.Drawing.Size(Width, Height-112);
			SetupPanel.Location = new Point(0, 0);
			Controls.Add(SetupPanel);
			SetupPanel.BringToFront();
			SetupPanel.Focus();
		}
		
		private void ClearSetup()
		{
			if(!Controls.Contains(SetupPanel)) return;
			Controls.Remove(SetupPanel);
			SetupPanel.Dispose();
			sip.Enabled = false;
		}

		private void Tools()
		{
			BarButtonSet(4);
			
			ClearTools();
			
			ToolsPanel = new Tools();
			ToolsPanel.Size = new System.Drawing.Size(Width, Height-112);
			ToolsPanel.Location = new Point(0, 0);
			Controls.Add(ToolsPanel);
			ToolsPanel.BringToFront();
			ToolsPanel.Focus();
		}
		
		private void ClearTools()
		{
			if(!Controls.Contains(ToolsPanel)) return;
			Controls.Remove(ToolsPanel);
			ToolsPanel.Dispose();
		}
		
		private void Readme()
		{
			BarButtonSet(4);
			
			ClearReadme();
			
			ReadmePanel = new WebBrowser();
			// Tag false blocks NavigatorPanel until the guide has loaded.
			ReadmePanel.Tag = false;
			ReadmePanel.Size = new System.Drawing.Size(Width, Height-112);
			ReadmePanel.Location = new Point(0, 0);
			Controls.Add(ReadmePanel);
			ReadmePanel.BringToFront();
			ReadmePanel.Focus();
			string htmlguide = (string)resources.GetObject("Guide");
			ReadmePanel.DocumentText = htmlguide;
			ReadmePanel.DocumentCompleted+=new WebBrowserDocumentCompletedEventHandler(ReadmePanel_DocumentCompleted);
		}
		
		private void ReadmePanel_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			ReadmePanel.Tag = true;
		}

		private void ClearReadme()
		{
			if(!Controls.Contains(ReadmePanel)) return;
			// The load handler is removed and loading stopped before disposing.
			ReadmePanel.DocumentCompleted-=new WebBrowserDocumentCompletedEventHandler(ReadmePanel_DocumentCompleted);
			Controls.Remove(ReadmePanel);
			ReadmePanel.Stop();
			ReadmePanel.Dispose();
		}
	}
}
