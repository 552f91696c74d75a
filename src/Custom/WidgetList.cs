/*
 * Shows up to six image slots in a strip docked to the right edge of its parent, or to the left
 * with side 1. The selected slot is enlarged and its label shows in a popup. A hardware
 * application key bound through assignHardButton toggles the strip, and show and hide mark the
 * state in Tag for switchwl. Taps raise WidgetClick with the picture box as sender, Up and Down
 * move the selection with wrap-around, and Enter raises EnterDown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace Custom
{
    public class WidgetList : UserControl
    {
        /// <summary>
        /// Scales every pixel size below by 2, so slots start 64 wide with a 20 gap and the strip
        /// 104 wide.
        /// </summary>
        static int vgaAdjust = 2;
        public event EventHandler WidgetClick;
        public event EventHandler EnterDown;

        HardwareButton HardButton = new HardwareButton();
        PictureBox[] widgets = new PictureBox[6];
        EventArgs ea = new EventArgs();
        int widthWidget = 32*vgaAdjust;
        int heightWidget = 32*vgaAdjust;
        int gap = 10*vgaAdjust;
        int side = 0;
        public int count = 0;
        public int index = 0;
        string[] labels = new string[6];
        CustomLabel popup = new CustomLabel();

        public WidgetList()
        {
            initialize();
        }

        public WidgetList(int pos)
        {
            side = pos;
            initialize();
        }

        private void initialize()
        {
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;

            if (side == 0) this.Dock = DockStyle.Right;
            if (side == 1) this.Dock = DockStyle.Left;
            this.Name = "WidgetList";
            this.Size = new Size(widthWidget + gap * 2, this.Height);
            this.Enabled = false;
            this.Visible = false;
            this.Resize += new EventHandler(WidgetList_Resize);
            this.KeyDown += new KeyEventHandler(WidgetList_KeyDown);
            for (int i = 0; i < 6; i++)
            {
                widgets[i] = new PictureBox();
                // A slot shows once add() fills it; until then it takes no taps.
                widgets[i].Visible = false;
                this.Controls.Add(widgets[i]);
                widgets[i].Click += new EventHandler(Widget_Click);
                widgets[i].MouseDown += new MouseEventHandler(widget_MouseDown);
            }
            popup.Size = new Size(250, 50);
            popup.Thickness = 3;
            popup.BackColor = Color.FromArgb(225, 225, 255);
            popup.Font = new Font("Tahoma", 9, FontStyle.Regular);
            popup.CaretX = 11;
            popup.CaretY = 9;
            clear();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Pen bpen = new Pen(Color.Black, 1);
            // The border line sits on the strip's inner edge, the one facing the parent's content.
            if (side == 0)
                g.DrawLine(bpen, 0, 0, 0, ClientSize.Height);
            if (side == 1)
                g.DrawLine(bpen, ClientSize.Width - 1, 0, ClientSize.Width - 1, ClientSize.Height);
        }

        // methods -------------------------------------------

        protected virtual void OnWidgetClick(EventArgs e)
        {
            if (WidgetClick != null)
                WidgetClick(this, e);
        }

        public void assignHardButton(Form targetForm)
        {
            // Routes the key to the form, whose KeyDown then toggles the strip.
            HardButton.AssociatedControl = targetForm;
            HardButton.HardwareKey = HardwareKeys.ApplicationKey3;
            targetForm.KeyDown += new KeyEventHandler(targetForm_KeyDown);
        }

        private void targetForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == (Keys)HardwareKeys.ApplicationKey3)
                switchwl();
        }

        private void widget_MouseDown(object sender, MouseEventArgs e)
        {
            // MouseDown comes before Click, so index already names the tapped slot when
            // WidgetClick fires; set re-lays the slots and enlarges it.
            index = (int)((PictureBox)sender).Tag;
            set();
        }

        private void Widget_Click(object sender, EventArgs e)
        {
            if (WidgetClick != null)
                WidgetClick(sender, e);
        }

        private void WidgetList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down)
            {
                sizedown(widgets[index]);
                // Wraps around, e.g. with 3 slots Down from 2 goes to 0 and Up from 0 goes to 2;
                // the old slot shrinks before the new one grows.
                if (index < count - 1)
                    index++;
                else index = 0;
                sizeup(widgets[index]);
            }
            else if (e.KeyCode == Keys.Up)
            {
                sizedown(widgets[index]);
                if (index > 0)
                    index--;
                else index = Math.Max(count - 1, 0);
                sizeup(widgets[index]);
            }
            else if (e.KeyCode == Keys.Enter)
            {
                if (EnterDown != null)
                    EnterDown(sender, e);
            }
        }

        private void WidgetList_LostFocus(object sender, EventArgs e)
        {
            // Hooked only while shown, so the strip keeps the focus for its keys.
            this.Focus();
        }

        private void WidgetList_Resize(object sender, EventArgs e)
        {
            // Above 480 pixels high, slots are 64 with a 20 gap; otherwise they are 52 with a 10
            // gap, giving widths of 104 or 72. For side 0, Left moves by the width change, e.g. 32
            // to the right when shrinking, keeping the right edge in place.
            if (Height > 240 * vgaAdjust)
            {
                widthWidget = 32*vgaAdjust;
                heightWidget = 32*vgaAdjust;
                gap = 10*vgaAdjust;
                if (side == 0)
                    Left = Left - (widthWidget + gap * 2 - Width);
                if (side == 1)
                    Left = 0;
            }
            else
            {
                widthWidget = 26 * vgaAdjust;
                heightWidget = 26 * vgaAdjust;
                gap = 5*vgaAdjust;
                if (side == 0)
                    Left = Left + (Width - (widthWidget + gap * 2));
                if (side == 1)
                    Left = 0;
            }
            Width = widthWidget + gap * 2;
            set();
        }

        public void show()
        {
            Tag = "set";
            Enabled = true;
            Visible = true;
            BringToFront();
            this.Focus();
            // Each show adds the handler and each hide removes it; removing a new delegate works
            // because delegates with the same target and method compare equal.
            this.LostFocus += new EventHandler(WidgetList_LostFocus);
            setLabel();
        }

        public void hide()
        {
            this.LostFocus -= new EventHandler(WidgetList_LostFocus);
            Tag = "let";
            Enabled = false;
            Visible = false;
            SendToBack();
            clearLabel();
        }

        public bool switchwl()
        {
            // Tag holds "set" while shown; anything else, including null before the first show,
            // counts as hidden.
            if ((string)Tag != "set")
            {
                show();
                return true;
            }
            else
            {
                hide();
                return false;
            }
        }

        private void sizeup(PictureBox box)
        {
            // Grows by gap - 2 on each side, e.g. 18 when gap is 20, turning a 64 slot into 100;
            // sizedown undoes exactly this, so both need the same gap.
            box.Location = new Point(box.Left - (gap-2), box.Top - (gap-2));
            box.Size = new Size(box.Width + (gap-2) * 2, box.Height + (gap-2) * 2);
            clearLabel();
            setLabel();
        }

        private void sizedown(PictureBox box)
        {
            box.Location = new Point(box.Left + (gap-2), box.Top + (gap-2));
            box.Size = new Size(box.Width - (gap-2) * 2, box.Height - (gap-2) * 2);
        }

        public void set()
        {
            if (count == 0) return;
            for (int i = 0; i < count; i++)
            {
                // Slot i starts at y = gap * (i + 1) + heightWidget * i, e.g. 188 for slot 2 with
                // gap 20 and height 64. Resetting every filled slot before enlarging index clears
                // any earlier enlargement.
                widgets[i].Location = new Point(gap, (gap * (i + 1)) + heightWidget * i);
                widgets[i].Size = new Size(widthWidget, heightWidget);
            }
            sizeup(widgets[index]);
        }

        public void clear()
        {
            index = 0;
            set();
            for (int i = 0; i < count; i++)
                widgets[i].Image = null;
            count = 0;
        }

        public void add(Image wimage)
        {
            if (count == 6) return;
            widgets[count].Image = wimage;
            // Adding count to 48, the code of '0', names the slots widget0 to widget5; Tag holds
            // the slot number that widget_MouseDown reads.
            widgets[count].Name = "widget" + (char)(48 + count);
            widgets[count].SizeMode = PictureBoxSizeMode.StretchImage;
            widgets[count].Tag = count;
            widgets[count].Visible = true;
            count++;
        }


        public void setLabel()
        {
            if (Visible == false) return;
            if (labels[index] == null) return;
            // Placed at x = strip width + 4 in the parent's coordinates, level with the slot's
            // normal top; the popup is added to the parent, so the strip needs one.
            popup.Location = new Point(this.Width + 4, (gap * (index + 1)) + heightWidget * index);
            popup.Text = labels[index];            
            this.Parent.Controls.Add(popup);            
            popup.BringToFront();
            this.Parent.Refresh();
        }

        public void clearLabel()
        {
            if (Parent.Controls.Contains(popup))
                Parent.Controls.Remove(popup);
        }

        public void addLabels(string text)
        {
            if (text.Contains('|'))
            {
                // Slots past the last label get none.
                labels = Mtd.tokens(text, '|');
                Array.Resize(ref labels, 6);
            }
            else
            {
                // A single label goes to slot count, the one the next add fills, e.g. after two
                // adds it labels the third image.
                if (count < 6)
                    labels[count] = text;
            }
        }
    }
}
