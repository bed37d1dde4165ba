/*
 * Appends timestamped lines to a text log and rotates the log once it grows large. The constructor
 * makes sure the file exists, creating its folder when needed, or runs the size check if the file
 * is already there. Each write runs that size check first, then appends inside a lock on the same
 * object, and records whether the append failed in _error instead of throwing.
 */
using System;
using System.IO;

namespace TelvaDex.Utilities
{
    public class AppLogWriter
    {
        public string _filePath;
        /// <summary>
        /// Set to true when the most recent append threw, and back to false after an append
        /// succeeds.
        /// </summary>
        public Boolean _error;

        /// <summary>
        /// Both rotation and appending lock on this object, so within one instance a write cannot
        /// interleave with a file move.
        /// </summary>
        private Object _syncObject = new Object();

        public AppLogWriter(String FilePath)
        {
            if (File.Exists(FilePath))
            {
                manageFileSize(FilePath);
            }
            // A bare file name has no folder part, so the folder is taken from the full path.
            else if (Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(FilePath))))
            {
                File.Create(FilePath).Dispose();
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.Create(FilePath).Dispose();
            }

            _filePath = FilePath;
        }

        public void manageFileSize(String FilePath)
        {
            lock (_syncObject)
            {
                FileInfo FI = new FileInfo(FilePath);
                // The file is rotated only past 500000 bytes: a 500000-byte file stays, and a
                // 500001-byte file is moved.
                if (FI.Length > 500000)
                {
                    String Dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                    String FileName = Path.GetFileNameWithoutExtension(FilePath);
                    // The archive name is the log's name without its extension plus a 14-digit
                    // timestamp to the second, with .txt always appended.
                    String ArchivePath = Dir + "//Archive//" + FileName + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";

                    if (!Directory.Exists(ArchivePath))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(ArchivePath));
                    }

                    File.Move(FilePath, ArchivePath);
                    // An empty file is recreated right away, so the log path exists again for the
                    // next append.
                    File.Create(FilePath).Dispose();
                }
            }
        }

        public void writeLogWithTimeStamp(String stringToWrite)
        {
            // This runs outside the try block, so a failure during rotation reaches the caller and
            // does not set _error.
            manageFileSize(_filePath);
            lock (_syncObject)
            {
                try
                {
                    using (StreamWriter fileWriter = new StreamWriter(_filePath, true))
                    {
                        String timeStamp = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                        // Produces lines such as "<MM/dd/yyyy HH:mm:ss> message", with the angle
                        // brackets around the time.
                        timeStamp = "<" + timeStamp + "> " + stringToWrite;
                        fileWriter.WriteLine(timeStamp);
                    }

                    _error = false;
                }

                catch
                {
                    _error = true;
                }
            }
        }
    }
}
