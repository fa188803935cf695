/*
 * Rewrites a UNC path to the same location under a mapped network drive letter, using mpr.dll's
 * WNetGetConnectionW to read which share each network drive points to. Paths that are not UNC, or
 * that no mapped drive covers, come back unchanged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WorkBuddyShareTarget
{
    internal static class MappedDrivePathResolver
    {
        private const int NoError = 0;
        private const int MaxRemoteNameLength = 1024;

        [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnectionW(string localName, StringBuilder remoteName, ref int length);

        public static string ToDrivePath(string path)
        {
            // Only paths beginning with two backslashes are treated as UNC.
            if (!path.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return path;
            }

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Network)
                {
                    continue;
                }

                // Drive names look like "Z:\"; the backslash is trimmed because the connection
                // lookup takes the device name "Z:".
                string localName = drive.Name.TrimEnd('\\');
                string remoteName = GetRemoteName(localName);
                if (remoteName == null)
                {
                    continue;
                }

                // With Z: mapped to \\server\share, the path \\server\share gives "Z:\", and
                // \\server\share\apps gives "Z:\apps"; the required backslash after the root stops
                // \\server\share2 from matching. The first matching drive wins.
                string remoteRoot = remoteName.TrimEnd('\\');
                if (path.Equals(remoteRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return localName + "\\";
                }

                if (path.StartsWith(remoteRoot + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return localName + path.Substring(remoteRoot.Length);
                }
            }

            return path;
        }

        private static string GetRemoteName(string localName)
        {
            // The buffer holds 1024 characters; any non-zero return, such as a buffer too small or
            // a drive that is not connected, yields null and the drive is skipped.
            int length = MaxRemoteNameLength;
            var remoteName = new StringBuilder(length);
            if (WNetGetConnectionW(localName, remoteName, ref length) != NoError)
            {
                return null;
            }

            return remoteName.ToString();
        }
    }
}
