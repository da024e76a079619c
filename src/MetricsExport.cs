using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ShadowsOfMidgard;

/// <summary>
/// The server's half of the v2.0.9 telemetry export: it harvests the per-player stealth
/// counters that <see cref="StealthMetrics"/> publishes onto the replicated player ZDOs and
/// writes them to a JSON file the out-of-game AlteTec consumes.
/// </summary>
/// <remarks>
/// The mod is a <em>reporter and aggregator only</em>: no scenario logic, no pass/fail – the
/// consumer reads the file and evaluates the numbers. Everything here runs server-side;
/// <see cref="Clear"/> resets it so the file always starts a session at zero.
///
/// The counters themselves are client-side monotonic accumulators, 36 bytes per player on the
/// replicated ZDO, capped at 16 rows, so the export needs no RPC of its own.
/// </remarks>
public static class MetricsExport
{
    /// <summary>
    /// Seconds between ZDO sweeps, whose counter rises become deltas against the previous
    /// sweep's baseline.
    /// </summary>
    public const float SweepIntervalSeconds = 15f;

    /// <summary>
    /// Seconds between file writes while there is something new to write (or nothing has
    /// been written yet this session).
    /// </summary>
    public const float WriteIntervalSeconds = 60f;

    /// <summary>
    /// The export's file name in <c>BepInEx/config/ShadowsOfMidgard/</c>.
    /// </summary>
    public const string FileName = "altetec_stealth.json";

    /// <summary>Per-player totals accumulated this session.</summary>
    internal sealed class Totals
    {
        public double SneakTimeSeconds;
        public double SneakDistanceMeters;
        public ulong TimesSeen;
        public ulong TimesHeard;
        public ulong AlertsCaused;
        public ulong Engagements;
        public ulong UndetectedKills;
        public string Name = "";
    }

    /// <summary>
    /// Totals keyed by subject player id; a subject gets an entry only once it shows a nonzero
    /// rise.
    /// </summary>
    private static readonly Dictionary<long, Totals> _totals = new();
    /// <summary>
    /// Subject ids in first-recorded order, so the JSON lists players in a stable order across
    /// writes.
    /// </summary>
    private static readonly List<long> _order = new();
    /// <summary>
    /// Last decoded row per reporter and subject. Deltas are taken against it, so the same counters
    /// arriving again from a later sweep add nothing.
    /// </summary>
    private static readonly Dictionary<long, Dictionary<long, MetricsRowSnapshot>> _baselines = new();
    /// <summary>
    /// Shared decode buffer sized to the row cap. Decode never yields more rows than this, and its
    /// contents are valid only up to the count returned.
    /// </summary>
    private static readonly MetricsRowSnapshot[] _decodeRows = new MetricsRowSnapshot[StealthMetrics.MaxRows];

    /// <summary>
    /// Negative infinity makes the first Tick after start or Clear sweep at once.
    /// </summary>
    private static float _lastSweepTime = float.NegativeInfinity;
    /// <summary>
    /// Negative infinity makes the first eligible Tick write at once rather than after a full
    /// interval.
    /// </summary>
    private static float _lastWriteTime = float.NegativeInfinity;

    private static string _directory;
    private static string _filePath;
    private static bool _dirty;
    /// <summary>True once the file has been written this session; until then it is written
    /// even when nothing is dirty.</summary>
    private static bool _everWrote;
    private static string _sessionStartedAtUtc;
    /// <summary>
    /// Limits the write-failure warning to once per session, so a persistent failure does not flood
    /// the log.
    /// </summary>
    private static bool _reportedWriteFailure;

    private static string Directory_ => _directory ??= Path.Combine(BepInEx.Paths.ConfigPath, "ShadowsOfMidgard");
    private static string FilePath => _filePath ??= Path.Combine(Directory_, FileName);

    /// <summary>
    /// A missing config entry counts as enabled.
    /// </summary>
    private static bool Enabled => SOMConfig.TelemetryExport == null || SOMConfig.TelemetryExport.Value;

    /// <summary>Per-frame dispatcher (server only; cheap no-op otherwise).</summary>
    public static void Tick(float now)
    {
        if (!Enabled)
        {
            return;
        }

        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer())
        {
            return;
        }

        // The session stamp is taken on the first server Tick, not at Clear, so it marks when
        // counting actually began.
        if (_sessionStartedAtUtc == null)
        {
            _sessionStartedAtUtc = UtcStamp();
        }

        if (now - _lastSweepTime >= SweepIntervalSeconds)
        {
            _lastSweepTime = now;
            Sweep(net);
        }

