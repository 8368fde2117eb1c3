/*
 * Moves per-category data folders from the locations given by GetPathProgData462 to the ones
 * supplied by an IPathProvider, merging into any folder already there, and can link two folders to
 * each other with directory symbolic links. MigrateFromMyDocumentsWhereNeeded handles each
 * category through MoveAndMergeDirectories, which recurses into subfolders and leaves a link at
 * the old top-level location. CreateBiDirectionalLinksForFolders classifies both paths with
 * GetFolderState and recurses when the old path is already a link to somewhere else. Failures are
 * written to the finalize-install log from the constructor instead of being thrown, except where a
 * WinAPI or logging call throws inside CreateBiDirectionalLinksForFolders.
 */
using System;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;

namespace BrireTo.SelmeVex.G4 {
    /// <summary>
    /// The platform attribute marks the class as Windows-only, so the platform analyzer flags calls
    /// to it from code that is not guarded for that platform.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    public class G4FileMigrator {
        /// <summary>
        /// Taken once from the log provider in the constructor; every warning, error and debug
        /// message in the class goes here.
        /// </summary>
        private SDK.LorvaDex.Utilities.ILogFile _logFinalizeInstall;
        private readonly IPathProvider _pathProvider;

        public G4FileMigrator(IPathProvider pathProvider, SDK.LorvaDex.Utilities.ILogProvider logProvider) {
            _logFinalizeInstall = logProvider.GetLog(SDK.LorvaDex.Core.LogType.FinalizeInstall);
            _pathProvider = pathProvider;
        }

        public void MigrateFromMyDocumentsWhereNeeded() {
            // Logs
            var pathOld = GetPathProgData462.Logs("");
            var pathNew = _pathProvider.Logs("");
            MoveAndMergeDirectories(pathOld, pathNew, true);

            // Misc
            pathOld = GetPathProgData462.Misc("");
            pathNew = _pathProvider.Misc("");

            // FileIndex.lddb is moved on its own, to a ProgDataMisc path, before the Misc folder
            // is merged; if the move throws, for example because the target file exists, the file
            // stays behind and the merge below treats it like any other Misc file.
            try {
                var fileOld = GetPathProgData462.Misc("FileIndex.lddb");
                if (File.Exists(fileOld)) {
                    var fileNew = _pathProvider.ProgDataMisc("FileIndex.lddb");
                    File.Move(fileOld, fileNew);
                }
            }
            catch (Exception ex) {
                var stext = ex.ToFullExceptionString();
                _logFinalizeInstall.Write(SDK.LorvaDex.Core.LogLevel.Warning,
                    $"Failed to move FileIndex.lddb{Environment.NewLine}Exception: {stext}");
            }

            // The merge runs after the FileIndex.lddb move, so a file that was moved successfully
            // is no longer in the old folder and is not carried into the new Misc folder.
            MoveAndMergeDirectories(pathOld, pathNew, true);

            // html5
            pathOld = GetPathProgData462.Html("");
            pathNew = _pathProvider.Html("");
            MoveAndMergeDirectories(pathOld, pathNew, true);

            // Projects
            pathOld = GetPathProgData462.Data(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_projects);
            pathNew = _pathProvider.Data(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_projects);
            MoveAndMergeDirectories(pathOld, pathNew, true);

            // Meters
            pathOld = GetPathProgData462.Data(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_meters);
            pathNew = _pathProvider.Data(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_meters);
            MoveAndMergeDirectories(pathOld, pathNew, true);

            // Setup Disk
            pathOld = GetPathProgData462.Setups("");
            pathNew = _pathProvider.Setups("");
            MoveAndMergeDirectories(pathOld, pathNew, true);

        }

