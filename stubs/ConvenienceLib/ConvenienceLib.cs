// Stand-in for the ConvenienceLib helper library, which cannot be had; only the members that
// DataFormatConverter calls.
using System.IO;
using System.IO.Compression;

namespace Greet.ConvenienceLib
{
    public static class CompDecomp
    {
        /// <summary>Gunzips the whole of a seekable input, from its start, into the output.</summary>
        public static void Decompress(Stream input, Stream output)
        {
            input.Position = 0;
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress, true))
                gzip.CopyTo(output);
        }
    }

    public static class FilesFolders
    {
        /// <summary>Creates the folder that will hold the given file path.</summary>
        public static void CreateFolder(string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
        }
    }
}
