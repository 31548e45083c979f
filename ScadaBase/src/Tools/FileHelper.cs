/*
 * Reads a text file into a list of non-empty lines and writes a list of lines back out. When no
 * encoding is given for reading, the file is sniffed first: a UTF-8 or UTF-16 little-endian byte
 * order mark, then an all-ASCII scan, else the system default. Reading swallows errors and returns
 * an empty list, while writing lets them reach the caller.
 */
using System.Text;

namespace ScadaBase.Tools
{
    public class FileHelper
    {
        /// <summary>
        /// Returns an empty list for a missing or unreadable file.
        /// </summary>
        public static List<string> GetLines(string path, Encoding? encoding = null)
        {
            List<string> lines = new List<string>();
            if (!File.Exists(path))
            {
                return lines;
            }

            Encoding fileEncoding = Encoding.UTF8;

            if (encoding != null)
            {
                fileEncoding = encoding;
            }
            else
            {
                fileEncoding = GetFileEncoding(path);
            }

            try
            {
                using StreamReader reader = new StreamReader(path, fileEncoding);
                string text = reader.ReadToEnd();
                reader.Close();
                // Splitting on CR and LF separately and removing empty entries also drops blank
                // lines, so "a\r\n\r\nb" gives ["a", "b"] and line positions are not kept.
                return text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            catch
            {
                return lines;
            }
        }

        public static void SetContent(string path, List<string> lines, Encoding? encoding = null)
        {
            Encoding fileEncoding = Encoding.UTF8;
            if (encoding != null)
            {
                fileEncoding = encoding;
            }

            // Overwrites the file; an error is passed on to the caller.
            using StreamWriter writer = new StreamWriter(path, false, fileEncoding);
            foreach (string line in lines)
            {
                writer.WriteLine(line);
            }
            writer.Close();
        }

        /// <summary>
        /// Only the first three bytes are checked for a mark. FF FE with a nonzero third byte picks
        /// UTF-16 LE; with a zero third byte it falls through to the ASCII scan, which then fails
        /// on the FF byte. A file shorter than three bytes skips the mark check, so an empty file
        /// reads as ASCII.
        /// </summary>
        private static Encoding GetFileEncoding(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    if (fs.Length >= 3)
                    {
                        byte[] bom = new byte[3];
                        fs.Read(bom, 0, 3);

                        if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                        {
                            return Encoding.UTF8;
                        }
                        else if (bom[0] == 0xFF && bom[1] == 0xFE && bom[2] != 0x00)
                        {
                            return Encoding.Unicode;
                        }
                    }

                    fs.Position = 0;
                    // The whole file is read into memory only to look for any byte above 0x7F.
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);

                    bool isAscii = true;
                    foreach (byte b in buffer)
                    {
                        if (b > 0x7F)
                        {
                            isAscii = false;
                            break;
                        }
                    }

                    if (isAscii)
                    {
                        return Encoding.ASCII;
                    }
                }
            }
            catch
            {
            }

            // Reached when the scan finds a non-ASCII byte without a recognised mark, or when
            // opening or reading fails.
            return Encoding.Default;
        }
    }
}
