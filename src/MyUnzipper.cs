using ICSharpCode.SharpZipLib.Zip;

namespace jvnotify
{
    class MyUnzipper
    {
        public MyUnzipper()
        {
        }

        public void Unzip(string sourcefilename, string destfilename)
        {
            FastZip fz = new FastZip();
            fz.ExtractZip(sourcefilename, destfilename, "");
        }
    }
}