        /// <summary>
        /// Provided a path to an old folder and a path to an existing new folder,
        /// create links between the two folders.
        /// </summary>
        /// <param name="oldPath">Old folder.</param>
        /// <param name="newPath">New folder, which must exist.</param>
        /// <remarks>
        /// If the old folder exists, a link to the other folder is created inside each folder.
        /// If the old folder doesn't exist, it is created as a link to the new folder.
        /// If the old folder is a link to another place, that place is linked with the new folder instead.
        /// If the new path is not a folder, the method fails.
        /// </remarks>
        /// <returns>True if susccessful.  Otherwise False.</returns>
        public bool CreateBiDirectionalLinksForFolders(string oldPath, string newPath) {
            var rtn = false;
            var oldInfo = new DirectoryInfo(oldPath);
            var newInfo = new DirectoryInfo(newPath);
            var stateOld = GetFolderState(oldInfo);
            var stateNew = GetFolderState(newInfo);

            // Check that new path is a folder
            if (stateNew == FolderExistanceState.Folder) {
                // If old is a folder, create links between the two folders.
                if (stateOld == FolderExistanceState.Folder) {
                    _logFinalizeInstall.Write(SDK.LorvaDex.Core.LogLevel.Debug, () =>
                        $"Creating bi-directional links between {oldPath} and {newPath}.");
                    // Each link is named after the last segment of the folder it sits in: for old
                    // C:\A\Data and new D:\B\Store, C:\A\Data\Data points to D:\B\Store and
                    // D:\B\Store\Store points to C:\A\Data.
                    var r1 = WinAPI.CreateSymbolicLink(Path.Combine(oldPath, Path.GetFileName(oldPath)), newPath,
                        WinAPI.SymbolicLinkFlag.Directory);
                    var r2 = WinAPI.CreateSymbolicLink(Path.Combine(newPath, Path.GetFileName(newPath)), oldPath,
                        WinAPI.SymbolicLinkFlag.Directory);
                    // Both link calls run even when the first fails, and the result is true only
                    // if both succeed.
                    rtn = r1 && r2;
                // If old doesn't exist, link old to new.
                }
                else if (stateOld == FolderExistanceState.NotPresent) {
                    _logFinalizeInstall.Write(SDK.LorvaDex.Core.LogLevel.Debug, () =>
                        $"Creating link from {oldPath} to {newPath}.");
                    rtn = WinAPI.CreateSymbolicLink(oldPath, newPath, WinAPI.SymbolicLinkFlag.Directory);
                //if old is a link, make sure it points to what we think, recursively calling if needed.
                } else if (stateOld == FolderExistanceState.Link) {
                    // Resolves where the existing link actually leads, so it can be compared with
                    // newPath.
                    var linkDest = WinAPI.GetFinalPathName(oldPath);

                    // Both paths are normalised (long-path prefix, trailing separator) and compared
                    // without regard to case.
                    if (!string.Equals(NormalizeForCompare(linkDest), NormalizeForCompare(newPath),
                            StringComparison.OrdinalIgnoreCase)) {
                        _logFinalizeInstall.Write(SDK.LorvaDex.Core.LogLevel.Debug, () =>
                            oldPath + " is already a link, but to " + linkDest + ".");
                        // Links the real target with newPath instead; the recursion follows one
                        // link per call until it reaches a plain folder, a missing path or a link
                        // that already resolves to newPath.
                        rtn = CreateBiDirectionalLinksForFolders(linkDest, newPath);
                    }
                    else
                    {
                        // Nothing is created in this branch, so rtn keeps its initial false.
                        _logFinalizeInstall.Write(SDK.LorvaDex.Core.LogLevel.Debug, () =>
                            oldPath + " is already a link to " + newPath + ".");
                    }
                }
                else {
                    _logFinalizeInstall.Write(SDK.LorvaDex.Core.LogLevel.Debug, () =>
                        oldPath + " is not in a usable state.");
                }
            } else {
                // A new path that is missing or is itself a reparse point ends up here, and the
                // method returns false.
                _logFinalizeInstall.Write(SDK.LorvaDex.Core.LogLevel.Error, () =>
                    "New path \"" + newPath + "\" does not represent a folder.");
            }
            return rtn;
        }

        /// <summary>
        /// A path that exists and carries the ReparsePoint attribute is a Link, otherwise it is a
        /// Folder; anything DirectoryInfo does not report as an existing directory, including a
        /// file, is NotPresent.
        /// </summary>
        private FolderExistanceState GetFolderState(DirectoryInfo di) {
            var rtn = FolderExistanceState.Unknown;
            if (di.Exists) {
                if (di.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
                    rtn = FolderExistanceState.Link;
                } else {
                    rtn = FolderExistanceState.Folder;
                }
            } else {
                rtn = FolderExistanceState.NotPresent;
            }
            return rtn;
        }

        /// <summary>
        /// Strips the long-path prefixes so they match plain paths, then resolves the path and
        /// drops trailing separators: \\?\UNC\server\share\dir\ becomes \\server\share\dir, and
        /// \\?\C:\Data\ becomes C:\Data.
        /// </summary>
        private static string NormalizeForCompare(string path) {
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) {
                path = @"\\" + path.Substring(8);
            } else if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) {
                path = path.Substring(4);
            }
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Moves files one level at a time and recurses for subfolders with leaveTrail false, so
        /// only the top-level old folder is replaced by a link. An old path that is already a
        /// reparse point is left as it is.
        /// </summary>
        private void MoveAndMergeDirectories(string oldPath, string newPath, bool leaveTrail) {
            if (oldPath != newPath) {
                try {
                    var diOld = new DirectoryInfo(oldPath);
                    if (diOld.Exists && !diOld.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
                        Directory.CreateDirectory(newPath);
                        foreach (var f in Directory.EnumerateFiles(oldPath)) {
                            var fn = Path.Combine(newPath, Path.GetFileName(f));
                            // A file whose name already exists in the target is not moved. It
                            // stays in the old folder, so the non-recursive Directory.Delete below
                            // throws, no trail link is made, and the old folder and its parents
                            // keep their remaining content.
                            if (!File.Exists(fn)) {
                                File.Move(f, fn);
                            }
                        }
                        foreach (var d in Directory.EnumerateDirectories(oldPath)) {
                            MoveAndMergeDirectories(d, Path.Combine(newPath, Path.GetFileName(d)), false);
                        }
                        Directory.Delete(oldPath);
                        if (leaveTrail) {
                            WinAPI.CreateSymbolicLink(oldPath, newPath, WinAPI.SymbolicLinkFlag.Directory);
                        }
                    } else if (!diOld.Exists & leaveTrail) {
                        WinAPI.CreateSymbolicLink(oldPath, newPath, WinAPI.SymbolicLinkFlag.Directory);
                    }
                } catch (Exception ex) {
                    var stext = ex.ToFullExceptionString();
                    _logFinalizeInstall.Write(SDK.LorvaDex.Core.LogLevel.Warning,
                        $"Failed to move/merge {oldPath} to {newPath}.:" +
                        $"{Environment.NewLine}Exception: {stext}");
                }
            }
        }

        /// <summary>
        /// GetFolderState only ever returns NotPresent, Folder or Link; Unknown is only its
        /// starting value.
        /// </summary>
        private enum FolderExistanceState {
            Unknown,
            NotPresent,
            Folder,
            Link
        }
    }
}
