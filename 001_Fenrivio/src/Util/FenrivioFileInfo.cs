/*
 * Describes a file by name, total size and bytes downloaded, and shows the name with a readable
 * size.
 */
namespace Fenrivio.Util
{
    public class FenrivioFileInfo
    {
        public string Filename { get; set; }
        public long Size { get; set; }
        public long Downloaded { get; set; }

        /// <summary>
        /// Below 1024 bytes it shows the exact count, and below 1 MiB rounded kilobytes, so 1536
        /// gives "2 KB". Above that, integer division first drops any remainder under 1 KiB, so
        /// 3145728 gives "3.0 MB".
        /// </summary>
        public override string ToString()
        {
            if (Size < 1024)
            {
                return string.Format("{0} ({1} bytes)", Filename, Size);
            }

            if (Size < 1024 * 1024)
            {
                return string.Format("{0} ({1:0 KB})", Filename, Size / 1024f);
            }

            return string.Format("{0} ({1:0.0 MB})", Filename, Size / 1024 / 1024f);
        }
    }
}
