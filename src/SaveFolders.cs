/*
 * Redirects the game's world and character folders into a Muckheim folder under the save data
 * path, and blocks file operations that would touch the normal save folders. Apply installs
 * Harmony prefixes that rewrite folder paths, force new worlds and characters to local storage,
 * and throw IOException from guarded file calls. It also adds a postfix on FejdStartup.Awake that
 * checks the resolved paths. Every missing target, failed patch or failed check goes to Fail,
 * which logs, shows one error and quits the game.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Application = UnityEngine.Application;
using SystemInfo = UnityEngine.SystemInfo;

namespace Muckheim
{
    /// <summary>Muckheim's worlds and characters live in their own save folder.</summary>
    internal static class SaveFolders
    {
        public const string FolderName = "Muckheim";

        /// <summary>
        /// Read by reflection in SaveRoots; if the field is not found this is null and the override
        /// root is skipped.
        /// </summary>
        private static readonly FieldInfo SaveDataOverride = AccessTools.Field(typeof(Utils), "m_saveDataOverride");

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        public static void Apply(Harmony harmony)
        {
            // Labels of patches that could not be installed; any entry makes Apply call Fail at
            // the end.
            List<string> failures = new List<string>();

            Patch(harmony, failures, AccessTools.Method(typeof(SaveSystem), nameof(SaveSystem.GetWorldsSaveRootPath)),
                nameof(WorldsRootPrefix));
            Patch(harmony, failures, AccessTools.Method(typeof(SaveSystem), nameof(SaveSystem.GetCharacterFolderPath)),
                nameof(CharacterFolderPrefix));

            // New worlds and characters are always created locally.
            Patch(harmony, failures, AccessTools.Method(typeof(FejdStartup), nameof(FejdStartup.OnNewWorldDone)), nameof(ForceLocalPrefix));
            Patch(harmony, failures, AccessTools.Method(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterDone)), nameof(ForceLocalPrefix));
            // Unlike the two patches above, which set a forceLocal flag, this prefix overwrites
            // the file source argument with Local.
            Patch(harmony, failures, AccessTools.Method(typeof(World), nameof(World.GetCreateWorld)), nameof(CreateWorldPrefix));

            // Nothing may touch a file in the normal save folders.
            Type files = typeof(FileHelpers);
            Type fileSourceType = typeof(FileHelpers.FileSource);
            Type cloudGrouping = AccessTools.TypeByName("Splatform.CloudStorageFileGrouping") ?? AccessTools.TypeByName("CloudStorageFileGrouping");
            // Several guarded signatures below take this type, so without it they cannot be
            // resolved and the rest of Apply is skipped.
            if (cloudGrouping == null)
            {
                Fail("Muckheim could not install the code that keeps its saves apart from your normal Valheim saves (missing: CloudStorageFileGrouping).");
                return;
            }
            (Type Type, string Name, Type[] Params)[] guarded =
            {
                (files, "Delete", new[] { typeof(string), fileSourceType }),
                (files, "DeleteDirectory", new[] { typeof(string), fileSourceType }),
                (files, "ReplaceOldFile", new[] { typeof(string), typeof(string), typeof(string), cloudGrouping, fileSourceType }),
                (files, "Copy", new[] { typeof(string), typeof(string), fileSourceType, cloudGrouping }),
                (files, "Copy", new[] { typeof(string), fileSourceType, typeof(string), cloudGrouping, fileSourceType }),
                (files, "CopyDirectory", new[] { typeof(string), fileSourceType, typeof(string), fileSourceType, cloudGrouping, typeof(List<string>) }),
                (files, "CloudMove", new[] { typeof(string), typeof(string), cloudGrouping }),
                (files, "FileCopyIntoCloud", new[] { typeof(string), typeof(string), cloudGrouping }),
                (files, "FileCopyOutFromCloud", new[] { typeof(string), typeof(string), typeof(bool) }),
                (files, "CloudFileWriteInChunks", new[] { typeof(string), typeof(byte[]), cloudGrouping }),
                (typeof(SaveSystem), "Delete", new[] { typeof(SaveFile) }),
                (typeof(SaveSystem), "Copy", new[] { typeof(SaveFile), typeof(string), fileSourceType }),
                (typeof(SaveSystem), "CopyDirectory", new[] { typeof(SaveFile), typeof(string), fileSourceType }),
                (typeof(SaveSystem), "Rename", new[] { typeof(SaveFile), typeof(string) }),
                (typeof(SaveSystem), "RenameDirectory", new[] { typeof(SaveFile), typeof(string) })
            };
            // Each target is looked up by exact parameter types, so overloads such as the two
            // FileHelpers.Copy variants resolve separately. A lookup that finds nothing is
            // recorded under its Type.Method label.
            foreach ((Type type, string name, Type[] param) in guarded)
            {
                Patch(harmony, failures, AccessTools.Method(type, name, param), nameof(GuardPrefix), type.Name + "." + name);
            }
            // MoveSource is guarded through GuardFilePrefix, which receives only its SaveFile
            // argument, bound by Harmony through the parameter name file.
            Patch(harmony, failures, AccessTools.Method(typeof(SaveSystem), nameof(SaveSystem.MoveSource),
                    new[] { typeof(SaveFile), typeof(bool), fileSourceType, typeof(bool).MakeByRefType() }),
                nameof(GuardFilePrefix), "SaveSystem.MoveSource");
            // Guarding the FileWriter constructor also covers writes made through a writer, not
            // just the helper calls above.
            Patch(harmony, failures, AccessTools.Constructor(typeof(FileWriter),
                    new[] { typeof(string), cloudGrouping, typeof(FileHelpers.FileHelperType), fileSourceType }),
                nameof(GuardPrefix), "FileWriter..ctor");

            // Do not let the game start if it would read or write the normal
            // saves, or if part of this folder code is missing.
            Patch(harmony, failures, AccessTools.Method(typeof(FejdStartup), "Awake"), nameof(FejdStartupAwakePostfix), null, postfix: true);

            // Fail quits the game, so the info line below is logged only when every patch went in.
            if (failures.Count > 0)
            {
                Fail("Muckheim could not install the code that keeps its saves apart from your normal Valheim saves (missing: " + string.Join(", ", failures) + ").");
                return;
            }
            Plugin.Log.LogInfo("Muckheim worlds and characters are kept in the \"" + FolderName + "\" save folder.");
        }

        private static void Patch(Harmony harmony, List<string> failures, MethodBase target, string patch, string label = null, bool postfix = false)
        {
            // Without an explicit label, failures are reported under the patch method's name.
            label = label ?? patch;
            if (target == null)
            {
                failures.Add(label);
                return;
            }
            try
            {
                // Looks up the named private static method on SaveFolders. If patching throws, the
                // label is recorded instead of stopping the remaining patches.
                HarmonyMethod replacement = new HarmonyMethod(typeof(SaveFolders), patch);
                if (postfix)
                {
                    harmony.Patch(target, postfix: replacement);
                }
                else
                {
                    harmony.Patch(target, prefix: replacement);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Patching " + label + " failed: " + exception);
                failures.Add(label);
            }
        }

        private static string MuckheimRoot(FileHelpers.FileSource fileSource)
        {
            // Example: a save data path P gives P/Muckheim, and WorldsRootPrefix then appends
            // worlds_local or worlds.
            return Utils.GetSaveDataPath(fileSource) + "/" + FolderName;
        }

        // Muckheim's worlds and characters never touch the normal game.
        private static bool WorldsRootPrefix(FileHelpers.FileSource fileSource, ref string __result)
        {
            // Returning false skips the original getter, so the path set in __result is the one
            // the game uses.
            __result = MuckheimRoot(fileSource) + (FileSourceHelper.IsLocal(fileSource) ? "/worlds_local" : "/worlds");
            return false;
        }

        private static bool CharacterFolderPrefix(FileHelpers.FileSource fileSource, ref string __result)
        {
            // The character folder carries a trailing slash, while the worlds root does not.
            __result = MuckheimRoot(fileSource) + (FileSourceHelper.IsLocal(fileSource) ? "/characters_local/" : "/characters/");
            return false;
        }

        // New worlds are always created locally.
        private static void ForceLocalPrefix(ref bool forceLocal)
        {
            // A void prefix lets the original run, now with its forceLocal argument set to true.
            forceLocal = true;
        }

        private static void CreateWorldPrefix(ref FileHelpers.FileSource source)
        {
            source = FileHelpers.FileSource.Local;
        }

        /// <summary>Blocks any call that would touch a file in the normal save folders.</summary>
        private static void GuardPrefix(MethodBase __originalMethod, object[] __args)
        {
            // Scans every argument, so any string or SaveFile is checked whichever parameter it
            // fills; other argument types are ignored.
            foreach (object argument in __args)
            {
                string path = argument as string;
                if (path != null)
                {
                    Guard(path, __originalMethod);
                }
                else if (argument is SaveFile file)
                {
                    Guard(file, __originalMethod);
                }
            }
        }

        private static void GuardFilePrefix(MethodBase __originalMethod, SaveFile file)
        {
            Guard(file, __originalMethod);
        }

        private static void Guard(SaveFile file, MethodBase method)
        {
            foreach (string path in file.AllPaths)
            {
                Guard(path, method);
            }
            // A chunked save also has a directory, which is checked alongside its listed paths.
            if (file.IsChunked)
            {
                Guard(file.ChunkedDirectory, method);
            }
        }

        private static void Guard(string path, MethodBase method)
        {
            if (!IsInNormalSaveFolder(path))
            {
                return;
            }
            string reason = "Muckheim blocked " + method.DeclaringType?.Name + "." + method.Name + " on a normal Valheim save: " + path;
            Plugin.Log.LogError(reason);
            // The exception leaves the prefix before the original method body runs, so the file
            // operation does not happen and the caller sees an IOException.
            throw new IOException(reason);
        }

        private static IEnumerable<string> SaveRoots()
        {
            yield return Application.persistentDataPath;
            yield return Utils.persistantDataPath;
            // The override root is yielded only when the reflected field exists and holds a
            // string; SavePaths skips null or empty roots.
            object dataOverride = SaveDataOverride?.GetValue(null);
            if (dataOverride is string overridden)
            {
                yield return overridden;
            }
        }

        /// <summary>True when the path is inside one of the normal save folders.</summary>
        internal static bool IsInNormalSaveFolder(string path)
        {
            return SavePaths.IsInNormalSaveFolder(path, SaveRoots());
        }

        internal static bool IsInMuckheimFolder(string path)
        {
            return SavePaths.IsInMuckheimFolder(path, SaveRoots(), FolderName);
        }

        private static void FejdStartupAwakePostfix()
        {
            try
            {
                // These calls go through the patched getters, so each result must land inside the
                // Muckheim folder. The first that does not, or any exception, triggers Fail.
                string[] paths =
                {
                    SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local),
                    SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local),
                    SaveSystem.GetSavePath(SaveDataType.World, FileHelpers.FileSource.Local),
                    SaveSystem.GetSavePath(SaveDataType.Character, FileHelpers.FileSource.Local),
                    SaveSystem.GetCharacterPath(FileHelpers.FileSource.Local, "check")
                };
                foreach (string path in paths)
                {
                    if (!IsInMuckheimFolder(path))
                    {
                        Fail("Muckheim's save folder check failed: the game would use \"" + path + "\".");
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                Fail("Muckheim's save folder check failed: " + exception.Message);
            }
        }

        private static bool _failed;

        /// <summary>Shows the error and quits the game.</summary>
        private static void Fail(string reason)
        {
            // Only the first failure is reported, so a startup with several problems shows one
            // error and calls Quit once.
            if (_failed)
            {
                return;
            }
            _failed = true;
            Plugin.Log.LogError(reason);

            // A Null graphics device means there is no window, as on a dedicated server, so the
            // message goes through StartupError instead of a dialog box.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                StartupError.Show(new[]
                {
                    "MUCKHEIM: THIS SERVER DID NOT START.",
                    reason,
                    "To keep your normal worlds safe, this server will now close. Your saves were not changed.",
                    "Check for a Muckheim update, or uninstall Muckheim from this server."
                });
            }
            else
            {
                ShowMessageBox(reason + "\n\nTo keep your normal Valheim characters and worlds safe, Valheim will now close. Your saves were not changed.\n\nCheck for a Muckheim update, or disable Muckheim to play normally.");
            }
            Application.Quit();
        }

        private static void ShowMessageBox(string text)
        {
            try
            {
                // Win32 MessageBox flags for a single OK button with an error icon.
                const uint OK = 0x00000000, ICON_ERROR = 0x00000010;
                // user32.dll exists only on Windows; elsewhere the P/Invoke throws and the catch
                // below absorbs it.
                MessageBoxW(IntPtr.Zero, text, FolderName, OK | ICON_ERROR);
            }
            catch (Exception)
            {
                // The error is already in the log.
            }
        }

    }
}
