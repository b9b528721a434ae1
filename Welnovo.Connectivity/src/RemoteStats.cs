namespace Welnovo.Connectivity
{
    /// <summary>One sample of a remote host's live statistics.</summary>
    /// <param name="CpuPercent">CPU busy % since the previous sample; null on the first sample (need a baseline)</param>
    /// <param name="RamPercent">used memory %</param>
    /// <param name="RamUsedMb">used memory, MB</param>
    /// <param name="RamTotalMb">total memory, MB</param>
    /// <param name="DiskPercent">root filesystem used %</param>
    /// <param name="DiskTooltip">filesystem/mount details for the disk tooltip</param>
    /// <param name="NetDownBps">network receive bytes/sec; null on the first sample</param>
    /// <param name="NetUpBps">network transmit bytes/sec; null on the first sample</param>
    /// <param name="UptimeSeconds">host uptime in seconds</param>
    /// <param name="Users">logged-in users</param>
    /// <param name="Load1">1-minute load average</param>
    /// <param name="DiskUtilPercent">disk I/O utilisation %; null on the first sample</param>
    public sealed record RemoteStats(
        double? CpuPercent,
        double RamPercent,
        long RamUsedMb,
        long RamTotalMb,
        double DiskPercent,
        string DiskTooltip,
        double? NetDownBps,
        double? NetUpBps,
        long UptimeSeconds,
        int Users,
        double Load1,
        double? DiskUtilPercent);
}
