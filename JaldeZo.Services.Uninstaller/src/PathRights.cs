/*
 * Flag values for file-system access rights, combinable with bitwise OR.
 */
using System;

namespace JaldeZo.Services.Uninstaller;

[Flags]
public enum PathRights
{
    None = 0,
    /// <summary>
    /// WriteData and CreateFiles share bit 0x2, and AppendData and CreateDirectories share 0x4, so
    /// a value cannot show which of the two names was meant.
    /// </summary>
    WriteData = 0x2,
    CreateFiles = 0x2,
    AppendData = 0x4,
    CreateDirectories = 0x4,
    DeleteSubdirectoriesAndFiles = 0x40,
    Delete = 0x10000,
    ChangePermissions = 0x40000,
    TakeOwnership = 0x80000,
    Synchronize = 0x100000,
    ReadAndExecute = 0x200A9,
    Modify = 0x301BF,
    FullControl = 0x1F01FF,
    GenericWrite = 0x40000000,
    GenericAll = 0x10000000
}
