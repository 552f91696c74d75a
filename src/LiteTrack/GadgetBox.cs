/*
 * Shows a 240 by 240 pop-up box with four pages: compass, clock, weather, and a status page with
 * GPS, CPU, power and memory readings. Open prepares the page chosen by iIndex and starts or stops
 * the refresh timer. On the status page it also starts a lowest-priority thread that measures CPU
 * load, and Close and every page change stop that thread. OnPaint draws the current page,
 * horizontal swipes step between pages, and a plain tap closes the box through CloseBox. Battery
 * and memory data come from Windows CE coredll calls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Custom;
using Timer = System.Windows.Forms.Timer;

namespace LiteTrack
{
public class GadgetBox : PictureBox
{
  #region Native

  /// <summary>
  /// Declared as a class, so it is passed by reference to GetSystemPowerStatusEx2 and filled in
  /// place; the field order follows the native layout.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SYSTEM_POWER_STATUS_EX2
  {
    public byte ACLineStatus;
    public byte BatteryFlag;
    public byte BatteryLifePercent;
    public byte Reserved1;
    public uint BatteryLifeTime;
    public uint BatteryFullLifeTime;
    public byte Reserved2;
    public byte BackupBatteryFlag;
    public byte BackupBatteryLifePercent;
    public byte Reserved3;
    public uint BackupBatteryLifeTime;
    public uint BackupBatteryFullLifeTime;
    public uint BatteryVoltage;
    public uint BatteryCurrent;
    public uint BatteryAverageCurrent;
    public uint BatteryAverageInterval;
    public uint BatterymAHourConsumed;
    public uint BatteryTemperature;
    public uint BackupBatteryVoltage;
    public byte BatteryChemistry;
  }
  [DllImport("coredll")]
  public static extern uint GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 lpSystemPowerStatus, uint dwLen, bool fUpdate);

  /// <summary>
  /// Value type filled through ref by GlobalMemoryStatus; its sizes come back in bytes.
  /// </summary>
  public struct MEMORYSTATUS
  {
    public uint dwLength;
    public uint dwMemoryLoad;
    public uint dwTotalPhys;
    public uint dwAvailPhys;
    public uint dwTotalPageFile;
    public uint dwAvailPageFile;
    public uint dwTotalVirtual;
    public uint dwAvailVirtual;
  }
  [DllImport("coredll")]
  public static extern int GlobalMemoryStatus(ref MEMORYSTATUS ms);

  [DllImport("coredll")]
  public static extern int GetSystemMemoryDivision(ref uint lpdwStorePages, ref uint ldpwRamPages, ref uint ldpwPageSize);

  [DllImport("coredll")]
  private static extern Boolean GetThreadTimes(IntPtr hThread, ref ulong NewThC, ref ulong NewThE, ref ulong NewThK, ref ulong NewThU);

  [DllImport("coredll")]
  private static extern uint GetCurrentPermissions();
  [DllImport("coredll")]
  private static extern bool SetProcPermissions(uint value);

  #endregion Native

  /// <summary>
  /// Raised on mouse up after a tap that did not turn into a page swipe.
  /// </summary>
  public event EventHandler CloseBox;
  private SYSTEM_POWER_STATUS_EX2 SystemPowerStatusEx2 = new SYSTEM_POWER_STATUS_EX2();

  /// <summary>
  /// Current page: 0 compass, 1 clock, 2 weather, 3 status. Swipes wrap it within 0 to 3.
  /// </summary>
  public int iIndex = 0;

  /// <summary>
  /// Mouse-down position. -1 means no swipe is pending, so moves are ignored.
  /// </summary>
  private int mX = -1;
  private int mY = -1;

  private ComponentResourceManager resources = new ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

  private string Speed = "";

  private Pen pen = new Pen(Color.Black);
  private SolidBrush brush = new SolidBrush(Color.Red);
  private Font font = new Font("Tahoma", 7, FontStyle.Bold);

  /// <summary>
  /// True from mouse down until the next Open. While it is set, paints show only the back/next
  /// overlay.
  /// </summary>
  private Boolean mD = false;

  public GadgetBox()
  {
    this.Size = new Size(240, 240);
    this.Image = (Bitmap)resources.GetObject("ImaCompass");
    this.Visible = false;
    wLocation = "";

    // Drives periodic Refresh calls. Open sets its interval per page, and the CPU thread derives
    // its sleep from it.
    timer = new Timer();
    timer.Interval = 1000;
    timer.Tick += new EventHandler(timer_Tick);
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    // On the status page the base image is painted only together with power and memory, so the
    // other readings are drawn over the previous frame.
    if ((iIndex != 3) || (StatusTicks == 0)) base.OnPaint(e);

    e.Graphics.DrawRectangle(pen, 0, 0, 239, 239);

    // While the pointer is held down, the arrow overlay replaces the page contents.
    if (mD)
    {
      brush.Color = Color.FromArgb(0, 15, 30);
      e.Graphics.FillPolygon(brush, new Point[] { new Point(10, 32), new Point(40, 2), new Point(40, 8), new Point(200, 8), new Point(200, 2),
                                                  new Point(230, 30), new Point(200, 62), new Point(200, 56), new Point(40, 56), new Point(40, 62) });
      brush.Color = Color.White;
      using (Font f = new Font("Tahoma", 10, FontStyle.Bold)) e.Graphics.DrawString("back    next", f, brush, 41, 13);
      pen.Color = Color.LightGray;
      e.Graphics.DrawLine(pen, 120, 5, 120, 55);
      pen.Color = Color.Black;

      return;
    }

    if (iIndex == 3)
    {
      GetGpsStatus(e.Graphics);
      GetCpuStatus(e.Graphics);
      // StatusTicks counts paints. Power and memory are redrawn when it reaches 0, then it
      // restarts at 5, so with the 1 s timer they refresh on every sixth tick.
      if (StatusTicks == 0)
      {
        GetPowStatus(e.Graphics);
        GetMemStatus(e.Graphics);
        StatusTicks = 5;
      } else StatusTicks--;
      return;
    } else

      if (iIndex == 0) Mtd.DrawCompassNeedle(NeedleHead, e.Graphics, 0, 0);
    else if (iIndex == 1) Mtd.DrawClockHands(e.Graphics, 0, 0);
    else if (iIndex == 2) Mtd.DrawWeatherForecast(wLocation, e.Graphics, 0, 0);
  }

  protected override void OnPaintBackground(PaintEventArgs e)
  {
    // The status page keeps the previous frame but on the paint that redraws power and memory.
    if ((iIndex != 3) || (StatusTicks == 0)) base.OnPaintBackground(e);
  }

  protected override void OnMouseDown(MouseEventArgs e)
  {
    mX = e.X;
    mY = e.Y;
    mD = true;
    this.Refresh();
  }

  protected override void OnMouseUp(MouseEventArgs e)
  {
    // A swipe calls Open, which clears mD, so only a tap without a swipe closes the box.
    if (mD) CloseBox(this, EventArgs.Empty);
  }

  protected override void OnMouseMove(MouseEventArgs e)
  {
    if (mX == -1) return;
    // Moves within 40 pixels of the press point are ignored. Example: pressed at x 100, a move to
    // 141 goes to the next page and a move to 59 goes back; 3 wraps to 0 and 0 wraps to 3.
    if ((e.X < (mX + 40)) && (e.X > (mX - 40))) return;
    if (e.X > mX)
    {
      iIndex++;
      if (iIndex > 3) iIndex = 0;
    }
    if (e.X < mX)
    {
      iIndex--;
      if (iIndex < 0) iIndex = 3;
    }
    // Clearing the start point makes one press change the page at most once.
    mX = mY = -1;
    Open();
  }

  private void timer_Tick(object sender, EventArgs e)
  {
    this.Refresh();
  }

  #region GADGET FUNCTIONS

  public void UpdateCompass(Double head)
  {
    // The heading is stored for OnPaint, and the box repaints at once whatever page is shown.
    NeedleHead = head;
    this.Refresh();
  }

  public void UpdateSpeed(String speed)
  {
    // Only stored; it appears on the next status-page paint.
    Speed = speed;
  }

  private void GetGpsStatus(Graphics g)
  {
    brush.Color = Color.White;
    g.FillRectangle(brush, 10, 0, 220, 40);
    g.DrawRectangle(pen, 10, 0, 220, 40);

    brush.Color = Color.Blue;
    int fontHeight = 10;

    // Parent must be a GPSReader. The fourth character of its status text picks the message, and a
    // non-empty Speed wins over every case except sleep mode.
    String gpsText = ((GPSReader)this.Parent).GPSStatus.Text;

    if (gpsText[3] == 'l') gpsText = "gps sleep mode"; else
      if (Speed != "")
        {
          gpsText = Speed;
          fontHeight = 12;
        } else
          if (gpsText[3] == 'a') gpsText = "waiting gps fix"; else
            if (gpsText[3] == 'G') gpsText = "gps unpowered"; else
              if (gpsText[3] == 'b') gpsText = "gps unpowered"; else
                if (gpsText[3] == ' ') gpsText = "no gps device";

    Font font = new Font("Tahoma", fontHeight, FontStyle.Bold);
    int width = (int)g.MeasureString(gpsText, font).Width;
    // Centred on x 120. y is 12 minus the font size, so 2 for the 10-point text and 0 for the
    // 12-point speed.
    g.DrawString(gpsText, font, brush, 120 - width / 2, 12 - fontHeight);
    font.Dispose();
  }

  public void Open()
  {
    Graphics g;

    // The compass page is repainted through UpdateCompass, so the timer is turned off.
    if (iIndex == 0)
    {
      timer.Enabled = false;
      this.Image.Dispose();
      this.Image = (Bitmap)resources.GetObject("ImaCompass");
      StopIdle();
    } else

      if (iIndex == 1)
      {
        this.Image.Dispose();
        this.Image = (Bitmap)resources.GetObject("ImaWatch");
        StopIdle();
        timer.Interval = 1000;
        timer.Enabled = true;
      } else

        if (iIndex == 2)
        {
          // The weather page draws onto the image the box already holds, clearing it to white
          // first.
          g = Graphics.FromImage(this.Image);
          g.Clear(Color.White);
          using (Bitmap weather = (Bitmap)resources.GetObject("ImaWeather")) g.DrawImage(weather, 41, 25);
          g.Dispose();
          StopIdle();
          // The weather page repaints every two minutes.
          timer.Interval = 120000;
          timer.Enabled = true;
        } else

          if (iIndex == 3)
          {
            g = Graphics.FromImage(this.Image);
            g.Clear(Color.Lavender);
            g.Dispose();
            // Opened again on this page, as when the map page is shown again, the running thread
            // ends first.
            StopIdle();

            // Zero results make GetCpuStatus show N/A until the thread has taken two samples.
            NewResult = 0;
            OldResult = 0;
            ThStop = false;
            ThIdle = new Thread(IdleWork);
            ThIdle.IsBackground = true;
            ThIdle.Priority = ThreadPriority.Lowest;
            // The thread sleeps by this interval, so it is set before the thread starts.
            timer.Interval = 1000;
            ThIdle.Start();

            StatusTicks = 0;
            timer.Enabled = true;
          }
    // Clears the held state left by the press that caused a swipe, so the new page is painted
    // instead of the overlay.
    mD = false;
    this.Refresh();
    this.Visible = true;
    this.BringToFront();
  }

  public void Close()
  {
    // The CPU thread is stopped before the box hides, and the timer stops with it, so no more
    // periodic paints arrive.
    StopIdle();
    timer.Enabled = this.Visible = false;
  }

  private void GetPowStatus(Graphics g)
  {
    // A zero return leaves the previous battery drawing in place.
    if (GetSystemPowerStatusEx2(SystemPowerStatusEx2, (UInt32)Marshal.SizeOf(SystemPowerStatusEx2), true) == 0) return;
    using (Pen outline = new Pen(Color.FromArgb(80, 80, 80), 4))
      g.DrawPolygon(outline, new Point[] { new Point(15, 225), new Point(15, 135), 
                                  new Point(25, 135), new Point(25, 125), new Point(45, 125), 
                                  new Point(45, 135), new Point(55, 135), new Point(55, 225) });
    brush.Color = Color.DarkCyan;
    g.DrawString("POW\nDRAIN\nVOLT\nTEMP", font, brush, 76, 130);
    // The battery gauge is 80 pixels high: 75% gives 60, filled upward from y 220.
    int b = (SystemPowerStatusEx2.BatteryLifePercent * 80) / 100;
    g.FillRectangle(brush, 20, 220 - b, 30, b);

    brush.Color = Color.FromArgb(60, 60, 60);

    // The current is signed, below 0 while the battery drains. Voltage comes in mV and temperature
    // in tenths of a degree: 4123 shows as 4.123V, 254 as 25.4°C and 5 as 0.5°C.
    g.DrawString(SystemPowerStatusEx2.BatteryLifePercent.ToString() + "%\n" +
                 ((int)SystemPowerStatusEx2.BatteryCurrent).ToString() + "mA\n" +
                 SystemPowerStatusEx2.BatteryVoltage.ToString().Insert(1, ".") + "V\n" +
                 SystemPowerStatusEx2.BatteryTemperature / 10 + "." + SystemPowerStatusEx2.BatteryTemperature % 10 + "°C", font, brush, 150, 130);
  }

  private void GetMemStatus(Graphics g)
  {
    UInt32 a = 0;
    UInt32 b = 0;
    UInt32 c = 0;
    int i = GetSystemMemoryDivision(ref a, ref b, ref c);
    MEMORYSTATUS ms = new MEMORYSTATUS();
    GlobalMemoryStatus(ref ms);

    brush.Color = Color.FromArgb(255, 255, 225);
    g.FillRectangle(brush, 10, 56, 148, 54);
    g.DrawRectangle(pen, 10, 56, 148, 54);
    brush.Color = Color.DarkCyan;
    g.DrawString("RAM\nFREE", font, brush, 15, 60);
    brush.Color = Color.DarkRed;
    // Byte counts divided by 1048576 give whole megabytes: 134217728 shows as 128MB.
    g.DrawString((ms.dwTotalPhys / 1048576).ToString() + "MB\n" +
                 (ms.dwAvailPhys / 1048576).ToString() + "MB", font, brush, 70, 60);
  }

  private void GetCpuStatus(Graphics g)
  {
    brush.Color = Color.FromArgb(60, 60, 60);
    g.FillRectangle(brush, 172, 58, 56, 50);
    g.DrawRectangle(pen, 170, 56, 60, 54);
    brush.Color = Color.White;

    // OldResult stays 0 until the second sample, before which no usage can be computed.
    if (OldResult == 0)
    {
      g.DrawString(" CPU\n N/A", font, brush, 175, 60);
      return;
    }

    String s = " CPU\n";
    // A leading space keeps one-digit values aligned with two-digit ones.
    if (CpuUsage < 10) s += " ";
    g.DrawString(s + CpuUsage.ToString() + "%", font, brush, 175, 60);
  }
  #endregion GADGET FUNCTIONS

  #region CPU Usage
  private UInt64 ThCreatTime;
  private UInt64 ThExitTime;
  private UInt64 ThKernelTime;
  private UInt64 ThUserTime;
  private UInt64 NewResult;
  private UInt64 OldResult;
  private UInt64 CpuUsage;
  private Boolean ThStop = false;
  /// <summary>
  /// Length in ms of each busy sampling window. ThSamplesToMerge windows are summed before the sum
  /// restarts.
  /// </summary>
  private int ThSampleDuration = 350;
  private int ThSamplesToMerge = 2;

  /// <summary>
  /// Measures load by keeping this lowest-priority thread busy for a window and reading how much
  /// CPU time it received. It gets time mainly when other threads leave the processor free, so its
  /// share stands for the idle share.
  /// </summary>
  private void IdleWork()
  {
    int merge = 0;
    UInt64 mergedValue = 0;
    DateTime nextSample = DateTime.MinValue;
    TimeSpan timespan = TimeSpan.FromMilliseconds(ThSampleDuration);
    UInt32 curPerm;

    while (!ThStop)
    {
      // Spins without sleeping until the window ends, so the thread uses all CPU time it is given.
      if (DateTime.Now < nextSample) continue;
      // After two windows the sum restarts, so the value averages at most the last two windows.
      if (merge == ThSamplesToMerge)
      {
        merge = 0;
        mergedValue = 0;
      }
      merge++;
      curPerm = GetCurrentPermissions();
      bool success = SetProcPermissions(0xFFFFFFFF);
      GetThreadTimes(new IntPtr(ThIdle.ManagedThreadId), ref ThCreatTime, ref ThExitTime, ref ThKernelTime, ref ThUserTime);
      OldResult = NewResult;
      NewResult = ThKernelTime + ThUserTime;
      mergedValue += NewResult - OldResult;
      // 350 ms is 3,500,000 units of 100 ns, hence the factor 10000. Example: two windows with
      // 3,500,000 units used give 100*3500000/7000000 = 50, so usage shows 50%. If the thread got
      // more time than the windows, the unsigned subtraction wraps above 100 and the next line
      // shows 0.
      CpuUsage = 100 - (100 * mergedValue) / (UInt64)(ThSampleDuration * merge * 10000);
      if (CpuUsage > 100) CpuUsage = 0;
      // Sleeps for the rest of the timer interval, 650 ms with the 1000 ms interval, so one window
      // is taken per second.
      Thread.Sleep(timer.Interval - ThSampleDuration);
      nextSample = DateTime.Now + timespan;
    }
  }

  private Thread ThIdle;
  private void StopIdle()
  {
    ThStop = true;
    // Flags the loop to end, waits up to one sample window for it, then aborts the thread.
    if (ThIdle != null) ThIdle.Join(ThSampleDuration);
    if (ThIdle != null) ThIdle.Abort();
  }
  #endregion CPU Usage

  #region GPS status

  /// <summary>
  /// Paints left before power and memory are drawn again. Open sets it to 0, so the first status
  /// paint draws them.
  /// </summary>
  private int StatusTicks;
  private double NeedleHead;
  public String wLocation;
  private Timer timer;

  #endregion GPS status
}
}
