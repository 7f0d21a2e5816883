/*
 * Holds user settings as public, mutable fields with defaults, including position, size, motion,
 * topmost, sound, language and version.
 */
namespace ZalreZo
{
    public sealed class Preferences
    {
        public double Left = -1;
        public double Top = -1;
        public double Size = 96.0;
        public bool Motion = true;
        public bool AlwaysOnTop = false;
        public bool Sound = true;
        public string Language = "ru";
        public int Version = 2;
    }
}
