/*
 * Plain data holder for a file location, identifier, unlock code, size, optional byte payload and
 * SD-card flag, filled in by one of three constructors.
 */
using System.IO;

namespace Dorleren.Cartography.DeviceInteraction.Classes
{
    public class UpdateInfo
    {
        public FileInfo File { get; private set; }
        public string FileLocation { get; set; }
        public byte[] Gma { get; set; }
        public string Identifier { get; set; }
        public bool IsInstallToSd { get; set; }
        public long Size { get; set; }
        public string UnlockCode { get; set; }

        public UpdateInfo()
        {
            FileLocation = null;
            Identifier = string.Empty;
            IsInstallToSd = false;
            UnlockCode = string.Empty;
        }

        /// <summary>
        /// Leaves File and Gma null; Size is whatever the caller passes, defaulting to 0.
        /// </summary>
        public UpdateInfo(string @file, string identifier, string unlockCode, bool isInstallToSd = false, long size = 0)
        {
            FileLocation = @file;
            Identifier = identifier;
            IsInstallToSd = isInstallToSd;
            Size = size;
            UnlockCode = unlockCode;
        }

        public UpdateInfo(FileInfo @file, string identifier, string unlockCode, byte[] gma = null,
                          bool isInstallToSd = false)
        {
            File = @file;
            FileLocation = @file.FullName;
            // Substitutes an empty array so Gma is never null after this constructor.
            Gma = gma ?? new byte[0];
            Identifier = identifier;
            IsInstallToSd = isInstallToSd;
            // Integer division truncates to whole kilobytes, e.g. a 2047-byte file gives 1 and a
            // 1000-byte file gives 0.
            Size = @file.Length/1024;
            UnlockCode = unlockCode;
        }
    }
}
