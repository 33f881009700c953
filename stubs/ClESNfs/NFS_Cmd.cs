// Stand-in for the product's file service: the client the code calls to reach an NFS server (ip,
// port and a Windows login) that keeps case pictures, attachments, backups and synchronisation
// files. No such server can be had here, so every server is one root folder on this machine:
// a remote path "D:\share\a.png" (or "\\host\share\a.png") is the file <root>/D/share/a.png.
// The address and login are not checked. Transfers run at once, also when asked to run in the
// background; GetLoadState reports a folder transfer by its number. A failed call returns false
// (or "") and leaves ErrNumber/ErrDesc; a missing file or folder is ErrNumber 2 with an ErrDesc
// starting "No such file or directory", as callers expect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace ClESNfs
{
    public class NFS_Cmd
    {
        public const int E_FAIL = 1, E_FILENOEXIST = 2, E_BADPATH = 3, E_EXISTS = 17;
        private static int s_task;
        private static readonly Dictionary<int, ClCLSS> s_states = new Dictionary<int, ClCLSS>();

        /// <summary>The folder that stands for the file servers.</summary>
        public string Root { get; }
        public int ErrNumber { get; private set; }
        public string ErrDesc { get; private set; } = "";

        /// <summary>Uses (and creates) root as the servers' folder; a root that cannot be made leaves the error set.</summary>
        public NFS_Cmd(string root)
        {
            Root = Path.GetFullPath(Local(root));
            Run(() => Directory.CreateDirectory(Root));
        }

        /// <summary>Copies a local file to a remote file, making its folders; size gets the bytes sent.</summary>
        public bool Upload(string ip, int port, string user, string pwd, string localFile, string remoteFile, bool background, ref int size)
        {
            int n = 0;
            bool ok = Run(() =>
            {
                string src = Local(localFile);
                if (!File.Exists(src)) return Missing(localFile);
                string dst = Remote(remoteFile);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(src, dst, true);
                n = (int)new FileInfo(dst).Length;
                return true;
            });
            size = n;
            return ok;
        }

        /// <summary>Copies a remote file into a local folder under localName (the remote name when empty); size gets the bytes received.</summary>
        public bool Download(string ip, int port, string user, string pwd, string remoteFile, string localDir, string localName, bool background, ref int size)
        {
            int n = 0;
            bool ok = Run(() =>
            {
                string src = Remote(remoteFile);
                if (!File.Exists(src)) return Missing(remoteFile);
                string dir = Local(localDir);
                Directory.CreateDirectory(dir);
                string dst = Path.Combine(dir, string.IsNullOrEmpty(localName) ? Path.GetFileName(src) : localName);
                File.Copy(src, dst, true);
                n = (int)new FileInfo(dst).Length;
                return true;
            });
            size = n;
            return ok;
        }

        /// <summary>Copies one remote file to another remote path.</summary>
        public bool Copy(string ip, int port, string user, string pwd, string srcFile, string dstFile) => Run(() =>
        {
            string src = Remote(srcFile);
            if (!File.Exists(src)) return Missing(srcFile);
            string dst = Remote(dstFile);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst))) File.Copy(src, dst, true);
            return true;
        });

        public bool DelFile(string ip, int port, string user, string pwd, string remoteFile) => Run(() =>
        {
            string f = Remote(remoteFile);
            if (!File.Exists(f)) return Missing(remoteFile);
            File.Delete(f);
            return true;
        });

        /// <summary>Removes a remote folder with everything in it.</summary>
        public bool Rm(string ip, int port, string user, string pwd, string remoteDir) => Run(() =>
        {
            string d = Remote(remoteDir);
            if (!Directory.Exists(d)) return Missing(remoteDir);
            if (d == Root) return Fail(E_BADPATH, "Cannot remove the root: " + remoteDir);
            Directory.Delete(d, true);
            return true;
        });

        /// <summary>Makes a remote folder and its parents; with failIfExists an existing folder is an error.</summary>
        public bool Mk(string ip, int port, string user, string pwd, string remoteDir, bool failIfExists) => Run(() =>
        {
            string d = Remote(remoteDir);
            if (failIfExists && Directory.Exists(d)) return Fail(E_EXISTS, "File exists: " + remoteDir);
            Directory.CreateDirectory(d);
            return true;
        });

        /// <summary>The files of a remote folder: &lt;directory_list&gt;&lt;file name="" size="" time=""/&gt;...; "" with the error set when it fails.</summary>
        public string ListFile(string ip, int port, string user, string pwd, string remoteDir)
        {
            string xml = "";
            Run(() =>
            {
                string d = Remote(remoteDir);
                if (!Directory.Exists(d)) return Missing(remoteDir);
                var doc = new XmlDocument();
                XmlElement root = doc.CreateElement("directory_list");
                doc.AppendChild(root);
                foreach (FileInfo f in new DirectoryInfo(d).GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal))
                {
                    XmlElement e = doc.CreateElement("file");
                    e.SetAttribute("name", f.Name);
                    e.SetAttribute("size", f.Length.ToString());
                    e.SetAttribute("time", f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    root.AppendChild(e);
                }
                xml = doc.OuterXml;
                return true;
            });
            return xml;
        }

        /// <summary>The disks of the server: &lt;DiskInfoList&gt;&lt;disk name="D:" total="" free=""/&gt;..., one per one-letter folder of the root.</summary>
        public string ListDisk(string ip, int port, string user, string pwd)
        {
            string xml = "";
            Run(() =>
            {
                var doc = new XmlDocument();
                XmlElement root = doc.CreateElement("DiskInfoList");
                doc.AppendChild(root);
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Root));
                foreach (DirectoryInfo d in new DirectoryInfo(Root).GetDirectories().Where(d => d.Name.Length == 1 && char.IsLetter(d.Name[0])).OrderBy(d => d.Name))
                {
                    XmlElement e = doc.CreateElement("disk");
                    e.SetAttribute("name", char.ToUpperInvariant(d.Name[0]) + ":");
                    e.SetAttribute("total", drive.TotalSize.ToString());
                    e.SetAttribute("free", drive.AvailableFreeSpace.ToString());
                    root.AppendChild(e);
                }
                xml = doc.OuterXml;
                return true;
            });
            return xml;
        }

        /// <summary>Copies a local folder into a remote folder (as remoteParent\name); task gets the number of this transfer.</summary>
        public bool UploadFolder(string ip, int port, string user, string pwd, string localDir, string remoteParent, bool background, int option, ref int task)
        {
            task = Interlocked.Increment(ref s_task);
            var state = new ClCLSS { Task = task };
            bool ok = Run(() =>
            {
                string src = Local(localDir).TrimEnd('/', '\\');
                if (!Directory.Exists(src)) return Missing(localDir);
                CopyDir(src, Path.Combine(Remote(remoteParent), Path.GetFileName(src)), state);
                return true;
            });
            return Ended(state, ok);
        }

        /// <summary>Copies a remote folder into a local folder (as localParent/name); task gets the number of this transfer.</summary>
        public bool DownloadFolder(string ip, int port, string user, string pwd, string remoteDir, string localParent, bool background, int option, ref int task)
        {
            task = Interlocked.Increment(ref s_task);
            var state = new ClCLSS { Task = task };
            bool ok = Run(() =>
            {
                string src = Remote(remoteDir);
                if (!Directory.Exists(src)) return Missing(remoteDir);
                CopyDir(src, Path.Combine(Local(localParent), Path.GetFileName(src)), state);
                return true;
            });
            return Ended(state, ok);
        }

        /// <summary>The state of folder transfer task; an unknown number is error E_BADPATH.</summary>
        public ClCLSS GetLoadState(int task)
        {
            ErrNumber = 0;
            ErrDesc = "";
            lock (s_states)
                if (s_states.TryGetValue(task, out ClCLSS state)) return state;
            Fail(E_BADPATH, "No such transfer: " + task);
            return new ClCLSS { Task = task, ErrNumber = ErrNumber, ErrDesc = ErrDesc };
        }

        private bool Ended(ClCLSS state, bool ok)
        {
            state.Done = true;
            state.ErrNumber = ErrNumber;
            state.ErrDesc = ErrDesc;
            lock (s_states) s_states[state.Task] = state;
            return ok;
        }

        private static void CopyDir(string src, string dst, ClCLSS state)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src))
            {
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
                state.Files++;
                state.Bytes += new FileInfo(f).Length;
            }
            foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)), state);
        }

        /// <summary>The file of a remote path under the root; a path that leaves the root is refused.</summary>
        private string Remote(string path)
        {
            string s = (path ?? "").Replace('\\', '/');
            if (s.StartsWith("//"))
            {
                int i = s.IndexOf('/', 2);
                s = i < 0 ? "" : s.Substring(i);
            }
            if (s.Length >= 2 && s[1] == ':' && char.IsLetter(s[0])) s = char.ToUpperInvariant(s[0]) + s.Substring(2);
            List<string> parts = s.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Count == 0 || parts.Any(p => p == ".." || p == "."))
                throw new NfsException(E_BADPATH, "Bad path: " + path);
            return Path.Combine(Root, Path.Combine(parts.ToArray()));
        }

        private static string Local(string path) => Path.DirectorySeparatorChar == '/' ? (path ?? "").Replace('\\', '/') : path ?? "";

        private bool Run(Func<bool> op)
        {
            ErrNumber = 0;
            ErrDesc = "";
            try { return op(); }
            catch (NfsException e) { return Fail(e.Number, e.Message); }
            catch (FileNotFoundException e) { return Fail(E_FILENOEXIST, "No such file or directory: " + e.FileName); }
            catch (DirectoryNotFoundException e) { return Fail(E_FILENOEXIST, "No such file or directory: " + e.Message); }
            catch (Exception e) { return Fail(E_FAIL, e.Message); }
        }

        private void Run(Action op) => Run(() => { op(); return true; });

        private bool Missing(string path) => Fail(E_FILENOEXIST, "No such file or directory: " + path);

        private bool Fail(int number, string desc)
        {
            ErrNumber = number;
            ErrDesc = desc;
            return false;
        }

        private class NfsException : Exception
        {
            public int Number { get; }
            public NfsException(int number, string message) : base(message) { Number = number; }
        }
    }
}
