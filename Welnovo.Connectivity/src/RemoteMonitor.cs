using System.Text.RegularExpressions;
using Renci.SshNet;

namespace Welnovo.Connectivity;

/// <summary>
/// Periodic SERVER monitor: ONE exec channel per tick (a /proc blob),
/// parsed with previous-sample deltas. A server that never returns usable
/// data raises one Unavailable edge after two empty polls.
/// </summary>
public sealed class RemoteMonitor : IDisposable
{
    // ONE exec channel per tick for ALL server stats. Marked sections:
    // L loadavg, C cpu aggregate, M mem, D df, U uptime, W who, N net/dev,
    // I diskstats. cat takes multiple files; df POSIX + exclude pseudo-fs;
    // diskstats = the KERNEL's per-device I/O counters. No sudo.
    private const string GatherCmd =
        "echo L; cat /proc/loadavg; " +
        "echo C; grep '^cpu ' /proc/stat; " +
        "echo M; grep -E 'Mem(Total|Available)' /proc/meminfo; " +
        "echo D; df -P -x tmpfs -x devtmpfs; " +
        "echo U; cat /proc/uptime; " +
        "echo W; who 2>/dev/null | wc -l; " +
        "echo N; cat /proc/net/dev; " +
        "echo I; cat /proc/diskstats";

    public event Action<RemoteStats>? Updated;
    public event Action? Unavailable;

    private readonly SshClient _client;
    private readonly int _intervalMs;
    private Task? _loop;
    private readonly CancellationTokenSource _cts = new();

    private ulong _prevCpuTotal, _prevCpuIdle, _prevRx, _prevTx;
    private long  _prevTicks;
    private bool  _hasPrev;
    private bool  _everGotData;
    private bool  _unavailableFired;
    private int   _nullPolls;
    // Transient-fail rule: a dropped/busy slot isn't "no monitoring" — keep
    // polling. One Unavailable only after 2+ empty polls with no data ever.

    // Diskstats baseline per PHYSICAL device: field 13 = milliseconds
    // spent doing I/O, delta per tick ÷ wall time = %util.
    private readonly Dictionary<string, ulong> _prevDiskTicks = new();

    // Physical = sd*/nvme*/vd*/xvd*/mmcblk*; partitions and
    // loop*/dm-*/md*/sr* fail. whole disk %util.
    private static readonly Regex PhysDisk = new(
        @"^(sd[a-z]+|nvme\d+n\d+|vd[a-z]+|xvd[a-z]+|mmcblk\d+)$", RegexOptions.Compiled);

    public RemoteMonitor(SshClient client, int intervalMs = 4000)
    {
        _client = client;
        _intervalMs = intervalMs;
    }

