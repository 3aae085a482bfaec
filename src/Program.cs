/*
 * Runs a launcher assembly kept in the user's application data folder. It first compares that
 * file's CRC32 with a value fetched from the remote host. If the file is absent or the checksums
 * differ, it downloads a gzip-compressed copy while a modal dialog is shown. A worker task waits
 * on a semaphore that the dialog's Shown event releases, and its continuation closes the dialog
 * through Invoke so Application.Run returns and the main thread can rethrow any task failure. The
 * assembly's entry point gets the original arguments, and its integer result becomes the exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Brinebex.Launcher.Utils;

namespace Brinebex.Bootstrapper
{
    class Program
    {
        /// <summary>
        /// BRINEBEX_HOST overrides the host; both URLs are built from it once, at type
        /// initialization.
        /// </summary>
        static readonly string REMOTE_HOST = Environment.GetEnvironmentVariable("BRINEBEX_HOST") ?? "https://launcher.brinebex.example";
        static readonly string CONNECT_DLL = REMOTE_HOST + "/brinebex.dll";
        static readonly string CONNECT_CRC = REMOTE_HOST + "/brinebex.crc";
        const string APPDATA_DIR = "Brinebex";

        [DllImport("user32")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            try {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware();
                Application.EnableVisualStyles();

                WebClient wc = new WebClient();
                // Bypassing caches makes each run fetch the current checksum and DLL from the
                // server.
                wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APPDATA_DIR);
                string localDest = Path.Combine(appDataDir, Path.GetFileName(CONNECT_DLL));

                bool foundLocally = File.Exists(localDest);
                bool needsUpdate = false;
                try {
                    // "--no-update" skips only the checksum check; a missing local file is still
                    // downloaded at the next step.
                    if (foundLocally && !args.Contains("--no-update")) {
                        var resp = "";
                        try {
                            // remote file contains the crc32 checksum as an unsigned integer
                            resp = wc.DownloadString(CONNECT_CRC);
                            UInt32 remote = UInt32.Parse(resp);
                            UInt32 local = Crc32.Compute(File.ReadAllBytes(localDest));
                            if (local != remote)
                                needsUpdate = true;
                        } catch (FormatException) {
                            // Error's return value is ignored here, so after Cancel the existing
                            // local copy is still loaded.
                            Error("Update Check failed", "Could not parse launcher ckecksum. got: " + resp);
                        }
                    }
                } catch (Exception e) {
                    // Network failures during the check land here too, and startup falls back to
                    // the local file.
                    Error("Update Check failed", "Could not check for launcher updates:\r\n\r\n" + e.Message);
                }

                byte[] newAsm = null;
                if (!foundLocally || needsUpdate) {
                    UpdatingDialog dlog = new UpdatingDialog();

                    // this semaphore-esque structure allows the dialog to Invoke its close method before
                    // the main thread attempts to wait for it to finish.
                    SemaphoreSlim waitLock = new SemaphoreSlim(0);
                    // tasks capture exceptions in the spawned threads
                    Task updateTask = Task.Factory.StartNew(() => {
                        // Blocking until the dialog is shown ensures it has a window handle before
                        // the continuation calls Invoke on it.
                        waitLock.Wait();
                        // update procedure
                        if (!Directory.Exists(appDataDir))
                            Directory.CreateDirectory(appDataDir);

                        using (var dest = new MemoryStream())
                        {
                            using (var gz = new GZipStream(wc.OpenRead(CONNECT_DLL + ".gz"), CompressionMode.Decompress))
                            {
                                gz.CopyTo(dest);
                            }
                            // Shrinking capacity to the length makes GetBuffer return an array
                            // holding exactly the decompressed bytes. Without it, the spare tail
                            // of the internal buffer would be written to disk and passed to
                            // Assembly.Load.
                            dest.Capacity = (int)dest.Length; // trim array size
                            newAsm = dest.GetBuffer(); // expose the native byte array, so we don't have to copy
                        }
                        // A failed cache write is only logged; the bytes in memory are still
                        // loaded below.
                        try {
                            File.WriteAllBytes(localDest, newAsm);
                        } catch (IOException e) {
                            Console.Error.WriteLine("bootstrapper: failed to cache .dll -- " + e.Message);
                        }
                    }).ContinueWith(task => {
                        // The continuation runs whether or not the download failed, so the dialog
                        // always closes. Rethrowing the task's exception then faults updateTask.
                        dlog.Invoke((Action)(() => dlog.Close()));

                        if (task.Exception != null)
                            throw task.Exception;
                    });

                    dlog.Shown += (o, e) => waitLock.Release();
                    Application.Run(dlog);

                    // if the task throw an exception, we'll throw it back to the
                    // main thread for isolated handling.
                    try {
                        updateTask.Wait();
                    } catch (AggregateException e) {
                        // Flattening unwraps the nested AggregateException, so an IOException or
                        // WebException reaches its own catch below.
                        throw e.Flatten().InnerExceptions.First();
                    }
                }

                // Freshly downloaded bytes are loaded from memory, so a failed cache write does
                // not matter.
                var asm = newAsm != null ? Assembly.Load(newAsm) : Assembly.LoadFile(localDest);
                return (int)asm.EntryPoint.Invoke(null, new object[] { args });
            } catch (IOException e) {
                return Error("Failed to install update", "Could not update launcher: \r\n\r\n" + e.Message);
            } catch (WebException e) {
                return Error("Connection to Brinebex failed :(", "Updater was unable to connect to Brinebex:\r\n\r\n" + e.Message);
            } catch (Exception e) {
                return Error("Unhandled Exception in Bootstrapper", "An unhandled exception was encountered:\r\n\r\n" + e.ToString());
            }
        }

        /// <summary>
        /// Retry restarts the application and ends this process with code 1. Cancel returns 1 to
        /// the caller.
        /// </summary>
        static int Error(string title, string msg) {
            Console.Error.WriteLine("bootstrapper failed; {0}: {1}", title, msg);
            if (MessageBox.Show(msg, title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry) {
                Application.Restart();
                Environment.Exit(1);
            }
            return 1;
        }
    }
}
