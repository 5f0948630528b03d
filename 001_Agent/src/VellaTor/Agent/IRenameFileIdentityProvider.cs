/*
 * Declares one method that reads a string for a path, with directory defaulting to false.
 */
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Agent;

internal interface IRenameFileIdentityProvider
{
    string Read(string fullPath, bool directory = false);
}
