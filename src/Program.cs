/*
 * Waits for a process given by its id to exit, copies a staging folder's files into a destination
 * folder, and can then start a program. Main passes the raw arguments to Update. Update polls
 * ProcessIsRun and then calls CopyUpdate. CopyUpdate uses GetRelativeFileName to turn every file
 * into a path relative to its root folder, and uses CanUse to test the files it would overwrite
 * before copying anything. Any exception reaches Main's handler, which appends the message and
 * stack trace to update.log in the destination folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Globalization;


namespace Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Updater start...");
                foreach (var i in args)
                {
                    Console.WriteLine(i);
                }
                Update(args);
                Console.WriteLine("Updater end...");
            }
            catch (Exception ex)
            {
                // The log goes into the destination folder, which is the third argument;
                // FileMode.Append creates update.log if it does not exist.
                using (FileStream fs = File.Open(Path.Combine(args[2], "update.log"), FileMode.Append))
                {
                    var messageTitle = String.Format(" 'updater.exe' {0} {1}", DateTime.Now.ToString("u"), ex.Message);
                    var messageDetail = String.Format("{0}\r\n", ex.StackTrace);
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
                    Byte[] message = new UTF8Encoding(true).GetBytes(messageTitle + "\r\n----\r\n" + messageDetail + "\r\n");
                    fs.Write(message, 0, message.Length);
                    fs.Close();
                }
            }
        }

        private static void Update(IList<string> args)
        {
            // Arguments are the process id, the staging folder, the destination folder and an
            // optional program to start; int.Parse throws on a non-numeric id, and that error is
            // logged.
            var processId = int.Parse(args[0]);
            var update = args[1];
            var destination = args[2];
            var run = args.Count > 3 ? args[3] : null;
            if (!ProcessIsRun(processId))
            {
                CopyUpdate(update, destination);
            }
            else
            {
                // The delays grow as 0, 500, 1000, 1500 and 2000 ms, so the process gets about 5
                // seconds to exit before the final check throws.
                for (int i = 0; i < 5; i++)
                {
                    Thread.Sleep(i*500);
                    if (!ProcessIsRun(processId))
                        break;
                }
                if (ProcessIsRun(processId))
                    throw new Exception("Process still started");
                CopyUpdate(update, destination);
            }
            if (!String.IsNullOrEmpty(run))
                Process.Start(run);
        }

        private static void CopyUpdate(string updateDir, string destinationDir)
        {
            var destinationFolder = new DirectoryInfo(destinationDir);
            var updateFolder = new DirectoryInfo(updateDir);

            // Both lists hold relative paths, so Intersect can match the same file in the two
            // trees.
            var updateFiles = updateFolder.GetFiles("*.*", SearchOption.AllDirectories).Select(fi => GetRelativeFileName(updateDir, fi.FullName)).ToArray();
            var currentFiles = destinationFolder.GetFiles("*.*", SearchOption.AllDirectories).Select(fi => GetRelativeFileName(destinationDir, fi.FullName)).ToArray();
            // Only files that will be overwritten are opened for writing; if any of them is
            // locked, nothing is copied.
            if (currentFiles.Intersect(updateFiles).Any(f => !CanUse(Path.Combine(destinationDir, f))))
                throw new AccessViolationException();

            foreach (var file in updateFiles)
            {
                var dest = Path.Combine(destinationFolder.FullName, file);
                var src = Path.Combine(updateFolder.FullName, file);
                if (File.Exists(dest))
                    File.Delete(dest);
                var directoryName = new FileInfo(dest).DirectoryName;
                if (directoryName != null && (!Directory.Exists(directoryName)))
                    Directory.CreateDirectory(directoryName);
                File.Copy(src, dest, true);
                Console.WriteLine("File copied: {0}", file);
            }
            // The staging folder is removed only after every file has been copied.
            Directory.Delete(updateDir, true);
        }

        private static bool ProcessIsRun(int processId)
        {
            try
            {
                // GetProcessById throws when no process has that id, and this is taken to mean the
                // process has exited.
                Process.GetProcessById(processId);
                return true;
            }
            catch 
            {
                return false;
            }
        }

        private static string GetRelativeFileName(string parentFolder, string fileName)
        {
            return Path.GetRelativePath(parentFolder, fileName);
        }

        private static bool CanUse(string fileName)
        {
            try
            {
                using (var fs = File.OpenWrite(fileName))
                    fs.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
