using System;
using System.IO;
using lanlaNix.LocalServer.IO;
using System.Collections.Generic;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer.IO
{
    public class BoxFileStreamConfig : DatabaseConfig
    {
        public long AppTimeout;
        public static Type AdapterType = null;
        public static String RootPath = "";
        public static String Root(String path)
        {
            if (path == null || path.Trim().Length == 0)
            {
                return path;
            }
            path = RutRoot(path);
            RootPath = path;
            return path;
        }

        internal static String RutRoot(String path)
        {
            path = path.Trim();
            if (!(path.Length < 1 || path.EndsWith("/") || path.EndsWith("\\")))
            {
                if (path.Contains("\\"))
                {
                    path += "\\";
                }
                else
                {
                    path += "/";
                }
            }
            return path;
        }

        public string LocalRootPath = RootPath;
        private static Dictionary<string, FNone> _openedFiles = new Dictionary<string, FNone>();
        public BoxFileStreamConfig()
        {
            CacheLength = MB(256);
            FileIncSize = (int)MB(2);
            ReadStreamCount = 4;
            if (AdapterType != null)
            {
                adapter = (DatabaseConfig)Activator.CreateInstance(AdapterType);
            }
        }
        private DatabaseConfig adapter;
        public override IBStream CreateStream(String path, StreamAccess access)
        {
            if (adapter != null)
            {
                return adapter.CreateStream(path, access);
            }
            return CreateStream(FlushBeforeRead, path, access);
        }

        private System.IO.FileStream _fileStream(String path, StreamAccess streamAccess)
        {
            var access = streamAccess == StreamAccess.ReadWrite ? FileAccess.ReadWrite : FileAccess.Read;
            var share = streamAccess == StreamAccess.ReadWrite ? FileShare.Read : FileShare.ReadWrite;
            if (AppTimeout > 0)
            {
                share = FileShare.ReadWrite;
            }
            var option = FileOptions.RandomAccess;
            var len = 1;
            FileStream fs = null;
            try
            {
                fs = MTable.FileStreamHelper(path, FileMode.OpenOrCreate, access, share, len, option);
            }
            catch
            {
                if (BoxSystem.FileStreamInfo == null)
                {
                    BoxSystem.FileStreamInfo = "use simple";
                }
                fs = MTable.FileStreamHelper(path, FileMode.OpenOrCreate, access, share, len);
            }
            return fs;
        }

        private IBStream CreateStream(bool flushBeforeRead, String path, StreamAccess access)
        {
            var fullPath = GetFullPath(path);
            ActionCallback closeEvent = null;
            var strTwice = "File Opened Twice, ";
            if (AppTimeout == 0 && access == StreamAccess.ReadWrite && _openedFiles != null)
            {
                lock (_openedFiles)
                {
                    if (_openedFiles.ContainsKey(fullPath))
                    {
                        ExceptionHelper.Throw(strTwice + fullPath + ", Threads", null);
                    }
                    else
                    {
                        _openedFiles.Add(fullPath, FNone.Value);
                    }
                }
                closeEvent = delegate { lock (_openedFiles) { _openedFiles.Remove(fullPath); } };
            }
            FileStream fs = null;
            try
            {
                fs = _fileStream(fullPath, access);
                if (access == StreamAccess.ReadWrite && _openedFiles != null && !BoxSystem.MS.File.Space(fs, long.MaxValue - 16, 1, AppTimeout))
                {
                    ExceptionHelper.Throw(strTwice + fullPath + ", Applications", null);
                }
            }
            catch
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
                if (closeEvent != null)
                {
                    closeEvent();
                }
                throw;
            }
            return StreamWrapper.Wrap(flushBeforeRead, closeEvent, fs);
        }

        public string GetFullPath(String path)
        {
            return LocalRootPath + path;
        }
        public override bool ExistsStream(string path)
        {
            if (adapter != null)
            {
                return adapter.ExistsStream(path);
            }
            return BoxSystem.MS.File.Exists(GetFullPath(path));
        }

        public override SwapType GetSwapType()
        {
            if (adapter != null)
            {
                return adapter.GetSwapType();
            }
            return base.GetSwapType();
        }

        public override void Dispose()
        {
            adapter = DisposeHelper.SafeDispose(adapter);
            base.Dispose();
        }
    }
}
