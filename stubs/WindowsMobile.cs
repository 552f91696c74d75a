// Stand-in for Microsoft.WindowsMobile.Forms (camera) and Microsoft.WindowsMobile.PocketOutlook (SMS). Skeleton.
using System;
using System.Drawing;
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
        public DialogResult ShowDialog() { return DialogResult.Cancel; }
        public void Dispose() { }
    }
}

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class SmsMessage
    {
        public bool RequestDeliveryReport { get; set; }
        public SmsMessage(string to, string body) { }
        public void Send() { }
    }
}
