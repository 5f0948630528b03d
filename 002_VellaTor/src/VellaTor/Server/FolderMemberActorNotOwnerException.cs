/*
 * An exception type that declares no members and adds nothing beyond Exception.
 */
#nullable enable

using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using System.Runtime.CompilerServices;

namespace VellaTor.Server;

internal sealed class FolderMemberActorNotOwnerException : Exception;
