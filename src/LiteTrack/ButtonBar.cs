/*
 * Shows a strip of up to five image buttons and reports each press as one numeric action code.
 * SelectButtonSet decides which buttons are on the panel and which pictures they carry.
 * button_MouseDown turns the pressed button and the current set into Index, then raises
 * ItemSelected, so handlers read the chosen action from Index. OnResize rebuilds the cached
 * background and keeps the last button at the right edge.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using Custom;

namespace LiteTrack
{
public class ButtonBar : Panel
{
  /// <summary>
  /// Raised on every button press after Index is set; subscribers read Index to learn which action
  /// was chosen.
  /// </summary>
  public event EventHandler ItemSelected;
  private ComponentResourceManager resources = new ComponentResourceManager(typeof(LiteTrack.Properties.Resources));

  private MotionButton b1p;
  private MotionButton b2p;
  private MotionButton b3p;
  private MotionButton b4p;
  private MotionButton b5p;

  /// <summary>
  /// Action code of the last press. It is -1 until any button is pressed, and button_MouseDown sets
  /// values from 0 to 11.
  /// </summary>
  public int Index = -1;
  /// <summary>
  /// Current button set, 0 to 7. It decides which buttons are shown and how a press on b1p or b5p
  /// is translated.
  /// </summary>
  private int bsIndex = 0;
  /// <summary>
  /// Panel-sized copy of the stretched BtnEmpty image, rebuilt in OnResize and drawn whole in
  /// OnPaint.
  /// </summary>
  private Bitmap background;

  public ButtonBar()
  {
    // Each button is 120 by 112 pixels with a frame width of 60. b1p to b4p sit side by side from
    // x 0, while b5p is anchored to the right edge.
    b1p = new MotionButton();
    b1p.FrameWidth = 60;
    b1p.Size = new Size(120, 112);
    b1p.Location = new Point(0, 0);
    b1p.TwoState = true;

    b2p = new MotionButton();
    b2p.FrameWidth = 60;
    b2p.Size = new Size(120, 112);
    b2p.Location = new Point(120, 0);
    b2p.TwoState = true;

    b3p = new MotionButton();
    b3p.FrameWidth = 60;
    b3p.Size = new Size(120, 112);
    b3p.Location = new Point(240, 0);
    b3p.TwoState = true;

    b4p = new MotionButton();
    b4p.FrameWidth = 60;
    b4p.Size = new Size(120, 112);
    b4p.Location = new Point(360, 0);
    b4p.TwoState = true;

    b5p = new MotionButton();
    b5p.FrameWidth = 60;
    b5p.Size = new Size(120, 112);
    b5p.Location = new Point(this.Width - 120, 0);
    b5p.TwoState = true;

    // The normal set (0) is installed before the handlers are hooked; all five buttons share one
    // handler that tells them apart by sender.
    SelectButtonSet(0);

    b1p.MouseDown += new MouseEventHandler(button_MouseDown);
    b2p.MouseDown += new MouseEventHandler(button_MouseDown);
    b3p.MouseDown += new MouseEventHandler(button_MouseDown);
    b4p.MouseDown += new MouseEventHandler(button_MouseDown);
    b5p.MouseDown += new MouseEventHandler(button_MouseDown);
  }

  protected override void OnResize(EventArgs e)
  {
    // A zero or negative width cannot back a Bitmap, so resizing to it keeps the old background.
    if (this.Width <= 0) return;
    if (background != null) background.Dispose();
    background = new Bitmap(this.Width, this.Height);
    Graphics g = Graphics.FromImage(background);
    // The resource image is stretched over the whole panel, so the background follows any size.
    Bitmap b = (Bitmap)resources.GetObject("BtnEmpty");
    g.DrawImage(b,
    new Rectangle(0, 0, this.Width, this.Height),
    new Rectangle(0, 0, b.Width, b.Height),
    GraphicsUnit.Pixel);
    g.Dispose();
    b.Dispose();

    // Keeps b5p flush right: at a width of 480 it lands at x 360, the slot of b4p, which no set
    // shows together with b5p.
    b5p.Location = new Point(this.Width - 120, 0);
    base.OnResize(e);
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    // Only the cached background is drawn and base painting is skipped; the buttons are child
    // controls and paint themselves.
    e.Graphics.DrawImage(background, 0, 0);
  }

  public void SelectButtonSet(int ButtonSetIndex)
  {
    bsIndex = ButtonSetIndex;

    // Controls are cleared first, so only the buttons of the chosen set stay on the panel; an
    // index above 7 leaves the bar empty.
    this.Controls.Clear();
    if (bsIndex == 0)
    {
      // NORMAL BUTTON SET
      b1p.SetBitmap((Bitmap)resources.GetObject("BtnGps"));
      this.Controls.Add(b1p);
      b2p.SetBitmap((Bitmap)resources.GetObject("BtnMap"));
      this.Controls.Add(b2p);
      b3p.SetBitmap((Bitmap)resources.GetObject("BtnTrack"));
      this.Controls.Add(b3p);
      b4p.SetBitmap((Bitmap)resources.GetObject("BtnMenu"));
      this.Controls.Add(b4p);
    } else

      if (bsIndex == 1)
      {
        // FILE OPEN / SAVE AS / IMPORT
        b1p.SetBitmap((Bitmap)resources.GetObject("BtnOk"));
        this.Controls.Add(b1p);
        b5p.SetBitmap((Bitmap)resources.GetObject("BtnCancel"));
        this.Controls.Add(b5p);
      } else

        if (bsIndex == 2)
        {
          // CONTAINER VIEW
          b1p.SetBitmap((Bitmap)resources.GetObject("BtnLoad"));
          this.Controls.Add(b1p);
          b5p.SetBitmap((Bitmap)resources.GetObject("BtnCancel"));
          this.Controls.Add(b5p);
        } else

          if (bsIndex == 3)
          {
            // TRACK MANAGER
            b1p.SetBitmap((Bitmap)resources.GetObject("BtnDelete"));
            this.Controls.Add(b1p);
            b5p.SetBitmap((Bitmap)resources.GetObject("BtnCancel"));
            this.Controls.Add(b5p);
          } else

            if (bsIndex == 4)
            {
              // SETTINGS SCREEN
              b5p.SetBitmap((Bitmap)resources.GetObject("BtnBack"));
              this.Controls.Add(b5p);
            } else

              if (bsIndex == 5)
              {
                // OPEN SAVEAS IMPORT
                b1p.SetBitmap((Bitmap)resources.GetObject("BtnOpen"));
                this.Controls.Add(b1p);
                b5p.SetBitmap((Bitmap)resources.GetObject("BtnBack"));
                this.Controls.Add(b5p);
              } else

                if (bsIndex == 6)
                {
                  // OWN MAPS SCREEN
                  b1p.SetBitmap((Bitmap)resources.GetObject("BtnOk"));
                  this.Controls.Add(b1p);
                  b5p.SetBitmap((Bitmap)resources.GetObject("BtnKey"));
                  this.Controls.Add(b5p);
                } else

                  if (bsIndex == 7)
                  {
                    // WEB MAPS SCREEN
                    b5p.SetBitmap((Bitmap)resources.GetObject("BtnKey"));
                    this.Controls.Add(b5p);
                  }
  }

  private void button_MouseDown(object sender, MouseEventArgs e)
  {
    // b2p to b4p appear only in set 0, so they map straight to 1 to 3. b1p and b5p are shared
    // between sets, so their code depends on bsIndex. Example: b5p pressed in set 3 falls to the
    // last branch and gives 4 (cancel).
    if (sender == b1p)
    {
      if (bsIndex == 0) Index = 0;//gps
      else if (bsIndex == 1) Index = 6;//ok/once
      else if (bsIndex == 2) Index = 7;//load/browse
      else if (bsIndex == 3) Index = 8;//delete
      else if (bsIndex == 5) Index = 9;//open
      else if (bsIndex == 6) Index = 10;//ok mymaps
    } else
      if (sender == b2p) Index = 1;//map
    else if (sender == b3p) Index = 2;//track
    else if (sender == b4p) Index = 3;//menu
    else if (sender == b5p)
    {
      if (bsIndex == 7) Index = 11;//key webmps
      else
        if (bsIndex == 6) Index = 11;//key mymaps
      else if (bsIndex == 1) Index = 5;//back saveas etc
      else Index = 4;//cancel
    }

    // Index is set before the event is raised, so handlers see the code for this press.
    ItemSelected(this, e);
  }
}
}