    public void Start()
    {
        // Idempotent: the loop is created only once, so repeated Start calls never spawn a second
        // poller. Dispose cancels the token but does not await the loop.
        _loop ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_client.IsConnected)
                {
                    using var cmd = _client.CreateCommand(GatherCmd);
                    var stats = Parse(cmd.Execute());
                    // Once any tick has produced data, later empty ticks never raise Unavailable;
                    // at most one Unavailable is ever raised per monitor.
                    if (stats is not null) { _everGotData = true; Updated?.Invoke(stats); }
                    else if (!_everGotData && !_unavailableFired && ++_nullPolls >= 2)
                    { _unavailableFired = true; Unavailable?.Invoke(); }
                }
            }
            catch { /* transient — never cancel */ }
            // Cancellation only ends the loop here, during the delay; a tick already running
            // finishes first.
            try { await Task.Delay(_intervalMs, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // -------------------------------------------------------------
    private RemoteStats? Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;
        var lines = output.Replace("\r", "").Split('\n');

        // Pull each section by its marker.
        string section = "";
        double load1 = 0;
        // -1 is the "no root mount seen" sentinel, because a real df percentage is never negative.
        double rootPct = -1;                 // nonnegative → root present as a line
        double busiestPct = 0;               // fallback if root missing
        var diskLines = new System.Text.StringBuilder();
        long memTotalKb = 0, memAvailKb = 0, upSecs = 0;
        int loggedIn = 0;
        ulong cpuTotal = 0, cpuIdle = 0, rx = 0, tx = 0;
        bool haveCpu = false, haveMem = false;
        // Per-device diskstats, keyed so the parser isn't order-dependent.
        var disks = new Dictionary<string, ulong>();

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Markers are matched before the empty-line check, so every line after a marker
            // belongs to that section until the next marker.
            if (line == "L" || line == "C" || line == "M" || line == "D" ||
                line == "U" || line == "W" || line == "N" || line == "I")
            { section = line; continue; }
            if (line.Length == 0) continue;

            switch (section)
            {
                case "L":  // "0.12 0.18 0.21 1/234 5678"
                    load1 = ParseD(line.Split(' ')[0]);
                    break;

                case "C":  // "cpu  user nice system idle iowait irq softirq steal ..."
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Summing every column after the label lets total grow with newer kernels that
                    // append columns.
                    ulong total = 0; // sum of all fields except "cpu"
                    for (int i = 1; i < parts.Length; i++) total += ParseUL(parts[i]);
                    // fields: [1]=user [2]=nice [3]=system [4]=idle [5]=iowait
                    ulong idle = (parts.Length > 4 ? ParseUL(parts[4]) : 0)
                               + (parts.Length > 5 ? ParseUL(parts[5]) : 0);
                    cpuTotal = total; cpuIdle = idle; haveCpu = true;
                    break;
                }

                case "M":  // "MemTotal: 8145952 kB" / "MemAvailable: 8012344 kB"
                    if (line.StartsWith("MemTotal"))     memTotalKb = ParseKb(line);
                    else if (line.StartsWith("MemAvailable")) { memAvailKb = ParseKb(line); haveMem = true; }
                    break;

                case "D":  // df -P: "/dev/xvda1  41550148  24712812  14702192  63% /"
                {
                    if (line.StartsWith("Filesystem")) break;
                    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Lines shorter than six fields are skipped, including a df row wrapped onto
                    // two lines.
                    if (p.Length < 6) break; // 6 pieces normal; >=6 covers long paths
                    var total = ParseUL(p[1]);
                    var used  = ParseUL(p[2]);
                    var free  = ParseUL(p[3]);
                    double pct = ParseD(p[4].TrimEnd('%'));
                    // Joining every field from index 5 keeps a mount point such as "/mnt/my disk"
                    // whole.
                    var mount = string.Join(' ', p[5..]);   // paths can contain spaces
                    if (mount == "/") rootPct = pct;
                    if (pct > busiestPct) busiestPct = pct;
                    diskLines.Append($"{mount}  {HumanK(used)}/{HumanK(total)} ({pct:0}%) · {HumanK(free)} free\n");
                    break;
                }

                case "U":  // "12345.67 23456.78" → first is up seconds
                    upSecs = (long)ParseD(line.Split(' ')[0]);
                    break;

                case "W":  // a bare integer
                    int.TryParse(line, out loggedIn);
                    break;

                case "N":  // "enX: rx_bytes packets errs drop fifo frame compressed mcast
                           //  tx_bytes packets errs drop fifo colls carrier compressed"
                {
                    var colon = line.IndexOf(':');
                    // Header lines of /proc/net/dev contain no colon at index 1 or later and are
                    // dropped here.
                    if (colon <= 0) break;
                    var iface = line[..colon].Trim();
                    // Loopback is excluded so local traffic is not counted as network throughput.
                    if (iface == "lo") break;
                    var nums = line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (nums.Length < 9) break;
                    rx += ParseUL(nums[0]);
                    // Index 8 is tx_bytes: eight receive columns come first after the colon.
                    tx += ParseUL(nums[8]);
                    break;
                }

                case "I":  // diskstats: "maj minor name fields", io_ticks = field 13 (12 after name)
                {
                    // /proc/diskstats row: maj min name reads reads_merged sectors read_ms
                    //  writes writes_merged writes_sectors write_ms cur io_ticks ...
                    // index: [0]=maj [1]=min [2]=name [3]=reads ... [12]=io_ticks
                    var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length >= 13 && PhysDisk.IsMatch(f[2]))
                        disks[f[2]] = ParseUL(f[12]);
                    break;
                }
            }
        }

        // Without memory data the whole sample is discarded and the baseline below is not updated,
        // so the next delta spans the gap.
        if (!haveMem || memTotalKb == 0) return null;

        // Example: 8,145,952 kB total and 8,012,344 kB available gives 133,608 × 100 / 8,145,952 ≈
        // 1.6%.
        double ramPct = (memTotalKb - memAvailKb) * 100.0 / memTotalKb;

        // ---- rates from deltas ------------------------------------------
        double? cpuPct = null, rxBps = null, txBps = null, diskUtil = null;
        long nowTicks = Environment.TickCount64;

        if (_hasPrev)
        {
            // Floor of 1 ms prevents division by zero when two ticks land in the same millisecond.
            double dt = Math.Max(1, nowTicks - _prevTicks);   // ms elapsed
            double dtSec = dt / 1000.0;

            // No CPU advance (or a reset counter) leaves cpuPct null instead of reporting 0% or
            // dividing by zero.
            if (haveCpu && cpuTotal > _prevCpuTotal)
            {
                double dTotal = cpuTotal - _prevCpuTotal;
                // Example: total +400 ticks, idle +300 gives (1 − 300/400) × 100 = 25%.
                double dIdle  = cpuIdle >= _prevCpuIdle ? cpuIdle - _prevCpuIdle : 0;
                cpuPct = Math.Clamp((1.0 - dIdle / dTotal) * 100.0, 0, 100);
            }
            // A counter that went backwards (reset or interface gone) reports 0 for this tick
            // rather than a wrapped ulong.
            rxBps = (rx >= _prevRx ? rx - _prevRx : 0) / dtSec;
            txBps = (tx >= _prevTx ? tx - _prevTx : 0) / dtSec;
            // Busiest DEVICE by I/O-time: dIO_ms / dt, clamped to 0..100.
            // A counter reset (rare, replug) is skipped.
            if (disks.Count > 0)
            {
                double maxUtil = 0;
                foreach (var (dev, t) in disks)
                    if (_prevDiskTicks.TryGetValue(dev, out var pt) && t >= pt)
                        maxUtil = Math.Max(maxUtil, (t - pt) / dt * 100.0);
                diskUtil = Math.Clamp(maxUtil, 0, 100);
            }
        }

        // store for next tick
        _prevCpuTotal = cpuTotal; _prevCpuIdle = cpuIdle;
        _prevRx = rx; _prevTx = tx; _prevTicks = nowTicks; _hasPrev = true;
        // Devices absent from this sample lose their baseline, so one reappearing reports nothing
        // until its second tick.
        _prevDiskTicks.Clear();
        foreach (var (dev, t) in disks) _prevDiskTicks[dev] = t;

        // Root's usage wins; without a "/" line the fullest filesystem is shown instead.
        double diskPct = rootPct >= 0 ? rootPct : busiestPct;
        // Used and total memory are converted from kB to MB by integer division, so fractions are
        // dropped.
        return new RemoteStats(cpuPct, ramPct, (memTotalKb - memAvailKb) / 1024, memTotalKb / 1024,
                               diskPct, diskLines.ToString().TrimEnd(),
                               rxBps, txBps, upSecs, loggedIn, load1, diskUtil);
    }

    /// <summary>
    /// Invariant culture keeps "0.12" parsing as 0.12 on hosts whose locale uses a comma decimal;
    /// unparsable text becomes 0.
    /// </summary>
    private static double ParseD(string s) =>
        double.TryParse(s, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static ulong ParseUL(string s) =>
        ulong.TryParse(s, out var v) ? v : 0;

    private static string HumanK(ulong kib)
    {
        double v = kib;
        // Example: 41,550,148 KiB is ≥ 1,048,576, so it prints as "39.6G".
        if (v >= 1024.0 * 1024) return $"{v / 1024.0 / 1024.0:0.0}G";   // GiB
        if (v >= 1024)          return $"{v / 1024.0:0.0}M";            // MiB
        return $"{v:0}K";
    }

    // "MemAvailable:    8012344 kB" → value in kB.
    private static long ParseKb(string memLine)
    {
        var parts = memLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the second token is read, so "MemTotal: 8145952 kB" gives 8145952; anything
        // malformed gives 0.
        return parts.Length >= 2 && long.TryParse(parts[1], out var kb) ? kb : 0;
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
