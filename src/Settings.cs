/*
 * Holds user preferences and stores them as JSON via JavaScriptSerializer in a CountyControl
 * folder under local application data. Load falls back to defaults when the file is missing or
 * unreadable, and Save ignores write errors. Rectangles are stored as four-int arrays and exposed
 * through the non-serialized Bounds and OverlayBounds properties. The class also supplies display
 * names for keys and appends lines to a log file in the same folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CountyControl
{
    // Tiny JSON store in %LOCALAPPDATA%\CountyControl\settings.json.
    internal sealed class Settings
    {
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CountyControl");
        private static readonly string FilePath = Path.Combine(Dir, "settings.json");

        /// <summary>
        /// Window and Overlay hold [x, y, width, height]. An array of any other length reads back
        /// as a null rectangle.
        /// </summary>
        public int[] Window { get; set; }
        public bool Maximized { get; set; }
        public int[] Overlay { get; set; }
        public int OverlayOpacity { get; set; } = 92;
        public bool OverlayOpen { get; set; }
        public int? BubbleTop { get; set; }
        public int PttKey { get; set; } = (int)Keys.V;      // Mic
        public int OverlayKey { get; set; } = (int)Keys.F8;  // Overlay window
        public int BodycamKey { get; set; } = (int)Keys.F9;  // Bodycam
        public int ClipKey { get; set; } = (int)Keys.F10;    // Clip
        public string Guild { get; set; }
        public string SkippedVersion { get; set; }
        public string SigninVerifier { get; set; }
        /// <summary>
        /// Defaults to 0, which KeyName shows as "Off".
        /// </summary>
        public int PanicKey { get; set; }

        /// <summary>
        /// ScriptIgnore keeps the serializer away from this computed property; only the int array
        /// behind it is written.
        /// </summary>
        [ScriptIgnore]
        public Rectangle? Bounds
        {
            get { var w = Window; return w != null && w.Length == 4 ? new Rectangle(w[0], w[1], w[2], w[3]) : (Rectangle?)null; }
            set { Window = value == null ? null : new[] { value.Value.X, value.Value.Y, value.Value.Width, value.Value.Height }; }
        }

        [ScriptIgnore]
        public Rectangle? OverlayBounds
        {
            get { var o = Overlay; return o != null && o.Length == 4 ? new Rectangle(o[0], o[1], o[2], o[3]) : (Rectangle?)null; }
            set { Overlay = value == null ? null : new[] { value.Value.X, value.Value.Y, value.Value.Width, value.Value.Height }; }
        }

        public static Settings Load()
        {
            // A missing or malformed file throws, and defaults are returned. A file containing
            // only null deserializes to null, which ?? also replaces with defaults.
            try { return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
            catch (Exception) { return new Settings(); }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Serializes this object's public properties and replaces the whole file on each
                // call.
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
            }
            catch (Exception) { }
        }

        public static string KeyName(int k)
        {
            // Two keys get custom labels and 0 means no key. Any other code uses the Keys enum
            // name, so 121 becomes "F10"; a value not defined in the enum prints as its number.
            if (k == (int)Keys.Oemtilde) return "` (backtick)";
            if (k == (int)Keys.CapsLock) return "Caps Lock";
            if (k == 0) return "Off";
            return ((Keys)k).ToString();
        }

        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "smoke.log"), line + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
