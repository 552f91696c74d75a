// Stand-in for Microsoft.WindowsMobile.Forms (camera) and Microsoft.WindowsMobile.PocketOutlook (SMS).
// The camera "takes" a blank picture of the asked resolution into a new file; an SMS is appended to
// SmsOutbox.txt in the application folder (the folder of the running program).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Forms
{
    public enum CameraCaptureMode { Still, VideoOnly, VideoWithAudio }

    public class CameraCaptureDialog : IDisposable
    {
        public string Title { get; set; }
        public Size Resolution { get; set; }
        public CameraCaptureMode Mode { get; set; }
        public Control Owner { get; set; }
        public string FileName { get; private set; }

        public DialogResult ShowDialog()
        {
            FileName = Path.Combine(Path.GetTempPath(), "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg");
            using (Bitmap shot = new Bitmap(Resolution.Width, Resolution.Height))
            {
                using (Graphics g = Graphics.FromImage(shot)) g.Clear(Color.White);
                shot.Save(FileName, ImageFormat.Jpeg);
            }
            return DialogResult.OK;
        }

        public void Dispose() { }
    }
}

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class SmsMessage
    {
        public bool RequestDeliveryReport { get; set; }
        private string to, body;

        public SmsMessage(string to, string body)
        {
            this.to = to;
            this.body = body;
        }

        public void Send()
        {
            string outbox = Path.Combine(Path.GetDirectoryName(typeof(SmsMessage).Assembly.Location), "SmsOutbox.txt");
            File.AppendAllText(outbox, "To: " + to + "\n" + body + "\n\n");
        }
    }
}
