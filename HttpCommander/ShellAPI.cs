/*
 * Creates Windows shortcut files through the WScript.Shell and Shell.Application COM objects, and
 * finds a shortcut's target by parsing the binary shell link format directly. CreateShortcut first
 * lets WScript.Shell build and save the link. If that call fails with an ArgumentException, it
 * saves an empty temporary link, reopens it with GetShortcut, fills it in and saves it under the
 * requested path. GetLnkPath reads the link header and LinkInfo block in file order, and
 * GetLengthBlock sizes each variable-length string from offsets stored in the file. It then falls
 * back to the StringData strings and finally to Shell.Application; all COM members are bound late
 * through reflection.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace HttpCommander
{
    public static class ShellAPI
    {
        /// <summary>
        /// Size of the single 32-bit fields that are skipped in the network block: its Flags and
        /// its NetworkProviderType.
        /// </summary>
        const uint _4bytes = 4u;
        /// <summary>
        /// Size of the LinkCLSID that follows HeaderSize in the link header.
        /// </summary>
        const uint _16bytes = 16u;
        /// <summary>
        /// A LinkInfo header at least this many bytes long carries the two extra Unicode offsets
        /// after CommonPathSuffixOffset. A shorter header leaves both Unicode offsets at 0.
        /// </summary>
        const uint _linkInfoHeaderUnicodeLimit = 36u;
        /// <summary>
        /// When the network block's NetNameOffset is larger than this, the Unicode net name and
        /// device name offsets follow NetworkProviderType.
        /// </summary>
        const uint _commonNetworkOffsetUnicodeLimit = 20u;
        /// <summary>
        /// Lengths come from offsets, so a decoded string can carry its terminating '\0'
        /// characters; these are trimmed from every value.
        /// </summary>
        const char zero = '\0';
        
        static ShellAPI()
        {
        }

        /// <summary>
        /// Creates a shortcut with no target. CreateShortcut's fallback uses this to put an empty
        /// .lnk file on disk that Shell.Application can then open and edit.
        /// </summary>
        static void CreateShortcutUsingWSH(string lnkPath)
        {
            CreateShortcutUsingWSH(lnkPath, null, null);
        }

        /// <summary>
        /// CreateShortcut(lnkPath) returns an in-memory link object, late-bound property sets fill
        /// it, and Save writes it to lnkPath. WorkingDirectory and Description are only set when a
        /// target is given. An error inside a COM member surfaces as TargetInvocationException,
        /// which CreateShortcut inspects.
        /// </summary>
        static void CreateShortcutUsingWSH(string lnkPath, string targetPath, string description)
        {
            Type t = COMHelper.TryGetTypeLocal("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object shortcut = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shell, new object[] { lnkPath });
            Type tShortcut = shortcut.GetType();
            if (!String.IsNullOrEmpty(targetPath))
            {
                tShortcut.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { targetPath });
                // If GetDirectoryName rejects the target path, the exception is swallowed and the
                // shortcut is still saved, just without a working directory.
                try 
                {
                    // Trailing separators are trimmed so that a folder target yields its parent:
                    // "C:\Data\Reports\" becomes "C:\Data\Reports" and then "C:\Data". Without the
                    // trim the result would be the folder itself.
                    string workingDirectory = System.IO.Path.GetDirectoryName(targetPath.TrimEnd(Utils.PhysicalPathSeparatorChars));
                    if (!String.IsNullOrEmpty(workingDirectory))
                    {
                        tShortcut.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { workingDirectory });
                    }
                }
                catch
                {
                }
                if (!String.IsNullOrEmpty(description))
                {
                    tShortcut.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { description });
                }
            }
            // Save with no arguments writes to the path that was passed to CreateShortcut above.
            tShortcut.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { });
        }

        /// <summary>
        /// Reaches an existing .lnk through Shell.Application: NameSpace on the parent folder,
        /// ParseName on the file name, then GetLink. GetLink returns the link object, whose Path,
        /// WorkingDirectory and Description can be read or set, and whose Save can write to another
        /// path. CreateShortcut's fallback saves an empty link first so that there is a file here
        /// to parse.
        /// </summary>
        static object GetShortcut(string lnkPath)
        {
            Type shellType = COMHelper.TryGetTypeLocal("Shell.Application");
            object shell = Activator.CreateInstance(shellType);
            object folder = shellType.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shell, new object[] { System.IO.Path.GetDirectoryName(lnkPath) });
            Type tFolder = folder.GetType();
            object file = tFolder.InvokeMember("ParseName", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null, folder, new object[] { System.IO.Path.GetFileName(lnkPath) });
            Type tFile = file.GetType();
            return tFile.InvokeMember("GetLink", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Public, null, file, new object[] { });
        }

        /// <summary>
        /// Writes a shortcut at lnkPath that points to targetPath, trying WScript.Shell first. If
        /// that raises an ArgumentException inside the COM call, the link is rebuilt through
        /// Shell.Application from a temporary file.
        /// </summary>
        public static void CreateShortcut(string lnkPath, string targetPath, string description)
        {
            try
            {
                ShellAPI.CreateShortcutUsingWSH(lnkPath, targetPath, description);
                return;
            }
            catch (System.Reflection.TargetInvocationException exc)
            {
                // Only a TargetInvocationException wrapping an ArgumentException moves on to the
                // fallback block below. Every other failure propagates to the caller unchanged.
                if (exc.InnerException == null || !(exc.InnerException is ArgumentException))
                    throw;
            }
            {
                string lnkTmpPath = null;
                try
                {
                    // Picks a random name in the temp folder and retries while that name already
                    // exists, so the temporary link never replaces an existing file.
                    do
                    {
                        lnkTmpPath = System.IO.Path.Combine(Path.GetTempPath(), System.IO.Path.GetRandomFileName() + ".lnk");
                    }
                    while (System.IO.File.Exists(lnkTmpPath));
                    // The empty link must be on disk here because GetShortcut can only open an
                    // existing file.
                    ShellAPI.CreateShortcutUsingWSH(lnkTmpPath);
                    object shortcut = GetShortcut(lnkTmpPath);
                    Type tShortcut = shortcut.GetType();
                    // Shell.Application's link object names the target property Path, where
                    // WScript.Shell uses TargetPath.
                    tShortcut.InvokeMember("Path", System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { targetPath });
                    try
                    {
                        string workingDirectory = System.IO.Path.GetDirectoryName(targetPath.TrimEnd(Utils.PhysicalPathSeparatorChars));
                        if (!String.IsNullOrEmpty(workingDirectory))
                        {
                            tShortcut.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { workingDirectory });
                        }
                    }
                    catch
                    {
                    }

                    if (!String.IsNullOrEmpty(description))
                    {
                        tShortcut.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { description });
                    }
                    // Save with a path writes the edited link to the requested location. The
                    // temporary file stays behind for the finally block to remove.
                    tShortcut.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { lnkPath });
                }
                finally
                {
                    // Runs whether or not the fallback succeeded. A failed delete is ignored, so
                    // it cannot replace an exception already in flight.
                    if (!String.IsNullOrEmpty(lnkTmpPath) && System.IO.File.Exists(lnkTmpPath))
                    {
                        try
                        {
                            System.IO.File.Delete(lnkTmpPath);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the target a .lnk file points to, an empty string when no source yields one, or
        /// null after any exception, which is logged. Sources are tried in order: the LinkInfo
        /// block, then the RelativePath and WorkingDir strings, then the Shell.Application link
        /// object.
        /// </summary>
        public static string GetLnkPath(string filename)
        {
            var target = string.Empty;

            try
            {
                using (var fs = File.OpenRead(filename))
                {
                    using (var reader = new BinaryReader(fs))
                    {
                        // HeaderSize lets the rest of the header be skipped as one block instead
                        // of being parsed field by field.
                        var headerSize = reader.ReadUInt32();
                        // skip LinkCLSID
                        fs.Seek(_16bytes, SeekOrigin.Current);

                        // IsUnicode decides whether the StringData strings read later are UTF-16
                        // or use the system default code page.
                        var flags = (LinkFlags)reader.ReadUInt32();
                        var isUnicode = (flags & LinkFlags.IsUnicode) != LinkFlags.None;

                        /**HeaderSize, LinkCLSID and LinkFlags (24 bytes) are already read*/
                        fs.Seek(headerSize - 24u, SeekOrigin.Current);
                        if ((flags & LinkFlags.HasLinkTargetIDList) != LinkFlags.None)
                        {
                            // The ID list starts with its 2-byte size. Reading the size advances
                            // past it, and the seek skips exactly that many bytes to reach
                            // LinkInfo.
                            fs.Seek(reader.ReadUInt16(), SeekOrigin.Current);
                        }

                        // All LinkInfo offsets are relative to the start of LinkInfo. Its parts
                        // are read strictly in file order, so each read must begin where the
                        // previous one ended.
                        if ((flags & LinkFlags.HasLinkInfo) != LinkFlags.None)
                        {
                            var linkInfoSize = reader.ReadUInt32();
                            var linkInfoHeaderSize = reader.ReadUInt32();
                            var linkFlags = (LinkInfoFlags)reader.ReadUInt32();
                            var volumeIDOffset = reader.ReadUInt32();
                            var localBasePathOffset = reader.ReadUInt32();
                            // Despite its name, this field holds the offset of the common network
                            // block within LinkInfo.
                            var networkProviderOffset = reader.ReadUInt32();
                            var commonPathSuffixOffset = reader.ReadUInt32();

                            var localBasePathOffsetUnicode = 0u;
                            var commonPathSuffixOffsetUnicode = 0u;
                            if (linkInfoHeaderSize >= _linkInfoHeaderUnicodeLimit)
                            {
                                localBasePathOffsetUnicode = reader.ReadUInt32();
                                commonPathSuffixOffsetUnicode = reader.ReadUInt32();
                            }

                            string localBasePath = null;
                            string commonPathSuffix = null;
                            string netName = null;
                            string netNameUnicode = null;
                            string localBasePathUnicode = null;
                            string commonPathSuffixUnicode = null;
                            // Reused for the byte length of every block read or skipped below.
                            var lenght = 0;
                            var hasUnicodeBasePath = false;

                            if ((linkFlags & LinkInfoFlags.VolumeIDAndLocalBasePath) != LinkInfoFlags.None)
                            {
                                // After the header fields the stream sits at the VolumeID, which
                                // starts at volumeIDOffset. Skipping the difference up to
                                // localBasePathOffset jumps over the VolumeID to the ANSI base
                                // path.
                                fs.Seek(localBasePathOffset - volumeIDOffset, SeekOrigin.Current);
                                // The base path runs up to the nearest later nonzero offset, or to
                                // the end of LinkInfo. Example: localBasePathOffset 45,
                                // commonPathSuffixOffset 69, linkInfoSize 96, others 0;
                                // GetLengthBlock picks 69 and returns 24 bytes.
                                lenght = GetLengthBlock(localBasePathOffset, linkInfoSize, networkProviderOffset, commonPathSuffixOffset, localBasePathOffsetUnicode, commonPathSuffixOffsetUnicode);
                                var data = Encoding.Default.GetString(reader.ReadBytes(lenght));
                                localBasePath = data.TrimEnd(zero);
                            }

                            // The Unicode base path is read here only if it lies before the
                            // network block. With no network block, networkProviderOffset is 0 and
                            // this cannot match, so the later reads after the network block or
                            // after the suffix handle it.
                            if (localBasePathOffsetUnicode > 0 && localBasePathOffsetUnicode < networkProviderOffset)
                            {
                                lenght = GetLengthBlock(localBasePathOffsetUnicode, linkInfoSize, networkProviderOffset, commonPathSuffixOffset, commonPathSuffixOffsetUnicode);
                                var data = Encoding.Unicode.GetString(reader.ReadBytes(lenght));
                                localBasePathUnicode = data.TrimEnd(zero);
                                hasUnicodeBasePath = true;
                            }

                            if ((linkFlags & LinkInfoFlags.CommonNetworkRelativeLinkAndPathSuffix) != LinkInfoFlags.None)
                            {
                                // Offsets inside the network block are relative to its own start,
                                // and its size bounds the last string in it.
                                var networkLinkSize = reader.ReadUInt32();
                                fs.Seek(_4bytes, SeekOrigin.Current); /**skip Flags*/
                                var netNameOffset = reader.ReadUInt32();
                                var deviceNameOffset = reader.ReadUInt32();
                                fs.Seek(_4bytes, SeekOrigin.Current); /**skip NetworkProviderType*/

                                var netNameOffsetUnicode = 0u;
                                var deviceNameOffsetUnicode = 0u;
                                // Only a NetNameOffset past the fixed fields leaves room for the
                                // two Unicode offsets. Otherwise they stay 0 and no Unicode
                                // strings are looked for.
                                if (netNameOffset > _commonNetworkOffsetUnicodeLimit)
                                {
                                    netNameOffsetUnicode = reader.ReadUInt32();
                                    deviceNameOffsetUnicode = reader.ReadUInt32();
                                }

                                // The ANSI net name ends at whichever comes first of the device
                                // name and the Unicode strings, or else at the end of the block.
                                lenght = GetLengthBlock(netNameOffset, networkLinkSize, deviceNameOffset, netNameOffsetUnicode, deviceNameOffsetUnicode);
                                var data = Encoding.Default.GetString(reader.ReadBytes(lenght));
                                netName = data.TrimEnd(zero);

                                var hasUnicodeNetName = false;
                                // Same ordering rule as the base path. The Unicode net name is
                                // read now only if it comes before the device name; otherwise it
                                // is read after the device name has been skipped.
                                if (netNameOffsetUnicode > 0 && netNameOffsetUnicode < deviceNameOffset)
                                {
                                    lenght = GetLengthBlock(netNameOffsetUnicode, networkLinkSize, deviceNameOffset, deviceNameOffsetUnicode);
                                    data = Encoding.Unicode.GetString(reader.ReadBytes(lenght));
                                    netNameUnicode = data.TrimEnd(zero);
                                    hasUnicodeNetName = true;
                                }

                                // The device name itself is not used, but its bytes must be
                                // consumed so the next read starts at the following string.
                                if (deviceNameOffset > 0)
                                {
                                    /**skip DeviceName*/
                                    lenght = GetLengthBlock(deviceNameOffset, networkLinkSize, netNameOffsetUnicode, deviceNameOffsetUnicode);
                                    fs.Seek(lenght, SeekOrigin.Current);
                                }

                                if (!hasUnicodeNetName && netNameOffsetUnicode > 0)
                                {
                                    lenght = GetLengthBlock(netNameOffsetUnicode, networkLinkSize, deviceNameOffsetUnicode);
                                    data = Encoding.Unicode.GetString(reader.ReadBytes(lenght));
                                    netNameUnicode = data.TrimEnd(zero);
                                }

                                // The Unicode device name is the last string in the block. With an
                                // empty offset list, its length runs to the block's size.
                                if (deviceNameOffsetUnicode > 0)
                                {
                                    /**skip DeviceNameUnicode*/
                                    lenght = GetLengthBlock(deviceNameOffsetUnicode, networkLinkSize, new uint[0]);
                                    fs.Seek(lenght, SeekOrigin.Current);
                                }
                            }

                            // Covers a Unicode base path placed between the network block and the
                            // common path suffix.
                            if (!hasUnicodeBasePath && localBasePathOffsetUnicode > 0 && localBasePathOffsetUnicode < commonPathSuffixOffset)
                            {
                                lenght = GetLengthBlock(localBasePathOffsetUnicode, linkInfoSize, commonPathSuffixOffset, commonPathSuffixOffsetUnicode);
                                var data = Encoding.Unicode.GetString(reader.ReadBytes(lenght));
                                localBasePathUnicode = data.TrimEnd(zero);
                                hasUnicodeBasePath = true;
                            }

                            // If the Unicode base path was already read, only the Unicode suffix
                            // can follow the ANSI suffix. Otherwise the Unicode base path may
                            // still come after the suffix, so it also bounds the suffix's length.
                            lenght = hasUnicodeBasePath ? GetLengthBlock(commonPathSuffixOffset, linkInfoSize, commonPathSuffixOffsetUnicode) : GetLengthBlock(commonPathSuffixOffset, linkInfoSize, localBasePathOffsetUnicode, commonPathSuffixOffsetUnicode);
                            var suffixData = Encoding.Default.GetString(reader.ReadBytes(lenght));
                            commonPathSuffix = suffixData.TrimEnd(zero);

                            // Covers a Unicode base path stored after the ANSI suffix.
                            if (!hasUnicodeBasePath && localBasePathOffsetUnicode > 0)
                            {
                                lenght = GetLengthBlock(localBasePathOffsetUnicode, linkInfoSize, commonPathSuffixOffsetUnicode);
                                var data = Encoding.Unicode.GetString(reader.ReadBytes(lenght));
                                localBasePathUnicode = data.TrimEnd(zero);
                            }

                            // The Unicode suffix is treated as the last string in LinkInfo, so it
                            // runs to linkInfoSize.
                            if (commonPathSuffixOffsetUnicode > 0)
                            {
                                lenght = GetLengthBlock(commonPathSuffixOffsetUnicode, linkInfoSize, new uint[0]);
                                var data = Encoding.Unicode.GetString(reader.ReadBytes(lenght));
                                commonPathSuffixUnicode = data.TrimEnd(zero);
                            }

                            // The Unicode suffix wins over the ANSI one whenever it was present.
                            var suffix = commonPathSuffixUnicode ?? commonPathSuffix;
                            if (string.IsNullOrEmpty(suffix))
                            {
                                suffix = string.Empty;
                            }
                            // Leading separators are removed because Path.Combine returns its
                            // second argument alone when that argument is rooted. Example: a
                            // suffix of "\dir\file.txt" would otherwise discard the base path
                            // entirely.
                            suffix = suffix.Trim(System.IO.Path.GetInvalidPathChars()).TrimStart(Utils.PhysicalPathSeparatorChars);

                            // Precedence: Unicode local base path, ANSI local base path, Unicode
                            // net name, then ANSI net name, each joined with the same suffix.
                            if (!string.IsNullOrEmpty(localBasePathUnicode))
                            {
                                target = Path.Combine(localBasePathUnicode, suffix);
                            }
                            else if (!string.IsNullOrEmpty(localBasePath))
                            {
                                target = Path.Combine(localBasePath, suffix);
                            }
                            else if (!string.IsNullOrEmpty(netNameUnicode))
                            {
                                target = Path.Combine(netNameUnicode, suffix);
                            }
                            else if (!string.IsNullOrEmpty(netName))
                            {
                                target = Path.Combine(netName, suffix);
                            }
                        }

                        // StringData strings sit in a fixed order after LinkInfo, so Name has to
                        // be read even though its value is discarded.
                        if (string.IsNullOrEmpty(target))
                        {
                            string relPath = null;
                            string wrkDir = null;

                            if ((flags & LinkFlags.HasName) != LinkFlags.None)
                            {
                                // skip name
                                GetStringValue(reader, isUnicode);
                            }

                            if ((flags & LinkFlags.HasRelativePath) != LinkFlags.None)
                            {
                                relPath = GetStringValue(reader, isUnicode);
                            }

                            if ((flags & LinkFlags.HasWorkingDir) != LinkFlags.None)
                            {
                                wrkDir = GetStringValue(reader, isUnicode);
                            }

                            // Only the file name of the relative path is joined to the working
                            // directory, and a name made only of dots and spaces is rejected.
                            // Example: relPath "..\bin\app.exe" with wrkDir "C:\Tools" gives
                            // "C:\Tools\app.exe".
                            if (!String.IsNullOrEmpty(relPath) && !String.IsNullOrEmpty(wrkDir))
                            {
                                string fileName = Path.GetFileName(relPath);
                                if (fileName.Trim(new char[] { '.', ' ' }).Length != 0)
                                {
                                    target = Path.Combine(wrkDir, fileName);
                                }
                            }
                        }
                    }
                }

                // As a last resort Shell.Application resolves the link. If its Path is null, the
                // empty string falls through to the final return.
                if(string.IsNullOrEmpty(target))
                {
                    object shortcut = GetShortcut(filename);
                    Type tShortcut = shortcut.GetType();
                    object exePath = tShortcut.InvokeMember("Path", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, shortcut, new object[] { });
                    if (exePath != null)
                    {
                        target = exePath.ToString();
                        return target;
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure, including malformed offsets, from every source ends up here. Null
                // lets callers tell a failure apart from an empty result.
                ErrorLog.Add(ex);
                target = null;
            }
            
            return target;
        }

        /// <summary>
        /// Reads one StringData entry: a 16-bit character count, then the characters. In Unicode
        /// mode the count is doubled to get bytes and kept in a ushort, so a count above 32767
        /// wraps; for example 40000 becomes 14464. A zero count returns an empty string after
        /// reading only the count.
        /// </summary>
        static string GetStringValue(BinaryReader binaryReader, bool unicode)
        {
            var value = string.Empty;

            var lenght = binaryReader.ReadUInt16();
            if (lenght > 0)
            {
                if (unicode)
                {
                    lenght = (ushort)(lenght + lenght);
                }

                byte[] data = binaryReader.ReadBytes(lenght);
                if (unicode)
                {
                    value = Encoding.Unicode.GetString(data);
                }
                else
                {
                    value = Encoding.Default.GetString(data);
                }
            }

            return value;
        }

        /// <summary>
        /// Returns the smallest nonzero offset, or 0 when every offset is zero or none is given; a
        /// zero offset stands for an absent field. Example: {0, 69, 52} gives 52.
        /// </summary>
        static uint GetNextBlockPosition(params uint[] offsets)
        {
            var endPosition = 0u;
            if (offsets != null)
            {
                foreach (var offset in offsets)
                {
                    if (offset > 0)
                    {
                        if (endPosition == 0 || endPosition > offset)
                        {
                            endPosition = offset;
                        }
                    }
                }
            }

            return endPosition;
        }

        /// <summary>
        /// Measures a field from startPosition to the next block, or to endParentPosition when no
        /// candidate offset is nonzero. Both positions are relative to the same structure start.
        /// The result is a real length only when every nonzero candidate lies after startPosition,
        /// because the offsets are never compared with it.
        /// </summary>
        static int GetLengthBlock(uint startPosition, uint endParentPosition, params uint[] offsets)
        {
            var lenght = 0;
            var endPosition = GetNextBlockPosition(offsets);
            if (endPosition > 0)
            {
                lenght = (int)(endPosition - startPosition);
            }
            else
            {
                lenght = (int)(endParentPosition - startPosition);
            }
            return lenght;
        }

        /// <summary>
        /// Flags from the link header. This class tests only HasLinkTargetIDList, HasLinkInfo,
        /// HasName, HasRelativePath, HasWorkingDir and IsUnicode.
        /// </summary>
        [Flags]
        enum LinkFlags : uint
        {
            None = 0,
            HasLinkTargetIDList = 0x00000001,
            HasLinkInfo = 0x00000002,
            HasName = 0x00000004,
            HasRelativePath = 0x00000008,
            HasWorkingDir = 0x00000010,
            HasArguments = 0x00000020,
            HasIconLocation = 0x00000040,
            IsUnicode = 0x00000080,
            ForceNoLinkInfo = 0x00000100,
            HasExpString = 0x00000200,
            RunInSeparateProcess = 0x00000400,
            Unused1 = 0x00000800,
            HasDarwinID = 0x00001000,
            RunAsUser = 0x00002000,
            HasExpIcon = 0x00004000,
            NoPidlAlias = 0x00008000,
            Unused2 = 0x00010000,
            RunWithShimLayer = 0x00020000,
            ForceNoLinkTrack = 0x00040000,
            EnableTargetMetadata = 0x00080000,
            DisableLinkPathTracking = 0x00100000,
            DisableKnownFolderTracking = 0x00200000,
            DisableKnownFolderAlias = 0x00400000,
            AllowLinkToLink = 0x00800000,
            UnaliasOnSave = 0x01000000,
            PreferEnvironmentPath = 0x02000000,
            KeepLocalIDListForUNCTarget = 0x04000000
        }

        /// <summary>
        /// The first flag says the VolumeID and LocalBasePath are present. The second says the
        /// common network block and the path suffix are present.
        /// </summary>
        [Flags]
        enum LinkInfoFlags : uint
        {
            None = 0,
            VolumeIDAndLocalBasePath = 0x00000001,
            CommonNetworkRelativeLinkAndPathSuffix = 0x00000002
        }
    }
}
