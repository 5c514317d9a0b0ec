/*
 * Exposes 25 embedded icon frames as static properties, and each property reads its manifest
 * resource through one shared loader. Nothing is cached: every property read opens the resource
 * stream again and builds a new Icon, so reading the same frame twice gives two separate objects.
 */
using System.Drawing;

namespace jvnotify.Properties
{
    // the tray animation frames, embedded from Properties\earth1.ico .. earth25.ico (blank placeholders)
    internal class Resources
    {
        /// <summary>
        /// The getters differ only in the name string, so a new frame also needs an embedded .ico
        /// with the matching name, or the lookup in Load finds no stream.
        /// </summary>
        internal static Icon earth1 { get { return Load("earth1"); } }
        internal static Icon earth2 { get { return Load("earth2"); } }
        internal static Icon earth3 { get { return Load("earth3"); } }
        internal static Icon earth4 { get { return Load("earth4"); } }
        internal static Icon earth5 { get { return Load("earth5"); } }
        internal static Icon earth6 { get { return Load("earth6"); } }
        internal static Icon earth7 { get { return Load("earth7"); } }
        internal static Icon earth8 { get { return Load("earth8"); } }
        internal static Icon earth9 { get { return Load("earth9"); } }
        internal static Icon earth10 { get { return Load("earth10"); } }
        internal static Icon earth11 { get { return Load("earth11"); } }
        internal static Icon earth12 { get { return Load("earth12"); } }
        internal static Icon earth13 { get { return Load("earth13"); } }
        internal static Icon earth14 { get { return Load("earth14"); } }
        internal static Icon earth15 { get { return Load("earth15"); } }
        internal static Icon earth16 { get { return Load("earth16"); } }
        internal static Icon earth17 { get { return Load("earth17"); } }
        internal static Icon earth18 { get { return Load("earth18"); } }
        internal static Icon earth19 { get { return Load("earth19"); } }
        internal static Icon earth20 { get { return Load("earth20"); } }
        internal static Icon earth21 { get { return Load("earth21"); } }
        internal static Icon earth22 { get { return Load("earth22"); } }
        internal static Icon earth23 { get { return Load("earth23"); } }
        internal static Icon earth24 { get { return Load("earth24"); } }
        internal static Icon earth25 { get { return Load("earth25"); } }

        /// <summary>
        /// The manifest name is the fixed prefix, the frame name and .ico, so earth7 is looked up
        /// as jvnotify.Properties.earth7.ico; the lookup is case-sensitive and returns null when no
        /// resource has that exact name.
        /// </summary>
        private static Icon Load(string name)
        {
            return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("jvnotify.Properties." + name + ".ico"));
        }
    }
}
