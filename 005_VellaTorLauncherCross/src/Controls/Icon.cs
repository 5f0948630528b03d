/*
 * Status and platform kinds; Windows is another name for Win and has the same value.
 */
namespace VellaTor.Launcher.Cross.Controls;

public enum StatusKind { Delivered, Waiting, Downloaded, Expired, Failed, Revoked, Online, Offline, Syncing, Paused, Sending, Idle }
public enum Platform { Mac, Win, Ios, Android, Linux, Windows = Win }
