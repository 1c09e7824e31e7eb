using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Quariza.ContentTools
{
    // ===============================================================
    // THE RECORDING FOLDER
    //
    // The config names the folder where recordings are saved, so a
    // player can keep the files on a bigger drive or in a synced cloud
    // folder. Two things make that more than an editable text box:
    //
    //  - The footage can be large, and the world thread must not
    //    freeze while the mod moves the files - so the copy runs on a
    //    worker thread, and the folder window runs on its own thread.
    //  - Every copied file is checked byte by byte before the library
    //    is told, and the old files are only removed after that.
    //
    // A destination that cannot be reached (a missing drive, a
    // read-only folder) is refused, the folder stays where it was, and
    // a config setting that came from the file is put back - so the
    // files are never split between two places.
    // ===============================================================
    internal static partial class RecFolder
    {
        internal const string LocalName = "Local - not for sharing";

        // The folder used when the config names none, or names one that
        // cannot be reached: "Recordings" in the plugin's folder.
        internal static string DefaultDir { get { return Path.Combine(Plugin.PluginDir, "Recordings"); } }

        // A recording's sound companion is named "<recording> (sounds).wav".
        private const string SoundSuffix = " (sounds).wav";

        private static bool _internal;
        private static Thread _worker;
        /// <summary>
        /// The worker writes its results first and sets this volatile flag last. Tick reads
        /// _workerError and the item list only after it sees the flag set, so it never reads a
        /// half-written result.
        /// </summary>
        private static volatile bool _workerDone;
        private static string _workerError;
        private static List<Item> _workerItems;
        /// <summary>
        /// Finish works from these copies of the old and new folder. It does not read
        /// Plugin.DataDir or the config, which may change while the copy runs.
        /// </summary>
        private static string _workerOld;
        private static string _workerNew;
        private static bool _workerFromConfig;
        private static Thread _picker;
        /// <summary>
        /// This works the same way as _workerDone: _picked and _pickError are written before the
        /// flag.
        /// </summary>
        private static volatile bool _pickDone;
        private static string _picked;
        private static string _pickError;

        // Config edits are queued and handled on the next Tick, not run
        // from the change event itself.
        private static volatile bool _cfgEdited;

        /// <summary>
        /// Busy stays true until Tick collects the answer and clears the field, not only until the
        /// thread ends.
        /// </summary>
        internal static bool Busy { get { return _worker != null || _picker != null; } }

        // ---- where things are ------------------------------

        private static StringComparison Cmp
        {
            // A backslash separator means Windows, where "C:\Rec" and "c:\rec" are the same
            // folder. Elsewhere case matters.
            get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        // A full path without trailing separators (the root keeps its
        // own).
        private static string Norm(string p)
        {
            // GetFullPath throws on a malformed path, so callers wrap Norm in try.
            string p2 = Path.GetFullPath(p);
            string root = Path.GetPathRoot(p2); // "C:\" or "/"
            // Trailing separators are trimmed so "D:\Rec\" and "D:\Rec" compare equal. The loop
            // stops at the root's length, so "C:\" stays "C:\" and does not become "C:".
            while (p2.Length > root.Length && (p2.EndsWith("/") || p2.EndsWith("\\")))
                p2 = p2.Substring(0, p2.Length - 1);
            return p2;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(Norm(a), Norm(b), Cmp);
        }

        private static bool Under(string inner, string outer)
        {
            string o = Norm(outer);
            // The added separator makes this a whole-name test: "D:\Rec2" is not under "D:\Rec",
            // because the prefix is "D:\Rec\". A folder is not Under itself; callers test Same for
            // that.
            if (!o.EndsWith(Path.DirectorySeparatorChar.ToString())) o += Path.DirectorySeparatorChar;
            return Norm(inner).StartsWith(o, Cmp);
        }

        // ---- startup ---------------------------------------

        // One-time move of the old Local folder inside the recordings
        // into the mod's computer-only folder. Every file is copied and
        // checked first; if that fails the old folder is left exactly as
        // it is and moved next time.
        internal static void MigrateLocal()
        {
            try
            {
                string old = Path.Combine(DefaultDir, "Local");
                if (!Directory.Exists(old)) return;
                // Files are removed only after every copy has been checked. PruneEmpty deletes
                // only empty folders, so files that don't match the list keep the old folder in
                // place.
                List<Item> items = OwnedInLocal(old, Plugin.LocalDir);
                string err = CopyVerify(items);
                if (err != null) { Plugin.Warn("Local folder: not moved (" + err + "). It stays in " + old + " for now."); return; }
                Remove(items);
                // The subfolders are pruned before the old folder, so the old folder can end up
                // empty and be deleted.
                PruneEmpty(Path.Combine(old, "Icons"));
                PruneEmpty(Path.Combine(old, "portraits"));
                PruneEmpty(old);
                Plugin.Dbg("Local folder: " + items.Count + " file(s) moved to " + Plugin.LocalDir + ".");
            }
            catch (Exception e) { Plugin.Warn("Local folder: not moved (" + e.Message + ")."); }
        }

        // Call once after the config has loaded AND after MigrateLocal.
        // The config setting names the folder (relative paths start at
        // the game folder); a folder that cannot be reached falls back
        // to DefaultDir for this session, and the setting is left as it
        // is. An empty setting is filled in with the folder in use.
        internal static void Startup()
        {
            string set = Plugin.RecordingFolder != null ? Plugin.RecordingFolder.Value : "";
            string dir = DefaultDir;
            if (!string.IsNullOrWhiteSpace(set))
            {
                try
                {
                    // A relative path starts at the game folder, not at the process's working
                    // directory.
                    string full = Path.IsPathRooted(set) ? Norm(set) : Norm(Path.Combine(BepInEx.Paths.GameRootPath, set));
                    if (Directory.Exists(full)) dir = full;
                    else
                    {
                        string parent = Path.GetDirectoryName(full);
                        // Only the last missing level is created. If the folder above it is also
                        // missing (a drive that is not plugged in), the default is used. No
                        // warning is given when the unreachable path is the default itself.
                        if (parent != null && Directory.Exists(parent)) { Directory.CreateDirectory(full); dir = full; }
                        else if (!Same(full, DefaultDir))
                            Plugin.Warn("Recording folder: '" + set + "' cannot be reached (a drive that is not plugged in?). The default folder is used this time; the setting is left as it is.");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Warn("Recording folder: '" + set + "' cannot be used (" + e.Message + "). The default folder is used this time; the setting is left as it is.");
                }
            }

            Plugin.DataDir = dir;
            try { Directory.CreateDirectory(Plugin.DataDir); } catch { }
            Plugin.Dbg("Recording folder: " + Plugin.DataDir);

            // Only an empty setting is filled in. An unreachable one is kept for the next start,
            // when the drive may be back.
            if (Plugin.RecordingFolder != null && string.IsNullOrWhiteSpace(set))
                SetEntry(dir);

            // This is subscribed last, so the fill-in above cannot queue a move.
            if (Plugin.RecordingFolder != null)
                Plugin.RecordingFolder.SettingChanged += (s, a) => OnSettingChanged();
        }

        // Updates the config entry without re-triggering a move.
        private static void SetEntry(string value)
        {
            if (Plugin.RecordingFolder == null) return;
            // The flag covers only this write. The finally clears it even if a handler of the
            // change throws.
            _internal = true;
            try { Plugin.RecordingFolder.Value = value; }
            finally { _internal = false; }
        }

        // ---- choosing a folder -----------------------------

        // Opens a folder window off the main thread, so a slow window
        // does not freeze the game; the apply runs when it answers.
        // On other systems there is no window; the path is typed in the
        // config instead.
        internal static void Pick()
        {
            if (Plugin.FolderChangeOn != null && !Plugin.FolderChangeOn.Value)
            {
                Tell("Changing the recording folder is switched off in the config (Allow Changing The Recording Folder).");
                return;
            }
            if (Busy) { Tell("Please wait, the recording folder is being changed."); return; }
            if (Recorder.Recording) { Tell("Stop recording first, then change the recording folder."); return; }

            RuntimePlatform rp = Application.platform;
            string start = Plugin.DataDir;
            // These are reset before the thread exists, so Tick never acts on an earlier answer.
            _picked = null; _pickError = null; _pickDone = false;
            if (rp == RuntimePlatform.WindowsPlayer || rp == RuntimePlatform.WindowsEditor)
            {
                // The foreground window is read here, on the calling thread, and becomes the owner
                // of the window.
                IntPtr owner = GetForegroundWindow();
                _picker = new Thread(delegate()
                {
                    try { _picked = RecFolder.WinPicker.Pick(start, owner); }
                    catch (Exception e) { _pickError = e.Message; }
                    _pickDone = true;
                });
                // The apartment must be set before Start, because the shell folder window is an
                // STA COM object.
                _picker.SetApartmentState(ApartmentState.STA);
            }
            else if (rp == RuntimePlatform.OSXPlayer || rp == RuntimePlatform.OSXEditor)
            {
                _picker = new Thread(delegate()
                {
                    try { _picked = MacPick(start); } catch (Exception e) { _pickError = e.Message; }
                    _pickDone = true;
                });
            }
            else
            {
                Tell("The folder window is only available on Windows and macOS. Type the path in the config setting Recording > Select Recording Folder Location instead.");
                return;
            }
            // A background thread does not keep the game process alive at exit while the window is
            // open.
            _picker.IsBackground = true;
            _picker.Start();
            Tell("Choose the recording folder in the window that opened...");
        }

        // Put the default back - used when the config setting is
        // cleared, and from the Mods menu.
        internal static void ResetToDefault()
        {
            if (Busy) { Tell("Please wait, the recording folder is being changed."); return; }
            // Rewriting the entry puts the folder in use back into a setting that was cleared.
            if (Same(Plugin.DataDir, DefaultDir)) { Tell("The recording folder already is the default: " + DefaultDir); SetEntry(Plugin.DataDir); return; }
            Apply(DefaultDir, false);
        }

        // ---- applying --------------------------------------

        private static void OnSettingChanged()
        {
            // Editing RecordingFolder in the config applies the folder on
            // the next Tick; changes made by the mod itself are ignored.
            if (!_internal)
                _cfgEdited = true;
        }

        private static void HandleEdit()
        {
            string want = Plugin.RecordingFolder.Value;
            if (string.IsNullOrWhiteSpace(want)) { ResetToDefault(); return; }
            if (Busy && _workerNew != null)
            {
                string w = null;
                try { w = Norm(want); } catch { }
                if (w != null && Same(w, _workerNew)) return; // the move in progress wrote it
            }
            Apply(want, true);
        }

        // Move to a folder. Checked on the way in; the move never
        // blocks this thread.
        private static void Apply(string wanted, bool fromConfig)
        {
            string target;
            // A relative path is resolved as in Startup. A malformed path makes GetFullPath throw,
            // which is reported here.
            try { target = Path.IsPathRooted(wanted) ? Norm(wanted) : Norm(Path.Combine(BepInEx.Paths.GameRootPath, wanted)); }
            catch (Exception) { Fail("That is not a folder path: " + wanted, fromConfig); return; }

            if (Plugin.FolderChangeOn != null && !Plugin.FolderChangeOn.Value)
            { Fail("Changing the recording folder is switched off in the config (Allow Changing The Recording Folder).", fromConfig); return; }
            if (Busy) { Fail("Please wait, the recording folder is being changed.", fromConfig); return; }
            TimeScaleData.Flush();
            if (Recorder.Recording) { Fail("Stop recording first, then change the recording folder.", fromConfig); return; }

            string old = Plugin.DataDir;
            // When the edit came from the config, the entry is rewritten in its normalised form.
            if (Same(target, old)) { if (fromConfig) SetEntry(old); Tell("That already is the recording folder."); return; }
            // Nesting is refused both ways. Otherwise the old folder's subfolders, the sources
            // being removed and the pruning would overlap the new folder.
            if (Under(target, old) || Under(old, target))
            { Fail("Pick a folder that is not inside the current recording folder (and does not contain it).", fromConfig); return; }
            // The computer-only files keep their own folder.
            if (Under(target, Plugin.LocalDir) || Same(target, Plugin.LocalDir))
            { Fail("Pick another folder: that one belongs to the mod's computer-only files.", fromConfig); return; }

            // Reachable? Creating the folder makes a path error surface
            // HERE rather than on the worker thread; a missing DRIVE
            // refuses to be created, which is the case this is about.
            try
            {
                // As in Startup, only one missing level is created.
                if (!Directory.Exists(target))
                {
                    string parent = Path.GetDirectoryName(target);
                    if (parent == null || !Directory.Exists(parent))
                    { Fail("That folder cannot be made (the folder above it does not exist).", fromConfig); return; }
                    Directory.CreateDirectory(target);
                }
                // Writing and deleting a probe file proves write access now, on this thread,
                // before any copying starts.
                string probe = Path.Combine(target, "ContentTools write test.tmp");
                File.WriteAllText(probe, "test"); File.Delete(probe);
            }
            catch (Exception e) { Fail("Cannot write to that folder: " + e.Message, fromConfig); return; }

            // The list is taken before the worker starts. Files that appear later are picked up in
            // Finish.
            List<Item> items = OwnedInFolder(old, target);
            // All worker state is set before Start, so the worker and Finish see the same values.
            _workerOld = old; _workerNew = target; _workerItems = items;
            _workerFromConfig = fromConfig; _workerError = null; _workerDone = false;
            Tell(items.Count > 0 ? "Copying " + items.Count + " file(s) to the new folder and checking them..." : "Switching the recording folder...");
            _worker = new Thread(delegate()
            {
                try { _workerError = CopyVerify(items); }
                catch (Exception e) { _workerError = e.Message; }
                _workerDone = true;
            });
            _worker.IsBackground = true;
            _worker.Start();
        }

        internal static void Tick()
        {
            // An edit waits while a move or window is in progress. The flag stays set until then,
            // so several edits collapse into one that reads the latest value.
            if (_cfgEdited && !Busy) { _cfgEdited = false; HandleEdit(); }

            if (_picker != null && _pickDone)
            {
                // The field is cleared before Apply, because Apply refuses while Busy is true.
                _picker = null;
                if (_pickError != null)
                { Plugin.Warn("Recording folder window: " + _pickError); Tell("The folder window could not be opened (see the log). Type the path in the config instead."); }
                else if (!string.IsNullOrEmpty(_picked)) Apply(_picked, false);
                else Tell("Cancelled. The recording folder stays as it was.");
            }

            if (_worker != null && _workerDone)
            {
                // The field is cleared before Finish for the same reason.
                _worker = null;
                Finish();
            }
        }

        // ---- the move (world thread) -----------------------

        private static void Finish()
        {
            string old = _workerOld, target = _workerNew;
            List<Item> items = _workerItems;
            bool fromConfig = _workerFromConfig;
            // This is cleared first, whichever way Finish ends.
            _workerNew = null;
            if (_workerError != null)
            {
                // Undo skips items that CopyVerify already took back. The new folder is deleted
                // only if it was left empty.
                Undo(items); PruneEmpty(target);
                Fail("Not changed: " + _workerError, fromConfig);
                return;
            }

            // New files may have appeared in the OLD folder while the
            // copy ran, so anything that was not part of the copy is
            // copied and checked too, before anything is deleted.
            try
            {
                List<Item> more = new List<Item>();
                foreach (Item it in OwnedInFolder(old, target))
                {
                    bool known = false;
                    // Files are matched by source path, using the platform's case rule.
                    foreach (Item k in items) if (string.Equals(k.Src, it.Src, Cmp)) { known = true; break; }
                    if (!known) more.Add(it);
                }
                if (more.Count > 0)
                {
                    string e = CopyVerify(more);
                    // Both lists are taken back, so no file checked so far stays in the new
                    // folder.
                    if (e != null) { Undo(items); Undo(more); PruneEmpty(target); Fail("Not changed: " + e, fromConfig); return; }
                    items.AddRange(more);
                }
            }
            catch (Exception e)
            {
                Undo(items); PruneEmpty(target);
                Fail("Not changed: " + e.Message, fromConfig);
                return;
            }

            // Everything is in the new folder and has been checked.
            // Tell the library first, so a load that starts from here
            // looks in the new place.
            Plugin.DataDir = target;
            // The map takes each old path to its new one, including any FreeName rename. Keys are
            // the exact source strings from the listing, compared ordinally.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Item it in items) map[it.Src] = it.Dst;
            Library.FolderChanged(map);
            Positioning.FolderChanged();
            TimeScaleData.FolderChanged();

            // The entry is written through SetEntry, so it does not queue another move.
            SetEntry(target);
            // The sources are removed last. A file that cannot be deleted stays behind as a copy,
            // but the new folder is already complete.
            int failed = Remove(items);
            // Subfolders are pruned first so the old root can become empty. A folder that still
            // holds other files is kept.
            foreach (string sub in SubFolders(old)) PruneEmpty(sub);
            bool gone = PruneEmpty(old);

            // For example: "(3 file(s) moved, the old folder was removed)".
            string msg = "Recording folder: " + target + " (" + items.Count + " file(s) moved"
                + (gone ? ", the old folder was removed" : failed > 0 ? ", " + failed + " could not be removed from the old folder" : "") + ").";
            Plugin.Dbg(msg);
            Plugin.Toast("Recording folder changed");
            Tell(msg);
        }

        private static void Fail(string why, bool fromConfig)
        {
            Plugin.Warn("Recording folder: " + why);
            Plugin.Toast("Recording folder not changed");
            Tell(why);
            // A typed path that cannot be used is put back so the next
            // start does not try it again; the folder is unchanged.
            if (fromConfig) SetEntry(Plugin.DataDir);
        }

        // All messages go through the controls window's note.
        private static void Tell(string text)
        {
            ControlsUi.Tell(text);
        }

        // ---- which files belong to the mod -----------------

        // Recording-folder root: the recording, temporary and autosave
        // files, the positioning and time scale text files, and the
        // "<recording> (sounds).wav" companions in its subfolders.
        private static List<Item> OwnedInFolder(string from, string to)
        {
            List<Item> items = new List<Item>();
            if (!Directory.Exists(from)) return items;
            // Only top-level files belong, plus one level of subfolders, where only sound
            // companions count. Extensions are lower-cased, so ".RECORD" matches too.
            foreach (string src in Directory.GetFiles(from))
            {
                string name = Path.GetFileName(src);
                string ext = Path.GetExtension(src).ToLowerInvariant();
                bool own = ext == ".record" || ext == ".ctrec" || ext == ".recordautosave"
                    || (name.StartsWith("Positioning Data", StringComparison.OrdinalIgnoreCase) && ext == ".txt")
                    || (name.StartsWith("Time Scale Data", StringComparison.OrdinalIgnoreCase) && ext == ".txt");
                if (!own) continue;
                items.Add(new Item { Src = src, Dst = Path.Combine(to, name) });
            }
            foreach (string subSrc in SubFolders(from))
            {
                foreach (string s in Directory.GetFiles(subSrc))
                {
                    if (!s.EndsWith(SoundSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                    // A sound companion keeps its subfolder name: "<old>\Take\Take (sounds).wav"
                    // becomes "<new>\Take\Take (sounds).wav".
                    items.Add(new Item { Src = s, Dst = Path.Combine(Path.Combine(to, Path.GetFileName(subSrc)), Path.GetFileName(s)) });
                }
            }
            return items;
        }

        // Old Local folder: placed items, favourites and keys files, and
        // the pictures in its Icons and portraits folders.
        private static List<Item> OwnedInLocal(string from, string to)
        {
            List<Item> items = new List<Item>();
            foreach (string src in Directory.GetFiles(from))
                { string n = Path.GetFileName(src).ToLowerInvariant();
                // Names are lower-cased before matching, so "Placed_Hall.TXT" counts. The
                // destination keeps the original spelling.
                if ((n.StartsWith("placed_") && n.EndsWith(".txt")) || n == "actor_favourites.txt" || n == "actor_keys.txt" || n == "favorites_added.txt")
                    items.Add(new Item { Src = src, Dst = Path.Combine(to, Path.GetFileName(src)) }); }
            foreach (string f in new string[] { "Icons", "portraits" })
            {
                string sd = Path.Combine(from, f);
                if (!Directory.Exists(sd)) continue;
                foreach (string src in Directory.GetFiles(sd, "*.png"))
                    items.Add(new Item { Src = src, Dst = Path.Combine(Path.Combine(to, f), Path.GetFileName(src)) });
            }
            return items;
        }

        private static List<string> SubFolders(string root)
        {
            List<string> r = new List<string>();
            // A folder that cannot be listed yields an empty list.
            try { if (Directory.Exists(root)) r.AddRange(Directory.GetDirectories(root)); } catch { }
            return r;
        }

        // ---- copying & checking (worker thread) ------------

        private sealed class Item { public string Src; public string Dst; public bool Made; }

        /// <summary>
        /// This is called only on the Windows branch of Pick.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        private static partial class WinPicker
        {
            // FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST
            private const uint PickFolders     = 0x00000020;
            private const uint ForceFileSystem = 0x00000040;
            private const uint PathMustExist   = 0x00000800;
            // SIGDN_FILESYSPATH
            private const uint FileSysPath = 0x80058000;

            /// <summary>
            /// With PreserveSig false, a failing HRESULT becomes an exception. Pick catches it and
            /// opens without a start folder.
            /// </summary>
            [DllImport("shell32.dll", PreserveSig = false, CharSet = CharSet.Unicode)]
            private static extern void SHCreateItemFromParsingName(
                [MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc,
                ref Guid riid, out IShellItem ppv);

            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
            private interface IShellItem
            {
                /// <summary>
                /// Only GetDisplayName is called, but the methods before it must be declared so it
                /// sits in the right vtable slot.
                /// </summary>
                void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
                void GetParent(out IShellItem ppsi);
                void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
                void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
                void Compare(IShellItem psi, uint hint, out int piOrder);
            }

            // The IFileDialog methods in vtable order, starting with
            // IModalWindow::Show.
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
            private interface IFileDialog
            {
                /// <summary>
                /// PreserveSig here returns the cancel code instead of throwing. Every other method
                /// throws on failure.
                /// </summary>
                [PreserveSig] int Show(IntPtr parent); // S_OK, or HRESULT_FROM_WIN32(ERROR_CANCELLED)
                void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
                void SetFileTypeIndex(uint iFileType);
                void GetFileTypeIndex(out uint piFileType);
                void Advise(IntPtr pfde, out uint pdwCookie);
                void Unadvise(uint dwCookie);
                void SetOptions(uint fos);
                void GetOptions(out uint pfos);
                void SetDefaultFolder(IShellItem psi);
                void SetFolder(IShellItem psi);
                void GetFolder(out IShellItem ppsi);
                void GetCurrentSelection(out IShellItem ppsi);
                void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
                void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
                void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
                void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
                void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
                void GetResult(out IShellItem ppsi);
                void AddPlace(IShellItem psi, int fdap);
                void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
                void Close(int hr);
                void SetClientGuid(ref Guid guid);
                void ClearClientData();
                void SetFilter(IntPtr pFilter);
            }

            // The dialog is STA, so this runs on a dedicated STA thread,
            // and Tick only reads the finished answer.
            internal static string Pick(string start, IntPtr owner)
            {
                // The cast queries the created COM object for IFileDialog.
                RecFolder.WinPicker.IFileDialog dlg = (RecFolder.WinPicker.IFileDialog)(object)new RecFolder.WinPicker.FileOpenDialogCom();
                try
                {
                    uint opts;
                    // The window's own options are kept, and the folder flags are added to them.
                    dlg.GetOptions(out opts);
                    dlg.SetOptions(opts | RecFolder.WinPicker.PickFolders | RecFolder.WinPicker.ForceFileSystem | RecFolder.WinPicker.PathMustExist);
                    dlg.SetTitle("Choose the folder for your Content Tools recordings");
                    try
                    {
                        if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
                        {
                            // This is the IShellItem IID, the same one declared on the interface
                            // above.
                            Guid iid = new Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE");
                            RecFolder.WinPicker.IShellItem folder;
                            RecFolder.WinPicker.SHCreateItemFromParsingName(start, IntPtr.Zero, ref iid, out folder);
                            dlg.SetFolder(folder);
                            // The window holds its own reference, so this one is released at once.
                            Marshal.ReleaseComObject(folder);
                        }
                    }
                    catch (Exception) { } // no initial folder - not an error
                    // Any non-zero result, cancel or failure, means no folder was chosen.
                    if (dlg.Show(owner) != 0) return null; // HRESULT_FROM_WIN32(ERROR_CANCELLED)
                    RecFolder.WinPicker.IShellItem item;
                    dlg.GetResult(out item);
                    string path;
                    // Together with ForceFileSystem, this returns a plain file-system path.
                    item.GetDisplayName(RecFolder.WinPicker.FileSysPath, out path);
                    Marshal.ReleaseComObject(item);
                    return path;
                }
                finally { Marshal.ReleaseComObject(dlg); }
            }
        }

        // Copies each item to its destination, and checks the bytes. On
        // ANY failure the items copied so far are removed again (undo),
        // so the recording folder changes only when all of them fit -
        // the files are never split between two places. The error
        // message is returned; null means every copy matched.
        private static string CopyVerify(List<Item> items)
        {
            try
            {
                foreach (Item it in items)
                {
                    // The directory is created per item, including the subfolder of a sound
                    // companion.
                    Directory.CreateDirectory(Path.GetDirectoryName(it.Dst));
                    if (File.Exists(it.Dst))
                    {
                        // Already there and identical - keep it and do not
                        // count it as made. A different file is never
                        // overwritten; the copy gets a free name instead.
                        if (SameBytes(it.Src, it.Dst)) { it.Made = false; continue; }
                        // For example, "Take.record" taken by a different file becomes "Take
                        // (2).record".
                        it.Dst = FreeName(it.Dst);
                    }
                    // Overwrite is false. If the name gets taken between the check and the copy,
                    // Copy throws and everything is taken back.
                    File.Copy(it.Src, it.Dst, false);
                    it.Made = true; // even if the check below fails, it is here to take back
                    if (!SameBytes(it.Src, it.Dst)) throw new IOException("the copy of " + Path.GetFileName(it.Src) + " did not match the original");
                }
                return null;
            }
            catch (Exception e)
            {
                // Undo removes only items marked Made, so identical files that were already there
                // stay.
                Undo(items);
                return e.Message;
            }
        }

        // A name for a copy that would otherwise land on an unrelated
        // file.
        private static string FreeName(string path)
        {
            string dir = Path.GetDirectoryName(path), baseName = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            // Names from " (2)" through " (999)" are tried. Past that, the exception aborts the
            // whole copy.
            for (int i = 2; i < 1000; i++)
            {
                string candidate = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            throw new IOException("no free name for " + Path.GetFileName(path));
        }

        private static bool SameBytes(string a, string b)
        {
            FileInfo fa = new FileInfo(a), fb = new FileInfo(b);
            // A different length is decided without reading either file.
            if (fa.Length != fb.Length) return false;
            byte[] pa = new byte[64 * 1024], pb = new byte[64 * 1024];
            // FileShare.ReadWrite lets the check open a file that another handle still has open
            // for writing.
            using (FileStream fa2 = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream fb2 = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                while (true)
                {
                    // Fill returns a full buffer unless the stream ends, so both files are
                    // compared in equal blocks even when Read returns short counts.
                    int na = Fill(fa2, pa), nb = Fill(fb2, pb);
                    if (na != nb) return false;
                    // Both streams reached the end at the same point with every block equal.
                    if (na == 0) return true;
                    for (int i = 0; i < na; i++) if (pa[i] != pb[i]) return false;
                }
            }
        }

        private static int Fill(Stream s, byte[] buf)
        {
            int n = 0;
            while (n < buf.Length)
            {
                int r = s.Read(buf, n, buf.Length - n);
                if (r <= 0) break;
                n += r;
            }
            return n;
        }

        private static void Undo(List<Item> items)
        {
            if (items == null) return;
            foreach (Item it in items)
            {
                // Only copies this code made are deleted. Made is cleared, so undoing the same
                // list again deletes nothing.
                if (!it.Made) continue;
                try { if (File.Exists(it.Dst)) File.Delete(it.Dst); } catch { }
                it.Made = false;
            }
        }

        // The source of every copied file is removed once all copies
        // have verified. Returns how many could not be removed.
        private static int Remove(List<Item> items)
        {
            int failed = 0;
            foreach (Item it in items)
            {
                // A source that is already gone counts as removed.
                try { if (File.Exists(it.Src)) File.Delete(it.Src); }
                catch (Exception e) { failed++; Plugin.Warn("Recording folder: could not remove the old " + Path.GetFileName(it.Src) + " (" + e.Message + ")."); }
            }
            return failed;
        }

        private static bool PruneEmpty(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return true;
                // A missing folder counts as gone; a folder with anything left in it is kept.
                if (Directory.GetFileSystemEntries(dir).Length != 0) return false;
                Directory.Delete(dir);
                return true;
            }
            catch { return false; }
        }

        // ---- the folder window (Mac) -----------------------

        // The folder window, via osascript. Both cancel and any error
        // count as: not chosen.
        private static string MacPick(string start)
        {
            string def = "";
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
                def = " default location (POSIX file \"" + start.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\")";
            string script = "tell application \"System Events\" to activate\n" +
                "POSIX path of (choose folder with prompt \"Choose the folder for your Content Tools recordings\"" + def + ")\n";
            // The "-" argument makes osascript read the script from standard input, so the path
            // never goes through command-line quoting.
            ProcessStartInfo psi = new ProcessStartInfo("/usr/bin/osascript", "-");
            psi.UseShellExecute = false; psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                // Input is closed so osascript sees the end of the script. Output is read to the
                // end before WaitForExit.
                p.StandardInput.Write(script); p.StandardInput.Close();
                string outText = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit is a cancel or an error; both return null.
                if (p.ExitCode != 0) return null; // cancelled
                outText = outText.Trim();
                return outText.Length > 0 ? outText : null;
            }
        }
    }
}
