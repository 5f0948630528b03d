/*
 * Groups device, inode and owner numbers into one record compared by value.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record MacCustodyDirectoryIdentity(
    ulong Device,
    ulong Inode,
    uint Owner);
