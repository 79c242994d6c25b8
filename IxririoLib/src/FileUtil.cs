/*
 * Static file and directory helpers. Except for the two directory-level helpers, each treats
 * pathDest as a target directory and keeps the source's name.
 */
using System;
using System.IO;

namespace Ixririo.Lib
{
    public class FileUtil
    {
        /// <summary>指定ディレクトリから指定日前のファイルを削除します。</summary>
        /// <param name="pathDir">指定ディレクトリ</param>
        /// <param name="n">指定日</param>
        public static void DeleteFilesBefore(string pathDir, int n)
        {
            // Checks only top-level files, not subdirectories. A file goes when its last write
            // time plus n days is before now: with n=7, a file written 8 days ago is deleted and
            // one written 6 days ago is kept.
            if (!Directory.Exists(pathDir))
            {
                return;
            }
            string[] files = Directory.GetFiles(pathDir);
            DateTime now = DateTime.Now;
            foreach (string file in files)
            {
                if (File.GetLastWriteTime(file).AddDays(n) < now)
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>指定したパスのディレクトリを作成する</summary>
        public static void CreateEmptyDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                // Deletes any existing directory recursively, so its contents are lost.
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
        }

        /// <summary>pathSource のファイルを pathDest へ移動する。</summary>
        public static void MoveFile(string pathSource, string pathDest)
        {
            if (File.Exists(pathSource))
            {
                // A missing source does nothing. The two-argument File.Move throws if the target
                // file already exists.
                File.Move(pathSource, Path.Combine(pathDest, Path.GetFileName(pathSource)));
            }
        }

        /// <summary>pathSource のディレクトリを pathDest へ移動する。</summary>
        public static void MoveDirectory(string pathSource, string pathDest)
        {
            if (Directory.Exists(pathSource))
            {
                Directory.Move(pathSource, Path.Combine(pathDest, Path.GetFileName(pathSource)));
            }
        }

        /// <summary>指定したパスのファイルを他の場所にコピーする。</summary>
        public static void CopyFile(string pathSource, string pathDest)
        {
            if (File.Exists(pathSource))
            {
                // Overwrites an existing copy.
                File.Copy(pathSource, Path.Combine(pathDest, Path.GetFileName(pathSource)), true);
            }
        }

        /// <summary>指定したパスのディレクトリを他の場所にフォルダなファイルと同時にコピーする。</summary>
        public static void CopyDirectory(string pathSource, string pathDest)
        {
            if (Directory.Exists(pathSource))
            {
                // The source directory itself is recreated inside pathDest: "a\b" copied to "c"
                // becomes "c\b". Attributes are copied only when that directory is newly created.
                string dirName = Path.GetFileName(pathSource);
                string strTrueDest = Path.Combine(pathDest, dirName);

                if (!Directory.Exists(strTrueDest))
                {
                    Directory.CreateDirectory(strTrueDest);

                    File.SetAttributes(strTrueDest, File.GetAttributes(pathSource));
                }
                string[] files = Directory.GetFiles(pathSource);

                foreach (string eachFile in files)
                {
                    File.Copy(eachFile, Path.Combine(strTrueDest, Path.GetFileName(eachFile)), true);
                }
                string[] dirs = Directory.GetDirectories(pathSource);
                foreach (string eachDir in dirs)
                {
                    // Each subdirectory is copied into the new directory, so the whole tree is
                    // reproduced and existing files are overwritten.
                    CopyDirectory(eachDir, strTrueDest);
                }
            }
        }
    }
}
