using System;
using System.Collections.Generic;
using Renci.SshNet;
using Welnovo.Core.Model;

namespace Welnovo.Connectivity
{
    public sealed class ForwardManager : IDisposable
    {
        private readonly SshClient _client;
        /// <summary>
        /// Holds only forwards that started. Each rule Id appears at most once, because Start
        /// returns early on a duplicate.
        /// </summary>
        private readonly List<(PortForwardRule Rule, ForwardedPort Port)> _active = new();
        public event Action<PortForwardRule, Exception>? ForwardError;

        public ForwardManager(SshClient client) { _client = client; }

        public void Start(PortForwardRule rule)
        {
            if (_active.Exists(x => x.Rule.Id == rule.Id)) return;
            ForwardedPort fp = rule.Type switch
            {
                ForwardType.Local => new ForwardedPortLocal("127.0.0.1", (uint)rule.LocalPort, rule.RemoteHost, (uint)rule.RemotePort),
                ForwardType.Remote => new ForwardedPortRemote("127.0.0.1", (uint)rule.LocalPort, rule.RemoteHost, (uint)rule.RemotePort),
                ForwardType.Dynamic => new ForwardedPortDynamic("127.0.0.1", (uint)rule.LocalPort),
                _ => throw new ArgumentOutOfRangeException(nameof(rule.Type))
            };
            // The lambda captures the rule, so subscribers learn which rule's forward failed.
            fp.Exception += (_, e) => ForwardError?.Invoke(rule, e.Exception);
            _client.AddForwardedPort(fp);
            // If Start throws, for example when the port is taken, the port is unregistered,
            // disposed and the exception rethrown, so _active never holds a failed forward.
            try { fp.Start(); }
            catch { _client.RemoveForwardedPort(fp); fp.Dispose(); throw; }
            _active.Add((rule, fp));
        }

        public void Stop(PortForwardRule rule)
        {
            int idx = _active.FindIndex(x => x.Rule.Id == rule.Id);
            if (idx < 0) return;
            // The entry is removed before stopping, and StopPort swallows stop and dispose errors,
            // so Stop does not throw for a failing port.
            var (_, fp) = _active[idx];
            _active.RemoveAt(idx);
            StopPort(fp);
        }

        public void StartAll(IEnumerable<PortForwardRule> rules)
        {
            // Only AutoStart rules are started, and a rule that throws is skipped so the rest
            // still start; skipped rules are absent from ActiveForwards.
            foreach (var r in rules)
                if (r.AutoStart)
                    try { Start(r); } catch { }
        }

        /// <summary>
        /// A read-only view of the live list, which changes as Start, Stop and Dispose run.
        /// </summary>
        public IReadOnlyList<(PortForwardRule Rule, ForwardedPort Port)> ActiveForwards => _active;

        private static void StopPort(ForwardedPort fp)
        {
            try { fp.Stop(); } catch { }
            try { fp.Dispose(); } catch { }
        }

        public void Dispose()
        {
            foreach (var (_, fp) in _active) StopPort(fp);
            _active.Clear();
        }
    }
}
