using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
namespace CountyControl;

/// <summary>
/// Bodycam source: grabs the primary screen, where the game runs, on a thread of its own, scales it
/// to 960 pixels wide and hands each frame on as a base64 JPEG, pausing a fifth of a second between
/// frames.
/// </summary>
sealed class GameCapture : IDisposable
{
    const int FrameWidth = 960, IntervalMs = 200;
    readonly Action<string> onFrame, onError;
    readonly object gate = new();
    bool stopped;

    public GameCapture(Action<string> onFrame, Action<string> onError)
    {
        this.onFrame = onFrame;
        this.onError = onError;
    }

    public void Start() => new Thread(Run) { IsBackground = true, Name = "bodycam" }.Start();

    void Run()
    {
        try
        {
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var quality = new EncoderParameters(1);
            quality.Param[0] = new EncoderParameter(Encoder.Quality, 60L);
            while (true)
            {
                var screen = Screen.PrimaryScreen.Bounds;
                using var shot = new Bitmap(screen.Width, screen.Height);
                using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                using var small = new Bitmap(shot, FrameWidth, screen.Height * FrameWidth / screen.Width);
                using var data = new MemoryStream();
                small.Save(data, jpeg, quality);
                // Frames are handed on under the lock, so none comes after Dispose returns.
                lock (gate)
                {
                    if (stopped) return;
                    onFrame(Convert.ToBase64String(data.ToArray()));
                    Monitor.Wait(gate, IntervalMs);
                    if (stopped) return;
                }
            }
        }
        catch (Exception ex)
        {
            lock (gate)
            {
                if (stopped) return;
                stopped = true;
                onError(ex.Message);
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            stopped = true;
            Monitor.PulseAll(gate);
        }
    }
}
