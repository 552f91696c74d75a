/*
 * Shows a map, the GPS position on it and a recorded or loaded track inside a Windows Mobile
 * PictureBox, with a GPS text screen and a separate track picture as two further views. The map is
 * either one image or a 1280×1280 window of 5×5 tiles of 256 pixels read through DBMap. Update
 * passes each fix to MapHandler, which keeps mapCX/mapCY and mapP in Map pixels and pages tiles
 * in; while recording it also goes to KeepTracking, and then the active view is redrawn. Each Show
 * method sets its own flag (NaviFlag, InfoFlag or BmpFlag) and clears the other two. Track points
 * are buffered as triples and appended to a .ltf text file whose 10-line header is rewritten on
 * stop. Points and POI flags drawn on tiles are kept as PNG copies in a Recycle folder, which
 * DrawTile prefers over the database, so ClearMap must run before a clean redraw.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using System.Data.SQLite;
using Microsoft.WindowsMobile.PocketOutlook;
using Custom;

namespace LiteTrack
{
    public class TerrMap : PictureBox
    {
        //-----------Def. vars
        private const int NODATA = -999;
        /// <summary>
        /// Last update whose Lat was not NODATA; Update replaces it only then, so map, tracking and
        /// info use the latest real position.
        /// </summary>
        private GPSDATA GpsData;
        /// <summary>
        /// Last update without a fix, kept so ShowGpsInfo can still show DOP, satellites and time.
        /// </summary>
        private GPSDATA GpsRawData;
        private Bitmap Map;
        /// <summary>
        /// Pixel of the GPS position inside Map, used for the crosshair and for drawing live track
        /// points.
        /// </summary>
        private Point mapP;
        /// <summary>
        /// mapCX/mapCY is the view center inside Map in pixels, around which the screen image is
        /// cut; on a tiled map MapHandler scrolls tiles to keep it at least half a screen from the
        /// 1280-pixel edges.
        /// </summary>
        private int mapCX;
        private int mapCY;
        private string mapName;
        private DBMap mapdb;
        /// <summary>
        /// tileZoom through tileHeight copy the ZOOMDATA entry chosen by zIndex: tile1OSMX/Y is the
        /// first stored tile number, and tileWidth/tileHeight count the stored tiles each way.
        /// </summary>
        private int tileZoom;
        private int tile1OSMX;
        private int tile1OSMY;
        private int tileWidth;
        private int tileHeight;
        /// <summary>
        /// Center tile of the 5×5 window, counted from tile1OSMX/Y; NODATA makes the next centered
        /// MapHandler call redraw all 25 tiles.
        /// </summary>
        private int tileNumX;
        private int tileNumY;
        /// <summary>
        /// Path prefix of recycled tiles (Recycle folder plus map ID); files are named
        /// prefix_zoom_Y_X.png with Y and X counted from tile1OSMY/X.
        /// </summary>
        private string recycleName;
        private Bitmap Clip;
        /// <summary>
        /// Track picture at one pixel per 0.0001 degrees (0.1/gap), grown by bmpHandler as points
        /// near an edge.
        /// </summary>
        private Bitmap Bmp;
        /// <summary>
        /// Pixel of the latest track point inside Bmp.
        /// </summary>
        private int bmpX;
        private int bmpY;
        /// <summary>
        /// Center of the part of Bmp shown when not recording; moved by dragging.
        /// </summary>
        private int bmpCX;
        private int bmpCY;
        /// <summary>
        /// First track point times 0.1/gap (10000 per degree), truncated; picture positions are
        /// offsets from it, e.g. lat 45.1234 gives 451234.
        /// </summary>
        private int iniLat;
        private int iniLon;
        /// <summary>
        /// Track shown in the picture view; null or empty means none, and taps and drags in that
        /// view then do nothing.
        /// </summary>
        private string ltfBmp;
        /// <summary>
        /// Map pixel of the last heading sprite; a new sprite is drawn only after a move of more
        /// than 9 pixels in x or y.
        /// </summary>
        private Point sprP;
        /// <summary>
        /// Marker pixels for the distance tool; mrkC1/mrkC2 hold lon in X and lat in Y, with
        /// mrkC2.X at NODATA until a second point is set.
        /// </summary>
        private Point mrkP1;
        private Point mrkP2;
        private PointD mrkC1;
        private PointD mrkC2;
        /// <summary>
        /// Selected download area: X1 west, X2 east, Y1 north, Y2 south; X1 at NODATA means nothing
        /// selected.
        /// </summary>
        private AreaD area;
        /// <summary>
        /// Last touch position; mX -1 means the press was taken by a control, so OnMouseMove
        /// ignores the following drag.
        /// </summary>
        private int mX;
        private int mY;
        /// <summary>
        /// Statistics of the current track; Time grows with tTimer, the rest in UpdateTrackStats.
        /// </summary>
        private TRACKSTAT tStat;
        private Timer tTimer;
        /// <summary>
        /// Source of the built-in world image "ImaWorld" used by the default map.
        /// </summary>
        private System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

        private double  oldLat = NODATA;
        private double  oldLon = NODATA;
        /// <summary>
        /// Smallest change in degrees for a fix to be recorded; 0.1/gap = 10000 also sets the track
        /// picture scale.
        /// </summary>
        private double gap = 0.00001;
        /// <summary>
        /// Geographic bounds of Map; on a tiled map, those of the current 5×5 window.
        /// </summary>
        private double mapW = 0;
        private double mapE = 0;
        private double mapN = 0;
        private double mapS = 0;
        /// <summary>
        /// Set when a larger Bmp cannot be made; from then on no more points are drawn into the
        /// picture.
        /// </summary>
        private bool BmpMax = false;
        /// <summary>
        /// Starting picture size; bmpSX/bmpSY is the pixel of the first track point and moves when
        /// Bmp grows west or north.
        /// </summary>
        private int bmpWidth = 480;
        private int bmpHeight = 480;
        private int bmpSX = 240;
        private int bmpSY = 240;
        /// <summary>
        /// Margin and growth step of Bmp in pixels.
        /// </summary>
        private int bmpAdd = 120;
        /// <summary>
        /// Points buffered before SaveTrackStep runs (3 values each in buffer) and the spacing of
        /// arrows in LoadTrackToBmp.
        /// </summary>
        private int autosave = 50;
        /// <summary>
        /// True after a pan drag, so OnMouseUp pages tiles once when the finger lifts.
        /// </summary>
        private bool mD = false;
        //--------End. vars

        //-----------Def. GPS data / public vars
        public bool EnableUpdate = true;                    // Update GetGpsData.Update is enable
        public bool ValidUpdate = false;                    // GPS data are valid for the crosshair 
        public bool CellUpdate = false;                     // Force GPS data with last valid position (yellow crosshair)
        public bool TileFlag = false;                       // true = loaded tile based map
        public bool NaviFlag = false;                       // true = navigation mode
        public bool GadgFlag = false;                       // true = gadget compass opened
        public bool InfoFlag = false;                       // true = info mode
        public bool itrkFlag = false;                       // true = taking info on the track that displays in bitmap mode
        public bool usmsFlag = false;                       // true = use miles instead of kms
        public bool MarkFlag = false;                       // true = 2 points selected on track
        public bool Z2xFlag = false;                        // true = 2x  mode
        public bool BmpFlag = false;                        // true = track in bitmap mode
        public bool PtsFlag = false;                        // true = show trackpoints on img
        public bool RecFlag = false;                        // true = recording track
        public bool CntFlag = true;                         // true = centered on gps posit
        public bool wgsFlag = true;                         // false = wgs, true = xyworld
        public bool sprFlag = false;                        // nav sprite is showed
        public bool areaFlag = false;                       // area selection for map creation

        /// <summary>
        /// Folder for track files; it is created if missing before each write.
        /// </summary>
        private string dir = "\\My Documents\\LiteTrack";
        private string ltf = "";                            // current track's path + file name
        private string start = "";                          // current track's start point
        /// <summary>
        /// Holds flat lat, lon, heading triples; SaveTrackStep writes one line per triple and
        /// empties it.
        /// </summary>
        private ArrayList buffer = new ArrayList(0);        // buffer for track storing
        private ArrayList POIbuf = new ArrayList(0);        // buffer for POIs storing
        /// <summary>
        /// One ZOOMDATA per zoom level in the order read from the map file; zIndex 0 is the first.
        /// </summary>
        private ArrayList zlData = new ArrayList(0);        // buffer for zoom data of the tile-based map
        private int zIndex = 0;                             // actual index for zoom data buffer

        /// <summary>
        /// Empty means no recipient, and SendPositionBySMS refuses to send.
        /// </summary>
        public string SMSDestNumber = "";           // recipient number of SMSs
        //--------End. GPS data

        //-----------public new methods
        public TerrMap() 
        {
            //Details of the control below...
            this.Size = new Size(360, 180);
            this.SizeMode = PictureBoxSizeMode.StretchImage;
            // Start with no selected area and no distance markers.
            area.X1 = NODATA;
            mrkC1.X = mrkC1.Y = mrkC2.X = mrkC2.Y = NODATA;

            // Zeroes tStat through the out parameter.
            this.ResetStat(out this.tStat);

            // DOP at NODATA tells ShowGpsInfo that no raw data has arrived yet.
            GPSDATA gDat = new GPSDATA();
            gDat.DOP = NODATA;
            this.GpsRawData = gDat;

            // Ticks once a second while recording to add elapsed time to tStat.Time; StartTracking
            // enables it and StopTracking disables it.
            tTimer = new Timer();
            tTimer.Interval = 1000;
            tTimer.Enabled = false;
            tTimer.Tick += new EventHandler(tTimer_Tick);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            ResizeFix();
        }

        protected override void OnResize(EventArgs eventg)
        {
            ResizeFix();
        }

        /// <summary>
        /// Redraws the active view at the new size. Clearing NaviFlag or InfoFlag first makes
        /// ShowPosition or ShowGpsInfo allocate a Clip of the new size, and the picture view is
        /// recentered on the track start.
        /// </summary>
        private void ResizeFix() {
            // Nothing is drawn while disabled or before any map is loaded.
            if (!this.Enabled) return;
            if (Map == null) return;
            
            if (NaviFlag) {
                NaviFlag = false;
                ShowPosition();
            }
            else if (InfoFlag) {
                InfoFlag = false;
                ShowGpsInfo();
            }
            else if (BmpFlag) {
                bmpCX = bmpSX; bmpCY = bmpSY;
                ShowTrackBmp();
            }
        }

        //handled methods
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Touch zones are tested in order and match what DrawMapControls and DrawBmpControls
            // paint; a zone that acts sets mX to -1 and returns, otherwise the press point is kept
            // for dragging.
            int w = this.Width;
            int h = this.Height;
            
            if (NaviFlag && !areaFlag) {

                // The bottom 140 pixels close an open track-info or distance panel, which covers
                // that band.
                if (e.Y >= h - 140) {
                    //Track info/POI (long left)
                    if (itrkFlag) {
                        itrkFlag = false;
                        this.ShowPosition();
                        mX = -1;
                        return;
                    }
                    if (MarkFlag) {
                        RemoveMarkPoints();
                        mX = -1;
                        return;
                    }
                }
                // Info button: 100 pixels wide and centered in the bottom 70 pixels, only while a
                // track is loaded.
                if (e.Y >= h - 70) {
                    //Track info
                    if (ltf != null && ltf != "") {
                        if (e.X > w / 2 - 50 && e.X < w / 2 + 50) {
                            itrkFlag = true;
                            this.ShowPosition();
                            mX = -1;
                            return;
                        }
                    }
                }
                // Right 70-pixel column: y up to 130 opens the gadget, and y from 131 to 165 sends
                // the position by SMS.
                if (e.X >= w - 70) {
                    //open gadget
                    if (e.Y <= 130) {
                        OpenGadget();
                        mX = -1;
                        return;
                    }
                    //Send by SMS
                    if (e.Y <= 165) {
                        SendPositionBySMS();
                        mX = -1;
                        return;
                    }
                }
                //center position
                if (e.X <= 100 && e.Y <= 100) {
                    CenterPosition();
                    mX = -1;
                    return;
                }
                //change zoom
                if (e.X <= 100 && e.Y >= h - 100) {
                    // The left half of the zoom circle (x below 50) zooms in, the right half zooms
                    // out.
                    ChangeZoomLevel(e.X < 50);
                    mX = -1;
                    return;
                }
                //new POI
                if (e.X >= w - 100 && e.Y >= h - 100) {
                    CallNewPOIDialog();
                    mX = -1;
                    return;
                }
                //
                if (POIbuf.Count > 0) {
                    PointD c =
                    Mtd.ClipPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag, Z2xFlag, Clip.Size, e.X, e.Y);
                    Point p = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, c.X, c.Y, wgsFlag);

                    for (int i = (POIbuf.Count - 1); i > -1; i--) {
                        POI cp = (POI)POIbuf[i];
                        Point q = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, cp.X, cp.Y, wgsFlag);
                        Rectangle r = new Rectangle(q.X - 19, q.Y - 20, 38, 40);
                        if (r.Contains(p)) {
                            CallPOIDialog((POI)POIbuf[i]);
                            mX = -1;
                            return;
                        }
                    }
                }
            } 
            // Picture view: "pts" toggles coordinate labels and rebuilds the picture, and "save
            // bmp" opens the file browser; both are ignored while recording or with no track.
            if (BmpFlag) {
                if (ltfBmp == null || ltfBmp == "" || RecFlag) return;
                //view points
                if (e.X > 8 && e.X < 64 && e.Y > h - 64 && e.Y < h -8) {
                    PtsFlag = !PtsFlag;
                    LoadTrackToBmp(ltfBmp);
                    mX = -1;
                    return;
                }
                //save track bitmap
                if (e.X > w - 80 && e.X < w - 8 && e.Y > h - 80 && e.Y < h -8) {
                    SaveTrackBitmap();
                    mX = -1;
                    return;
                }
            }
            mX = e.X; mY = e.Y;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (mX == -1) return;   //previous long left click event
            // Area selection redraws the map and the rubber rectangle from the press point, then
            // stores both corners as coordinates ordered so X1 is west, X2 east, Y1 north and Y2
            // south, as DownloadArea expects.
            if (areaFlag) {
                ShowPosition();
                Graphics g = Graphics.FromImage(Clip);
                g.DrawRectangle(new Pen(Color.Black, 3), mX, mY, e.X - mX, e.Y - mY);
                g.Dispose();
                this.Refresh();

                PointD a =
                Mtd.ClipPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag, Z2xFlag, Clip.Size, mX, mY);
                PointD b =
                Mtd.ClipPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag, Z2xFlag, Clip.Size, e.X, e.Y);
                if (a.X <= b.X) {
                    area.X1 = a.X;
                    area.X2 = b.X;
                }
                else {
                    area.X1 = b.X;
                    area.X2 = a.X;
                }
                if (a.Y >= b.Y) {
                    area.Y1 = a.Y;
                    area.Y2 = b.Y;
                }
                else {
                    area.Y1 = b.Y;
                    area.Y2 = a.Y;
                }
            }
            else {
                // Panning moves the view center against the finger: a drag from x 100 to x 130
                // lowers mapCX by 30. It stops centering on the GPS and is blocked while
                // recording.
                if (NaviFlag) {
                    if (RecFlag) return;
                    CntFlag = false;
                    mD = true;
                    mapCX = mapCX + (mX - e.X);
                    mapCY = mapCY + (mY - e.Y);
                    ShowPosition();
                }
                if (BmpFlag) {
                    if (ltfBmp == null || ltfBmp == "" || RecFlag) return;
                    // mX/mY briefly hold the proposed picture center, which is taken only if the
                    // screen stays inside Bmp; with a 480-pixel wide control, bmpCX stays between
                    // 240 and Bmp.Width - 241.
                    mX = bmpCX + (mX - e.X);
                    mY = bmpCY + (mY - e.Y);
                    if (mX < bmpCX && mX >= this.Width / 2) bmpCX = mX;
                    if (mX > bmpCX && mX < Bmp.Width - this.Width / 2) bmpCX = mX;
                    if (mY < bmpCY && mY >= this.Height / 2) bmpCY = mY;
                    if (mY > bmpCY && mY < Bmp.Height - this.Height / 2) bmpCY = mY;
                    ShowTrackBmp();
                }
                // The next move is measured from here, so each event adds only its own change.
                mX = e.X; mY = e.Y;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // After a pan, MapHandler scrolls in tile lines if the view center came near the
            // window edge, then the screen is redrawn.
            if (mD == true) {
                mD = false;
                MapHandler(false);
                ShowPosition();
            }
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            // Uses the last touch point. The first double tap sets point 1, and each later one
            // replaces point 2 until RemoveMarkPoints clears the markers.
            if (areaFlag || BmpFlag) return;

            if (!MarkFlag) {
                mrkC1 = Mtd.ClipPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag, Z2xFlag, Clip.Size, mX, mY);
                SetMarkPoint(out mrkP1, mrkC1.Y, mrkC1.X);
            }
            else {
                mrkC2 = Mtd.ClipPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag, Z2xFlag, Clip.Size, mX, mY);
                SetMarkPoint(out mrkP2, mrkC2.Y, mrkC2.X);
            }
        }

        //------------------Map handling
        private void Switch2x() {
            // Toggles 2x magnification of the clipped view; no map data is reloaded.
            Z2xFlag = !Z2xFlag;
            ShowPosition();
        }

        //Zoom
        private void LoadZoomDataToMap(int zdIndex)
        {
            // Copies one zoom level's tile range into the tile fields; zdIndex must be a valid
            // index into zlData.
            tileZoom = ((ZOOMDATA)zlData[zdIndex]).Z;
            tile1OSMX = ((ZOOMDATA)zlData[zdIndex]).TileX;
            tile1OSMY = ((ZOOMDATA)zlData[zdIndex]).TileY;
            tileWidth = ((ZOOMDATA)zlData[zdIndex]).TileW;
            tileHeight = ((ZOOMDATA)zlData[zdIndex]).TileH;
        }

        private void ChangeZoomLevel(bool ZoomIN)
        {
            // Single-image map: the only zoom step is the 2x view, so zoom in turns it on and zoom
            // out turns it off.
            if (!TileFlag) {
                if (!ZoomIN) {
                    if (Z2xFlag) Switch2x(); else return;
                }
                else if (!Z2xFlag) Switch2x();
            }
            else {
                // Tiled map: zoom out leaves 2x first and then steps down a level; zoom in steps
                // up a level and, at the top level, turns on 2x.
                if (!ZoomIN) {
                    if (Z2xFlag) {
                        Switch2x();
                        return;
                    }
                    if (zIndex > 0) zIndex--; else return;
                }
                else {
                    if (zIndex >= zlData.Count - 1) {
                        if (!Z2xFlag) Switch2x();
                        return;
                    }
                    zIndex++;
                }
                Hourglass();
                // The new level keeps the GPS position in the middle, or the current view center
                // when not centered.
                PointD pCenter;
                if (CntFlag) {
                    pCenter.X = GpsData.Lon;
                    pCenter.Y = GpsData.Lat;
                }
                else pCenter = Mtd.MapPointToCoords
                    (Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag);

                LoadZoomDataToMap(zIndex);
                CalcTiledMap(pCenter.X, pCenter.Y);
                // Above zoom 12, heading sprites are drawn instead of dots.
                sprFlag = tileZoom > 12;

                // Drawn track and flags belong to the old level, so recycle copies are dropped and
                // POIs and the track are drawn again.
                ClearMap();

                if (ltf == null || ltf == "") {
                    RedrawPOIs();
                    RefreshMap();
                }
                else {
                    //if tracking use this
                    if (RecFlag) SaveTrackStep();
                    LoadTrackToMap(ltf, false);
                }
            }
        }

        private void CalcTiledMap(double cLon, double cLat)
        {
            // Places the 5×5 window so the tile holding (cLon, cLat) is the center one. The bounds
            // run from the NW corner of tile -2 to the NW corner of tile +3, which is the SE
            // corner of tile +2. For example, with tile1OSMX 1200 and a point in tile 1210,
            // tileNumX is 10 and the bounds span tiles 1208 to 1212.
            PointD pCoords;

            pCoords = Mtd.CoordsToTileXY(cLon, cLat, tileZoom);
            tileNumX = (int)(pCoords.X - tile1OSMX);
            tileNumY = (int)(pCoords.Y - tile1OSMY);

            pCoords = Mtd.TileXYToCoords(tile1OSMX + tileNumX - 2,
                                    tile1OSMY + tileNumY - 2, tileZoom);
            mapW = pCoords.X;
            mapN = pCoords.Y;

            pCoords = Mtd.TileXYToCoords(tile1OSMX + tileNumX + 3,
                                    tile1OSMY + tileNumY + 3, tileZoom);
            mapE = pCoords.X;
            mapS = pCoords.Y;

            mapP = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS,
                                        GpsData.Lon, GpsData.Lat, wgsFlag);
            // The view center then goes to the GPS pixel, or to the requested point when not
            // centered.
            if (CntFlag) {
                mapCX = mapP.X;
                mapCY = mapP.Y;

            }
            else {
                Point p =
                Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, cLon, cLat, wgsFlag);
                mapCX = p.X;
                mapCY = p.Y;
            }
        }

        private void CenterPosition() 
        {
            // Ignored during area selection, which keeps the map still.
            if(areaFlag) return;

            CntFlag = true;
            MapHandler(true);
            ShowPosition();
        }

        //GPS Map functions
        public void EnableDArea(bool enable) 
        {
            // Not available while recording.
            if(RecFlag) return;

            // Selecting an area freezes the map: GPS updates and centering stop and the crosshair
            // is hidden. Leaving restores both, and any earlier selection is dropped.
            if(enable) ValidUpdate = false;
            
            EnableUpdate = !enable;
            CntFlag = !enable;
            areaFlag = enable;
            area.X1 = NODATA;
            mX = -1; //for marker
        }

        public void DownloadArea() 
        {
            // Opens the map wizard through the parent form and, if an area was dragged, fills its
            // W, N, E, S fields and focuses the name field; area mode then ends.
            Hourglass();
            ((GPSReader)this.Parent).NewMap();
            if (area.X1 != NODATA) {
                ((GPSReader)this.Parent).MapWizard.tbMapW.Text = area.X1.ToString();
                ((GPSReader)this.Parent).MapWizard.tbMapN.Text = area.Y1.ToString();
                ((GPSReader)this.Parent).MapWizard.tbMapE.Text = area.X2.ToString();
                ((GPSReader)this.Parent).MapWizard.tbMapS.Text = area.Y2.ToString();
                ((GPSReader)this.Parent).MapWizard.tbName.Focus();
            }
            EnableDArea(false);
        }

        private void LoadDefaultMap()
        {
            // Falls back to the built-in world image covering -180..180 and -90..90, and resets
            // everything tied to the old map: flags, recycle copies, current track, buffered
            // points, POIs and zoom levels. The GPS position is set to the map center (0, 0) until
            // a fix arrives.
            Hourglass();
            mapName = "default";
            Z2xFlag = TileFlag = false;
            CntFlag = wgsFlag = true;
            EnableDArea(false);
            DeleteRecycle();
            ltf = null; //remove track connected with last map
            buffer.Clear();
            buffer.Capacity = 0;
            POIbuf.Clear();
            POIbuf.Capacity = 0;
            zlData.Clear();
            zlData.Capacity = 0;
            if (Map != null) Map.Dispose();
            Map = (Bitmap)resources.GetObject("ImaWorld");
            mapW = -180;
            mapE = 180;
            mapN = 90;
            mapS = -90;
            GpsData.Lat = (mapN + mapS) / 2;
            GpsData.Lon = (mapW + mapE) / 2;
            MapHandler(false);
            ShowPosition();
        }

        public void LoadMap(string mapfile) 
        {
            // "default" or null loads the world image.
            if (mapfile == "default" || mapfile == null) {
                LoadDefaultMap();
                return;
            }
            // A missing file keeps the current map, or loads the default map if none is loaded
            // yet.
            if (!File.Exists(mapfile)) {
                if (mapName == null) LoadDefaultMap();
                return;
            }

            if (MarkFlag) RemoveMarkPoints();

            Hourglass();
            mapName = mapfile;
            Z2xFlag = TileFlag = false;
            CntFlag = wgsFlag = true;
            EnableDArea(false);
            DeleteRecycle();
            ltf = null; //remove track connected with last map
            buffer.Clear();
            buffer.Capacity = 0;
            POIbuf.Clear();
            POIbuf.Capacity = 0;
            zlData.Clear();
            zlData.Capacity = 0;
            zIndex = 0;

            if (mapdb == null) mapdb = new DBMap();
            // The database connection is opened with the file name only, without its folder.
            mapdb.InitConn(mapfile.Substring(mapfile.LastIndexOfAny(new char[] {'\\', '/'}) + 1));
            // Info row 1 holds the projection flag passed on as wgsFlag, then the W, N, E, S
            // bounds.
            wgsFlag = (mapdb.GetInfoAt(1, 1) == "0");
            mapW = Mtd.StringToDouble(mapdb.GetInfoAt(1, 2));
            mapN = Mtd.StringToDouble(mapdb.GetInfoAt(1, 3));
            mapE = Mtd.StringToDouble(mapdb.GetInfoAt(1, 4));
            mapS = Mtd.StringToDouble(mapdb.GetInfoAt(1, 5));
            GpsData.Lat = (mapN + mapS) / 2;
            GpsData.Lon = (mapW + mapE) / 2;

            //for tiled map
            string info = mapdb.GetInfoAt(2, 1);
            if (info != "") {
                ZOOMDATA zd = new ZOOMDATA();
                byte i = 2;
                do {
                    zd.Z = Convert.ToInt32(info);
                    zd.TileX = Convert.ToInt32(mapdb.GetInfoAt(i, 2));
                    zd.TileY = Convert.ToInt32(mapdb.GetInfoAt(i, 3));
                    zd.TileW = Convert.ToInt32(mapdb.GetInfoAt(i, 4)) - zd.TileX + 1;
                    zd.TileH = Convert.ToInt32(mapdb.GetInfoAt(i, 5)) - zd.TileY + 1;
                    zlData.Add(zd);
                    i++;
                    info = mapdb.GetInfoAt(i, 1);
                } while (info != "");
                LoadZoomDataToMap(0);
                TileFlag = true;
            }

            // A single-image map is read whole, and if that fails the default map is loaded
            // instead. Sprites are used only when the map spans less than 0.2 degrees each way.
            if (!TileFlag) {
                if (Map != null) Map.Dispose();
                try {
                    Map = mapdb.GetTileByIndex("Img", 1);
                }
                catch {
                    LoadDefaultMap();
                    MessageBox.Show("Size too big.", " Loading failed");
                    return;
                }
                sprFlag = (mapN - mapS < 0.2 && mapE - mapW < 0.2);
            }
            else {
                if (Map != null) Map.Dispose();
                // A tiled map draws on a 1280×1280 canvas of 5×5 tiles; NODATA tile indexes make
                // the first MapHandler call draw all of them.
                Map = new Bitmap(1280, 1280);
                tileNumX = tileNumY = NODATA;
                sprFlag = tileZoom > 12;
            }
            MapHandler(false);
            ShowPosition();
        }

        private void RefreshMap()
        {
            // Redraws the tile window, which picks up recycled tiles, and then the screen.
            if (TileFlag) DrawTileArea();
            ShowPosition();
        }

        private void ClearMap()
        {
            // Removes drawn track points and flags: recycled tiles are deleted, and a single-image
            // map is reloaded from its source.
            DeleteRecycle();
            if (TileFlag) return;

            if (Map != null) Map.Dispose();
            if (mapName == "default") Map = (Bitmap)resources.GetObject("ImaWorld");
            else Map = mapdb.GetTileByIndex("Img", 1);
        }

        public string GetMapName()
        {
            return mapName;
        }

        public string GetMapID()
        {
            if (mapName == null) return null;
            if (mapName == "default") return "default";
            // Gives the file name without folder (cut at '\' or '/') or extension, for example
            // "alps" from "Maps\alps.db" or "Maps/alps.db".
            string s = mapName.Substring(mapName.LastIndexOfAny(new char[] {'\\', '/'}) + 1);
            return s.Substring(0, s.LastIndexOf('.'));
        }

        public string GetCurrentMapFolder()
        {
            // Returns the folder part of the map path, e.g. "Maps" from "Maps\alps.db".
            if (mapName == null) return null;
            if (mapName == "default") return "default";
            return mapName.Substring(0, mapName.LastIndexOfAny(new char[] {'\\', '/'}));
        }

        private void SetupRecycle()
        {
            // Creates the Recycle folder under the app folder and sets recycleName to it plus the
            // map ID. When the folder already exists it returns at once and recycleName keeps its
            // earlier value.
            string dir = Path.Combine(Mtd.getAppDir(), "Recycle");
            if (Directory.Exists(dir)) return;

            Directory.CreateDirectory(dir);
            recycleName = Path.Combine(dir, GetMapID());
        }

        public void DeleteRecycle()
        {
            string dir = Path.Combine(Mtd.getAppDir(), "Recycle");
            // Deletes every recycled tile; later draws read clean tiles from the database.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            recycleName = null;
        }

        private void RecycleCurrentTile() 
        {
            // Saves the window's center tile (Map pixels 512 to 767 each way) under its zoom and
            // tile numbers, so points drawn on it survive when DrawTileArea or DrawTileLine reads
            // that tile again. Save errors are ignored.
            string rName = recycleName + "_" + tileZoom.ToString() + "_"
                               + tileNumY.ToString() + "_" + tileNumX.ToString() + ".png";
            Bitmap rBmp = new Bitmap(256, 256);
            Graphics rG = Graphics.FromImage(rBmp);
            rG.DrawImage(Map, 0, 0, new Rectangle(512, 512, 256, 256), GraphicsUnit.Pixel);
            try {
                rBmp.Save(rName, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch { }
            rG.Dispose();
            rBmp.Dispose();
        }

        private Bitmap GetTile(int TileX, int TileY) 
        {
            // Tiles outside the stored range come back blank.
            if (TileX < 0 || TileX >= tileWidth || TileY < 0 || TileY >= tileHeight)
                return mapdb.GetBlank();
            // Tiles are numbered row by row from 1, with 5120 per table. Numbers up to 5120 are in
            // table Z<zoom>, and larger ones in Z<zoom>_<j> with the number reduced. For example,
            // 5121 gives j 1 and index 1, and 10240 gives j 1 and index 5120.
            int tmpN = TileY * tileWidth + TileX + 1;
            if (tmpN < 5121)
                return mapdb.GetTileByIndex("Z" + tileZoom, tmpN);
            int j = (tmpN - 1) / 5120;
            tmpN -= 5120 * j;
            return mapdb.GetTileByIndex("Z" + tileZoom + "_" + j, tmpN);
        }

        private void DrawTile(int tileNumX, int tileNumY, Graphics mapG, int mapX, int mapY) 
        {
            string rName = "_" + tileZoom.ToString() + "_"
                               + tileNumY.ToString() + "_" + tileNumX.ToString() + ".png";
            Bitmap tileBmp;
            // A recycled copy, which carries drawn track and flags, is used before the database
            // tile.
            if (File.Exists(recycleName + rName))
                tileBmp = new Bitmap(recycleName + rName);
            else tileBmp = GetTile(tileNumX, tileNumY);
            mapG.DrawImage(tileBmp, mapX, mapY);
            tileBmp.Dispose();
        }

        private void DrawTileLine(byte dock)
        {
            // Scrolls the window by one tile. The old content is shifted 256 pixels in one
            // DrawImage, then the five tiles of the freed edge are drawn: dock 0 (west) shifts
            // right and fills column tileNumX - 3 at x 0, and east, north and south work the same
            // way. The caller changes tileNumX or tileNumY afterwards, so the indexes here are
            // still the old center.
            Graphics g = Graphics.FromImage(Map);
            switch (dock) {
                case 0: //DOCK_WEST
                    g.DrawImage(Map, 256, 0, new Rectangle(0, 0, 1024, 1280), GraphicsUnit.Pixel);
                    for (int i = tileNumY - 2; i < tileNumY + 3; ++i)
                        DrawTile(tileNumX - 3, i, g, 0, (i + 2 - tileNumY) * 256);
                    break;
                case 1: //DOCK_EAST
                    g.DrawImage(Map, 0, 0, new Rectangle(256, 0, 1024, 1280), GraphicsUnit.Pixel);
                    for (int i = tileNumY - 2; i < tileNumY + 3; ++i)
                        DrawTile(tileNumX + 3, i, g, 1024, (i + 2 - tileNumY) * 256);
                    break;
                case 2: //DOCK_NORTH
                    g.DrawImage(Map, 0, 256, new Rectangle(0, 0, 1280, 1024), GraphicsUnit.Pixel);
                    for (int j = tileNumX - 2; j < tileNumX + 3; ++j)
                        DrawTile(j, tileNumY - 3, g, (j + 2 - tileNumX) * 256, 0);
                    break;
                case 3: //DOCK_SOUTH
                    g.DrawImage(Map, 0, 0, new Rectangle(0, 256, 1280, 1024), GraphicsUnit.Pixel);
                    for (int j = tileNumX - 2; j < tileNumX + 3; ++j)
                        DrawTile(j, tileNumY + 3, g, (j + 2 - tileNumX) * 256, 1024);
                    break;
            }
            g.Dispose();
        }

        private void DrawTileArea() 
        {
            Graphics g = Graphics.FromImage(Map);
            // Tile (j, i) is drawn at ((j - tileNumX + 2)·256, (i - tileNumY + 2)·256), so with
            // tileNumX 10, columns 8 to 12 land at x 0 to 1024.
            for (int i = tileNumY - 2; i <= tileNumY + 2; ++i)
                for (int j = tileNumX - 2; j <= tileNumX + 2; ++j)
                    DrawTile(j, i, g, (j + 2 - tileNumX) * 256, (i + 2 - tileNumY) * 256);
            g.Dispose();
        }

        private void MapHandler(bool hourglass) 
        {
            // Updates mapP, the view center and the window bounds from GpsData; a single image
            // needs only pixel conversion.
            if (!TileFlag) {
                mapP = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS,
                                            GpsData.Lon, GpsData.Lat, wgsFlag);
                if (CntFlag) {
                    mapCX = mapP.X;
                    mapCY = mapP.Y;
                }
            }
            else {
                // Centered on a tiled map: when the GPS leaves the center tile, the whole window
                // is redrawn around the new tile, and while recording the old center tile is saved
                // first. The center then sits inside the middle tile at the fractional part, so a
                // tile position of 10.25 gives 512 + 64 = 576.
                if (CntFlag) {
                    PointD pCoords =
                    Mtd.CoordsToTileXY(GpsData.Lon, GpsData.Lat, tileZoom);
                    pCoords.X = pCoords.X - tile1OSMX;
                    pCoords.Y = pCoords.Y - tile1OSMY;
                    if (((int)pCoords.X != tileNumX) || ((int)pCoords.Y != tileNumY)) {
                        if (hourglass) Hourglass();
                        if (RecFlag) RecycleCurrentTile();
                        tileNumX = (int)pCoords.X;
                        tileNumY = (int)pCoords.Y;
                        DrawTileArea();
                    }

                    mapP.X = mapCX = (int)(512 + 256 * (pCoords.X - (int)pCoords.X));
                    mapP.Y = mapCY = (int)(512 + 256 * (pCoords.Y - (int)pCoords.Y));
                }
                else {
                    // Not centered: tile lines are scrolled in until the view center is at least
                    // half a screen from each canvas edge. With a 480-wide clip, mapCX 200 scrolls
                    // one column west and becomes 456.
                    int w = Clip.Width / 2;
                    int h = Clip.Height / 2;
                    if (mapCX < w) {
                        do {
                            DrawTileLine(0);
                            --tileNumX;
                            mapCX += 256;
                        } while (mapCX < w);
                    }
                    if (mapCX > 1280 - w) {
                        do {
                            DrawTileLine(1);
                            ++tileNumX;
                            mapCX -= 256;
                        } while (mapCX > 1280 - w);
                    }
                    if (mapCY < h)
                        do {
                            DrawTileLine(2);
                            --tileNumY;
                            mapCY += 256;
                        } while (mapCY < h);
                    if (mapCY > 1280 - h)
                        do {
                            DrawTileLine(3);
                            ++tileNumY;
                            mapCY -= 256;
                        } while (mapCY > 1280 - h);
                }
                //recalc area and mapP
                PointD pCorner = Mtd.TileXYToCoords(tileNumX + tile1OSMX - 2,
                                        tileNumY + tile1OSMY - 2, tileZoom);
                mapW = pCorner.X; mapN = pCorner.Y;

                pCorner = Mtd.TileXYToCoords(tileNumX + tile1OSMX + 3,
                                        tileNumY + tile1OSMY + 3, tileZoom);
                mapE = pCorner.X; mapS = pCorner.Y;
                
                // When centered, mapP was already set above from the fraction inside the tile.
                if (!CntFlag) 
                    mapP = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS,
                                             GpsData.Lon, GpsData.Lat, wgsFlag);
            }
        }

        //map display
        public void Update(GPSDATA DataFromGps) 
        {
            // Ignored during area selection and while a track picture is being built.
            if(!EnableUpdate) return;

            // Check rcvr state
            if (!DataFromGps.Lat.Equals(NODATA))
            {
                ValidUpdate = true;
                oldLat = GpsData.Lat;
                oldLon = GpsData.Lon;
                GpsData = DataFromGps;
                MapHandler(true);
                if (RecFlag) KeepTracking();
            }
            else
            {
                ValidUpdate = false;
                GpsRawData = DataFromGps;
            }
            
            // Only the active view is redrawn.
            if (NaviFlag) ShowPosition();
            else if (InfoFlag) ShowGpsInfo();
            else if (BmpFlag) ShowTrackBmp();
        }

        public void ShowPosition() 
        {
            // Makes the map the active view; the screen image is reallocated only when coming from
            // another view.
            if (!NaviFlag) {
                if (Clip != null) Clip.Dispose();
                Clip = new Bitmap(this.Width, this.Height);
            }
            NaviFlag = true;
            InfoFlag = BmpFlag = false;

            Mtd.MapClipper(Map, Clip, mapCX, mapCY, Z2xFlag, !TileFlag);
            Graphics g = Graphics.FromImage(Clip);
            if (MarkFlag) ClipMarkerX(g);
            DrawMapControls(Clip.Width, Clip.Height, g);
            g.Dispose();
            // The crosshair is drawn only with a valid fix. With CellUpdate on a tiled map, the
            // last argument doubles with each zoom level: zoom 10 gives 4 and zoom 12 gives 16,
            // and below 10 the int cast gives 0.
            if (ValidUpdate)
                Mtd.ClipMarker(Clip, mapCX, mapCY, mapP.X, mapP.Y,
                    Z2xFlag , CellUpdate && TileFlag ? (int)Math.Pow(2, tileZoom - 10) * 4 : 0);
            CheckGadget();
            this.Image = Clip;
            this.Refresh();
        }

        /// <summary>
        /// Paints the on-map controls in the places OnMouseDown tests; in area mode it paints only
        /// the selection hint and the top-left button.
        /// </summary>
        private void DrawMapControls(int w, int h, Graphics g) 
        {
            Pen p = new Pen(Color.Black, 3);
            Font f = new Font("Tahoma", 7, FontStyle.Bold);
            SolidBrush br = new SolidBrush(Color.Red);
            
            if (areaFlag) {
                // fill select message rect and frame
                br.Color = Color.FromArgb(240, 240, 220);
                g.FillRectangle(br, 70, 20, 336, 60);
                g.DrawEllipse(p, 10, 10, 80, 80);
                p.Width = 1;
                g.DrawRectangle(p, 70, 20, 336, 60);
                
		br.Color = Color.OrangeRed;
                g.FillEllipse(br, 10, 10, 80, 80);
                g.DrawString("- Select target area (optional)" +
                            "\n- Tap OK to enter map wizard", f, br, 106, 25);
                p.Color = Color.White; p.Width = 3;
                g.DrawRectangle(p, 30, 35, 40, 30);
                p.Width = 2;
                g.DrawLine(p, 30, 60, 30 + 16, 35);
                g.DrawLine(p, 30 + 11, 60 + 5, 30 + 31, 35); 
                g.DrawLine(p, 30 + 26, 60 + 5, 70, 35 + 7);
                p.Dispose(); f.Dispose(); br.Dispose();
            }
            else {
                // controls
                g.DrawEllipse(p, 10, 10, 80, 80);                 	//pos sel view
                g.DrawEllipse(p, w - 90, h - 100, 80, 80);	    	//POI
                g.DrawEllipse(p, 10, h - 100, 80, 80);		    		//+ -
                g.DrawPolygon(p, new Point[] { new Point(24, 57), //pos sel view
                            new Point(47, 51), new Point(24, 45) });
                g.DrawPolygon(p, new Point[] { new Point(41, 30), //pos sel view
                            new Point(51, 47), new Point(61, 30) });
                g.DrawPolygon(p, new Point[] { new Point(78, 45), //pos sel view
                            new Point(55, 51), new Point(78, 57) });
                g.DrawPolygon(p, new Point[] { new Point(61, 72), //pos sel view
                            new Point(51, 55), new Point(41, 72) });
                g.DrawLine(p, 51, h - 100, 51, h - 20); 			 //+ -
                g.DrawPolygon(p, new Point[] { new Point(20, h - 63),//+ -
                                    new Point(28, h - 63), new Point(28, h - 71), 
                                    new Point(36, h - 71), new Point(36, h - 63),
                                    new Point(44, h - 63), new Point(44, h - 55), 
                                    new Point(36, h - 55), new Point(36, h - 47),
                                    new Point(28, h - 47), new Point(28, h - 55), 
                                    new Point(20, h - 55) });
                g.DrawRectangle(p, 58, h - 62, 22, 8); 				//+ -
                p.Width = 2; 			
                br.Color = Color.FromArgb(255, 255, 155);	
                PointF[] bn = new PointF[] { new Point(w - 45, 50), 	//pos sel view
                                             new Point(w - 35, 70), 
                                             new Point(w - 15, 72), 
                                             new Point(w - 30, 88), 
                                             new Point(w - 25, 110), 
                                             new Point(w - 45, 95), 
                                             new Point(w - 65, 110), 
                                             new Point(w - 60, 88), 
                                             new Point(w - 75, 72), 
                                             new Point(w - 55, 70) };
                g.FillPolygon(br, bn);
                g.DrawPolygon(p, bn);

                br.Color = Color.FromArgb(205, 225, 255);			
                g.FillRectangle(br, w - 70, 130, 50, 35);	    	//POIs
                g.DrawRectangle(p, w - 70, 130, 50, 35);
                g.DrawLines(p, new Point[]{ new Point(w - 70, 136), //POIs
                                new Point(w - 45, 150), 
                                new Point(w - 20, 136) });

                p.Width = 4;
                g.DrawLine(p, w - 60, h - 35, w - 70, h - 75);
                g.DrawPolygon(p,
                            new Point[] { new Point(w - 65, h - 55),
                            new Point(w - 50, h - 55), new Point(w - 50, h - 52), 
                            new Point(w - 30, h - 52), new Point(w - 30, h - 72),
                            new Point(w - 50, h - 72), new Point(w - 50, h - 75), 
                            new Point(w - 70, h - 75) });
                
                //Distance between marked points
                if (MarkFlag) {
                    p.Width = 2;
                    br.Color = Color.FromArgb(230, 230, 230);
                    g.FillRectangle(br, 7, h - 150, w - 15, 142);
                    g.DrawRectangle(p, 7, h - 150, w - 15, 142);
                    p.Color = Color.Gray;
                    g.DrawLines(p, new Point[] { new Point(13, h - 5),
                                new Point(w - 5, h - 5), new Point(w - 5, h - 144) });
                    g.DrawLine(p, 7, h - 114, w - 8, h - 114);
            
                    br.Color = Color.OrangeRed;
                    g.DrawString("Air Distance Calculator", 
                                new Font("Tahoma", 10, FontStyle.Regular), br, 12, h - 150);

                    g.DrawString("Base p1:\nDest p2:\nDistance:", 
                                new Font("Tahoma", 10, FontStyle.Regular), br, 12, h - 110);
                    br.Color = Color.DarkBlue;

                    string s = "lon " + Math.Round(mrkC1.X, 5) + "  lat " + Math.Round(mrkC1.Y, 5) + "\n";
                    if (mrkC2.X == NODATA) s += "--\n--";
                    else {
                        double d = Mtd.CalcDistance(mrkC1.X, mrkC1.Y, mrkC2.X, mrkC2.Y);
                        s += "lon " + Math.Round(mrkC2.X, 5) + "  lat " + Math.Round(mrkC2.Y, 5) + "\n" +
                            Math.Round(d, 3) + " km / " + Math.Round(d * 0.6214, 3) + " mi";
                    }
                    g.DrawString(s, new Font("Tahoma", 10, FontStyle.Regular), br, 130, h - 110);
                }
                if (ltf != null && ltf != "") {
                    p.Width = 2;

                    //Rec mark
                    if (RecFlag) {
                        br.Color = Color.OrangeRed;
                        g.FillEllipse(br, 10, 10, 80, 80);
                        br.Color = Color.White;
                        g.DrawString("Rec", new Font("Tahoma", 12, FontStyle.Regular), 
                                    br, 25, 30);
                    }
                    // Track info is a button when closed and a bottom panel when itrkFlag is set;
                    // the distance panel takes precedence over both.
                    if (!MarkFlag) {
                        if (!itrkFlag) {
                            //view track info
                            br.Color = Color.OrangeRed;
                            g.FillPolygon(br, new Point[] {
                                        new Point(w / 2 - 50, h - 50),
                                        new Point(w / 2 - 50, h - 20),
                                        new Point(w / 2 + 50, h - 20),
                                        new Point(w / 2 + 50, h - 50),
                                        new Point(w / 2, h - 70) });
                            g.DrawPolygon(p, new Point[] { 
                                        new Point(w / 2 - 50, h - 50),
                                        new Point(w / 2 - 50, h - 20),
                                        new Point(w / 2 + 50, h - 20),
                                        new Point(w / 2 + 50, h - 50),
                                        new Point(w / 2, h - 70) });
                            br.Color = Color.White;
                            g.DrawString("info", 
                                    new Font("Tahoma", 10, FontStyle.Bold | FontStyle.Italic),
                                    new SolidBrush(Color.White),
                                    w / 2 - 30, h - 55);
                        }
                        else {
                            //Track info full
                            br.Color = Color.FromArgb(230, 230, 230);
                            g.FillRectangle(br, 7, h - 150, w - 15, 142);
                            g.DrawRectangle(p, 7, h - 150, w - 15, 142);
                            p.Color = Color.Gray;
                            g.DrawLines(p, new Point[] { new Point(13, h - 5),
                                        new Point(w - 5, h - 5), new Point(w - 5, h - 144) });
                            g.DrawLine(p, 7, h - 114, w - 8, h - 114);

                            br.Color = Color.OrangeRed;
                            g.DrawString(ltf.Substring(ltf.LastIndexOfAny(new char[] {'\\', '/'}) + 1),
                                        new Font("Tahoma", 10, FontStyle.Regular), br, 12, h - 150);

                            g.DrawString("Covered\nSpd top\nSpd avg",
                                        new Font("Tahoma", 10, FontStyle.Regular), br, 12, h - 110);
                            g.DrawString("Time\nAlt top\nAlt min",
                                        new Font("Tahoma", 10, FontStyle.Regular), br, 258, h - 110);
                            br.Color = Color.DarkBlue;
                            // US units convert metres to feet by 3.28, and km and km/h to miles
                            // and mph by 0.6214.
                            if (!usmsFlag)
                            {
                                g.DrawString(tStat.Time.Hours.ToString() + "h" +
                                tStat.Time.Minutes.ToString() + "m" +
                                tStat.Time.Seconds.ToString() + "s\n" +
                                Math.Round(tStat.AltH, 1) + "m\n" +
                                Math.Round(tStat.AltL, 1) + "m",
                                new Font("Tahoma", 10, FontStyle.Regular), br, 344, h - 110);

                                g.DrawString(Math.Round(tStat.Dist, 3) + "km\n" +
                                Math.Round(tStat.SpdT, 1) + "kmh\n" +
                                Math.Round(tStat.SpdA, 2) + "kmh",
                                new Font("Tahoma", 10, FontStyle.Regular), br, 114, h - 110);
                                    
                            }
                            else
                            {
                                g.DrawString(tStat.Time.Hours.ToString() + "h" +
                                tStat.Time.Minutes.ToString() + "m" +
                                tStat.Time.Seconds.ToString() + "s\n" +
                                Math.Round(tStat.AltH * 3.28, 1) + "ft\n" +
                                Math.Round(tStat.AltL * 3.28, 1) + "ft",
                                new Font("Tahoma", 10, FontStyle.Regular), br, 344, h - 110);

                                g.DrawString(Math.Round(tStat.Dist*0.6214, 3) + "mi\n" +
                                Math.Round(tStat.SpdT*0.6214, 1) + "mph\n" +
                                Math.Round(tStat.SpdA*0.6214, 2) + "mph",
                                new Font("Tahoma", 10, FontStyle.Regular), br, 114, h - 110);
                            }
                            
                        }
                    }
                }
                p.Dispose(); f.Dispose(); br.Dispose();
            }
        }

        //Track
        public void SwitchTracking() 
        {
            if (!RecFlag) StartTracking();
            else StopTracking();
        }

        public void StartTracking() 
        {
            if (RecFlag) return;

            // Tracking needs no active area selection and a real fix, not one with CellUpdate set.
            if(areaFlag) {
                MessageBox.Show("Cancel current selection before starting.", " Warning");
                return;
            }

            if (!ValidUpdate || CellUpdate) {
                MessageBox.Show("Gps position not detected.\nCannot Start tracking.", " Warning");
                return;
            }

            if (MarkFlag) RemoveMarkPoints();
            // Yes keeps the current file and appends to it, No clears drawn data and starts a new
            // file, and Cancel (the default is No) aborts.
            if (ltf != null && ltf != "") {
                DialogResult dr =
                MessageBox.Show("A track is already present, continue with that one?" +
                    "\nYES -> add data to existing track" +
                    "\nNO  -> clear map and start a new track",
                    " Starting options", MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (dr == DialogResult.Cancel) return;
                if (dr == DialogResult.No) {
                    ClearMap();
                    RedrawPOIs();
                    RefreshMap();
                    ltf = null;
                }
            }
            DateTime time = DateTime.Now;
            // A new file is named dir\Track-<map ID><compact time>.ltf, and the statistics and
            // picture growth state restart.
            if (ltf == null || ltf == "") {
                start = time.ToString();
                ltf = dir + '\\' + "Track-" + GetMapID() +
                                Mtd.TimeToCompactString(time) + ".ltf";
                // On a tiled map, tile copies carrying the drawn track are kept in the Recycle
                // folder.
                if (TileFlag) SetupRecycle();
                ResetStat(out tStat);
                BmpMax = false;
            }
            ltfBmp = ltf;
            // The first point becomes the picture origin, at the center of a fresh 480×480 white
            // Bmp.
            iniLat = (int)(GpsData.Lat * (0.1 / gap));
            iniLon = (int)(GpsData.Lon * (0.1 / gap));

            if (Bmp != null) Bmp.Dispose();
            Bmp = new Bitmap(bmpWidth, bmpHeight);
            bmpSX = bmpX = bmpWidth / 2;
            bmpSY = bmpY = bmpHeight / 2;
            using (Graphics gb = Graphics.FromImage(Bmp)) gb.Clear(Color.White);

            // The first point is buffered directly; later ones go through KeepTracking.
            buffer.Add(GpsData.Lat);
            buffer.Add(GpsData.Lon);
            buffer.Add(GpsData.Head);
            
            // Centers on the GPS and stores its pixel in sprP, so the first sprite appears only
            // after a move of more than 9 pixels.
            CenterPosition();
            sprP = mapP;
            RecFlag = true;
            tTimer.Enabled = true;
            MessageBox.Show("TRIP BEGINNING TIME:\n" + time.ToString(),
                    " Tracking Session Started"); 
        }

        private void KeepTracking() 
        {
            // Skips fixes that moved less than gap (0.00001 degrees) in both lat and lon.
            if (Math.Abs(GpsData.Lat - oldLat) < gap &&
                Math.Abs(GpsData.Lon - oldLon) < gap) return;

            UpdateTrackStats();
            buffer.Add(GpsData.Lat);
            buffer.Add(GpsData.Lon);
            buffer.Add(GpsData.Head);

            SolidBrush pb = new SolidBrush(Color.Red);
            // The track is drawn straight into Map, which is the tile window on tiled maps and is
            // saved by RecycleCurrentTile when the center tile changes. Each point is a 4-pixel
            // dot, or a heading arrow where sprites are used.
            Graphics g = Graphics.FromImage(Map);
            if (!sprFlag)
                g.FillEllipse(pb, mapP.X, mapP.Y, 4, 4);
            else {
                //allow sprite to rest on return between same coordinates
                if (mapP.X > sprP.X + 9 || mapP.X < sprP.X - 9 ||
                    mapP.Y > sprP.Y + 9 || mapP.Y < sprP.Y - 9) {

                    Sprite(mapP.X, mapP.Y, GpsData.Head, g);
                    sprP = mapP;
                }
            }
            g.Dispose();
            // At 50 points (150 values) the buffer is flushed to the file.
            if (buffer.Count == autosave * 3) SaveTrackStep();

            if (BmpMax) {
                pb.Dispose();
                return;
            }
            // The picture position is the offset from the first point in 0.0001-degree pixels,
            // with y inverted so north is up; 0.0012 degrees further east moves bmpX 12 pixels
            // right.
            int lat = (int)(GpsData.Lat * (0.1 / gap));
            int lon = (int)(GpsData.Lon * (0.1 / gap));
            bmpX = bmpSX + (lon - iniLon);
            bmpY = bmpSY - (lat - iniLat);
            bmpHandler();
            pb.Color = Color.Black;
            g = Graphics.FromImage(Bmp);
            g.FillEllipse(pb, bmpX - 1, bmpY - 1, 3, 3);
            g.Dispose();
            pb.Dispose();
        }

        public void StopTracking() 
        {
            if (!RecFlag) return;

            // Flushes the remaining points, rewrites the header statistics and saves the center
            // tile so the drawn track stays on it.
            RecFlag = false;
            tTimer.Enabled = false;
            Hourglass();
            SaveTrackStep();        //save the remaining part
            SaveTrackStat();
            if (TileFlag) RecycleCurrentTile();
            ltfBmp = null;
            // Reports the file name without its folder or extension.
            string s = ltf.Substring(ltf.LastIndexOfAny(new char[] {'\\', '/'}) + 1);
            MessageBox.Show(s.Substring(0, s.LastIndexOf('.')) + "\nhas been successfully saved to file." +
                    "\n\nLocation:\n" + dir, " Tracking Session Stopped");
        }

        private void SaveTrackStep()
        {
            // Appends buffered triples as "lat lon heading" lines. A new file first gets a 10-line
            // header: format, origin map, start time and seven statistic lines with 12-character
            // labels, which LoadTrackToMap and SaveTrackStat read back by position.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            StreamWriter wr;
            if (!File.Exists(ltf)) {
                wr = new StreamWriter(ltf, true);
                wr.WriteLine("Format dat: Metadata + Body [Latitude Longitude Heading]");
                wr.WriteLine("Origin map: " + GetMapID());
                wr.WriteLine("Trip start: Local Time " + start);
                wr.WriteLine("Time (min): " + tStat.Time.TotalMinutes.ToString());
                wr.WriteLine("Dist (kms): " + tStat.Dist.ToString());
                wr.WriteLine("SpdT (kmh): " + tStat.SpdT.ToString());
                wr.WriteLine("SpdA (kmh): " + tStat.SpdA.ToString());
                wr.WriteLine("AltH (mts): " + tStat.AltH.ToString());
                wr.WriteLine("AltL (mts): " + tStat.AltL.ToString());
                wr.WriteLine("Samp (num): " + tStat.Samp.ToString());
            }
            else wr = new StreamWriter(ltf, true);
            
            int n = buffer.Count;
            for (int i = 0; i < n;) {
                wr.WriteLine(buffer[i++].ToString() + ' ' +
                            buffer[i++].ToString() + ' ' +
                            buffer[i++].ToString());
            }            
            wr.Close();
            buffer.Clear();
            buffer.Capacity = 0;
        }

        private void UpdateTrackStats()
        {
            // Distance grows only when the reported speed is above 0, measured from the previous
            // fix. AltL at 0 counts as unset, so the first altitude becomes the minimum.
            ++tStat.Samp;
            if (GpsData.Spd > 0)
                tStat.Dist += Mtd.CalcDistance(GpsData.Lon, GpsData.Lat, oldLon, oldLat);
            tStat.SpdA = tStat.Dist / tStat.Time.TotalHours;
            if (tStat.SpdT < GpsData.Spd)
                tStat.SpdT = GpsData.Spd;
            if (tStat.AltH < GpsData.Alt)
                tStat.AltH = GpsData.Alt;
            if (tStat.AltL == 0)
                tStat.AltL = GpsData.Alt;
            else if (tStat.AltL > GpsData.Alt)
                tStat.AltL = GpsData.Alt;
        }

        private void tTimer_Tick(object sender, EventArgs e)
        {
            // Adds the timer interval of 1 s, so Time counts seconds spent recording.
            tStat.Time = tStat.Time + TimeSpan.FromMilliseconds(tTimer.Interval);
        }
        
        private void ResetStat(out TRACKSTAT s)
        {
            s.Time = TimeSpan.Zero;
            s.Samp = 0;
            s.Dist = s.SpdA = 0;
            s.AltL = s.AltH = s.SpdT = 0;
        }

        private void SaveTrackStat() 
        {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Rewrites the statistics through a .tmp file beside the track, so "Track-alps1.ltf"
            // uses "Track-alps1.tmp". The code copies the first three lines, skips the seven old
            // statistic lines, writes the current ones, copies the body and then replaces the
            // track file.
            string tmpfile = ltf.Substring(0, ltf.Length - 4) + ".tmp";

            StreamReader sr = new StreamReader(ltf);
            StreamWriter sw = new StreamWriter(tmpfile, false);

            sw.WriteLine(sr.ReadLine());
            sw.WriteLine(sr.ReadLine());
            sw.WriteLine(sr.ReadLine());
            for (int i = 3; i < 10; ++i) sr.ReadLine();
            sw.WriteLine("Time (min): " + tStat.Time.TotalMinutes.ToString());
            sw.WriteLine("Dist (kms): " + tStat.Dist.ToString());
            sw.WriteLine("SpdT (kmh): " + tStat.SpdT.ToString());
            sw.WriteLine("SpdA (kmh): " + tStat.SpdA.ToString());
            sw.WriteLine("AltH (mts): " + tStat.AltH.ToString());
            sw.WriteLine("AltL (mts): " + tStat.AltL.ToString());
            sw.WriteLine("Samp (num): " + tStat.Samp.ToString());
            while (!sr.EndOfStream) sw.WriteLine(sr.ReadLine());

            sw.Close();
            sr.Close();
            File.Delete(ltf);
            File.Move(tmpfile, ltf);
        }

        public void LoadTrackToMap(string trackfile, bool stat)
        {
            // Draws a saved track onto the map and makes it the current track; with stat true, the
            // header statistics are also read into tStat.
            if (trackfile == "" || trackfile == null) return;
            if (MarkFlag) RemoveMarkPoints();

            Hourglass();
            ClearMap();
            sprP.Y = sprP.X = NODATA;
            
            int i, z; //indexes
            int n = 0;
            double lat, lon;
            Pen p = new Pen(Color.Red, 3);
            SolidBrush b = new SolidBrush(Color.Red);
            Graphics g = null;
            Point pMap = new Point();
            StreamReader sr = new StreamReader(trackfile);
            // Skips the format and origin lines; "Trip start: Local Time " is 23 characters long,
            // so what follows is the start time.
            sr.ReadLine(); sr.ReadLine();
            start = sr.ReadLine();
            start = start.Substring(23);
            if (!stat) {
                for (int i0 = 0; i0 < 7; ++i0)
                    sr.ReadLine();
            }
            else {
                // Each statistic value starts after its 12-character label, such as "Time (min):
                // ".
                tStat.Time = TimeSpan.FromMinutes
                    (Mtd.StringToFloat(sr.ReadLine().Substring(12)));
                tStat.Dist = Mtd.StringToFloat(sr.ReadLine().Substring(12));
                tStat.SpdT = Mtd.StringToFloat(sr.ReadLine().Substring(12));
                tStat.SpdA = Mtd.StringToFloat(sr.ReadLine().Substring(12));
                tStat.AltH = Mtd.StringToFloat(sr.ReadLine().Substring(12));
                tStat.AltL = Mtd.StringToFloat(sr.ReadLine().Substring(12));
                tStat.Samp = Convert.ToInt32(sr.ReadLine().Substring(12));
            }
            string s = sr.ReadLine();

            // Body lines are "lat lon heading", split at the first and last space. Any point
            // outside the map bounds stops the load with n = -1.
            if (!TileFlag) {
                g = Graphics.FromImage(Map);
                while (s != null) {
                    i = s.IndexOf(' ');
                    z = s.LastIndexOf(' ');
                    lat = Mtd.StringToDouble(s.Substring(0, i));
                    lon = Mtd.StringToDouble(s.Substring(i + 1, z - i - 1));
                    if (lat < mapS || lat > mapN || lon < mapW || lon > mapE) {
                        n = -1;
                        break;
                    }
                    pMap = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS,
                                                lon, lat, wgsFlag);
                    if (!sprFlag)
                        g.FillEllipse(b, pMap.X, pMap.Y, 4, 4);
                    else {
                        //allow sprite to rest on return between same coordinates
                        if (pMap.X > sprP.X + 9 || pMap.X < sprP.X - 9 ||
                            pMap.Y > sprP.Y + 9 || pMap.Y < sprP.Y - 9) {
                            //Heading
                            Sprite(pMap.X, pMap.Y, Mtd.StringToDouble(s.Substring(z + 1)), g);
                            sprP = pMap;
                        }
                    }
                    ++n;
                    s = sr.ReadLine();
                }
            }
            else {
                // Tiled: the bounds are those of all stored tiles, not only the window. Each point
                // is drawn on its own 256-pixel tile, taken from the recycle copy if there is one.
                // The open tile stays in use while consecutive points remain on it and is saved
                // when the track moves on; RefreshMap later shows these copies.
                SetupRecycle();
                Bitmap rBmp = null;
                string rName = null;
                string zs = tileZoom.ToString();
                Point newxy = new Point();
                Point lastxy = new Point();

                PointD pTL =
                Mtd.TileXYToCoords(tile1OSMX, tile1OSMY, tileZoom);
                double mapWtmp = pTL.X; double mapNtmp = pTL.Y;
                PointD pBR =
                Mtd.TileXYToCoords(tile1OSMX + tileWidth, tile1OSMY + tileHeight, tileZoom);
                double mapEtmp = pBR.X; double mapStmp = pBR.Y;

                while (s != null) {
                    i = s.IndexOf(' ');
                    z = s.LastIndexOf(' ');
                    lat = Mtd.StringToDouble(s.Substring(0, i));
                    lon = Mtd.StringToDouble(s.Substring(i + 1, z - i - 1));
                    if (lat < mapStmp || lat > mapNtmp || lon < mapWtmp || lon > mapEtmp) {
                        n = -1;
                        break;
                    }
                    PointD pCoords =
                    Mtd.CoordsToTileXY(lon, lat, tileZoom);
                    newxy.X = (int)pCoords.X - tile1OSMX;
                    newxy.Y = (int)pCoords.Y - tile1OSMY;
                    // The position inside the tile comes from the fractional tile number, so 10.5
                    // gives 128.
                    pMap.X = (int)(256 * (pCoords.X - (int)pCoords.X));
                    pMap.Y = (int)(256 * (pCoords.Y - (int)pCoords.Y));
                    // The rBmp null test catches the first point, whose tile may equal lastxy's
                    // default of (0, 0).
                    if (newxy != lastxy || rBmp == null) {
                        if (rName != null) {
                            rBmp.Save(recycleName + rName, System.Drawing.Imaging.ImageFormat.Png);
                            rBmp.Dispose();
                            g.Dispose();
                        }
                        rName = "_" + zs + "_" + newxy.Y.ToString()
                                + "_" + newxy.X.ToString() + ".png";
                        if (File.Exists(recycleName + rName)) 
                            rBmp = new Bitmap(recycleName + rName);
                        else rBmp = GetTile(newxy.X, newxy.Y);
                        g = Graphics.FromImage(rBmp);
                    }
                    
                    if (!sprFlag)
                        g.FillEllipse(b, pMap.X, pMap.Y, 4, 4);
                    else {
                        //allow sprite to rest on return between same coordinates
                        if (pMap.X > sprP.X + 9 || pMap.X < sprP.X - 9 ||
                            pMap.Y > sprP.Y + 9 || pMap.Y < sprP.Y - 9) {
                            //Heading
                            Sprite(pMap.X, pMap.Y, Mtd.StringToDouble(s.Substring(z + 1)), g);
                            sprP = pMap;
                        }
                    }
                    ++n;
                    lastxy = newxy;
                    s = sr.ReadLine();
                }
                // Saves the last open tile.
                if (rBmp != null) rBmp.Save(recycleName + rName, System.Drawing.Imaging.ImageFormat.Png);
            }
            sr.Close();
            p.Dispose(); b.Dispose();
            if (g != null) g.Dispose();

            // A track that leaves the bounds is dropped whole, and the partly drawn points are
            // cleared.
            if (n == -1) {
                ltf = null;
                start = "";
                ClearMap();
                MessageBox.Show("The track or part of the track you attempt to load" +
                    "\nis out of map's bounds", " Cannot load");
            }
            else ltf = trackfile;
            RedrawPOIs();
            RefreshMap();
        }

        //--------POI
        public void LoadPOIsToMap(string poifile)
        {
            if (poifile == "" || poifile == null) return;

            Hourglass();
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            int n = 0;
            POI cp = new POI();
            double lat, lon, w, n1, e, s;
            w = mapW; n1 = mapN; e = mapE; s = mapS;

            // Tiled maps accept POIs anywhere in the stored tile range. Flags go into recycled
            // tiles, so while recording the current center tile is saved first to keep the drawn
            // track.
            if (TileFlag) {
                SetupRecycle();
                if (RecFlag) RecycleCurrentTile();
                PointD pTL = Mtd.TileXYToCoords(tile1OSMX, tile1OSMY, tileZoom);
                w = pTL.X; n1 = pTL.Y;
                PointD pBR = Mtd.TileXYToCoords(tile1OSMX + tileWidth, tile1OSMY + tileHeight, tileZoom);
                e = pBR.X; s = pBR.Y;
            }
            StreamReader sr = new StreamReader(poifile);
            // Each POI keeps its file in Tag, as LoadAndSaveSinglePOI's do, for DeletePOI.
            cp.Tag = poifile;
            string s0 = sr.ReadLine();

            // Line format is lon lat "picture" "text", e.g. 7.5 45.1 "hut.png" "Refuge". After
            // lat, the code skips the space and opening quote, then the closing quote, space and
            // opening quote. Lines outside the bounds are skipped and not counted.
            while (s0 != null) {
                int i = s0.IndexOf(' ');
                lon = Mtd.StringToDouble(s0.Substring(0, i));
                s0 = s0.Substring(i + 1);
                i = s0.IndexOf(' ');
                lat = Mtd.StringToDouble(s0.Substring(0, i));
                if (lat >= s && lat <= n1 && lon >= w && lon <= e) {
                    cp.X = lon; cp.Y = lat;
                    s0 = s0.Substring(i + 2);
                    i = s0.IndexOf('"');
                    cp.Pict = s0.Substring(0, i);
                    s0 = s0.Substring(i + 3);
                    i = s0.IndexOf('"');
                    cp.Text = s0.Substring(0, i);
                    LoadSinglePOI(cp);
                    ++n;
                }
                s0 = sr.ReadLine();
            }
            sr.Close();
            RefreshMap();
            MessageBox.Show(n.ToString() + " POI loaded to map in use.");
        }

        private void LoadSinglePOI(POI cp) 
        {
            // POIs without text are neither drawn nor kept.
            if (cp.Text == null) return;
            DrawSinglePOI(cp);
            POIbuf.Add(cp);
        }

        public void LoadAndSaveSinglePOI(POI cp)
        {
            // Draws and keeps cp, then appends it to its file cp.Tag in the format LoadPOIsToMap
            // reads. While recording on a tiled map, the center tile is saved first so the drawn
            // track is kept.
            if (TileFlag) SetupRecycle();
            if (RecFlag) {
                if (TileFlag) RecycleCurrentTile();
            }
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            LoadSinglePOI(cp);
            StreamWriter sw = new StreamWriter(cp.Tag, true);
            sw.WriteLine(cp.X + " " + cp.Y +
                        " \"" + cp.Pict + "\" \"" + cp.Text + "\"");
            sw.Close();
            RefreshMap();
        }

        /// <summary>
        /// Drops cp from the map and its line from its file (cp.Tag), then redraws the map as a
        /// zoom change does.
        /// </summary>
        public void DeletePOI(POI cp)
        {
            POIbuf.Remove(cp);
            // Lon and lat are compared as numbers, so a line written with either decimal mark
            // matches.
            File.WriteAllLines(cp.Tag, Array.FindAll(File.ReadAllLines(cp.Tag), s0 =>
                !s0.EndsWith(" \"" + cp.Pict + "\" \"" + cp.Text + "\"") ||
                Mtd.StringToDouble(s0.Split(' ')[0]) != cp.X ||
                Mtd.StringToDouble(s0.Split(' ')[1]) != cp.Y));
            // Flags are painted into the map, so removing one means redrawing everything; buffered
            // track points are flushed first so the reload includes them.
            if (RecFlag) SaveTrackStep();
            if (ltf == null || ltf == "") {
                ClearMap();
                RedrawPOIs();
                RefreshMap();
            }
            else LoadTrackToMap(ltf, false);
        }

        private void RedrawPOIs()
        {
            if (POIbuf.Count == 0) return;
            // Tiled maps need the Recycle folder, which ClearMap may just have deleted.
            if (TileFlag) SetupRecycle();

            int n = POIbuf.Count;
            for (int i = 0; i < n; i++) {
                POI cp = (POI)POIbuf[i];
                DrawSinglePOI(cp);
            }
        }

        private void DrawSinglePOI(POI cp)
        {
            Graphics g;
            Point p = new Point();
            // Single image: the 28×30 flag is painted into Map, offset by -14, -15 so it is
            // centered on the POI.
            if (!TileFlag) {
                p = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS,
                                        cp.X, cp.Y, wgsFlag);
                g = Graphics.FromImage(Map);
                DrawPOIFlag(g, p.X - 14, p.Y - 15);
                g.Dispose();
            }
            else {
                // Tiled: the flag is painted into the POI's own tile, loaded from and saved back
                // to the Recycle folder.
                PointD pCoords = Mtd.CoordsToTileXY(cp.X, cp.Y, tileZoom);
                Point newxy = new Point((int)pCoords.X - tile1OSMX, (int)pCoords.Y - tile1OSMY);
                string rName = "_" + tileZoom.ToString() + "_"
                               + newxy.Y.ToString() + "_" + newxy.X.ToString() + ".png";
                Bitmap rBmp;
                if (File.Exists(recycleName + rName)) rBmp = new Bitmap(recycleName + rName);
                else rBmp = GetTile(newxy.X, newxy.Y);

                p.X = (int)(256 * (pCoords.X - (int)pCoords.X));
                p.Y = (int)(256 * (pCoords.Y - (int)pCoords.Y));
                g = Graphics.FromImage(rBmp);
                DrawPOIFlag(g, p.X - 14, p.Y - 15);
                rBmp.Save(recycleName + rName, System.Drawing.Imaging.ImageFormat.Png);
                g.Dispose();
                rBmp.Dispose();

                // A flag within 14 pixels of a side (15 at top or bottom) overlaps the next tile,
                // so it is drawn there too with its position moved by 255. Only the first matching
                // side is handled; for example, p.X 5 is drawn again on the west tile at x 260.
                if (p.X < 14) {
                    --newxy.X;
                    p.X += 255;
                }
                else if (p.X > 241) {
                    ++newxy.X;
                    p.X -= 255;
                }
                else if (p.Y < 15) {
                    --newxy.Y;
                    p.Y += 255;
                }
                else if (p.Y > 240) {
                    ++newxy.Y;
                    p.Y -= 255;
                }
                else return;

                rName = "_" + tileZoom.ToString() + "_"
                               + newxy.Y.ToString() + "_" + newxy.X.ToString() + ".png";
                if (File.Exists(recycleName + rName)) rBmp = new Bitmap(recycleName + rName);
                else rBmp = GetTile(newxy.X, newxy.Y);
                g = Graphics.FromImage(rBmp);
                DrawPOIFlag(g, p.X - 14, p.Y - 15);
                rBmp.Save(recycleName + rName, System.Drawing.Imaging.ImageFormat.Png);
                g.Dispose();
                rBmp.Dispose();
            }
        }

        private void DrawPOIFlag(Graphics g, int x, int y) 
        {
            // Red banner outlined in black within 28×30 from (x, y), with a pole from (x, y) down
            // to (x + 8, y + 30).
            Pen p = new Pen(Color.Black, 4);
            SolidBrush b = new SolidBrush(Color.Red);

            g.DrawLine(p, x + 8, y + 30, x + 0, y + 0);
            g.FillPolygon(b, new Point[] {
                new Point(x + 4, y + 15), new Point(x + 15, y + 15),
                new Point(x + 15, y + 17), new Point(x + 28, y + 17), new Point(x + 28, y + 2),
                new Point(x + 15, y + 2), new Point(x + 15, y), new Point(x + 0, y + 0) });
            g.DrawPolygon(p, new Point[] {
                new Point(x + 4, y + 15), new Point(x + 15, y + 15),
                new Point(x + 15, y + 17), new Point(x + 28, y + 17), new Point(x + 28, y + 2),
                new Point(x + 15, y + 2), new Point(x + 15, y), new Point(x + 0, y + 0) });

            p.Dispose(); b.Dispose();
        }

        private void CallNewPOIDialog() 
        {
            // Offers the GPS position for the new POI, or NODATA coordinates when there is no fix.
            if(ValidUpdate) ((GPSReader)this.Parent).NewPOIPic(GpsData.Lon, GpsData.Lat);
            else ((GPSReader)this.Parent).NewPOIPic(NODATA, NODATA);
        }

        private void CallPOIDialog(POI cp) 
        {
            ((GPSReader)this.Parent).ShowPOIPic(cp);
        }

        //------------Gadget
        public void OpenGadget()  
        {
            // Works only from the map view; area selection is closed first, and the status panel
            // is hidden while the gadget shows.
            if (!NaviFlag) return;

            GadgFlag = true;
            if (areaFlag) EnableDArea(false);
            
            CheckGadget();
            ((GPSReader)this.Parent).Gadget.Open();
            ((GPSReader)this.Parent).GPSStatus.Visible = false;
        }

        private void CheckGadget() 
        { 
            // Runs on each map redraw while the gadget is open. With Gadget.iIndex 0 it sends the
            // heading, and with 3 the speed text; without a real fix it sends NODATA or an empty
            // string.
            if (!GadgFlag) return;

            // Keeps the map as the only active view.
            InfoFlag = BmpFlag = false;
            int idx = ((GPSReader)this.Parent).Gadget.iIndex;
            if (idx == 0) {
                if (ValidUpdate && !CellUpdate)
                    ((GPSReader)this.Parent).Gadget.UpdateCompass(GpsData.Head);
                else
                    ((GPSReader)this.Parent).Gadget.UpdateCompass(NODATA);
            }
            if (idx == 3) {
                if (ValidUpdate && !CellUpdate) {
                    string s;
                    if (!usmsFlag)
                        s = Math.Round(GpsData.Spd, 1) + " kmh";
                    else 
                        s = Math.Round((GpsData.Spd * 0.6214), 1) + " mph";
                    ((GPSReader)this.Parent).Gadget.UpdateSpeed(s);
                }
                else ((GPSReader)this.Parent).Gadget.UpdateSpeed("");
            }
        }

        public void CloseGadget() 
        {
            // Shows the status panel again on top.
            GadgFlag = false;
            ((GPSReader)this.Parent).Gadget.Close();
            ((GPSReader)this.Parent).GPSStatus.Visible = true;
            ((GPSReader)this.Parent).GPSStatus.BringToFront();
        }

        //----------------SMS
        private void SendPositionBySMS() 
        {
            // Needs a recipient and a real fix, and asks for confirmation with Cancel as the
            // default; a send failure only shows a message.
            if (SMSDestNumber == "") {
                MessageBox.Show("Recipient number has not been set", " Cannot send SMS");
                return;
            }
            if (!ValidUpdate || CellUpdate) {
                MessageBox.Show("No GPS location info to send", " Cannot send SMS");
                return;
            }
            DialogResult dr =
            MessageBox.Show("Send your GPS location (lon,lat) to the selected number", " Confirm SMS",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (dr == DialogResult.Cancel) return;

            try {
                SmsMessage txt = new SmsMessage(SMSDestNumber, "My GPS location is\nLongitude: " + GpsData.Lon + "\nLatitude: " + GpsData.Lat);
                txt.RequestDeliveryReport = true;
                txt.Send();
            }
            catch {
                MessageBox.Show("Message was not sent", " SMS error");
                return;
            }
        }


        //--------------GPS info
        public void SwitchGpsInfo()
        {
            // Toggles between the GPS text screen and the map.
            if (InfoFlag) {
                InfoFlag = false;
                ShowPosition();
            }
            else ShowGpsInfo();
        }

        private void ShowGpsInfo() 
        {
            // The screen image is reallocated only when coming from another view, and area
            // selection is ended.
            if (!InfoFlag) {
                if (Clip != null) Clip.Dispose();
                Clip = new Bitmap(this.Width, this.Height);
            }
            InfoFlag = true;
            NaviFlag = BmpFlag = false;
            if (areaFlag) EnableDArea(false);
            SolidBrush b = new SolidBrush(Color.Red);
            Graphics g = Graphics.FromImage(Clip);
            g.Clear(Color.FromArgb(255, 255, 225));

            // GPS INFO background
            int w = this.Width;
            b.Color = Color.FromArgb(255, 225, 225); //pinkish
            g.FillRectangle(b, 10, 12, w - 20, 84);
            b.Color = Color.FromArgb(200, 255, 225); //verdolino
            g.FillRectangle(b, 10, 100, w - 20, 120);
            // Screens wider than 480 put DOP, HDOP and VDOP on one line separated by two spaces;
            // narrower ones use three lines. Labels and values change together through sep.
            if (w > 480) {
                b.Color = Color.FromArgb(225, 225, 255); //bluish
                g.FillRectangle(b, 10, 224, w - 20, 42);
                b.Color = Color.FromArgb(200, 225, 255); //azzurrino
                g.FillRectangle(b, 10, 270, w - 20, 84);
            }
            else {
                b.Color = Color.FromArgb(225, 225, 255); //bluish
                g.FillRectangle(b, 10, 224, w - 20, 42 + 80);
                b.Color = Color.FromArgb(200, 225, 255); //azzurrino
                g.FillRectangle(b, 10, 350, w - 20, 84);
            }

            // GPS INFO text
            b.Color = Color.DarkBlue;
            Font info = new Font("Tahoma", 13f, FontStyle.Regular);

            string s = "Latitude" + "\nLongitude" + "\nAltitude"
                     + "\nHeading" + "\nSpeed" 
                     + "\nDOP";
		    if (w <= 480) {
                s = s + "\nHDOP" + "\nVDOP";
            }
            s = s + "\nSatellites" + "\nGMT";
            g.DrawString(s, info, b, 20, 10);

            b.Color = Color.Black;
            info.Dispose();
            info = new Font("Tahoma", 13f, FontStyle.Bold | FontStyle.Italic);
            string sep = (w <= 480) ? "\n" : "  ";
            // Speed is shown in knots as km/h times 0.539957, so 10 km/h gives 5.4 kts. The time
            // shows what follows the first space of GpsData.Time.
            if (ValidUpdate) {
                s = GPSReader.DegreesMinSec(GpsData.Lat) + '\n' +
                GPSReader.DegreesMinSec(GpsData.Lon) + '\n';
                if (CellUpdate) {
                    s += "--" + '\n' +
                    "--" + '\n' +
                    "--" + '\n' +
                    "--" + sep +
                    "--" + sep +
                    "--" + '\n' +
                    "--" + '\n' +
                    "--";
                }
                else {
                    s += (GpsData.Alt) + " mts" + '\n' +
                    GpsData.Head + "°" + '\n' +
                    Math.Round(GpsData.Spd * 0.539957, 1) + " kts" + '\n' +
                    GpsData.DOP + sep + GpsData.DOPh + sep + GpsData.DOPv + '\n' +
                    GpsData.Sats + '\n' +
                    GpsData.Time.Substring(GpsData.Time.IndexOf(' ') + 1);
                }
            }
            else {
                // Without a fix, raw DOP, satellites and time are shown once any raw data has
                // arrived, which means DOP is not NODATA.
                if (GpsRawData.DOP != NODATA) {
                    s = "--" + '\n' +
                    "--" + '\n' +
                    "--" + '\n' +
                    "--" + '\n' +
                    "--" + '\n' + (GpsRawData.DOP) + sep + GpsRawData.DOPh + sep + GpsRawData.DOPv + '\n' +
                    GpsRawData.Sats + '\n' +
                    GpsRawData.Time.Substring(GpsRawData.Time.IndexOf(' ') + 1);
                }
                else {
                    s = "--" + '\n' +
                    "--" + '\n' +
                    "--" + '\n' +
                    "--" + '\n' +
                    "--" + '\n' + "--" + sep + "--" + sep + "--" + '\n' + "--" + '\n' + "--";
                }
            }
            g.DrawString(s, info, b, w / 2 - 10, 10);
            g.Dispose();
            info.Dispose();
            b.Dispose();
            this.Image = Clip;
        }

        private void SetMarkPoint(out Point mrkP, double TargetLatitude, double TargetLongitude) {
            MarkFlag = true;
            // Marks are Map pixels for a single image. Tiled maps use the overload of
            // CoordsToMapPoint that takes the tile origin, and ClipMarkerX offsets the view to
            // match.
            if (!TileFlag) mrkP = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS,
                                        TargetLongitude, TargetLatitude, wgsFlag);
            else mrkP = Mtd.CoordsToMapPoint(TargetLongitude, TargetLatitude, tile1OSMX, tile1OSMY, tileZoom);
            if (NaviFlag) ShowPosition();
        }

        private void RemoveMarkPoints() {
            MarkFlag = false;
            mrkC1.X = mrkC1.Y = mrkC2.X = mrkC2.Y = NODATA;
            if (NaviFlag) ShowPosition();
        }

        private void ClipMarkerX(Graphics ig) {
            
            // The visible rectangle has the clip's size around the view center, in the same pixels
            // as mrkP1/mrkP2. On tiled maps the center is counted from tile1OSMX/Y: tileNumX 10
            // with mapCX 600 gives (10 - 2)·256 + 600 = 2648.
            int w = Clip.Width / 2;
            int h = Clip.Height / 2;
            int mX, mY;
            if (!TileFlag) {
                mX = mapCX; mY = mapCY;
            }
            else {
                mX = (tileNumX - 2) * 256 + mapCX;
                mY = (tileNumY - 2) * 256 + mapCY;
            }
            Rectangle rect = new Rectangle(mX - w, mY - h, w * 2, h * 2);

            if (rect.Contains(mrkP1)) {
                int mpx1, mpy1;

                // The screen position is the offset from the center, doubled in 2x mode.
                if (!Z2xFlag) {
                    mpx1 = w + (mrkP1.X - mX);
                    mpy1 = h + (mrkP1.Y - mY); 
                }
                else {
                    mpx1 = w + (mrkP1.X - mX) * 2;
                    mpy1 = h + (mrkP1.Y - mY) * 2;
                }
                //point marker
                ig.DrawLine(new Pen(Color.Red, 5),
                            mpx1 - 10, mpy1 - 10, mpx1 + 10, mpy1 + 10);
                ig.DrawLine(new Pen(Color.Red, 5),
                            mpx1 + 10, mpy1 - 10, mpx1 - 10, mpy1 + 10);
                ig.DrawRectangle(new Pen(Color.White),
                                mpx1 - 1, mpy1 - 1, 3, 3);
            }
            // Point 2 exists only once mrkC2 has been set.
            if (mrkC2.X != NODATA) {
                if (rect.Contains(mrkP2)) {
                    int mpx2, mpy2;

                    if (!Z2xFlag) {
                        mpx2 = w + (mrkP2.X - mX);
                        mpy2 = h + (mrkP2.Y - mY);
                    }
                    else {
                        mpx2 = w + (mrkP2.X - mX) * 2;
                        mpy2 = h + (mrkP2.Y - mY) * 2;
                    }
                    //point marker
                    ig.DrawLine(new Pen(Color.Red, 5),
                                mpx2 - 10, mpy2 - 10, mpx2 + 10, mpy2 + 10);
                    ig.DrawLine(new Pen(Color.Red, 5),
                                mpx2 + 10, mpy2 - 10, mpx2 - 10, mpy2 + 10);
                    ig.DrawRectangle(new Pen(Color.White),
                                    mpx2 - 1, mpy2 - 1, 3, 3);
                }
            }
        }

        private void Hourglass() 
        {
            // Paints a busy symbol on the current Clip and refreshes at once so it shows before
            // long work; it is skipped before any image is shown, and the next Show call replaces
            // it.
            if (Image == null) return;
            Graphics g = Graphics.FromImage(Clip);

            int w = this.Width / 2;
            int h = this.Height / 2;
            g.FillPolygon(new SolidBrush(Color.White), new Point[] {
                        new Point(w - 28, h + 44), new Point(w + 28, h + 44),
                        new Point(w + 28, h + 13), new Point(w + 9, h + 3), new Point(w + 9, h - 3),
                        new Point(w + 28, h - 13), new Point(w + 28, h - 44), new Point(w - 28, h - 44),
                        new Point(w - 28, h - 13), new Point(w - 9, h - 3), new Point(w - 9, h + 3),
                        new Point(w - 28, h + 13) });
            g.DrawPolygon(new Pen(Color.Black, 4), new Point[] {
                        new Point(w - 24, h + 40), new Point(w + 24, h + 40),
                        new Point(w + 24, h + 15), new Point(w + 5, h + 5), new Point(w + 5, h - 5),
                        new Point(w + 24, h - 15), new Point(w + 24, h - 40), new Point(w - 24, h - 40),
                        new Point(w - 24, h - 15), new Point(w - 5, h - 5), new Point(w - 5, h + 5),
                        new Point(w - 24, h + 15) });
            g.FillPolygon(new SolidBrush(Color.Black), new Point[] {
                        new Point(w - 20, h - 25), new Point(w + 20, h - 25),
                        new Point(w + 20, h - 18), new Point(w + 1, h - 8), new Point(w - 1, h - 8),
                        new Point(w - 20, h - 18) });
            g.FillPolygon(new SolidBrush(Color.Black), new Point[] {
                        new Point(w - 20, h + 26), new Point(w + 20, h + 26),
                        new Point(w + 20, h + 24), new Point(w + 1, h + 16), new Point(w - 1, h + 16),
                        new Point(w - 20, h + 24) });
            g.FillRectangle(new SolidBrush(Color.Black), w - 20, h + 26, 40, 10);
            this.Refresh();
            g.Dispose();
        }

        //panel backgrounds
        public void PaintSquares(Graphics bg, int x, int y, int w, int h) {
            // Draws a light checkerboard of 64-pixel squares every 128 pixels, with alternate rows
            // shifted by 64. x sets only the start of the first row; later rows start at 0 or 64.
            SolidBrush bg2 = new SolidBrush(Color.FromArgb(240, 240, 240));

            bg.Clear(Color.White);
            int xp = x, yp = y;
            bool j = false;
            while (yp < h) {
                bg.FillRectangle(bg2, xp, yp, 64, 64);
                xp += 128;
                if(xp >= w) {
                    yp += 64;
                    j = (j == false);
                    xp = j ? 64 : 0;
                }
            }
            bg2.Dispose();
        }

        //Nav Sprite
        private void Sprite(int x, int y, double heading, Graphics g)
        {
            // Triangle arrow for a heading in degrees clockwise from screen up: the tip is 12
            // pixels along the heading and the base corners are 6 pixels at ±90°. A heading of 90
            // puts the tip at (x + 12, y).
            double h = heading;
            double r = Math.PI * h / 180;
            Point[] sprite = new Point[3];
            sprite[0] = new Point(x + (int)(Math.Sin(r) * 12), y - (int)(Math.Cos(r) * 12));
            r = Math.PI * (h - 90) / 180;
            sprite[1] = new Point(x + (int)(Math.Sin(r) * 6), y - (int)(Math.Cos(r) * 6));
            r = Math.PI * (h + 90) / 180;
            sprite[2] = new Point(x + (int)(Math.Sin(r) * 6), y - (int)(Math.Cos(r) * 6));
            SolidBrush sb = new SolidBrush(Color.Red);
            Pen sp = new Pen(Color.Black);
            g.FillPolygon(sb, sprite);
            g.DrawPolygon(sp, sprite);
            sb.Dispose(); sp.Dispose();
        }

        private void SpriteRealtime(int x, int y, Graphics g)
        {
            // Larger live arrow (tip 32, base 12 pixels) for GpsData.Head, with the current lat
            // and lon written ahead of it.
            float h = GpsData.Head;
            double r = Math.PI * h / 180;
            double ax = Math.Sin(r); double ay = Math.Cos(r);
            Point[] sprite = new Point[3];
            sprite[0] = new Point(x + (int)(ax * 32), y - (int)(ay * 32));
            r = Math.PI * (h - 90) / 180;
            sprite[1] = new Point(x + (int)(Math.Sin(r) * 12), y - (int)(Math.Cos(r) * 12));
            r = Math.PI * (h + 90) / 180;
            sprite[2] = new Point(x + (int)(Math.Sin(r) * 12), y - (int)(Math.Cos(r) * 12));
            SolidBrush s = new SolidBrush(Color.Green);
            Font f = new Font("Tahoma", 7, FontStyle.Bold);
            g.FillPolygon(s, sprite);
            g.DrawPolygon(new Pen(Color.Black, 2), sprite);
            g.DrawString(Math.Round(GpsData.Lat, 5) + "\n" + Math.Round(GpsData.Lon, 5), f, s,
                         (int)(x + ax * 85 - 40), (int)(y - ay * 70 - 20));
            f.Dispose(); s.Dispose();
        }

        //Track picture
        private void bmpHandler()
        {
            // Grows Bmp by bmpAdd on each side where the latest point came within bmpAdd pixels of
            // the edge. Growth west or north shifts the old picture and the start and current
            // pixels by bmpAdd, so existing offsets stay valid; growth east or south only extends
            // it. For example, bmpX 100 on a 480-wide picture gives width 600 and bmpX 220.
            if (BmpMax) return;
            int w = Bmp.Width;
            int h = Bmp.Height;
            if (bmpX >= bmpAdd && bmpX < w - bmpAdd && bmpY >= bmpAdd && bmpY < h - bmpAdd) {
                return;
            }

            Bitmap tmpImg; Graphics g;
            try {
                // The copy is made before Bmp is disposed; if even this fails, the size limit
                // counts as reached.
                tmpImg = new Bitmap(Bmp);
            }
            catch {
                BmpMax = true;
                return;
            }
            g = null;

            Bmp.Dispose();

            if (bmpX < bmpAdd) {
                try {
                    Bmp = new Bitmap(w + bmpAdd, h);
                }
                catch {
                    // If a larger bitmap cannot be made, the last good picture is kept and BmpMax
                    // stops further drawing.
                    Bmp = tmpImg;
                    BmpMax = true;
                    return;
                }
                g = Graphics.FromImage(Bmp);
                g.Clear(Color.FromArgb(255, 255, 235));
                g.DrawImage(tmpImg, bmpAdd, 0);
                bmpSX += bmpAdd; bmpX += bmpAdd;
            }
            if ((bmpX >= w - bmpAdd)) {
                try {
                    Bmp = new Bitmap(w + bmpAdd, h);
                }
                catch {
                    Bmp = tmpImg;
                    BmpMax = true;
                    return;
                }
                g = Graphics.FromImage(Bmp);
                g.Clear(Color.FromArgb(255, 255, 235));
                g.DrawImage(tmpImg, 0, 0);
            }
            
            // A point near a corner grows the picture both ways: the growth below then starts
            // from the picture made above, at its new width, so neither growth is lost.
            if (g != null && (bmpY < bmpAdd || bmpY >= h - bmpAdd)) {
                g.Dispose();
                tmpImg.Dispose();
                tmpImg = Bmp;
                w = Bmp.Width;
            }
            if (bmpY < bmpAdd) {
                try {
                    Bmp = new Bitmap(w, h + bmpAdd);
                }
                catch {
                    Bmp = tmpImg;
                    BmpMax = true;
                    return;
                }
                g = Graphics.FromImage(Bmp);
                g.Clear(Color.FromArgb(255, 255, 235));
                g.DrawImage(tmpImg, 0, bmpAdd);
                bmpSY += bmpAdd; bmpY += bmpAdd;
            }
            if ((bmpY >= h - bmpAdd)) {
                try {
                    Bmp = new Bitmap(w, h + bmpAdd);
                }
                catch {
                    Bmp = tmpImg;
                    BmpMax = true;
                    return;
                }
                g = Graphics.FromImage(Bmp);
                g.Clear(Color.FromArgb(255, 255, 235));
                g.DrawImage(tmpImg, 0, 0);
            }
            g.Dispose();
            tmpImg.Dispose();
        }

        private void SaveTrackBitmap() 
        {
            // Suggests the track name with a .bmp extension to the parent's file browser;
            // SaveImage then writes the picture.
            if (ltfBmp == null || ltfBmp == "") return;
            string s = ltfBmp.Substring(0, ltfBmp.LastIndexOf('.')) + ".bmp";
            ((GPSReader)this.Parent).StartFilebrowser(s);    
        }

        public void SaveImage(string file) 
        {
            if (file == "") return;
            System.Drawing.Imaging.ImageFormat f;

            // The format comes from the three characters after the last dot: jpg, gif or png, and
            // BMP for anything else. For example, "trip.png" gives PNG.
            string suff = file.Substring(file.LastIndexOf('.') + 1, 3);
            f = System.Drawing.Imaging.ImageFormat.Bmp;
            if (suff == "jpg") f = System.Drawing.Imaging.ImageFormat.Jpeg;
            else if(suff == "gif") f = System.Drawing.Imaging.ImageFormat.Gif;
            else if (suff == "png") f = System.Drawing.Imaging.ImageFormat.Png;
            // Written through File, which maps the phone's '\' paths under Mono as GDI+ does not.
            using (FileStream fs = File.Create(file)) Bmp.Save(fs, f);
        }

        public void ShowTrackBmp()
        {
            // Always reallocates Clip. While recording, the view follows the latest point with the
            // live arrow; otherwise it shows the dragged window.
            BmpFlag = true;
            NaviFlag = InfoFlag = false;
            int w = this.Width;
            int h = this.Height;
            
            if (Clip != null) Clip.Dispose();
            Clip = new Bitmap(w, h);
            SolidBrush b = new SolidBrush(Color.Red);
            Font f = new Font("Tahoma", 7, FontStyle.Bold);
            Graphics g = Graphics.FromImage(Clip);

            PaintSquares(g, 0, 0, w, h);

            if (ltfBmp == null || ltfBmp == "") {
                g.DrawString("NO TRACKS OPEN", f, b, w / 2 - 80, h / 2 - 20);
            }
            else {
                if (RecFlag) {
                    g.DrawImage(Bmp, 0, 0, new Rectangle(bmpX - w/2, bmpY - h/2, w, h), GraphicsUnit.Pixel);
                    SpriteRealtime(w/2, h/2, g);
                }
                else {
                    g.DrawImage(Bmp, 0, 0, new Rectangle(bmpCX - w/2, bmpCY - h/2, w, h), GraphicsUnit.Pixel);
                    //draw point
                    if (ValidUpdate) {
                        // The current position is placed like a track point and then shifted by
                        // the window's top-left corner.
                        int lon = bmpSX + ((int)(GpsData.Lon * (0.1 / gap)) - iniLon) - (bmpCX - w / 2);
                        int lat = bmpSY - ((int)(GpsData.Lat * (0.1 / gap)) - iniLat) - (bmpCY - h / 2);
                        Pen p = new Pen(Color.White);
                        g.FillEllipse(b, lon - 10, lat - 10, 21, 21);
                        g.DrawRectangle(p, lon - 1, lat - 1, 3, 3);
                        // With CellUpdate, two orange rings of radius 75 and 150 pixels are added.
                        if (CellUpdate) {
                            p.Color = Color.Orange;
                            g.DrawEllipse(p, lon - 75, lat - 75, 151, 151);
                            g.DrawEllipse(p, lon - 150, lat - 150, 301, 301);
                        }
                        p.Dispose();
                    }
                }
                b.Color = Color.DarkOrange;
                g.DrawString(ltfBmp.Substring(ltfBmp.LastIndexOfAny(new char[] {'\\', '/'}) + 1), f, b, 1, 1);
                DrawBmpControls(w, h, g);
            }
            g.Dispose();
            f.Dispose();
            b.Dispose();
            this.Image = Clip;
            this.Refresh();
        }
        
        private void DrawBmpControls(int w, int h, Graphics g)
        {
            SolidBrush b = new SolidBrush(Color.Black);
            Font f = new Font("Tahoma", 7, FontStyle.Bold);
            //save track bitmap
            if (!RecFlag) {
                g.FillEllipse(b, 8, h - 64, 58, 58);
                g.FillEllipse(b, w - 80, h - 80, 74, 74);
                b.Color = Color.LightGray;
                g.FillEllipse(b, 8, h - 64, 56, 56);
                g.FillEllipse(b, w - 80, h - 80, 72, 72);
                b.Color = Color.DarkBlue;
                g.DrawString("pts", f, b, 21, h - 48);
                g.DrawString("save\nbmp", f, b, w - 65, h - 68);
            }
            b.Color = Color.LightGray;
            g.FillEllipse(b, w / 2 - 22, 22, 40, 40);
            g.FillEllipse(b, 8, h / 2 - 18, 40, 40);
            g.FillEllipse(b, w / 2 - 22, h - 48, 40, 40);
            g.FillEllipse(b, w - 50, h / 2 - 18, 40, 40);
            b.Color = Color.DarkBlue;
            g.DrawString("N", f, b, w / 2 - 8, 30);
            g.DrawString("W", f, b, 18, h / 2 - 10);
            g.DrawString("S", f, b, w / 2 - 8, h - 40);
            g.DrawString("E", f, b, w - 36, h / 2 - 10);
            f.Dispose();
            b.Dispose();
        }

        public void LoadTrackToBmp(string trackfile)
        {
            if (trackfile == "" || trackfile == null) return;
            //flags
            ltfBmp = trackfile;
            BmpMax = false;
            EnableUpdate = false;

            Hourglass();
            buffer.Clear();
            buffer.Capacity = 0;
            int i = -1; int n = 0; int z = 0;
            string lon, lat;
            lon = lat = "";
            // k is the separator returned by Mtd.FixPoint("."). Coordinate labels are cut four
            // characters after it, so with "." the string "45.123456" becomes "45.1234".
            string k = Mtd.FixPoint(".");
            if (Bmp != null) Bmp.Dispose();
            Bmp = new Bitmap(bmpWidth, bmpHeight);
            bmpSX = bmpSY = bmpWidth / 2;

            SolidBrush b = new SolidBrush(Color.DarkBlue);
            Font f = new Font("Tahoma", 6, FontStyle.Regular);
            Graphics g = Graphics.FromImage(Bmp);
            g.Clear(Color.FromArgb(255, 255, 235));
            g.FillEllipse(b, bmpSX - 3, bmpSY - 3, 7, 7);
            g.DrawString("START", f, b, bmpSX - 22, bmpSY - 22);
            g.Dispose();

            StreamReader sr = new StreamReader(ltfBmp);
            // Skips the 10-line header; the first body point is the origin and is drawn as START.
            for (int j = 0; j < 10; j++) sr.ReadLine();
            string s = sr.ReadLine();
            if (s != null) {
                n = s.IndexOf(' ');
                z = s.LastIndexOf(' ');
                lat = s.Substring(0, n);
                lon = s.Substring(n + 1, z - n - 1);
                iniLat = (int)(Mtd.StringToDouble(lat) * (0.1 / gap));
                iniLon = (int)(Mtd.StringToDouble(lon) * (0.1 / gap)); 
                if (PtsFlag) {
                    g = Graphics.FromImage(Bmp);
                    int x = lat.IndexOf(k) + 5;
                    if (x > lat.Length) x = lat.Length;
                    g.DrawString(lat.Substring(0, x), f, b, bmpSX - 28, bmpSY - 56);
                    x = lon.IndexOf(k) + 5;
                    if (x > lon.Length) x = lon.Length;
                    g.DrawString(lon.Substring(0, x), f, b, bmpSX - 28, bmpSY - 40);
                    g.Dispose();
                }
            }
            b.Color = Color.Teal;
            // Each point is plotted relative to the first at 0.0001 degrees per pixel; plotting
            // stops early once BmpMax is set.
            while (s != null && !BmpMax) {
                n = s.IndexOf(' ');
                z = s.LastIndexOf(' ');
                lat = s.Substring(0, n);
                lon = s.Substring(n + 1, z - n - 1);
                bmpX = bmpSX + ((int)(Mtd.StringToDouble(lon) * (0.1 / gap)) - iniLon);
                bmpY = bmpSY - ((int)(Mtd.StringToDouble(lat) * (0.1 / gap)) - iniLat);
                bmpHandler();
                g = Graphics.FromImage(Bmp);
                g.FillEllipse(b, bmpX - 1, bmpY - 1, 3, 3);
                // i starts at -1, so the first arrow falls on the 51st point and then every 50th.
                if (++i == autosave) {
                    b.Color = Color.Black;
                    Sprite(bmpX, bmpY, Mtd.StringToDouble(s.Substring(z + 1)), g);
                    if (PtsFlag) {
                        b.Color = Color.Green;
                        int x = lat.IndexOf(k) + 5;
                        if (x > lat.Length) x = lat.Length;
                        g.DrawString(lat.Substring(0, x), f, b, bmpX - 28, bmpY - 40);
                        x = lon.IndexOf(k) + 5;
                        if (x > lon.Length) x = lon.Length;
                        g.DrawString(lon.Substring(0, x), f, b, bmpX - 28, bmpY - 24);
                    }
                    i = 0;
                    b.Color = Color.Teal;
                }
                g.Dispose();
                s = sr.ReadLine();
            }
            sr.Close();
            // i is still -1 only when the file had no body lines; otherwise the last point is
            // marked ARRIVE.
            if (i != -1 && !BmpMax) {
                g = Graphics.FromImage(Bmp);
                b.Color = Color.Blue;
                g.FillEllipse(b, bmpX - 3, bmpY - 3, 7, 7);
                g.DrawString("ARRIVE", f, b, bmpX - 26, bmpY + 4);
                if (PtsFlag) {
                    int x = lat.IndexOf(k) + 5;
                    if (x > lat.Length) x = lat.Length;
                    g.DrawString(lat.Substring(0, x), f, b, bmpX - 28, bmpY + 20);
                    x = lon.IndexOf(k) + 5;
                    if (x > lon.Length) x = lon.Length;
                    g.DrawString(lon.Substring(0, x), f, b, bmpX - 28, bmpY + 36);
                }
                g.Dispose();
            }
            f.Dispose();
            b.Dispose();
            // The view opens centered on the start point.
            bmpCX = bmpSX; bmpCY = bmpSY;
            EnableUpdate = !areaFlag;
            ShowTrackBmp();
        }
    }
}
