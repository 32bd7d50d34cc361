/*
 * Checks an update service for a newer version, downloads and verifies the package, unpacks it
 * into a temporary folder and moves its files over the application directory. When files cannot be
 * replaced in place, it hands the job to an external Updateing.exe. FistCheck runs one check at
 * start with progress shown and immediate install. BackGroundCheck starts a loop that prunes logs
 * and checks every five minutes with no progress bar, offering a downloaded package through a
 * popup instead. An INI file holds the installed version and any package downloaded but not yet
 * installed. DirectUpdate and ShowProgesBar are shared flags that each entry point sets before
 * checking, and they choose between installing and notifying.
 */
namespace Platform
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    using IUpdate;

    using Selnevio.Common.Api.Client;
    using Selnevio.Common.Resources;
    using Selnevio.Controls.Ex;
    using Selnevio.Controls.PlatformNotify;

    using LogEx;

    using Notify;

    using Properties;

    using GenerateTool;

    /// <summary>
    /// One instance drives both the start-up check and the background loop. They share the flags,
    /// Exception and the INI helper.
    /// </summary>
    internal class UpdateHelper : IDisposable
    {
        private readonly string baseDir;
        private string SVersionTime { get;set; }

        /// <summary>
        /// Ini工具
        /// </summary>
        private IniClass iniHelp { get; set; }

        #region Update

        /// <summary>
        /// 进程开始时是否已经进行过升级检查（成功失败均算）
        /// </summary>
        public bool StartUpdateChecked { get; set; }
        /// <summary>
        /// 是否直接下载
        /// </summary>
        public bool DirectUpdate { get; set; }
        /// <summary>
        /// 是否显示进度条
        /// </summary>
        public bool ShowProgesBar { get; set; }

        /// <summary>
        /// The root URI last set for ServiceType.Update; static, so every instance shares it.
        /// updating also uses it to resolve package URLs that have no scheme.
        /// </summary>
        static string updateRootUri;

        /// <summary>
        /// Set by Dispose; the background loop in checking exits when it sees this at the top of a
        /// pass.
        /// </summary>
        private bool disposing;

        /// <summary>
        /// 最近一次更新异常
        /// </summary>
        public Exception Exception { get; private set; }

        private readonly Process curProcess;
        /// <summary>
        /// Packages are unpacked here under LocalDataPath, and moveTo empties it into the
        /// application directory.
        /// </summary>
        private readonly string updateingTmpDir;

        /// <summary>
        /// Passed to Updateing.exe as updatingcount=UpdatingCount+1 in the restart command. It is
        /// reset to 0 after an in-place update.
        /// </summary>
        public int UpdatingCount { get; private set; }
        private Selnevio.Controls.PlatformNotify.Notify notify;

        private readonly LogMgr logger;

        /// <summary>
        /// 构造器
        /// </summary>
        public UpdateHelper()
        {
            iniHelp = new IniClass(EnvironmentPath.UpdateIniPath);
            this.baseDir = AppDomain.CurrentDomain.BaseDirectory;
            curProcess = Process.GetCurrentProcess();
            updateingTmpDir = Path.Combine(EnvironmentPath.LocalDataPath, "updateing");

            logger = LogMgr.Get(null);
        }
        /// <summary>
        /// 检查更新
        /// </summary>
        /// <param name="updatingCount">更新次数</param>
        internal void FistCheck(int updatingCount)
        {
            // At start, a found update is installed immediately with progress shown, rather than
            // offered through the popup.
            UpdatingCount = updatingCount;
            DirectUpdate = ShowProgesBar = true;
            IUpdateSer service = null;
            var count = 0;
            // Tries at most twice. The first failure continues the loop, the finally block closes
            // that service first, and the second failure is stored in Exception instead of being
            // thrown. A success breaks out after one pass.
            while (true)
            {
                try
                {
                    service = getUpdateService();
                    checkUpdate(service, true);
                }
                catch (Exception exc)
                {
                    if (count++ < 1) continue;
                    Exception = exc;
                }
                finally
                {
                    if (service != null)
                    {
                        try
                        {
                            ServiceChannelEx.Close(service);
                        }
                        catch
                        {
                        }
                    }
                }
                break;
            }
            // Set whether the check succeeded or failed, so callers can tell the start-up check
            // has finished.
            StartUpdateChecked = true;
        }

        /// <summary>
        /// Reads the current root URI, treating RootUriNotSetException as null. If nothing is
        /// cached yet, or the current value differs from the cache, the root URI is reset from the
        /// UpdateService constant and the value read back is cached. A root URI changed elsewhere
        /// is therefore replaced by the configured one before each check.
        /// </summary>
        private static IUpdateSer getUpdateService()
        {
            string rooturi = null;
            try
            {
                rooturi = ServiceChannelEx.GetRootUri(ServiceType.Update);
            }
            catch (RootUriNotSetException)
            {
            }
            if (updateRootUri == null || updateRootUri!=rooturi)
            {
                rooturi = ConstConfigMgr.GetConst("UpdateService");
                ServiceChannelEx.SetRootUri(ServiceType.Update, rooturi);
                updateRootUri = ServiceChannelEx.GetRootUri(ServiceType.Update);
            }
            return ServiceChannelEx.GetApi<IUpdateSer>(ServiceType.Update);
        }

        internal void BackGroundCheck()
        {
            UpdatingCount = 0;
            // Runs the loop on a pool thread so the caller returns at once; the count starts at 0
            // for background checks.
            Task.Factory.StartNew(checking);
        }

        private void checking()
        {
            // Polls every 500 ms until the application has a form. Without a form, the progress
            // window would have no owner thread to be created on.
            while (Application.OpenForms.Count==0)
                Thread.Sleep(500);
            // Registering Dispose on exit sets disposing, which ends this loop.
            Application.ApplicationExit += (s, e) =>
                                           {
                                               Dispose();
                                           };
            // The first background check waits five minutes after the loop starts.
            var timeLimit = DateTime.Now.AddMinutes(5);
            while (!disposing)
            {
                try
                {
                    // The relative "logs" path resolves against the current directory. A file is
                    // deleted once it is older than seven days or larger than 50 MB (52,428,800
                    // bytes). Errors are ignored per file.
                    if (Directory.Exists("logs"))
                    {
                        var di = new DirectoryInfo("logs");
                        foreach (var f in di.GetFiles("*", SearchOption.AllDirectories))
                        {
                            try
                            {
                                if (f.LastWriteTime.AddDays(7) < DateTime.Now || f.Length > 50 * 1024 * 1024L)
                                    f.Delete();
                            }
                            catch { }
                        }
                    }
                }
                catch { }
                //---------------------------------------------------
                DirectUpdate = ShowProgesBar = false;
                try
                {
                    // timeLimit moves forward only after a check that completes. A failed check is
                    // therefore tried again on the next 5-second pass, not five minutes later.
                    if (timeLimit < DateTime.Now)
                    {
                        var service = getUpdateService();
                        try
                        {
                            checkUpdate(service, false);
                            timeLimit = DateTime.Now.AddMinutes(5);
                        }
                        finally
                        {
                            ServiceChannelEx.Close(service);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Exception = exc;
                    logErr(exc);
                }
                finally
                {
                    // Every pass waits 5 seconds and then closes any bar that was opened without
                    // an id.
                    Thread.Sleep(5000);
                    FrmBarMessage.CloseProcessBar();
                }
            }
        }

        /// <summary>
        /// The server version is converted to local time and formatted with ComData.DateTimeFormat,
        /// then compared as text with INI values. If a package for exactly that version was
        /// downloaded earlier and still exists, it is installed or offered without downloading
        /// again. Otherwise a download check runs at start every time, and in the background only
        /// when the recorded version differs.
        /// </summary>
        private void checkUpdate(IUpdateSer service, bool isStart)
        {
            try
            {
                var version = service.GetVersion();
                version = version.ToLocalTime();
                var newVersion = version.ToString(ComData.DateTimeFormat);
                var oldVersion = iniHelp.IniReadValue("update", "version");
                var zipfile = iniHelp.IniReadValue("updating", "zipfile");
                var zipfilever = iniHelp.IniReadValue("updating", "zipfileVer");
                if (zipfilever == newVersion && !string.IsNullOrWhiteSpace(zipfile) && File.Exists(zipfile))
                {
                    FrmBarMessage.CloseProcessBar();
                    if (DirectUpdate)
                    {
                        updateFromZip(new[] { zipfile }, newVersion);
                    }
                    else
                    {
                        showNotify(new[] { zipfile }, newVersion);
                    }
                }
                else if (isStart || oldVersion != newVersion)
                {
                    checkingUpdate(service, newVersion);
                }

            }
            finally
            {
                FrmBarMessage.CloseProcessBar();
            }
        }

        /// <summary>
        /// GetUpdateFile returns a map from file names to messages. Entries with a message are
        /// logged and dropped; those with a null value are requested. For example, {a.dll: null,
        /// b.dll: "msg"} logs "msg" and requests only a.dll. The keys are copied to an array first
        /// because removing entries while enumerating Keys would throw.
        /// </summary>
        private void checkingUpdate(IUpdateSer service, string newVersion)
        {
            var files = service.GetFilesHash();
            if (files == null) return;
            var need = UpdateEx.GetUpdateFile(files);
            if (need == null) return;
            foreach (var k in need.Keys.ToArray())
            {
                if (need[k] != null)
                {
                    logger.Warn(need[k]); need.Remove(k);
                }
            }
            if (need.Count > 0)
            {
                // The reply pairs the package URL as Key with its expected base64 hash as Value.
                var package = service.GetPackage(need.Keys.ToArray());
                updating(package.Key, package.Value, newVersion);
            }
        }

        private void updating(string url, string hashCode, string newVersion)
        {
            var packageName = Path.GetFileName(url);
            showProcessBar("下载新版本...");
            // Any package left from an earlier attempt is deleted first, so the download starts
            // from an empty file.
            var zipfile = Path.Combine(EnvironmentPath.LocalDataPath, packageName);
            try
            {
                if (File.Exists(zipfile))
                {
                    File.Delete(zipfile);
                }
            }
            catch
            {
            }
            try
            {
                if (!url.Contains("://"))
                {
                    // Path.Combine is used here to append a scheme-less package path to the cached
                    // root URI.
                    url = Path.Combine(updateRootUri, url);
                }
                // The callback shows received and total sizes: under 2000 bytes in B, under
                // 1,048,576 in KB and otherwise in MB with two decimals. For example, 1500 shows
                // as 1500B, 2048 as 2.00KB and 1,536,000 as 1.46MB. per drives the bar against a
                // maximum of 100.
                if (!UpdateEx.DownloadFile(url, zipfile, (received, total, per) =>
                                                         {
                                                             var size = "";
                                                             if (received < 2000) size = received + "B";
                                                             else if (received < 1048576) size = (received / 1024.0).ToString("n2") + "KB";
                                                             else size = (received / 1048576.0).ToString("n2") + "MB";

                                                             var sizeTotal = "";
                                                             if (total < 2000) sizeTotal = total + "B";
                                                             else if (total < 1048576) sizeTotal = (total / 1024.0).ToString("n2") + "KB";
                                                             else sizeTotal = (total / 1048576.0).ToString("n2") + "MB";

                                                             showProcessBar("正在下载 " + packageName + "...(" + size + "/" + sizeTotal + ")", per, 100);
                                                         }))
                {
                    showProcessBar(packageName + " 下载失败！");
                    deleteFile(zipfile);
                    return;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                showProcessBar(packageName + " 下载失败: " + ex.Message);
                deleteFile(zipfile);
                return;
            }
            try
            {
                // A file whose hash does not match is deleted just as a failed download is, so a
                // corrupt package is never unpacked.
                if (UpdateEx.GetHashBase64String(new FileInfo(zipfile)) != hashCode)
                {
                    showProcessBar(packageName + " 检验失败！");
                    deleteFile(zipfile);
                    return;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                showProcessBar(packageName + " 检验失败: " + ex.Message);
                deleteFile(zipfile);
                return;
            }
            iniHelp.IniWriteValue("update", "downloadtime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // An immediate install skips the INI record. Otherwise the package path and version
            // are saved so a later check can install it without downloading again, and the popup
            // is shown.
            if (DirectUpdate)
            {
                updateFromZip(new[] { zipfile }, newVersion);
            }
            else
            {
                iniHelp.IniWriteValue("updating", "zipfile", zipfile);
                iniHelp.IniWriteValue("updating", "zipfileVer", newVersion);
                FrmBarMessage.CloseProcessBar();
                showNotify(new[] { zipfile }, newVersion);
            }
        }

        /// <summary>
        /// The bar maximum starts at 100 per package and grows whenever an entry or move count
        /// passes it. Progress is forced on, so an install started from the popup also shows its
        /// progress.
        /// </summary>
        private void updateFromZip(IEnumerable<string> files, string version)
        {
            var maximum = 0;
            ShowProgesBar = true;
            showProcessBar("解压...");
            List<string> failMove;
            bool needAdmin;
            try
            {
                maximum = 100 * files.Count();
                var zipCountPre = 0;
                foreach (var zipfile in files)
                {
                    var zipCountTmp = 0;
                    // The label's first number adds the entries of earlier packages through
                    // zipCountPre, while the bar itself tracks only the current package's count.
                    ZipClass.UnZip7(zipfile, updateingTmpDir, (name, zipCount, size, total) =>
                                                               {
                                                                   var sizemsg = "";
                                                                   if (size < 2000) sizemsg = size + "B";
                                                                   else if (size < 1048576) sizemsg = (size / 1024.0).ToString("n2") + "KB";
                                                                   else sizemsg = (size / 1048576.0).ToString("n2") + "MB";
                                                                   var allsize = "";
                                                                   if (total < 2000) allsize = total + "B";
                                                                   else if (total < 1048576) allsize = (total / 1024.0).ToString("n2") + "KB";
                                                                   else allsize = (total / 1048576.0).ToString("n2") + "MB";
                                                                   
                                                                   if (zipCount > maximum) maximum = zipCount;
                                                                   showProcessBar(string.Format("({0}/{1})解压...{2}({3}/{4})"
                                                                                                , zipCountPre + zipCount, maximum, name, sizemsg, allsize)
                                                                                  , zipCount, maximum);

                                                                   zipCountTmp = zipCount;
                                                               });
                    zipCountPre += zipCountTmp;
                }
            }
            catch (Exception ex)
            {
                // On an unpacking failure the packages are deleted and the method returns, leaving
                // the temporary folder and the INI record as they are.
                Exception = ex;
                showProcessBar("解压失败：" + ex.Message);
                deleteFile(files);
                return;
            }
            // After unpacking, the packages and the INI record of a pending package are cleared,
            // so the next check cannot offer them again.
            deleteFile(files);
            iniHelp.IniWriteValue("updating", "zipfileVer", "");
            iniHelp.IniWriteValue("updating", "zipfile", "");
            var countmove = 0;
            failMove = moveTo(out needAdmin, updateingTmpDir, "./", name =>
                                                                  {
                                                                      countmove++;
                                                                      if (countmove > maximum) maximum = countmove;
                                                                      showProcessBar(string.Format("({0}/{1})复制...{2}"
                                                                                                   , countmove, maximum, name)
                                                                                     , countmove, maximum);
                                                                  });
            // Updateing.exe takes over when elevation is needed, a move failed, or files are still
            // left at the top of the temporary folder. The "runas" verb asks for elevation only
            // when moveTo found access denied. The arguments pass the source|target move pair, the
            // version when there is one, the restart command with the next updating count, and the
            // INI path.
            if (needAdmin || failMove?.Count > 0 || (Directory.Exists(updateingTmpDir) && Directory.GetFiles(updateingTmpDir).Length!=0))
            {
                var dir = Path.GetFullPath("./");
                var updater = new Process
                           {
                               StartInfo =
                               {
                                   WindowStyle = ProcessWindowStyle.Hidden,
                                   Verb = needAdmin ? "runas" : "",
                                   FileName = Path.GetFullPath("./Updateing.exe"),
                                   Arguments = "-k \"Platform\" -m \""+ updateingTmpDir + "|" + dir + " \""
                                               + (version == null ? "" : " -v \"" + version + "\"")
                                               + string.Format(" -e \"Platform.exe updatingcount={0}\" -p \"<updater-password>\" -i \"{1}\"", UpdatingCount + 1, EnvironmentPath.UpdateIniPath)
                               }
                           };
                showProcessBar("更新完成！重启程序...");
                // Waits for the updater to exit. If starting it throws Win32Exception, the user is
                // asked; Yes retries and No gives up.
                for (var success = false; !success;)
                {
                    try
                    {
                        if (updater.Start()) updater.WaitForExit();
                        success = true;
                    }
                    catch (Win32Exception ex)
                    {
                        if (DialogResult.Yes == Win32Window.ShowDialog(ex.Message+" 是否重试？", "升级失败",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                        {
                        }
                        else success = true;
                    }
                }
            }
            else
            {
                // Everything was moved in place, so the new version and the update time are
                // recorded. A null version leaves the recorded version unchanged.
                UpdatingCount = 0;
                if (version != null)
                    iniHelp.IniWriteValue("update", "version", version);
                iniHelp.IniWriteValue("update", "updatetime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                showProcessBar("更新完成！");
            }
        }

        private static void deleteFile(IEnumerable<string> files)
        {
            deleteFile(files.ToArray());
        }
        /// <summary>
        /// Errors are ignored per file, so one locked file does not stop the others from being
        /// deleted.
        /// </summary>
        private static void deleteFile(params string[] files)
        {
            try
            {
                GC.Collect();
            }
            finally
            {
                Thread.Sleep(500); //缓冲时间，解除文件锁定
            }
            foreach (var p in files)
            {
                try
                {
                    File.Delete(p);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Moves the contents of dirFrom into dirTo recursively and returns the destination paths
        /// whose source file was still present after the move. needAdmin is set, and the walk
        /// stops, when dirTo cannot be created or a move into a path that did not exist is denied.
        /// Access denied on a file that already existed is counted only in the returned list. Each
        /// source folder is deleted once it is empty.
        /// </summary>
        private List<string> moveTo(out bool needAdmin, string dirFrom, string dirTo, Action<string> actMove = null)
        {
            needAdmin = false;
            List<string> ret = new List<string>();
            if (!Directory.Exists(dirTo))
            {
                try
                {
                    Directory.CreateDirectory(dirTo);
                }
                catch (UnauthorizedAccessException)
                {
                    needAdmin = true;
                }
                catch{}
            }
            // If the target folder cannot be created for lack of rights, nothing is moved.
            if (needAdmin) return ret;
            var list = Directory.GetFileSystemEntries(dirFrom);
            foreach (var p in list)
            {
                actMove?.Invoke(p);
                // The target is the entry's path relative to dirFrom, joined to dirTo with leading
                // and trailing dots and slashes trimmed from both. So "./" becomes empty, and
                // files land relative to the current directory.
                var np = Path.Combine(dirTo.Trim('.', '\\', '/'), PathEx.GetRelativePath(p, dirFrom, StringComparison.CurrentCultureIgnoreCase).Trim('.', '\\', '/'));
                if (Directory.Exists(p))
                {
                    ret.AddRange(moveTo(out needAdmin, p, np, actMove));
                }
                else
                {
                    // Stops before touching another file once an earlier step, including a nested
                    // folder, has set needAdmin.
                    if (needAdmin) return ret;
                    bool exists;
                    // An existing target is deleted first because File.Move does not overwrite.
                    if (exists = File.Exists(np))
                    {
                        try{File.Delete(np);}catch{}
                    }
                    try
                    {
                        File.Move(p, np);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        if (!exists)
                            needAdmin = true;
                    }
                    catch
                    {
                    }
                    if (needAdmin) return ret;
                    if (File.Exists(p))
                        ret.Add(np);
                }
            }
            try
            {
                list = Directory.GetFileSystemEntries(dirFrom);
                if (list?.Length == 0)
                {
                    Directory.Delete(dirFrom);
                }
            }
            catch
            {
            }
            return ret;
        }

        #endregion Unpdate

        #region Dispose

        /// <summary>
        /// Ends the background loop on its next pass, removes the popup and closes the error log.
        /// </summary>
        public void Dispose()
        {
            disposing = true;
            notify?.Dispose();
            notify = null;
            logWriter?.Close();
        }

        #endregion

        private void showProcessBar(string msg, int value = -1, int maximum = -1)
        {
            // Does nothing while ShowProgesBar is false. It passes no closeId, so
            // CloseProcessBar() without an id closes the bar.
            if (!ShowProgesBar) return;
            FrmBarMessage.ShowProcessBar(msg, value, maximum);
        }

        private IEnumerable<string> notifyFiles;
        private string notifyVersion;
        private void showNotify(IEnumerable<string> files, string version)
        {
            // The popup's button installs the package offered last.
            notifyFiles = files;
            notifyVersion = version;
            // The popup and its handler are created once. Later calls only update notifyFiles and
            // notifyVersion and show it again.
            if (notify == null)
            {
                notify = new Selnevio.Controls.PlatformNotify.Notify(Pictures.Icon) { Title = "更新提示", Message = "新程序已下载就绪，是否立即更新？", ToolTipIcon = ToolTipIcon.Info };
                notify.UseDefaultForm();
                notify.DefaultForm.Button1Text = "立即更新";
                notify.DefaultForm.Button2Text = "稍后提示";
                notify.DefaultForm.Button3Text = "不再提示";
                notify.DefaultNotifyFormHidden += (s, e) =>
                                                  {
                                                      // Only the first button acts. It removes the popup
                                                      // and starts updateFromZip on a pool thread through
                                                      // the delegate's BeginInvoke, so the UI is not
                                                      // blocked. The other buttons only hide the popup.
                                                      if (e.ButtonClicked == 1)
                                                      {
                                                          notify?.Dispose();
                                                          notify = null;
                                                          Action<IEnumerable<string>, string> act = updateFromZip;
                                                          act.BeginInvoke(notifyFiles, notifyVersion, null, null);
                                                      }
                                                  };
            }
            notify.Show();
        }

        StreamWriter logWriter;
        private void logErr(Exception exc, bool inner = false)
        {
            try
            {
                // Opened on first use in overwrite mode with AutoFlush, so each UpdateHelper
                // starts a fresh UpdateingErr.log and every line reaches disk at once.
                if (logWriter == null) logWriter = new StreamWriter("UpdateingErr.log", false) { AutoFlush = true };
                if (inner)
                {
                    logWriter.WriteLine("InnerException >>> " + exc.Message);
                }
                else
                {
                    logWriter.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} >>> {1}", DateTime.Now, exc.Message));
                }
                logWriter.WriteLine("\t\t >>> " + exc.StackTrace);
            }
            catch
            {
            }
            // Inner exceptions are written recursively beneath their outer one, with their own
            // prefix and no timestamp.
            if (exc.InnerException != null) logErr(exc.InnerException, true);
        }
    }
}
