// Stand-in for NI's TestStand utility classes (long path file functions and the Win32 file wrappers), over
// System.IO. Written from the utility's calls; not NI's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace NationalInstruments.TestStand.Utility.Win32
{
    [Flags]
    public enum FileAttributes
    {
        ReadOnly = 1
    }
}

namespace NationalInstruments.TestStand.Utility
{
    public static class LongPath
    {
        /// <summary>
        /// These pass straight to System.IO's Path, File and Directory, so long paths get only
        /// whatever length handling System.IO gives them.
        /// </summary>
        public static string Combine(params string[] paths) { return Path.Combine(paths); }
        public static string GetFileName(string path) { return Path.GetFileName(path); }
        public static string GetFileNameWithoutExtension(string path) { return Path.GetFileNameWithoutExtension(path); }
        public static string GetExtension(string path) { return Path.GetExtension(path); }
        public static string GetDirectoryName(string path) { return Path.GetDirectoryName(path); }
        public static string GetFullPath(string path) { return Path.GetFullPath(path); }
        public static char[] GetInvalidFileNameChars() { return Path.GetInvalidFileNameChars(); }
        public static char[] GetInvalidPathChars() { return Path.GetInvalidPathChars(); }
    }

    public static class LongFile
    {
        public static bool Exists(string path) { return File.Exists(path); }
        public static void Move(string sourcePath, string destinationPath) { File.Move(sourcePath, destinationPath); }
        public static void Copy(string sourcePath, string destinationPath) { File.Copy(sourcePath, destinationPath); }
        public static void Delete(string path) { File.Delete(path); }
        public static Win32.FileAttributes GetAttributes(string path) { return (Win32.FileAttributes)File.GetAttributes(path); }
        public static void SetAttributes(string path, Win32.FileAttributes attributes) { File.SetAttributes(path, (FileAttributes)attributes); }
    }

    public static class LongDirectory
    {
        public static bool Exists(string path) { return Directory.Exists(path); }
        public static void CreateDirectory(string path) { Directory.CreateDirectory(path); }
    }

    public class LongFileInfo
    {
        readonly FileInfo mInfo;

        public LongFileInfo(string path)
        {
            mInfo = new FileInfo(path);
        }

        public DateTime CreationTime
        {
            get { return mInfo.CreationTime; }
        }
    }

    public static class TSHelper
    {
        // Creates a new empty file named after name, adding _1, _2, ... until the name is free, and returns its path.
        public static string LongCreateUniqueFile(string directory, string name, string extension)
        {
            extension = extension.TrimStart('.');
            for (int number = 0; ; number++)
            {
                string path = Path.Combine(directory, (number == 0 ? name : name + "_" + number) + "." + extension);
                try
                {
                    using (new FileStream(path, FileMode.CreateNew))
                        return path;
                }
                catch (IOException) when (File.Exists(path))
                {
                }
            }
        }
    }
}

public static class Win32
{
    public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    [Flags]
    public enum FileAccess : uint
    {
        GenericRead = 0x80000000,
        GENERIC_READ = GenericRead,
        GenericWrite = 0x40000000
    }

    [Flags]
    public enum FileShare : uint
    {
        FILE_SHARE_READ = 1,
        FILE_SHARE_WRITE = 2
    }

    public enum CreationDisposition : uint
    {
        OpenExisting = 3,
        OPEN_EXISTING = OpenExisting
    }

    [Flags]
    public enum FileAttributes : uint
    {
        Normal = 0x80,
        FILE_ATTRIBUTE_NORMAL = Normal
    }

    public struct FILETIME
    {
        public int dwLowDateTime;
        public int dwHighDateTime;
    }

    public struct WIN32_FIND_DATAW
    {
        public string cFileName;
        public FILETIME ftCreationTime;
    }
}

public static class Win32Wrap
{
    const int ERROR_SHARING_VIOLATION = 32;