        // The first write happens even with no data, so the consumer sees an empty file for a
        // fresh session. After that, only new data triggers a write.
        if ((_dirty || !_everWrote) && now - _lastWriteTime >= WriteIntervalSeconds)
        {
            _lastWriteTime = now;
            Write();
        }
    }

    /// <summary>
    /// Reads every replicated counter array and folds the rises since the previous sweep into
    /// the totals. Remote players' arrays exist on the server once their client has published;
    /// the server's own (local-player / host-solo) array is read directly.
    /// </summary>
    private static void Sweep(ZNet net)
    {
        List<ZNetPeer> peers = net.GetPeers();
        if (peers != null)
        {
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                // Peers without a spawned character have no ZDO to read yet.
                if (peer == null || peer.m_characterID == ZDOID.None)
                {
                    continue;
                }

                var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                if (zdo != null)
                {
                    // The peer's name is passed, but Consume applies it only to the row whose
                    // subject is the reporter itself.
                    Consume(zdo.GetByteArray(SoMKeys.MetricsHash), peer.m_playerName);
                }
            }
        }

        // A solo or listen-server operator is the server and also plays: their own
        // array is the server's to consume.
        Player local = Player.m_localPlayer;
        ZNetView view = local != null ? local.m_nview : null;
        if (view != null && view.IsValid())
        {
            Consume(view.GetZDO().GetByteArray(SoMKeys.MetricsHash), local.GetPlayerName());
        }
    }

    private static void Consume(byte[] raw, string reporterName)
    {
        // Invalid or empty records return zero or less and are ignored, leaving the baselines
        // untouched.
        int n = StealthMetrics.Decode(raw, _decodeRows, out long reporter);
        if (n <= 0)
        {
            return;
        }

        if (!_baselines.TryGetValue(reporter, out var byreporter))
        {
            byreporter = new Dictionary<long, MetricsRowSnapshot>();
            _baselines.Add(reporter, byreporter);
        }

        for (int i = 0; i < n; i++)
        {
            ref MetricsRowSnapshot row = ref _decodeRows[i];
            // Subject id 0 is never a real player and is skipped.
            if (row.SubjectId == 0)
            {
                continue;
            }

            // A first-seen subject gets a zeroed baseline, so its whole current value counts as
            // the delta.
            byreporter.TryGetValue(row.SubjectId, out MetricsRowSnapshot prev);

            // Counters only rise; a drop is read as a counter reset and contributes the
            // current value instead of a wrapped-around negative.
            ulong dSt = Delta(row.SneakTimeDs, prev.SneakTimeDs);
            // Example: a previous value of 50 and a current value of 7 add 7, not a wrapped value
            // near 2^32.
            ulong dSd = Delta(row.SneakDistanceDm, prev.SneakDistanceDm);
            ulong dSn = Delta(row.TimesSeen, prev.TimesSeen);
            ulong dHr = Delta(row.TimesHeard, prev.TimesHeard);
            ulong dAl = Delta(row.AlertsCaused, prev.AlertsCaused);
            ulong dEg = Delta(row.Engagements, prev.Engagements);
            ulong dUk = Delta(row.UndetectedKills, prev.UndetectedKills);

            // The baseline is stored even when nothing changed, so the next sweep compares against
            // this row.
            byreporter[row.SubjectId] = row;

            bool anyDelta = (dSt | dSd | dSn | dHr | dAl | dEg | dUk) != 0;
            // A reporter names only its own row. Rows about other subjects carry no name from this
            // reporter.
            bool isLocal = row.SubjectId == reporter && !string.IsNullOrEmpty(reporterName);

            if (!_totals.TryGetValue(row.SubjectId, out Totals t))
            {
                if (!anyDelta)
                {
                    continue; // nothing to record yet
                }

                t = new Totals();
                _totals.Add(row.SubjectId, t);
                _order.Add(row.SubjectId);
            }

            // The name can be set or changed even on a sweep with no counter rise, and that alone
            // marks the file dirty.
            if (isLocal && t.Name != reporterName)
            {
                t.Name = reporterName;
                _dirty = true;
            }

            if (anyDelta)
            {
                // Wire units are tenths, so 123 tenths becomes 12.3 seconds or meters.
                t.SneakTimeSeconds     += dSt * 0.1;
                t.SneakDistanceMeters  += dSd * 0.1;
                t.TimesSeen            += dSn;
                t.TimesHeard           += dHr;
                t.AlertsCaused         += dAl;
                t.Engagements          += dEg;
                t.UndetectedKills      += dUk;
                _dirty = true;
            }
        }
    }

    private static ulong Delta(uint current, uint last)
        => current >= last ? current - last : current;

    private static void Write()
    {
        try
        {
            Directory.CreateDirectory(Directory_);
            string body = ComposeJson(UtcStamp(), _sessionStartedAtUtc, _order, _totals);
            // Writing to a temporary file and then swapping it in means a reader never sees a
            // half-written JSON file.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, body);
            if (File.Exists(FilePath))
            {
                // File.Replace needs an existing target, so the first write moves the file
                // instead.
                File.Replace(tmp, FilePath, null);
            }
            else
            {
                File.Move(tmp, FilePath);
            }

            // These flags change only on success. After a failure the data stays dirty and is
            // retried on the next write interval.
            _dirty = false;
            _everWrote = true;
        }
        catch (Exception ex)
        {
            if (!_reportedWriteFailure)
            {
                _reportedWriteFailure = true;
                ShadowsOfMidgard.Log?.LogWarning(
                    $"[SoM/Metrics] could not write '{FilePath}' ({ex.GetType().Name}: {ex.Message}). " +
                    "Further failures this session are not reported; the write is retried every " +
                    $"{WriteIntervalSeconds:F0}s.");
            }
        }
    }

    /// <summary>The fixed-shape JSON the AlteTec reads. Each player is one JSON object.
    /// Totals accumulate since <paramref name="sessionStartedAtUtc"/>; the file is stamped
    /// with <paramref name="generatedAtUtc"/>.</summary>
    internal static string ComposeJson(
        string generatedAtUtc,
        string sessionStartedAtUtc,
        List<long> order,
        Dictionary<long, Totals> totals)
    {
        // Rough capacity estimate per player. It only presizes the builder and does not limit
        // output.
        var sb = new StringBuilder(512 + order.Count * 320);

        // Meta first, then the per-player objects.
        sb.Append("{\n");
        sb.Append("    \"generated_at\": \"").Append(generatedAtUtc).Append("\",\n");
        sb.Append("    \"source\": \"").Append("Shadows of Midgard").Append(' ')
          .Append(SoMBuild.Version).Append("\",\n");
        sb.Append("    \"schema_version\": 1,\n");
        sb.Append("    \"intervals\": { \"write_seconds\": ")
          .Append(WriteIntervalSeconds.ToString(CultureInfo.InvariantCulture)).Append(" },\n");
        sb.Append("    \"session_started_at\": \"").Append(sessionStartedAtUtc).Append("\",\n");
        sb.Append("    \"counter_notes\": \"totals are since session_started_at; times_seen, ")
          .Append("times_heard, alerts_caused and engagements overlap and must not be summed; ")
          .Append("undetected_kills is not a kill count\",\n");

        sb.Append("    \"players\": {");
        for (int i = 0; i < order.Count; i++)
        {
            long id = order[i];
            Totals t = totals[id];
            // The comma comes before every entry except the first, so there is no trailing comma.
            sb.Append(i == 0 ? "\n" : ",\n");
            // Ids are written as JSON object keys, so they stay strings and lose no 64-bit
            // precision.
            sb.Append("        \"").Append(id.ToString(CultureInfo.InvariantCulture)).Append("\": {\n");
            sb.Append("            \"name\": \"").Append(EscapeJson(t.Name)).Append("\",\n");
            sb.Append("            \"sneak_time_seconds\": ")
              .Append(t.SneakTimeSeconds.ToString("F1", CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("            \"sneak_distance_meters\": ")
              .Append(t.SneakDistanceMeters.ToString("F1", CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("            \"times_seen\": ").Append(t.TimesSeen).Append(",\n");
            sb.Append("            \"times_heard\": ").Append(t.TimesHeard).Append(",\n");
            sb.Append("            \"alerts_caused\": ").Append(t.AlertsCaused).Append(",\n");
            sb.Append("            \"engagements\": ").Append(t.Engagements).Append(",\n");
            sb.Append("            \"undetected_kills\": ").Append(t.UndetectedKills).Append("\n");
            sb.Append("        }");
        }

        // An empty map closes on the same line as "players": {}.
        sb.Append(order.Count == 0 ? "}\n" : "\n    }\n");
        sb.Append("}\n");
        return sb.ToString();
    }

    private static string EscapeJson(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        StringBuilder sb = null;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Quotes, backslashes and control characters below 0x20 are escaped, as JSON strings
            // require. Everything else is passed through.
            bool escape = c == '"' || c == '\\' || c < 0x20;
            // The builder is allocated only at the first escape. Names that need no escaping are
            // returned as the same instance.
            if (sb == null)
            {
                if (!escape)
                {
                    continue;
                }

                sb = new StringBuilder(value.Length + 8);
                sb.Append(value, 0, i);
            }

            if (c == '"')
            {
                sb.Append("\\\"");
            }
            else if (c == '\\')
            {
                sb.Append("\\\\");
            }
            else if (c < 0x20)
            {
                sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb != null ? sb.ToString() : value;
    }

    private static string UtcStamp()
        => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Session cleanup (game exit / world close, incl. server stop): drops the totals
    /// so the next session's file starts at zero.</summary>
    public static void Clear()
    {
        // The final write runs only while the export is on and a session began, so a Clear with no
        // server Tick writes no file.
        if (Enabled && _dirty && _sessionStartedAtUtc != null)
        {
            // A final write so totals gathered since the last write are not lost.
            Write();
        }

        _totals.Clear();
        _order.Clear();
        _baselines.Clear();
        _lastSweepTime = float.NegativeInfinity;
        _lastWriteTime = float.NegativeInfinity;
        _dirty = false;
        _everWrote = false;
        _sessionStartedAtUtc = null;
        _reportedWriteFailure = false;
    }
}
