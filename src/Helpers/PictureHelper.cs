using System.IO;

namespace MeltaNor.Helpers
{
    public static class PictureHelper
    {
        /// <summary>
        /// Reads the stream from where it stands to its end.
        /// </summary>
        public static byte[] StreamToArray(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
