/*
 * Wraps SharpZipLib's FastZip to extract a zip archive into a directory; the class keeps no state
 * between calls.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace jvnotify
{
    class MyUnzipper
    {
        public MyUnzipper()
        {
        }

        public void Unzip(string sourcefilename, string destdirectory)
        {
            FastZip fz = new FastZip();
            fz.ExtractZip(sourcefilename, destdirectory, "");
        }
    }
}
