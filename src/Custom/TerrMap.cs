/*
 * Shows a GPS map inside a PictureBox in one of three views, chosen by NaviFlag, InfoFlag and
 * BmpFlag: a scrollable map with the current fix, a sheet of GPS values, and a north-up plot of a
 * track. The map is either one image whose edge coordinates come from a descriptor file, or a
 * 1280-pixel mosaic of five by five 256-pixel tiles that MapHandler rebuilds or shifts as the fix
 * or the view moves. Update passes each fix to MapHandler to place the position and tiles, then
 * redraws the active view. While RecFlag is set, KeepTracking buffers points and draws them onto
 * the map and the plot, and SaveTrackStep appends them to a .ltf file. Track dots and POI flags
 * drawn on tiles are saved to a Recycle folder, which DrawTile prefers over the original tiles and
 * ClearMap deletes.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;


namespace Custom
{
    /// <summary>
    /// The displayed Image is the Clip bitmap that ShowPosition, ShowGpsInfo or ShowTrackBmp
    /// compose at control size. Several methods cast Parent to GPSReader for dialogs and the
    /// gadget, so the control has to be hosted by one.
    /// </summary>
    public class TerrMap : PictureBox
    {
        /// <summary>
        /// One zoom level of a tiled map as LoadMap reads it. Z is the zoom, TileX/TileY are the
        /// indexes of the first tile, and TileW/TileH are tile counts, computed inclusively from
        /// the last indexes (first 10 and last 14 give 5).
        /// </summary>
        public struct ZoomData
        {
            public int Z;
            public int TileX;
            public int TileY;
            public int TileW;
            public int TileH;
        }


        /// <summary>
        /// Map is the whole drawable map: the loaded image, or the 1280x1280 tile mosaic. Clip is
        /// the control-sized picture cut from Map or drawn as the info or track screen. Bmp is the
        /// growing track plot.
        /// </summary>
        private Bitmap Map, Clip, Bmp;
        /// <summary>
        /// Pixel of the current fix within Map. MapHandler and CalcTiledMap set it, and it places
        /// the position marker and the live track dots.
        /// </summary>
        private Point mapP;
        /// <summary>
        /// mapCX/mapCY are the Map pixel shown at the view centre. bmpX/bmpY are the current point
        /// in Bmp, and bmpCX/bmpCY are the centre of the track view. iniLat/iniLon hold the first
        /// track point scaled by 0.1/gap, the origin that every Bmp position is measured from.
        /// </summary>
        private int mapCX, mapCY, bmpX, bmpY, iniLat, iniLon, bmpCX, bmpCY;
        
        /// <summary>
        /// "default" for the built-in world image. In image mode this is the image path with its
        /// extension; in tile mode it is folder plus folder name, with tile suffixes appended to
        /// it.
        /// </summary>
        private string mapName;
        /// <summary>
        /// Tile state of the current zoom level. tile1OSMX/Y are the absolute indexes of the first
        /// tile, tileWidth/tileHeight are the tile counts, and tileNumX/tileNumY are the mosaic's
        /// centre tile relative to the first tile.
        /// </summary>
        private int tileZoom, tile1OSMX, tile1OSMY, tileWidth, tileHeight, tileNumX, tileNumY;
        /// <summary>
        /// Recycle folder path joined with the map id; tile file names are appended to it to store
        /// tiles that carry drawings.
        /// </summary>
        private string recycleName;

        /// <summary>
        /// Track file shown in the plot view. StartTracking sets it to the file being recorded, and
        /// LoadTrackToBmp sets it to the chosen file.
        /// </summary>
        private string ltfBmp;

        /// <summary>
        /// 999 marks no value yet, the same sentinel Update checks in the latitude field.
        /// </summary>
        private double Lat = 999, Lon = 999, Head = 999;
        /// <summary>
        /// Last GPS record passed to Update. ShowGpsInfo reads indexes 2 to 9 and SpriteRealtime
        /// reads indexes 0 and 1, all as text.
        /// </summary>
        private string[] AllData = new string[10];

        private double oldLat = 999, oldLon = 999;
        /// <summary>
        /// Smallest change in degrees on either axis that KeepTracking records. It also sets the
        /// plot scale: 0.1/gap is 10000 pixels per degree, so one Bmp pixel is 0.0001 degree.
        /// </summary>
        private double gap = 0.00001;
        /// <summary>
        /// Edges of the area Map covers, west/east as longitudes and north/south as latitudes. In
        /// tile mode they span only the five-tile mosaic.
        /// </summary>
        private double mapW = 0, mapE = 0, mapN = 0, mapS = 0;

        /// <summary>
        /// Starting size of Bmp; bmpHandler enlarges it by bmpAdd (240) on the side the track
        /// approaches.
        /// </summary>
        private int bmpWidth = 480, bmpHeight = 480;
        /// <summary>
        /// bmpSX/bmpSY are the Bmp pixel of the track's first point. They move whenever bmpHandler
        /// adds space on the left or top.
        /// </summary>
        private int bmpSX = (480 / 2), bmpSY = (480 / 2), bmpAdd = (480 / 2);

        /// <summary>
        /// Cleared while an area is being selected or a track file is being plotted; Update ignores
        /// fixes while it is false.
        /// </summary>
        public bool EnableUpdate = true;
        /// <summary>
        /// True when the last fix had a real latitude. It gates the position marker, the
        /// coordinates handed to a new POI, and StartTracking.
        /// </summary>
        public bool ValidUpdate = false;
        public bool TileFlag = false;
        /// <summary>
        /// NaviFlag, InfoFlag and BmpFlag select the view. ShowPosition, ShowGpsInfo and
        /// ShowTrackBmp each set their own flag and clear the other two.
        /// </summary>
        public bool NaviFlag = false;
        public bool GadgFlag = false;
        public bool InfoFlag = false;
        public bool MarkFlag = false;
        /// <summary>
        /// Passed to the Mtd clip and conversion functions. Zooming in past the last level turns it
        /// on, and the first zoom-out step turns it off.
        /// </summary>
        public bool Z2xFlag = false;
        public bool BmpFlag = false;
        /// <summary>
        /// Adds coordinate labels to the plot at the start, at every arrow and at the end.
        /// </summary>
        public bool PtsFlag = false;
        public bool RecFlag = false;
        /// <summary>
        /// When true, the view follows the fix. Panning clears it, and CenterPosition sets it
        /// again.
        /// </summary>
        public bool CntFlag = true;
        /// <summary>
        /// Passed to every Mtd coordinate conversion. LoadMap clears it when the descriptor's
        /// projection line is "1" and forces it on for tiled maps.
        /// </summary>
        public bool wgsFlag = true;
        /// <summary>
        /// Draws heading arrows instead of dots, skipping any arrow within 9 pixels of the last
        /// one. It is set for tile zoom above 12, or for image maps smaller than 0.2 degrees in
        /// both directions.
        /// </summary>
        public bool sprFlag = false;
        public bool areaFlag = false;

        /// <summary>
        /// Number of points per autosave in KeepTracking, and the number of points between arrows
        /// in LoadTrackToBmp.
        /// </summary>
        private int autosave = 50;
        private string dir = "\\My Documents\\LiteTrack";
        /// <summary>
        /// Track file being recorded or shown on the map; null or empty means there is none.
        /// </summary>
        private string ltf = "";
        /// <summary>
        /// Trip start time written into the header of a new track file.
        /// </summary>
        private string start = "";
        /// <summary>
        /// Last pointer position for dragging. An mX of -1 makes OnMouseMove ignore moves until the
        /// next press.
        /// </summary>
        private int mX, mY;
        /// <summary>
        /// Unsaved track points stored flat, three entries each: latitude, longitude, heading.
        /// </summary>
        private ArrayList buffer = new ArrayList(0);
        /// <summary>
        /// POIs drawn on the current map. They are kept so they can be redrawn after the map is
        /// cleared, and so taps can be tested against them.
        /// </summary>
        private ArrayList POIbuf = new ArrayList(0);
        /// <summary>
        /// ZoomData entries in descriptor order; zIndex picks the one in use.
        /// </summary>
        private ArrayList zlData = new ArrayList(0);
        private int zIndex = 0;
        /// <summary>
        /// sprP is where the last heading arrow was drawn, used for the 9-pixel spacing; mrkP is
        /// the pixel of the target marker.
        /// </summary>
        private Point sprP, mrkP;
        private Font font = new Font("", 7, FontStyle.Bold);
        /// <summary>
        /// Shared fill brush. Methods that change its colour set it back to red, the colour used by
        /// dots, arrows and POI flags.
        /// </summary>
        private SolidBrush brush = new SolidBrush(Color.Red);
        /// <summary>
        /// Selected download area. X1 = 999 means nothing is selected; X1/X2 are the west/east
        /// edges and Y1/Y2 the north/south edges.
        /// </summary>
        private AreaD area;
        private System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

        #region Initialization
        public TerrMap() : base()
        {
            Size = new Size(360, 180);
            SizeMode = PictureBoxSizeMode.CenterImage;
            // Starts with no download area selected.
            area.X1 = 999;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            ResizeFix();
        }

        protected override void OnResize(EventArgs eventg)
        {
            ResizeFix();
        }

        private void ResizeFix()
        {
            // Nothing is redrawn while the control is disabled or before a map is loaded.
            if(!Enabled) return;
            if(Map == null) return;
            // Clearing the view flag first makes ShowPosition or ShowGpsInfo allocate a new Clip
            // at the new control size instead of reusing the old one.
            if(NaviFlag)
            {
                NaviFlag = false;
                ShowPosition();
            }
            else if(InfoFlag)
            {
                InfoFlag = false;
                ShowGpsInfo();
            }
            else if(BmpFlag)
            {
                // The track view goes back to the starting point; ShowTrackBmp always makes a new
                // Clip.
                bmpCX = bmpSX;
                bmpCY = bmpSY;
                ShowTrackBmp();
            }
        }
        #endregion

        #region Mouse events
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // In map view, taps on a corner button or a POI are handled here, and mX = -1 stops
            // the same touch from also panning the map.
            if(NaviFlag)
            {
                if(!areaFlag)
                {
                    // The 100x100 corner regions cover the 80-pixel circles that DrawMapControls
                    // draws. The top-left circle recentres the view on the fix.
                    if(e.X <= 100 && e.Y <= 100)
                    {
                        CenterPosition();
                        mX = -1;
                        return;
                    }
                    else if(e.X <= 100 && e.Y >= Height-100)
                    {
                        // The bottom-left circle is split at x = 50: the plus on the left zooms in
                        // and the minus on the right zooms out.
                        ChangeZoomLevel((e.X < 50));
                        mX = -1;
                        return;
                    }
                    else if(e.X >= Width-100 && e.Y >= Height-100)
                    {
                        CallNewPOIDialog();
                        mX = -1;
                        return;
                    }
                    else if(POIbuf.Count > 0)
                    {
                        // The tap is turned into coordinates and back into a Map pixel, so it can
                        // be compared with POI positions in Map space whatever the panning or 2x
                        // state.
                        PointD cl = Mtd.ClipPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag, Z2xFlag, Clip.Size, e.X, e.Y);
                        Point cp = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, cl.X, cl.Y, wgsFlag);
                        // Newest POIs are tested first, so the flag drawn on top wins. The 38x40
                        // box reaches 5 pixels past the 28x30 flag that is drawn from -14,-15.
                        for(int i = POIbuf.Count - 1; i >= 0; i--)
                        {
                            POI p = (POI)POIbuf[i];
                            Point ip = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, p.X, p.Y, wgsFlag);
                            Rectangle rect = new Rectangle(ip.X-19, ip.Y-20, 38, 40);
                            if(rect.Contains(cp))
                            {
                                CallPOIDialog((POI)POIbuf[i]);
                                mX = -1;
                                return;
                            }
                        }
                    }
                }
            }
            if(BmpFlag)
            {
                // The plot buttons react only while a track is shown.
                if(ltfBmp == null || ltfBmp == "") return;

                int w = Width, h = Height;
                // The bottom-right region saves the plot as a .bmp. The bottom-left region toggles
                // coordinate labels and replots the same file without a dialog.
                if(e.X > w-80 && e.X < w-8 && e.Y > h-80 && e.Y < h-8)
                {
                    SaveTrackBitmap();
                    mX = -1;
                    return;
                }
                else if(e.X > 8 && e.X < 64 && e.Y > h-64 && e.Y < h-8)
                {
                    PtsFlag = !(PtsFlag);
                    LoadTrackToBmp(false);
                    mX = -1;
                    return;
                }
            }

            // Any other press starts a drag from this point.
            mX = e.X;
            mY = e.Y;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // mX is -1 after a button tap or after entering area mode.
            if(mX == -1) return;
            // In area mode the map is redrawn on every move and a rectangle is drawn from the
            // press point. mX/mY are not updated here, so the rectangle stays anchored where the
            // press began.
            if(areaFlag)
            {
                ShowPosition();
                Graphics g = Graphics.FromImage(Clip);
                Pen pen = new Pen(Color.Black, 3);
                g.DrawRectangle(pen, mX, mY, e.X - mX, e.Y - mY);
                pen.Dispose();
                g.Dispose();
                this.Refresh();

                PointD p1 = Mtd.ClipPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag, Z2xFlag, Clip.Size, mX, mY);
                PointD p2 = Mtd.ClipPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag, Z2xFlag, Clip.Size, e.X, e.Y);

                // The corners are ordered so that X1 is the western edge and Y1 the northern edge,
                // whichever way the user drags.
                if(p1.X <= p2.X)
                {
                    area.X1 = p1.X;
                    area.X2 = p2.X;
                }
                else
                {
                    area.X1 = p2.X;
                    area.X2 = p1.X;
                }

                if(p1.Y >= p2.Y)
                {
                    area.Y1 = p1.Y;
                    area.Y2 = p2.Y;
                }
                else
                {
                    area.Y1 = p2.Y;
                    area.Y2 = p1.Y;
                }
            }
            else
            {
                if(NaviFlag)
                {
                    // Panning is disabled while recording.
                    if(RecFlag) return;

                    CntFlag = false;
                    // The view centre moves against the finger: a finger moving left gives a
                    // positive mX - e.X, so the view moves right.
                    mapCX += (mX - e.X);
                    mapCY += (mY - e.Y);
                    MapHandler(false);
                    ShowPosition();
                }
                if(BmpFlag)
                {
                    if(ltfBmp == null || ltfBmp == "") return;

                    // mX/mY briefly hold the proposed view centre in Bmp. Each axis moves only
                    // while half the control still fits inside Bmp; afterwards mX/mY are reset to
                    // the finger position.
                    mX = bmpCX + (mX - e.X);
                    mY = bmpCY + (mY - e.Y);

                    if(mX < bmpCX && mX >= Width/2) bmpCX = mX;
                    if(mX > bmpCX && mX < Bmp.Width - Width/2) bmpCX = mX;
                    if(mY < bmpCY && mY >= Height/2) bmpCY = mY;
                    if(mY > bmpCY && mY < Bmp.Height - Height/2) bmpCY = mY;

                    ShowTrackBmp();
                }
                mX = e.X;
                mY = e.Y;
            }
        }
        #endregion

        #region Map Actions
        private void Switch2x()
        {
            // Only the 2x flag changes; the map and its bounds stay the same.
            Z2xFlag = !(Z2xFlag);
            ShowPosition();
        }

        /// <summary>
        /// Copies the chosen zoom level into the tile fields. tileNumX/tileNumY still belong to the
        /// previous level until CalcTiledMap runs.
        /// </summary>
        private void LoadZoomDataToMap(int zdIndex)
        {
            tileZoom = ((ZoomData)zlData[zdIndex]).Z;
            tile1OSMX = ((ZoomData)zlData[zdIndex]).TileX;
            tile1OSMY = ((ZoomData)zlData[zdIndex]).TileY;
            tileWidth = ((ZoomData)zlData[zdIndex]).TileW;
            tileHeight = ((ZoomData)zlData[zdIndex]).TileH;
        }

        private void ChangeZoomLevel(bool ZoomIN)
        {
            // Image maps have just two levels, normal and 2x.
            if(!TileFlag)
            {
                if(!ZoomIN) { if(Z2xFlag) Switch2x(); else return; }
                else { if(!Z2xFlag) Switch2x(); }
            }
            else
            {
                // On tile maps, zooming out first leaves 2x and then steps to a lower level.
                // Zooming in past the last level switches 2x on.
                if(!ZoomIN)
                {
                    if(Z2xFlag) { Switch2x(); return; }
                    if(zIndex > 0) zIndex--; else return;
                }
                else
                {
                    if(zIndex >= zlData.Count-1) { if(!Z2xFlag) Switch2x(); return; }
                    else zIndex++;
                }
                Hourglass();

                // The centre is read before the zoom data changes, because MapPointToCoords uses
                // the old level's bounds.
                PointD center;
                if(CntFlag) { center.X = Lon; center.Y = Lat; }
                else center = Mtd.MapPointToCoords(Map.Size, mapW, mapN, mapE, mapS, mapCX, mapCY, wgsFlag);

                LoadZoomDataToMap(zIndex);
                CalcTiledMap(center.X, center.Y);
                sprFlag = (tileZoom > 12);
                // Drawings on the old level's tiles go away with the Recycle folder; the track is
                // redrawn from its file at the new level.
                ClearMap();
                if(ltf == null || ltf == "")
                {
                    RedrawPOIs();
                    RefreshMap();
                    return;
                }
                // Buffered points are written first so that LoadTrackToMap reads them from the
                // file.
                if(RecFlag) SaveTrackStep();
                LoadTrackToMap(ltf);
            }
        }

        /// <summary>
        /// Fits the mosaic around a centre at the current zoom. tileNumX/tileNumY become the tile
        /// holding the centre, relative to the first tile, and the bounds span tiles -2 to +3, five
        /// tiles in all. A centre tile of 107.6 with a first tile of 100 gives tileNumX 7 and a
        /// west edge at tile 105.
        /// </summary>
        private void CalcTiledMap(double cLon, double cLat)
        {
            PointD c = Mtd.CoordsToTileXY(cLon, cLat, tileZoom);
            tileNumX = (int)(c.X - tile1OSMX);
            tileNumY = (int)(c.Y - tile1OSMY);

            c = Mtd.TileXYToCoords(tileNumX+tile1OSMX-2, tileNumY+tile1OSMY-2, tileZoom);
            mapW = c.X;
            mapN = c.Y;
            c = Mtd.TileXYToCoords(tileNumX+tile1OSMX+3, tileNumY+tile1OSMY+3, tileZoom);
            mapE = c.X;
            mapS = c.Y;

            // mapP is always recomputed. The view centre is placed on the fix when following, or
            // on the requested centre otherwise.
            mapP = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, Lon, Lat, wgsFlag);
            if(CntFlag)
            {
                mapCX = mapP.X;
                mapCY = mapP.Y;
            }
            else
            {
                Point p = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, cLon, cLat, wgsFlag);
                mapCX = p.X;
                mapCY = p.Y;
            }
        }

        private void CenterPosition()
        {
            // In area mode the view stays where the user placed it.
            if(areaFlag) return;

            CntFlag = true;
            MapHandler(true);
            ShowPosition();
        }

        /// <summary>
        /// Enters or leaves area selection. While it is on, fixes are ignored, the view stops
        /// following and any earlier selection is dropped. The call is ignored while recording.
        /// </summary>
        public void EnableDArea(bool enable)
        {
            if(RecFlag) return;
            if(enable) ValidUpdate = false;
            EnableUpdate = !enable;
            CntFlag = !enable;
            areaFlag = enable;
            area.X1 = 999;
            mX = -1;
        }

        /// <summary>
        /// Opens GPSReader's new-map dialog. If an area is selected, it fills the west, north, east
        /// and south boxes, then leaves area mode.
        /// </summary>
        public void DownloadArea()
        {
            Hourglass();
            ((GPSReader)Parent).NewMap();
            if(area.X1 != 999)
            {
                ((GPSReader)Parent).NewOSMap.tbMapW.Text = area.X1.ToString();
                ((GPSReader)Parent).NewOSMap.tbMapN.Text = area.Y1.ToString();
                ((GPSReader)Parent).NewOSMap.tbMapE.Text = area.X2.ToString();
                ((GPSReader)Parent).NewOSMap.tbMapS.Text = area.Y2.ToString();
                ((GPSReader)Parent).NewOSMap.tbName.Focus();
            }
            EnableDArea(false);
        }

        /// <summary>
        /// Resets to the built-in world image spanning -180..180 and -90..90 and drops the track,
        /// POIs and zoom data. The position moves to the map centre (0,0) until a fix arrives.
        /// </summary>
        private void LoadDefaultMap()
        {
            Hourglass();
            mapName = "default";
            TileFlag = Z2xFlag = false;
            wgsFlag = CntFlag = true;
            EnableDArea(false);
            DeleteRecycle();
            ltf = null;
            buffer.Clear();
            buffer.Capacity = 0;
            POIbuf.Clear();
            POIbuf.Capacity = 0;
            zlData.Clear();
            zlData.Capacity = 0;
            if(Map != null) Map.Dispose();
            Map = (Bitmap)resources.GetObject("ImaWorld");
            mapW = -180; mapE = 180;
            mapN = 90; mapS = -90;
            Lat = (mapN + mapS) / 2;
            Lon = (mapW + mapE) / 2;
            MapHandler(false);
            ShowPosition();
        }

        /// <summary>
        /// Loads a map folder. "default" means the built-in world, and null means the
        /// alphabetically first subfolder of the app directory other than Recycle. The descriptor
        /// folder\foldername.txt holds an optional "//" line, a projection line, then west, north,
        /// east and south on one line each. After that comes either "auto" for a single image, or
        /// five lines per zoom level: zoom, first tile X, first tile Y, last tile X, last tile Y.
        /// </summary>
        public void LoadMap(string folder)
        {
            if(folder == "default") LoadDefaultMap();
            else
            {
                if(folder == null)
                {
                    folder = Mtd.getAppDir();
                    List<string> myList = new List<string>(Directory.GetDirectories(folder));
                    if(myList.Contains(folder+"\\Recycle")) myList.Remove(folder+"\\Recycle");
                    if(myList.Count == 0)
                    {
                        LoadDefaultMap();
                        return;
                    }
                    myList.Sort();
                    folder = myList[0];
                }

                // The last path segment names the descriptor: folder "A\B" gives "A\B\B.txt".
                string foldername = folder.Substring(folder.LastIndexOfAny(new char[] {'\\', '/'})+1);
                string mapfile = Path.Combine(folder, foldername) + ".txt";
                if(!File.Exists(mapfile))
                {
                    MessageBox.Show(mapfile + " Not found!", " Error");
                    return;
                }
                Hourglass();

                // Everything tied to the previous map is reset before parsing.
                mapName = Path.Combine(folder, foldername);
                TileFlag = Z2xFlag = false;
                wgsFlag = CntFlag = true;
                EnableDArea(false);
                DeleteRecycle();
                ltf = null;
                buffer.Clear();
                buffer.Capacity = 0;
                POIbuf.Clear();
                POIbuf.Capacity = 0;
                zlData.Clear();
                zlData.Capacity = 0;
                zIndex = 0;

                StreamReader sr = new StreamReader(mapfile);
                string SRLine = sr.ReadLine();
                if(SRLine.StartsWith("//")) SRLine = sr.ReadLine();
                // "1" clears wgsFlag; any other value keeps it set.
                if(SRLine.Trim() == "1") wgsFlag = false;
                mapW = Convert.ToDouble(sr.ReadLine().Trim());
                mapN = Convert.ToDouble(sr.ReadLine().Trim());
                mapE = Convert.ToDouble(sr.ReadLine().Trim());
                mapS = Convert.ToDouble(sr.ReadLine().Trim());
                // The position starts at the map centre until a fix arrives.
                Lat = (mapN + mapS) / 2;
                Lon = (mapW + mapE) / 2;
                SRLine = sr.ReadLine();
                if(SRLine != "auto")
                {
                    ZoomData zd = new ZoomData();
                    while(SRLine != null)
                    {
                        zd.Z = Convert.ToInt32(SRLine.Trim());
                        zd.TileX = Convert.ToInt32(sr.ReadLine());
                        zd.TileY = Convert.ToInt32(sr.ReadLine());
                        // Inclusive counts: last minus first plus one.
                        zd.TileW = Convert.ToInt32(sr.ReadLine()) - zd.TileX + 1;
                        zd.TileH = Convert.ToInt32(sr.ReadLine()) - zd.TileY + 1;
                        zlData.Add(zd);
                        SRLine = sr.ReadLine();
                    }
                    LoadZoomDataToMap(0);
                    TileFlag = true;
                    wgsFlag = true;
                }
                sr.Close();

                if(!TileFlag)
                {
                    // Looks for the image as .png, .bmp and .jpg in that order; if none exists,
                    // the default map loads.
                    if     (File.Exists(mapName + ".png")) mapName += ".png";
                    else if(File.Exists(mapName + ".bmp")) mapName += ".bmp";
                    else if(File.Exists(mapName + ".jpg")) mapName += ".jpg";
                    else { LoadDefaultMap(); return; }
                    if(Map != null) Map.Dispose();
                    // An image that cannot be loaded falls back to the default map and shows a
                    // size message.
                    try { Map = new Bitmap(mapName); }
                    catch { LoadDefaultMap(); MessageBox.Show("Size too big.", " Loading failed"); return; }
                    sprFlag = ((mapN-mapS < 0.2) && (mapE-mapW < 0.2));
                }
                else
                {
                    if(Map != null) Map.Dispose();
                    // Tile mode uses a fixed 5x5 mosaic of 256-pixel tiles, 1280 pixels per side.
                    Map = new Bitmap(1280, 1280);
                    // 999 makes the first MapHandler call see a changed centre tile, so it draws
                    // the mosaic.
                    tileNumX = tileNumY = 999;
                    sprFlag = tileZoom > 12;
                }
                MapHandler(false);
                ShowPosition();
            }
        }

        /// <summary>
        /// Creates the track folder if needed and returns the path picked in Mtd.openDialog.
        /// </summary>
        public string LoadTrackToMapDialog()
        {
            if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Mtd.openDialog(dir, "LiteTrack Track File (ltf)|*.ltf");
        }

        /// <summary>
        /// Draws a .ltf track onto the map: four header lines, then one "latitude longitude
        /// heading" line per point. A point outside the map stops the drawing, clears the map and
        /// leaves no track loaded; otherwise ltf becomes this file. POIs are redrawn afterwards
        /// because ClearMap removed them.
        /// </summary>
        public void LoadTrackToMap(string trackfile)
        {
            if(trackfile == "" || trackfile == null) return;
            Hourglass();
            ClearMap();
            // -999 makes sure the first point gets an arrow.
            sprP.X = sprP.Y = -999;
            int index = 0;
            Pen pen = new Pen(Color.Red, 3);
            Graphics g = null;
            Point p = new Point();

            StreamReader sr = new StreamReader(trackfile);
            start = sr.ReadLine();
            // start keeps the first header line's text after "GMT" and one more character.
            start = start.Substring(start.IndexOf("GMT")+4);
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            string SRLine = sr.ReadLine();

            if(!TileFlag)
            {
                g = Graphics.FromImage(Map);
                for(;SRLine != null; SRLine = sr.ReadLine())
                {
                    // Latitude is before the first space, longitude between the first and last
                    // spaces, and heading after the last space.
                    int i1 = SRLine.IndexOf(' ');
                    int i2 = SRLine.LastIndexOf(' ');
                    double lat = Convert.ToDouble(SRLine.Substring(0, i1));
                    double lon = Convert.ToDouble(SRLine.Substring(i1+1, i2-i1-1));
                    if(lat < mapS || lat > mapN || lon < mapW || lon > mapE)
                    {
                        index = -1;
                        break;
                    }
                    p = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, lon, lat, wgsFlag);
                    if(!sprFlag) g.FillEllipse(brush, p.X, p.Y, 4, 4);
                    else
                    {
                        if(!(p.X <= sprP.X+9 && p.X >= sprP.X-9 && p.Y <= sprP.Y+9 && p.Y >= sprP.Y-9))
                        {
                            Sprite(p.X, p.Y, Convert.ToDouble(SRLine.Substring(i2+1)), g);
                            sprP = p;
                        }
                    }
                    index++;
                }
            }
            else
            {
                // In tile mode the track is drawn into tile files instead of the mosaic.
                SetupRecycle();
                Bitmap b = null;
                string tilename = null;
                string ztile = tileZoom.ToString();
                Point tile = new Point(), prev_tile = new Point();
                PointD cp = Mtd.TileXYToCoords(tile1OSMX, tile1OSMY, tileZoom);
                // These local bounds span every tile of the zoom level, not just the mosaic, so a
                // track is accepted anywhere on the tile set.
                double mapW = cp.X, mapN = cp.Y;
                cp = Mtd.TileXYToCoords(tile1OSMX+tileWidth, tile1OSMY+tileHeight, tileZoom);
                double mapE = cp.X, mapS = cp.Y;
                for(;SRLine != null; SRLine = sr.ReadLine())
                {
                    int i1 = SRLine.IndexOf(' ');
                    int i2 = SRLine.LastIndexOf(' ');
                    double lat = Convert.ToDouble(SRLine.Substring(0, i1));
                    double lon = Convert.ToDouble(SRLine.Substring(i1+1, i2-i1-1));
                    if(lat < mapS || lat > mapN || lon < mapW || lon > mapE)
                    {
                        index = -1;
                        break;
                    }
                    cp = Mtd.CoordsToTileXY(lon, lat, tileZoom);
                    tile.X = (int)(cp.X)-tile1OSMX;
                    tile.Y = (int)(cp.Y)-tile1OSMY;
                    // The fractional part of the tile coordinate times 256 is the pixel inside the
                    // tile; 107.25 gives pixel 64 of tile 107.
                    p.X = (int)(256*(cp.X-(int)(cp.X)));
                    p.Y = (int)(256*(cp.Y-(int)(cp.Y)));
                    // A tile is opened only when the track enters a different one. The previous
                    // tile is saved to Recycle first, and an already recycled copy is preferred so
                    // earlier drawings are kept.
                    if(tile != prev_tile || tilename == null)
                    {
                        if(tilename != null)
                        {
                            b.Save(recycleName + tilename, ImageFormat.Png);
                            b.Dispose();
                            g.Dispose();
                        }
                        tilename = ('_'+ztile+'_'+tile.Y.ToString()+'_'+tile.X.ToString()+".png");
                        if(File.Exists(recycleName + tilename)) b = new Bitmap(recycleName + tilename);
                        else                                    b = new Bitmap(mapName + tilename);
                        g = Graphics.FromImage(b);
                    }
                    if(!sprFlag) g.FillEllipse(brush, p.X, p.Y, 4, 4);
                    else
                    {
                        if(!(p.X <= sprP.X+9 && p.X >= sprP.X-9 && p.Y <= sprP.Y+9 && p.Y >= sprP.Y-9))
                        {
                            Sprite(p.X, p.Y, Convert.ToDouble(SRLine.Substring(i2+1)), g);
                            sprP = p;
                        }
                    }
                    index++;
                    prev_tile = tile;
                }
                // The last open tile is saved as well.
                if(b != null) { b.Save(recycleName + tilename, ImageFormat.Png); b.Dispose(); }
            }
            sr.Close();
            pen.Dispose();
            if(g != null) g.Dispose();
            // On failure the map is cleared, which also deletes the tiles recycled so far.
            if(index == -1)
            {
                ltf = null;
                start = "";
                ClearMap();
                MessageBox.Show("The track or part of the track you attempt to load\nis out of map's bounds", " Cannot load");
            }
            else ltf = trackfile;
            // RefreshMap rebuilds the mosaic from the recycled tiles, so the drawn track shows.
            RedrawPOIs();
            RefreshMap();
        }

        public string LoadPOIsToMapDialog()
        {
            if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Mtd.openDialog(dir, "LiteTrack POI File (lpf)|*.lpf");
        }

        /// <summary>
        /// Reads a .lpf file with one POI per line, as longitude latitude "picture" "text". It
        /// draws the POIs inside the map (the whole tile set in tile mode) and reports how many
        /// were drawn.
        /// </summary>
        public void LoadPOIsToMap(string poifile)
        {
            if(poifile == "" || poifile == null) return;
            Hourglass();
            if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            int index = 0;
            double X, Y;
            POI p = new POI();
            double tileWest = mapW, tileNorth = mapN;
            double tileEast = mapE, tileSouth = mapS;
            if(TileFlag)
            {
                SetupRecycle();
                // While recording, the live track on the mosaic's centre tile is saved first,
                // because DrawSinglePOI edits tile files.
                if(RecFlag) RecycleCurrentTile();

                PointD pd = Mtd.TileXYToCoords(tile1OSMX, tile1OSMY, tileZoom);
                tileWest = pd.X;
                tileNorth = pd.Y;
                pd = Mtd.TileXYToCoords(tile1OSMX+tileWidth, tile1OSMY+tileHeight, tileZoom);
                tileEast = pd.X;
                tileSouth = pd.Y;
            }
            StreamReader sr = new StreamReader(poifile);
            string SRLine = sr.ReadLine();
            while(SRLine != null)
            {
                int i1 = SRLine.IndexOf(' ');
                X = Convert.ToDouble(SRLine.Substring(0, i1));
                SRLine = SRLine.Substring(i1+1);
                i1 = SRLine.IndexOf(' ');
                Y = Convert.ToDouble(SRLine.Substring(0, i1));
                if(Y >= tileSouth && Y <= tileNorth && X >= tileWest && X <= tileEast)
                {
                    p.X = X;
                    p.Y = Y;
                    // Skips the space and the opening quote. The later Substring(i1+3) skips
                    // closing quote, space and opening quote, so `"pic" "hi"` yields pic and hi.
                    SRLine = SRLine.Substring(i1+2);
                    i1 = SRLine.IndexOf('"');
                    p.Pict = SRLine.Substring(0, i1);
                    SRLine = SRLine.Substring(i1+3);
                    i1 = SRLine.IndexOf('"');
                    p.Text = SRLine.Substring(0, i1);
                    LoadSinglePOI(p);
                    index++;
                }
                SRLine = sr.ReadLine();
            }
            sr.Close();
            RefreshMap();
            MessageBox.Show(index.ToString() + " POI loaded to map in use.");
        }

        /// <summary>
        /// A POI without text is neither drawn nor stored.
        /// </summary>
        private void LoadSinglePOI(POI cp)
        {
            if(cp.Text == null) return;

            DrawSinglePOI(cp);
            POIbuf.Add(cp);
        }

        /// <summary>
        /// Draws a new POI, appends it in .lpf format to the file named by its Tag, then redisplays
        /// the map.
        /// </summary>
        public void LoadAndSaveSinglePOI(POI cp)
        {
            if(TileFlag) SetupRecycle();
            if(RecFlag) { if(TileFlag) RecycleCurrentTile(); }
            if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            LoadSinglePOI(cp);
            StreamWriter sw = new StreamWriter(cp.Tag, true);
            sw.WriteLine(cp.X.ToString()+" "+cp.Y.ToString()+" \""+cp.Pict+"\" \""+cp.Text+"\"");
            sw.Close();
            RefreshMap();
        }

        /// <summary>
        /// Draws every stored POI again, for example after the map or the Recycle folder was
        /// cleared.
        /// </summary>
        private void RedrawPOIs()
        {
            int s = POIbuf.Count;
            if(s == 0) return;
            if(TileFlag) SetupRecycle();
            for(int i = 0; i < s; i++)
            {
                POI p = ((POI)POIbuf[i]);
                DrawSinglePOI(p);
            }
        }

        /// <summary>
        /// On image maps the flag is drawn onto Map. On tile maps it is drawn into the tile file
        /// holding the POI and saved to Recycle, and it appears once the mosaic is rebuilt.
        /// </summary>
        private void DrawSinglePOI(POI cp)
        {
            Graphics g;
            Point p = new Point();
            if(!TileFlag)
            {
                p = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, cp.X, cp.Y, wgsFlag);
                g = Graphics.FromImage(Map);
                DrawPOIFlag(g, p.X-14, p.Y-15);
                g.Dispose();
            }
            else
            {
                // The tile index is relative to the first tile, and the fraction times 256 gives
                // the pixel inside it.
                PointD pd = Mtd.CoordsToTileXY(cp.X, cp.Y, tileZoom);
                Point tile = new Point((int)pd.X-tile1OSMX, (int)pd.Y-tile1OSMY);
                string filename;
                Bitmap b;
                filename = '_'+tileZoom.ToString()+'_'+tile.Y.ToString()+'_'+tile.X.ToString()+".png";
                // If neither a recycled nor an original tile exists, the POI is not drawn.
                if(File.Exists(recycleName + filename)) b = new Bitmap(recycleName + filename);
                else if(File.Exists(mapName + filename)) b = new Bitmap(mapName + filename);
                else return;
                p.X = (int)(256*(pd.X-(int)(pd.X)));
                p.Y = (int)(256*(pd.Y-(int)(pd.Y)));
                g = Graphics.FromImage(b);
                DrawPOIFlag(g, p.X-14, p.Y-15);
                b.Save(recycleName + filename, ImageFormat.Png);
                g.Dispose();
                b.Dispose();
                // A flag within 14 pixels of the left or right edge, or 15 of the top or bottom,
                // spills into a neighbouring tile and is drawn there again with its position moved
                // by 255. Only the first edge matched, checked in the order left, right, top,
                // bottom, gets this second copy.
                if(p.X < 14)        { tile.X -= 1; p.X += 255; }
                else if(p.X > 241)  { tile.X += 1; p.X -= 255; }
                else if(p.Y < 15)   { tile.Y -= 1; p.Y += 255; }
                else if(p.Y > 240)  { tile.Y += 1; p.Y -= 255; }
                else return;
                filename = '_'+tileZoom.ToString()+'_'+tile.Y.ToString()+'_'+tile.X.ToString()+".png";
                if(File.Exists(recycleName + filename)) b = new Bitmap(recycleName + filename);
                else if(File.Exists(mapName + filename)) b = new Bitmap(mapName + filename);
                else return;
                g = Graphics.FromImage(b);
                DrawPOIFlag(g, p.X-14, p.Y-15);
                b.Save(recycleName + filename, ImageFormat.Png);
                g.Dispose();
                b.Dispose();
            }
        }

        /// <summary>
        /// Draws a flag whose top-left corner is at (x, y), about 28 wide and 30 tall: a black pole
        /// rising to the corner and a red pennant outlined in black.
        /// </summary>
        private void DrawPOIFlag(Graphics g, int x, int y)
        {
            Pen pen = new Pen(Color.Black, 4);
            g.DrawLine(pen, x+8, y+30, x, y);
            g.FillPolygon(brush, new Point[]{new Point(x+4, y+15), new Point(x+15, y+15), new Point(x+15, y+17),
                     new Point(x+28, y+17), new Point(x+28, y+2), new Point(x+15, y+2), new Point(x+15, y), new Point(x, y)});
            g.DrawPolygon(pen,   new Point[]{new Point(x+4, y+15), new Point(x+15, y+15), new Point(x+15, y+17),
                     new Point(x+28, y+17), new Point(x+28, y+2), new Point(x+15, y+2), new Point(x+15, y), new Point(x, y)});
            pen.Dispose();
        }

        /// <summary>
        /// The parent dialog gets the current fix, or 999 for both values when there is no valid
        /// fix.
        /// </summary>
        private void CallNewPOIDialog()
        {
            if(ValidUpdate) ((GPSReader)Parent).NewPOIPic(Lon, Lat);
            else            ((GPSReader)Parent).NewPOIPic(999, 999);
        }

        private void CallPOIDialog(POI cp)
        {
            ((GPSReader)Parent).ShowPOIPic(cp);
        }
        #endregion

        #region Loading & Handling
        /// <summary>
        /// In tile mode the mosaic around tileNumX/tileNumY is rebuilt from the tile files, picking
        /// up recycled drawings, before the view is shown.
        /// </summary>
        private void RefreshMap()
        {
            if(TileFlag)
            {
                Graphics g = Graphics.FromImage(Map);
                DrawTileArea(tileNumX, tileNumY, g);
                g.Dispose();
            }
            ShowPosition();
        }

        /// <summary>
        /// Removes drawings by deleting the Recycle folder. Image maps are also reloaded from disk
        /// or the resource; in tile mode Map stays as it is until the mosaic is redrawn.
        /// </summary>
        private void ClearMap()
        {
            DeleteRecycle();
            if(TileFlag) return;
            if(Map != null)       Map.Dispose();
            if(mapName != "default") Map = new Bitmap(mapName);
            else                     Map = (Bitmap)resources.GetObject("ImaWorld");
        }

        /// <summary>
        /// Last path segment of mapName, without its extension in image mode: "A\B\B.png" gives
        /// "B".
        /// </summary>
        public string GetMapID()
        {
            string mid;
            if(mapName == null) return null;
            if(mapName == "default") return "default";
            mid = mapName.Substring(mapName.LastIndexOfAny(new char[] {'\\', '/'})+1);
            if(!TileFlag) mid = mid.Substring(0, mid.LastIndexOf('.'));
            return mid;
        }

        /// <summary>
        /// mapName without its last segment, which is the map's folder.
        /// </summary>
        public string GetCurrentMapFolder()
        {
            if(mapName == null) return null;
            if(mapName == "default") return "default";
            return mapName.Substring(0, mapName.LastIndexOfAny(new char[] {'\\', '/'}));
        }

        /// <summary>
        /// Creates Recycle in the app directory and points recycleName at it plus the map id. If
        /// the folder already exists, both are left as they are.
        /// </summary>
        private void SetupRecycle()
        {
            string recycleFolder = Path.Combine(Mtd.getAppDir(), "Recycle");
            if(Directory.Exists(recycleFolder)) return;
            Directory.CreateDirectory(recycleFolder);
            recycleName = Path.Combine(recycleFolder, GetMapID());
        }

        /// <summary>
        /// Deletes the Recycle folder with every recycled tile and clears recycleName.
        /// </summary>
        public void DeleteRecycle()
        {
            string recycleFolder = Path.Combine(Mtd.getAppDir(), "Recycle");
            if(Directory.Exists(recycleFolder)) Directory.Delete(recycleFolder, true);
            recycleName = null;
        }

        /// <summary>
        /// Copies the mosaic's centre tile (pixels 512 to 767) into Recycle under its tile name, so
        /// dots drawn live on Map survive the next mosaic rebuild. Write errors are ignored.
        /// </summary>
        private void RecycleCurrentTile()
        {
            string tilename = recycleName + '_'+tileZoom.ToString()+'_'+tileNumY.ToString()+'_'+tileNumX.ToString()+".png";
            Bitmap b = new Bitmap(256, 256);
            Graphics g = Graphics.FromImage(b);
            g.DrawImage(Map, 0, 0, new Rectangle(512, 512, 256, 256), GraphicsUnit.Pixel);
            try { b.Save(tilename, ImageFormat.Png); }
            catch { }
            g.Dispose();
            b.Dispose();
        }

        /// <summary>
        /// Draws one tile at (mapX, mapY), preferring its Recycle copy. A tile with no file leaves
        /// that area untouched.
        /// </summary>
        private void DrawTile(int tileNumX, int tileNumY, Graphics mapG, int mapX, int mapY)
        {
            string tilename = '_' + tileZoom.ToString() + '_' + tileNumY.ToString() + '_' + tileNumX.ToString() + ".png";
            if(File.Exists(recycleName + tilename)) tilename = recycleName + tilename;
            else if(File.Exists(mapName + tilename)) tilename = mapName + tilename;
            else return;
            Bitmap b = new Bitmap(tilename);
            mapG.DrawImage(b, mapX, mapY);
            b.Dispose();
        }

        /// <summary>
        /// Clears Map to white and draws the 5x5 tiles around the centre: tile tileNumX-2 lands at
        /// pixel 0 and the centre tile at 512. Indexes below 0 or past the tile count stay white.
        /// </summary>
        private void DrawTileArea(int tileNumX, int tileNumY, Graphics mapG)
        {
            mapG.Clear(Color.White);
            for(int y = tileNumY-2; y <= tileNumY+2 && y < tileHeight; y++)
                if(y >= 0)
                    for(int x = tileNumX-2; x <= tileNumX+2 && x < tileWidth; x++)
                        if(x >= 0) DrawTile(x, y, mapG, (x+2-tileNumX)*256, (y+2-tileNumY)*256);
        }

        /// <summary>
        /// Keeps mapP, the view centre, the mosaic and the bounds consistent with the fix. The
        /// hourglass argument decides whether a busy sign shows before a mosaic redraw.
        /// </summary>
        private void MapHandler(bool hourglass)
        {
            if(!TileFlag)
            {
                // Image maps have fixed bounds, so only the pixels change; the view follows only
                // with CntFlag.
                mapP = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, Lon, Lat, wgsFlag);
                if(CntFlag)
                {
                    mapCX = mapP.X;
                    mapCY = mapP.Y;
                }
            }
            else
            {
                if(CntFlag)
                {
                    // The fix as fractional tile coordinates relative to the first tile.
                    PointD centerTile = Mtd.CoordsToTileXY(Lon, Lat, tileZoom);
                    centerTile.X = centerTile.X-tile1OSMX;
                    centerTile.Y = centerTile.Y-tile1OSMY;
                    // The mosaic is redrawn only when the fix enters another tile. While
                    // recording, the old centre tile is saved to Recycle first so its live dots
                    // are kept.
                    if((int)centerTile.X != tileNumX || (int)centerTile.Y != tileNumY)
                    {
                        if(hourglass) Hourglass();
                        if(RecFlag) RecycleCurrentTile();
                        tileNumX = (int)centerTile.X;
                        tileNumY = (int)centerTile.Y;
                        Graphics g = Graphics.FromImage(Map);
                        DrawTileArea(tileNumX, tileNumY, g);
                        g.Dispose();
                    }
                    // The centre tile starts at pixel 512, so a fraction of 0.25 puts the fix and
                    // view at 576.
                    mapCX=mapP.X=(int)(512+256*(centerTile.X-(int)(centerTile.X)));
                    mapCY=mapP.Y=(int)(512+256*(centerTile.Y-(int)(centerTile.Y)));
                }
                else
                {
                    // While panning, once the view centre comes within half a clip of a mosaic
                    // edge and another tile column or row exists beyond it, the mosaic shifts by
                    // one tile and the new strip is drawn. Only one shift happens per call.
                    mapP = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, Lon, Lat, wgsFlag);
                    int w = Clip.Width/2, h = Clip.Height/2;

                    if(mapCX < w && tileNumX-3 >= 0)//sposta mappa a dx
                    {
                        Graphics g = Graphics.FromImage(Map);
                        // Copies the left 1024 columns one tile to the right and whitens column 0
                        // for tiles tileNumX-3. The view centre moves 256 with them, so the same
                        // place stays on screen.
                        g.DrawImage(Map, 256, 0, new Rectangle(0, 0, 1024, 1280), GraphicsUnit.Pixel);
                        g.FillRectangle(new SolidBrush(Color.White), 0, 0, 256, Map.Height);
                        for(int y = tileNumY-2; y < tileNumY+3; y++)
                            if(y >= 0)
                                DrawTile(tileNumX-3, y, g, 0, (y+2-tileNumY)*256);
                        g.Dispose();
                        tileNumX--;
                        mapCX+=256;
                    }
                    else if(mapCX > 1280-w && tileNumX+3 < tileWidth)//sposta mappa a sx
                    {
                        Graphics g = Graphics.FromImage(Map);
                        g.DrawImage(Map, 0, 0, new Rectangle(256, 0, 1024, 1280), GraphicsUnit.Pixel);
                        g.FillRectangle(new SolidBrush(Color.White), 1024, 0, 256, 1280);
                        for(int y = tileNumY-2; y < tileNumY+3; y++)
                            if(y >= 0)
                                DrawTile(tileNumX+3, y, g, 1024, (y+2-tileNumY)*256);
                        g.Dispose();
                        tileNumX++;
                        mapCX-=256;
                    }
                    else if(mapCY < h && tileNumY-3 >= 0)//sposta mappa in basso
                    {
                        Graphics g = Graphics.FromImage(Map);
                        g.DrawImage(Map, 0, 256, new Rectangle(0, 0, 1280, 1024), GraphicsUnit.Pixel);
                        g.FillRectangle(new SolidBrush(Color.White), 0, 0, Map.Width, 256);
                        for(int x = tileNumX-2; x < tileNumX+3; x++)
                            if(x >= 0)
                                DrawTile(x, tileNumY-3, g, (x+2-tileNumX)*256, 0);
                        g.Dispose();
                        tileNumY--;
                        mapCY+=256;
                    }
                    else if(mapCY > 1280-h && tileNumY+3 < tileHeight)//sposta mappa in alto
                    {
                        Graphics g = Graphics.FromImage(Map);
                        g.DrawImage(Map, 0, 0, new Rectangle(0, 256, 1280, 1024), GraphicsUnit.Pixel);
                        g.FillRectangle(new SolidBrush(Color.White), 0, 1024, 1280, 256);
                        for(int x = tileNumX-2; x < tileNumX+3; x++)
                            if(x >= 0)
                                DrawTile(x, tileNumY+3, g, (x+2-tileNumX)*256, 1024);
                        g.Dispose();
                        tileNumY++;
                        mapCY-=256;
                    }
                    else return;
                }
                // Bounds are recomputed only after a shift or while following. The earlier return
                // leaves them unchanged when nothing moved.
                PointD pd = Mtd.TileXYToCoords(tileNumX+tile1OSMX-2, tileNumY+tile1OSMY-2, tileZoom);
                mapW = pd.X;
                mapN = pd.Y;
                pd = Mtd.TileXYToCoords(tileNumX+tile1OSMX+3, tileNumY+tile1OSMY+3, tileZoom);
                mapE = pd.X;
                mapS = pd.Y;
            }
        }
        #endregion

        #region Position handling
        /// <summary>
        /// Takes a GPS record as strings: [0] latitude ("999" when there is no fix), [1] longitude,
        /// [3] heading. With a fix, the map and (while recording) the track advance; the active
        /// view is redrawn in either case.
        /// </summary>
        public void Update(string[] SatData)
        {
            if(!EnableUpdate) return;
            double Satlat = Convert.ToDouble(SatData[0]);
            if(Satlat == 999) ValidUpdate = false;
            else
            {
                ValidUpdate = true;
                // The previous position is kept for KeepTracking's movement threshold.
                oldLat = Lat;
                oldLon = Lon;
                Lat = Satlat;
                Lon = Convert.ToDouble(SatData[1]);
                Head = Convert.ToDouble(SatData[3]);
                AllData = SatData;
                MapHandler(true);
                if(RecFlag) KeepTracking();
            }
            if(NaviFlag) ShowPosition();
            else if(InfoFlag) ShowGpsInfo();
            else if(BmpFlag) ShowTrackBmp();
        }

        /// <summary>
        /// Switches to map view and composes it: the Map area around the view centre, the optional
        /// target marker, the buttons, the position marker and the gadget.
        /// </summary>
        public void ShowPosition()
        {
            // Clip is reallocated only when coming from another view; ResizeFix clears NaviFlag to
            // force this.
            if(!NaviFlag)
            {
                if(Clip != null) Clip.Dispose();
                Clip = new Bitmap(Width, Height);
            }
            NaviFlag = true;
            InfoFlag = BmpFlag = false;

            // Mtd.MapClipper copies the part of Map around mapCX/mapCY into Clip.
            Mtd.MapClipper(Map, Clip, mapCX, mapCY, Z2xFlag);
            if(MarkFlag) Mtd.ClipMarker(Image, mapCX, mapCY, mrkP.X, mrkP.Y, Z2xFlag);

            Graphics g = Graphics.FromImage(Clip);
            DrawMapControls(Clip.Width, Clip.Height, g);
            // The position marker is drawn only with a valid fix.
            if(ValidUpdate) Mtd.ClipMarker(Clip, mapCX, mapCY, mapP.X, mapP.Y, Z2xFlag);
            g.Dispose();
            // The parent's gadget is refreshed with every map redraw.
            CheckGadget();

            Image = Clip;
            Refresh();
        }

        /// <summary>
        /// Draws the map buttons where OnMouseDown tests for them: recentre top-left, zoom plus and
        /// minus bottom-left, new POI bottom-right. Area mode draws an instruction banner and an
        /// orange top-left disc instead.
        /// </summary>
        private void DrawMapControls(int w, int h, Graphics g)
        {
            Pen pen = new Pen(Color.Black, 3);
            if(!areaFlag)
            {
                g.DrawEllipse(pen, 10, 10, 80, 80);
                g.DrawEllipse(pen, w-90, h-100, 80, 80);
                g.DrawEllipse(pen, 10, h-100, 80, 80);
                brush.Color = Color.Black;
                g.DrawPolygon(pen, new Point[]{new Point(24, 57), new Point(47, 51), new Point(24, 45)});
                g.DrawPolygon(pen, new Point[]{new Point(41, 30), new Point(51, 47), new Point(61, 30)});
                g.DrawPolygon(pen, new Point[]{new Point(78, 45), new Point(55, 51), new Point(78, 57)});
                g.DrawPolygon(pen, new Point[]{new Point(61, 72), new Point(51, 55), new Point(41, 72)});
                g.DrawLine(pen, 51, h-100, 51, h-20);
                g.DrawPolygon(pen, new Point[]{new Point(20, h-63), new Point(28, h-63), new Point(28, h-71),
                                               new Point(36, h-71), new Point(36, h-63), new Point(44, h-63),
                                               new Point(44, h-55), new Point(36, h-55), new Point(36, h-47),
                                               new Point(28, h-47), new Point(28, h-55), new Point(20, h-55)});
                g.DrawRectangle(pen, 58, h-62, 22, 8);
                pen.Width = 4;

                g.DrawLine(pen, w-60, h-35, w-70, h-75);
                g.DrawPolygon(pen, new Point[]{new Point(w-65, h-55), new Point(w-50, h-55), new Point(w-50, h-52),
                                               new Point(w-30, h-52), new Point(w-30, h-72), new Point(w-50, h-72),
                                               new Point(w-50, h-75), new Point(w-70, h-75)});
            }
            else
            {
                brush.Color = Color.FromArgb(240, 240, 220);
                g.FillRectangle(brush, 70, 20, 336, 60);
                g.DrawEllipse(pen, 10, 10, 80, 80);
                pen.Width = 1;
                g.DrawRectangle(pen, 70, 20, 336, 60);
                brush.Color = Color.OrangeRed;
                g.FillEllipse(brush, 10, 10, 80, 80);
                g.DrawString("- Select target area (optional)\n- Tap OK to enter map wizard", font, brush, 106, 25);
                pen.Color = Color.White;
                pen.Width = 3;
                g.DrawRectangle(pen, 30, 35, 40, 30);
                pen.Width = 2;
                g.DrawLine(pen, 30, 60, 46, 35);
                g.DrawLine(pen, 41, 65, 61, 35);
                g.DrawLine(pen, 56, 65, 70, 42);
            }
                
            // While recording, a red "Rec" disc covers the top-left circle.
            if(RecFlag)
            {
                brush.Color = Color.OrangeRed;
                g.FillEllipse(brush, 10, 10, 80, 80);
                brush.Color = Color.White;
                Font rec = new Font("", 12, FontStyle.Regular);
                g.DrawString("Rec", rec, brush, 25, 30);
                rec.Dispose();
            }
            // Sets the shared brush back to red.
            brush.Color = Color.Red;

            pen.Dispose();
        }
        #endregion

        #region Tracking
        public void SwitchTracking()
        {
            if(!RecFlag) StartTracking();
            else         StopTracking();
        }

        /// <summary>
        /// Begins recording. It is refused while an area is being selected or without a fix. An
        /// existing track can be extended (Yes) or discarded (No). A new file name joins the
        /// folder, "Track-", the map id and the local time.
        /// </summary>
        public void StartTracking()
        {
            if(RecFlag) return;
            if(areaFlag)
            {
                MessageBox.Show("Cancel current selection before starting.", " Warning");
                return;
            }
            if(!ValidUpdate)
            {
                MessageBox.Show("Position Not detected.\nCannot Start tracking.", " Warning");
                return;
            }
            if(ltf != null && ltf != "")
            {
                DialogResult dr = MessageBox.Show("A track is already present, continue with that one?\nYES -> add data to existing track\nNO  -> clear map and start a new track", " Starting options", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if(dr == DialogResult.Cancel) return;
                if(dr == DialogResult.No)
                {
                    ClearMap();
                    RedrawPOIs();
                    RefreshMap();
                    ltf = null;
                }
            }
            if(ltf == null || ltf == "")
            {
                if(TileFlag) SetupRecycle();
                ltf = dir + '\\' + "Track-" + GetMapID() + Mtd.LocalTime(true) + ".ltf";
                start = Mtd.LocalTime(false);
            }
            ltfBmp = ltf;

            // Plot origin: the current position scaled to 10000 pixels per degree (latitude
            // 45.12345 gives 451234), drawn in the middle of a new white 480x480 bitmap.
            iniLat = (int)(Lat*(0.1/gap));
            iniLon = (int)(Lon*(0.1/gap));
            if(Bmp != null) Bmp.Dispose();
            Bmp = new Bitmap(bmpWidth, bmpHeight);
            bmpX = bmpSX = bmpCX = (bmpWidth  / 2);
            bmpY = bmpSY = bmpCY = (bmpHeight / 2);
            Graphics g = Graphics.FromImage(Bmp);
            g.Clear(Color.White);
            g.Dispose();

            // The first point goes into the buffer at once.
            buffer.Add(Lat);
            buffer.Add(Lon);
            buffer.Add(Head);
            CenterPosition();
            sprP = mapP;
            RecFlag = true;
            MessageBox.Show("TRIP BEGINNING TIME:\n" + Mtd.LocalTime(false), " Tracking Session Started");
        }

        /// <summary>
        /// Called from Update for each fix while recording.
        /// </summary>
        private void KeepTracking()
        {
            // Moves smaller than gap on both axes are dropped; 0.000005 degrees each way adds
            // nothing.
            if(Math.Abs(Lat - oldLat) < gap && Math.Abs(Lon - oldLon) < gap) return;
            
            buffer.Add(Lat);
            buffer.Add(Lon);
            buffer.Add(Head);

            // The live track is drawn into Map at the fix so the map view shows it. In tile mode
            // it lasts only on the mosaic until RecycleCurrentTile saves the centre tile.
            Graphics g = Graphics.FromImage(Map);
            if(!sprFlag) g.FillEllipse(brush, mapP.X, mapP.Y, 4, 4);
            else
            {
                if(!(mapP.X <= sprP.X+9 && mapP.X >= sprP.X-9 && mapP.Y <= sprP.Y+9 && mapP.Y >= sprP.Y-9))
                {
                    Sprite(mapP.X, mapP.Y, Head, g);
                    sprP = mapP;
                }
            }
            g.Dispose();

            // The buffer holds three entries a point, so 50 points are written at 150 entries.
            if(buffer.Count == autosave*3) SaveTrackStep();
            
            // Plot position relative to the origin: east increases x and north decreases y, so
            // 0.001 degree north moves the point 10 pixels up.
            int lat = (int)(Lat*(0.1/gap));
            int lon = (int)(Lon*(0.1/gap));
            bmpX = bmpSX + (lon - iniLon);
            bmpY = bmpSY - (lat - iniLat);
            // bmpHandler grows Bmp first, so the dot falls inside it.
            bmpHandler();
            g = Graphics.FromImage(Bmp);
            SolidBrush dot = new SolidBrush(Color.Black);
            g.FillEllipse(dot, bmpX-1, bmpY-1, 3, 3);
            dot.Dispose();
            g.Dispose();
        }

        /// <summary>
        /// Ends recording. RecFlag is cleared first, the remaining points are written, and in tile
        /// mode the centre tile is saved to Recycle.
        /// </summary>
        public void StopTracking()
        {
            if(!RecFlag) return;
            RecFlag = false;
            Hourglass();
            SaveTrackStep();
            if(TileFlag) RecycleCurrentTile();
            string mid = ltf.Substring(ltf.LastIndexOfAny(new char[] {'\\', '/'})+1);
            MessageBox.Show(mid.Substring(0, mid.LastIndexOf('.')) + "\nhas been successfully saved to file.\n\nLocation:\n" + dir, " Tracking Session Stopped");
        }

        /// <summary>
        /// Appends the buffered points to ltf. A new file first gets the four header lines that
        /// both loaders skip, and its "Trip end" line holds the time of this first write. The
        /// buffer is emptied afterwards.
        /// </summary>
        private void SaveTrackStep()
        {
            StreamWriter sw;
            if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            if(!File.Exists(ltf))
            {
                sw = new StreamWriter(ltf, true);
                sw.WriteLine("Trip start:  Local Time " + start);
                sw.WriteLine("Trip end:  Local Time " + Mtd.LocalTime(false));
                sw.WriteLine("Origin:  " + GetMapID());
                sw.WriteLine("Format:  Metadata + Lines [Latitude Longitude Heading]");
            }
            else sw = new StreamWriter(ltf, true);
            int bsize = buffer.Count;
            // Each triple becomes one "latitude longitude heading" line.
            for(int i = 0; i < bsize; i+=3)
                sw.WriteLine(buffer[i].ToString() + ' ' + buffer[i+1].ToString() + ' ' + buffer[i+2].ToString());
            sw.Close();
            buffer.Clear();
            buffer.Capacity = 0;
        }

        /// <summary>
        /// The gadget can be toggled only from map view; doing so also leaves area mode.
        /// </summary>
        public void SwitchGadget()
        {
            if(!NaviFlag) return;
            GadgFlag = !GadgFlag;
            if(areaFlag) EnableDArea(false);
            CheckGadget();
        }

        /// <summary>
        /// Updates the parent's gadget. Index 0 gets the compass heading (999 without a fix) and
        /// index 3 gets the track monitor image.
        /// </summary>
        private void CheckGadget()
        {
            if(!GadgFlag) return;
            // The gadget runs alongside the map view, so the other view flags are cleared.
            InfoFlag = BmpFlag = false;

            int gI = ((GPSReader)Parent).Gadget.iIndex;
            if(gI == 0)
            {
                if(ValidUpdate) ((GPSReader)Parent).Gadget.UpdateCompass(Head);
                else            ((GPSReader)Parent).Gadget.UpdateCompass(999);
            }
            else if(gI == 3) ((GPSReader)Parent).Gadget.UpdateMonitor(GetTrackMonitor());
        }

        /// <summary>
        /// Toggles between the data sheet and the map.
        /// </summary>
        public void SwitchGpsInfo()
        {
            if(InfoFlag) { InfoFlag = false; ShowPosition(); }
            else ShowGpsInfo();
        }

        /// <summary>
        /// On a control wider than 480, DOP, HDOP and VDOP share one line. On a narrower one they
        /// get separate lines and the third band is taller.
        /// </summary>
        private void ShowGpsInfo()
        {
            if(!InfoFlag)
            {
                if(Clip != null) Clip.Dispose();
                Clip = new Bitmap(Width, Height);
            }
            InfoFlag = true;
            NaviFlag = BmpFlag = false;
            if(areaFlag) EnableDArea(false);

            Graphics g = Graphics.FromImage(Clip);
            g.Clear(Color.FromArgb(255, 255, 225));
            Font flabel = new Font("", 13, FontStyle.Italic);
            brush.Color = Color.DarkBlue;
            int w = Width;

            brush.Color = Color.FromArgb(255, 225, 225);
            g.FillRectangle(brush, 10, 12, w-20, 84);
            brush.Color = Color.FromArgb(200, 255, 225);
            g.FillRectangle(brush, 10, 100, w-20, 120);
            if(w > 480)
            {
                brush.Color = Color.FromArgb(225, 225, 255);
                g.FillRectangle(brush, 10, 224, w-20, 42);
                brush.Color = Color.FromArgb(200, 225, 255);
                g.FillRectangle(brush, 10, 270, w-20, 84);
            }
            else
            {
                brush.Color = Color.FromArgb(225, 225, 255);
                g.FillRectangle(brush, 10, 224, w-20, 122);
                brush.Color = Color.FromArgb(200, 225, 255);
                g.FillRectangle(brush, 10, 350, w-20, 84);
            }

            brush.Color = Color.DarkBlue;
            string hv;
            if(w > 480) hv = "";
            else        hv = "\nHDOP\nVDOP";
            g.DrawString("Latitude\nLongitude\nAltitude\nHeading\nSpeed\nDOP"+hv+"\nSatellites\nGMT", flabel, brush, 20, 10);

            flabel.Dispose();
            flabel = new Font("", 13, FontStyle.Bold | FontStyle.Italic);
            brush.Color = Color.Black;
            // Value lines follow the labels: AllData 2 altitude, 3 heading, 4 speed, 5 to 7 the
            // DOP values, 8 satellites, and 9 the time with its first nine characters dropped.
            if(ValidUpdate)
            {
                if(w > 480) hv = "  " + AllData[6] + "  ";
                else        hv = "\n" + AllData[6] + "\n";
                g.DrawString(CustomGPS.GPSRead.DegreesMinSec(Lat) + '\n' +
                             CustomGPS.GPSRead.DegreesMinSec(Lon) + '\n' +
                             AllData[2] + " mts\n" +
                             AllData[3] + "°\n" +
                             AllData[4] + " kts\n" +
                             AllData[5] +  hv +
                             AllData[7] +  '\n' +
                             AllData[8] +  '\n' +
                             AllData[9].Substring(9), flabel, brush, w/2 - 10, 10);
            }
            else
            {
                if(w > 480) hv = "";
                else        hv = "\n--\n--";
                g.DrawString("--\n--\n--\n--\n--\n--" + hv + "\n--\n--", flabel, brush, w/2 - 10, 10);
            }

            g.Dispose();
            flabel.Dispose();
            brush.Color = Color.Red;
            Image = Clip;
        }
        #endregion

        #region Flags
        /// <summary>
        /// The marker pixel is computed from the bounds at the time of the call.
        /// </summary>
        private void SetMarkPoint(double TargetLatitude, double TargetLongitude)
        {
            MarkFlag = true;
            mrkP = Mtd.CoordsToMapPoint(Map.Size, mapW, mapN, mapE, mapS, TargetLongitude, TargetLatitude, wgsFlag);
            if(NaviFlag) ShowPosition();
        }

        private void RemoveMarkPoint()
        {
            MarkFlag = false;
            if(NaviFlag) ShowPosition();
        }

        /// <summary>
        /// Paints an hourglass over the centre of Clip and refreshes at once, so it shows before
        /// the caller's slow work. Nothing is drawn before a view has been shown.
        /// </summary>
        private void Hourglass()
        {
            if(Image == null) return;
            Graphics g = Graphics.FromImage(Clip);
            int cX = Width/2, cY = Height/2;
            SolidBrush b = new SolidBrush(Color.White);
            Pen pen = new Pen(Color.Black, 4);
            g.FillPolygon(b,
                            new Point[]{new Point(cX-28, cY+44), new Point(cX+28, cY+44), new Point(cX+28, cY+13),
                                        new Point(cX+9,  cY+3),  new Point(cX+9,  cY-3),  new Point(cX+28, cY-13),
                                        new Point(cX+28, cY-44), new Point(cX-28, cY-44), new Point(cX-28, cY-13),
                                        new Point(cX-9,  cY-3),  new Point(cX-9,  cY+3),  new Point(cX-28, cY+13)});
            g.DrawPolygon(pen,
                            new Point[]{new Point(cX-24, cY+40), new Point(cX+24, cY+40), new Point(cX+24, cY+15),
                                        new Point(cX+5,  cY+5),  new Point(cX+5,  cY-5),  new Point(cX+24, cY-15),
                                        new Point(cX+24, cY-40), new Point(cX-24, cY-40), new Point(cX-24, cY-15),
                                        new Point(cX-5,  cY-5),  new Point(cX-5,  cY+5),  new Point(cX-24, cY+15)});
            b.Color = Color.Black;
            g.FillPolygon(b,
                            new Point[]{new Point(cX-20, cY-25), new Point(cX+20, cY-25), new Point(cX+20, cY-18), 
                                        new Point(cX+1,  cY-8),  new Point(cX-1,  cY-8),  new Point(cX-20, cY-18)});
            g.FillPolygon(b,
                            new Point[]{new Point(cX-20, cY+26), new Point(cX+20, cY+26), new Point(cX+20, cY+24), 
                                        new Point(cX+1,  cY+16), new Point(cX-1,  cY+16), new Point(cX-20, cY+24)});
            g.FillRectangle(b, cX-20, cY+26, 40, 10);
            b.Dispose();
            pen.Dispose();
            Refresh();
            g.Dispose();
        }
        #endregion

        #region Galleggiante
        /// <summary>
        /// Draws a triangle pointing along the heading (degrees clockwise from north, screen y
        /// pointing down): the tip is 12 pixels ahead and the base corners 6 pixels to either side.
        /// Heading 90 gives a tip at (x+12, y) and a base at (x, y-6) and (x, y+6).
        /// </summary>
        private void Sprite(int x, int y, double heading, Graphics g)
        {
            double h = heading;
            double a;
            a = Math.PI*(h)/180;
            Point p0 = new Point(x+(int)(Math.Sin(a)*12), y-(int)(Math.Cos(a)*12));
            a = Math.PI*(h-90)/180;
            Point p1 = new Point(x+(int)(Math.Sin(a)*6), y-(int)(Math.Cos(a)*6));
            a = Math.PI*(h+90)/180;
            Point p2 = new Point(x+(int)(Math.Sin(a)*6), y-(int)(Math.Cos(a)*6));
            g.FillPolygon(brush, new Point[]{p0, p1, p2});
            g.DrawPolygon(new Pen(Color.Black), new Point[]{p0, p1, p2});
        }

        /// <summary>
        /// Draws the larger green arrow of the track monitor (tip 32, base 12) and labels it ahead
        /// of the arrow with the fix's latitude and longitude.
        /// </summary>
        private void SpriteRealtime(int x, int y, Graphics g)
        {
            double a = Math.PI*Head/180;
            double s = Math.Sin(a);
            double c = Math.Cos(a);
            Point p0 = new Point(x+(int)(s*32), y-(int)(c*32));
            a = Math.PI*(Head-90)/180;
            Point p1 = new Point(x+(int)(Math.Sin(a)*12), y-(int)(Math.Cos(a)*12));
            a = Math.PI*(Head+90)/180;
            Point p2 = new Point(x+(int)(Math.Sin(a)*12), y-(int)(Math.Cos(a)*12));
            brush.Color = Color.Green;
            g.FillPolygon(brush, new Point[]{p0, p1, p2});
            g.DrawPolygon(new Pen(Color.Black, 2), new Point[]{p0, p1, p2});
            string txt = "";
            // Shortens each value to four digits after a comma: "45,123456" has the comma at 2, so
            // 2+5 = 7 keeps "45,1234". A string shorter than the cut is shown whole.
            int index = AllData[0].IndexOf(',')+5;
            if(index > AllData[0].Length) txt = AllData[0];
            else txt = AllData[0].Substring(0, index);
            index = AllData[1].IndexOf(',')+5;
            if(index > AllData[1].Length) txt += '\n' + AllData[1];
            else txt += '\n' + AllData[1].Substring(0, index);
            g.DrawString(txt, font, brush, (int)(x+s*85-40), (int)(y-c*70-20));
            brush.Color = Color.Red;
        }

        #endregion

        #region Track_BMP
        /// <summary>
        /// Keeps the current plot point at least 120 pixels inside every edge of Bmp, adding 240
        /// pixels on one side per pass and calling itself again. Growing on the left or top shifts
        /// the old drawing, the origin and the point by 240 so they stay aligned.
        /// </summary>
        private void bmpHandler()
        {
            if(Bmp == null) return;
            int w = Bmp.Width, h = Bmp.Height;
            // A point already inside the margin leaves Bmp as it is.
            if(bmpX >= 120 && bmpX < w-120 && bmpY >= 120 && bmpY < h-120) return;
            
            Bitmap tmp = new Bitmap(Bmp);
            Graphics g = null;
            Bmp.Dispose();

            // Example: bmpX 100 in a 480-wide plot gives a 720-wide one, bmpSX goes from 240 to
            // 480, and bmpX becomes 340.
            if(bmpX < 120)
            {
                Bmp = new Bitmap(w+bmpAdd, h);
                g = Graphics.FromImage(Bmp);
                g.Clear(Color.White);
                g.DrawImage(tmp, bmpAdd, 0);

                bmpSX += bmpAdd;
                bmpX += bmpAdd;
            }
            else if(bmpX >= w-120)
            {
                Bmp = new Bitmap(w+bmpAdd, h);
                g = Graphics.FromImage(Bmp);
                g.Clear(Color.White);
                g.DrawImage(tmp, 0, 0);
            }
            else if(bmpY < 120)
            {
                Bmp = new Bitmap(w, h+bmpAdd);
                g = Graphics.FromImage(Bmp);
                g.Clear(Color.White);
                g.DrawImage(tmp, 0, bmpAdd);
                
                bmpSY += bmpAdd;
                bmpY += bmpAdd;
            }
            else if(bmpY >= h-120)
            {
                Bmp = new Bitmap(w, h+bmpAdd);
                g = Graphics.FromImage(Bmp);
                g.Clear(Color.White);
                g.DrawImage(tmp, 0, 0);
            }
            g.Dispose();
            tmp.Dispose();
            // One edge grows per call, from the bitmap the last call made, until the point is
            // inside the margin.
            bmpHandler();
        }

        /// <summary>
        /// Saves the plot next to its track file, with .bmp in place of the extension.
        /// </summary>
        private void SaveTrackBitmap()
        {
            if(ltfBmp == null || ltfBmp == "") return;
            string sn = ltfBmp.Substring(0, ltfBmp.LastIndexOf('.')) + ".bmp";
            Mtd.SaveBitmap(Bmp, sn);
        }

        /// <summary>
        /// Builds the gadget's 240x240 view: the plot cropped around the current point, with
        /// compass letters and the live arrow, or a message when nothing is being recorded.
        /// </summary>
        private Bitmap GetTrackMonitor()
        {
            Bitmap monitor = new Bitmap(240, 240);
            Graphics g = Graphics.FromImage(monitor);
            if(!RecFlag)
            {
                g.Clear(Color.White);
                g.DrawString("     Track Monitor:\nNo track in progress", font, brush, 25, 95);
            }
            else
            {
                int mW = monitor.Width, mH = monitor.Height;
                g.DrawImage(Bmp, 0, 0, new Rectangle(bmpX-mW/2, bmpY-mH/2, mW, mH), GraphicsUnit.Pixel);
                brush.Color = Color.DarkBlue;
                g.DrawString("N", font, brush, mW/2-8, 4);
                g.DrawString("W", font, brush, 4, mH/2-10);
                g.DrawString("S", font, brush, mW/2-8, mH-26);
                g.DrawString("E", font, brush, mW-18, mH/2-10);
                SpriteRealtime(mW/2, mH/2, g);
            }
            g.Dispose();
            brush.Color = Color.Red;
            return monitor;
        }

        /// <summary>
        /// Shows the plot cropped around bmpCX/bmpCY at control size, with the file name at the top
        /// left and the buttons.
        /// </summary>
        public void ShowTrackBmp()
        {
            BmpFlag = true;
            NaviFlag = InfoFlag = false;
            int w = Width, h = Height;
            if(Clip != null) Clip.Dispose();
            Clip = new Bitmap(w, h);
            Graphics g = Graphics.FromImage(Clip);
            g.Clear(Color.White);
            if(ltfBmp == null || ltfBmp == "") g.DrawString("No Track open.", font, brush, (float)(w/2-65), (float)(h/2-20));
            else
            {
                g.DrawImage(Bmp, 0, 0, new Rectangle(bmpCX-w/2, bmpCY-h/2, w, h), GraphicsUnit.Pixel);
                brush.Color = Color.DarkOrange;
                g.DrawString(ltfBmp.Substring(ltfBmp.LastIndexOfAny(new char[] {'\\', '/'})+1), font, brush, 1, 1);
                DrawBmpControls(w, h, g);
            }
            g.Dispose();
            Image = Clip;
            Refresh();
        }

        /// <summary>
        /// Each button gets a dark rim from a black disc drawn under a slightly smaller gray one.
        /// The "pts" and "save bmp" circles sit on the regions OnMouseDown tests.
        /// </summary>
        private void DrawBmpControls(int w, int h, Graphics g)
        {
            brush.Color = Color.Black;
            g.FillEllipse(brush, 8, h-64, 58, 58);
            g.FillEllipse(brush, w-80, h-80, 74, 74);
            brush.Color = Color.LightGray;
            g.FillEllipse(brush, w/2-22, 22, 40, 40);
            g.FillEllipse(brush, 8, h/2-18, 40, 40);
            g.FillEllipse(brush, w/2-22, h-48, 40, 40);
            g.FillEllipse(brush, w-50, h/2-18, 40, 40);
            g.FillEllipse(brush, 8, h-64, 56, 56);
            g.FillEllipse(brush, w-80, h-80, 72, 72);
            brush.Color = Color.DarkBlue;
            g.DrawString("N", font, brush, w/2-8, 30);
            g.DrawString("W", font, brush, 18, h/2-10);
            g.DrawString("S", font, brush, w/2-8, h-40);
            g.DrawString("E", font, brush, w-36, h/2-10);
            g.DrawString("pts", font, brush, 21, h-48);
            g.DrawString("save\nbmp", font, brush, w-65, h-68);
            brush.Color = Color.Red;
        }

        /// <summary>
        /// Replots a .ltf file into a new Bmp: with dialog set it asks for a file, otherwise it
        /// replots ltfBmp (as the pts toggle does). It is refused while recording, because Bmp then
        /// holds the live plot, and fixes are ignored during the load.
        /// </summary>
        public void LoadTrackToBmp(bool dialog)
        {
            if(RecFlag)
            {
                MessageBox.Show("Close current Tracking session first.", " Warning");
                return;
            }
            if(dialog)
            {
                if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string fn = Mtd.openDialog(dir, "LiteTrack Track File (ltf)|*.ltf");
                if(fn == "") return;
                ltfBmp = fn;
            }

            EnableUpdate = false;
            Hourglass();
            buffer.Clear();
            buffer.Capacity = 0;
            if(Bmp != null) Bmp.Dispose();
            Bmp = new Bitmap(bmpWidth, bmpHeight);
            bmpSX = (bmpWidth / 2);
            bmpSY = (bmpHeight / 2);
            
            // index stays -1 only when the file has no data line, and then the ARRIVE marker is
            // skipped.
            int i1 = 0, i2 = 0, index = -1;
            string lon = "", lat = "";
            Graphics g = Graphics.FromImage(Bmp);
            Font f = new Font("", 6, FontStyle.Regular);
            brush.Color = Color.DarkBlue;
            g.Clear(Color.White);
            g.FillEllipse(brush, bmpSX-3, bmpSY-3, 7, 7);
            g.DrawString("START", f, brush, bmpSX-22, bmpSY-22);
            g.Dispose();

            StreamReader sr = new StreamReader(ltfBmp);
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            string SRLine = sr.ReadLine();
            if(SRLine != null)
            {
                i1 = SRLine.IndexOf(' ');
                i2 = SRLine.LastIndexOf(' ');
                lat = SRLine.Substring(0, i1);
                lon = SRLine.Substring(i1+1, i2-i1-1);
                // The first point becomes the origin, drawn at the Bmp centre where the START
                // marker is.
                iniLat = (int)(Convert.ToDouble(lat)*(0.1/gap));
                iniLon = (int)(Convert.ToDouble(lon)*(0.1/gap));
                if(PtsFlag)
                {
                    g = Graphics.FromImage(Bmp);
                    int f_index = lat.IndexOf(',')+5;
                    if(f_index > lat.Length) f_index = lat.Length;
                    g.DrawString(lat.Substring(0, f_index), f, brush, bmpSX-28, bmpSY-56);
                    f_index = lon.IndexOf(',')+5;
                    if(f_index > lon.Length) f_index = lon.Length;
                    g.DrawString(lon.Substring(0, f_index), f, brush, bmpSX-28, bmpSY-40);
                    g.Dispose();
                }
            }
            brush.Color = Color.Green;
            for(; SRLine != null; SRLine = sr.ReadLine())
            {
                i1 = SRLine.IndexOf(' ');
                i2 = SRLine.LastIndexOf(' ');
                lat = SRLine.Substring(0, i1);
                lon = SRLine.Substring(i1+1, i2-i1-1);

                // Every 50 points after the first, an arrow with the current line's heading is
                // drawn. It sits at the previous point's pixel, because bmpX/bmpY are updated only
                // below.
                if(++index == autosave)
                {
                    string SRCourse = SRLine.Substring(i2+1);
                    g = Graphics.FromImage(Bmp);
                    Sprite(bmpX, bmpY, Convert.ToDouble(SRCourse), g);
                    if(PtsFlag)
                    {
                        int f_index = lat.IndexOf(',')+5;
                        if(f_index > lat.Length) f_index = lat.Length;
                        g.DrawString(lat.Substring(0, f_index), f, brush, bmpX-28, bmpY-40);
                        f_index = lon.IndexOf(',')+5;
                        if(f_index > lon.Length) f_index = lon.Length;
                        g.DrawString(lon.Substring(0, f_index), f, brush, bmpX-28, bmpY-24);
                    }
                    g.Dispose();
                    index = 0;
                }
                bmpX = bmpSX + ((int)(Convert.ToDouble(lon)*(0.1/gap)) - iniLon);
                bmpY = bmpSY - ((int)(Convert.ToDouble(lat)*(0.1/gap)) - iniLat);
                // Bmp grows first, so SetPixel stays inside the bitmap.
                bmpHandler();
                Bmp.SetPixel(bmpX, bmpY, Color.Black);
            }
            sr.Close();
            if(index != -1)
            {
                g = Graphics.FromImage(Bmp);
                brush.Color = Color.Blue;
                g.FillEllipse(brush, bmpX-3, bmpY-3, 7, 7);
                g.DrawString("ARRIVE", f, brush, bmpX-26, bmpY+4);
                if(PtsFlag)
                {
                    int f_index = lat.IndexOf(',')+5;
                    if(f_index > lat.Length) f_index = lat.Length;
                    g.DrawString(lat.Substring(0, f_index), f, brush, bmpX-28, bmpY+20);
                    f_index = lon.IndexOf(',')+5;
                    if(f_index > lon.Length) f_index = lon.Length;
                    g.DrawString(lon.Substring(0, f_index), f, brush, bmpX-28, bmpY+36);
                }
                g.Dispose();
            }
            f.Dispose();
            brush.Color = Color.Red;
            // The view starts on the starting point, and fixes resume unless area selection is
            // active.
            bmpCX = bmpSX;
            bmpCY = bmpSY;
            EnableUpdate = !areaFlag;
            ShowTrackBmp();
        }
        #endregion
    }
}
