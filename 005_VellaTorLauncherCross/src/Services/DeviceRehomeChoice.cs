/*
 * The user's answer to rehoming a device: Cancel, which is the default, or Rehome.
 */
namespace VellaTor.Launcher.Cross.Services;

public enum DeviceRehomeChoice { Cancel, Rehome }
