/*
 * A contact's presence and status; each defaults to Unknown, its member zero.
 */
namespace VellaTor.Launcher.Cross.Models;

public enum ContactPresence { Unknown, Online, Offline, Unavailable }

public enum ContactStatus { Unknown, Active, Removed, Blocked }