    class OpenFile
    {
        public FileStream Stream;
        public Win32.FileAccess Access;
        public Win32.FileShare Share;
    }

    static readonly Dictionary<IntPtr, OpenFile> sOpenFiles = new Dictionary<IntPtr, OpenFile>();
    static int sLastHandle;

    static bool Allows(Win32.FileShare share, Win32.FileAccess access)
    {
        return ((access & Win32.FileAccess.GenericRead) == 0 || (share & Win32.FileShare.FILE_SHARE_READ) != 0)
            && ((access & Win32.FileAccess.GenericWrite) == 0 || (share & Win32.FileShare.FILE_SHARE_WRITE) != 0);
    }

    // Opens an existing file with Windows share modes: an open that the file's other opens do not share fails
    // with a sharing violation.
    public static IntPtr CreateFileW_Long(string path, Win32.FileAccess desiredAccess, Win32.FileShare shareMode, IntPtr securityAttributes,
        Win32.CreationDisposition creationDisposition, Win32.FileAttributes flagsAndAttributes, IntPtr templateFile)
    {
        string fullPath = Path.GetFullPath(path);
        lock (sOpenFiles)
        {
            // Only opens made through this class are checked, unlike Windows, whose share modes
            // also govern opens by other processes.
            if (sOpenFiles.Values.Any(open => open.Stream.Name == fullPath && (!Allows(open.Share, desiredAccess) || !Allows(shareMode, open.Access))))
                throw new IOException("The file '" + path + "' is being used by another process.", new Win32Exception(ERROR_SHARING_VIOLATION));
            System.IO.FileAccess access = (desiredAccess & Win32.FileAccess.GenericWrite) != 0 ? System.IO.FileAccess.ReadWrite : System.IO.FileAccess.Read;
            // The creation disposition, flags, security attributes and template file are ignored,
            // so the file must already exist and is always opened with read and write sharing.
            OpenFile file = new OpenFile { Stream = new FileStream(fullPath, FileMode.Open, access, FileShare.ReadWrite), Access = desiredAccess, Share = shareMode };
            IntPtr handle = new IntPtr(++sLastHandle);
            sOpenFiles.Add(handle, file);
            return handle;
        }
    }

    public static long GetFileSize(IntPtr handle)
    {
        lock (sOpenFiles)
            return sOpenFiles[handle].Stream.Length;
    }

    public static bool CloseHandle(IntPtr handle)
    {
        lock (sOpenFiles)
        {
            OpenFile file;
            if (!sOpenFiles.TryGetValue(handle, out file))
                return false;
            file.Stream.Dispose();
            return sOpenFiles.Remove(handle);
        }
    }

    public class FindFirstFileW_Wrapper : IDisposable
    {
        IEnumerator<string> mFiles;

        public bool FindFirstFileW_Long(string searchPath, out Win32.WIN32_FIND_DATAW findData)
        {
            string directory = Path.GetDirectoryName(searchPath);
            // Only files are enumerated; Windows FindFirstFileW also returns matching directories.
            mFiles = Directory.Exists(directory) ? Directory.EnumerateFiles(directory, Path.GetFileName(searchPath)).GetEnumerator() : null;
            return FindNextFileW(out findData);
        }

        public bool FindNextFileW(out Win32.WIN32_FIND_DATAW findData)
        {
            findData = new Win32.WIN32_FIND_DATAW();
            if (mFiles == null || !mFiles.MoveNext())
                return false;
            long created = File.GetCreationTimeUtc(mFiles.Current).ToFileTimeUtc();
            findData.cFileName = Path.GetFileName(mFiles.Current);
            findData.ftCreationTime.dwLowDateTime = (int)(created & 0xFFFFFFFF);
            findData.ftCreationTime.dwHighDateTime = (int)(created >> 32);
            return true;
        }

        public void Dispose()
        {
            if (mFiles != null)
                mFiles.Dispose();
        }
    }
}
