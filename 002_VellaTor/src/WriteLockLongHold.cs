/// <summary>
/// Records a lock key, the holder of that key and an age given as a TimeSpan.
/// </summary>
public sealed record WriteLockLongHold(string Key, WriteLockHolder Holder, TimeSpan Age);
