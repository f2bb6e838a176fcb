/*
 * Redirects the game's map downloads from three BeatSaver CDN hosts to a configured proxy and
 * shows the current state in a settings panel. The constructor loads a flat JSON config. OnStart
 * then installs a Harmony prefix on UnityWebRequest.SendWebRequest, creates the status menu
 * object, and either enables rewriting at once or starts a background thread that polls the
 * proxy's health endpoint until it answers. The static Plugin.Active flag links these parts: the
 * health thread sets it, the prefix checks it before changing any URL, and the panel reports it.
 * Counters and timestamps in Plugin are written by the prefix and the health thread, and the
 * menu's Update loop reads them once a second; that loop also resolves host names and runs ping
 * rounds for the latency line.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;
using System.Runtime.CompilerServices;
using IPA;
using HarmonyLib;
using BeatSaberMarkupLanguage.Attributes;
using UnityEngine;
using UnityEngine.Networking;

namespace DalviNo
{
    /// <summary>
    /// IPA loads this entry type once. The constructor must run before OnStart, because OnStart
    /// reads the config values that Load fills in.
    /// </summary>
    [Plugin(RuntimeOptions.SingleStartInit)]
    public class Plugin
    {
        /// <summary>
        /// Harmony instance ID. OnExit passes the same ID to UnpatchAll, so only the patches made
        /// under it are removed.
        /// </summary>
        internal const string HarmonyId = "de.welrivex.bsproxy";
        internal const string Version = "0.2.0";
        /// <summary>
        /// Set first in the constructor so that PluginConfig.Load can already write warnings
        /// through Plugin.Log.
        /// </summary>
        internal static IPA.Logging.Logger Log;

        // Volatile statt UI-Threading: wird auf dem Healthcheck-Thread gesetzt,
        // im Harmony-Patch (Main-Thread) gelesen.
        internal static volatile bool Active;
        /// <summary>
        /// Incremented with Interlocked.Increment in the prefix. Its value is the per-session
        /// number shown in the log lines, the panel and the exit message.
        /// </summary>
        internal static int RewriteCount;

        // Status-Menue-Daten (locker, keine Sperre): Zeitstempel + letzte
        // Healthcheck-Zusammenfassung fuer das Mod-Settings-Panel.
        internal static long LastRewriteTicksUtc;
        /// <summary>
        /// Holds text such as "HTTP 200", or an exception's type name and message, from the most
        /// recent Probe call.
        /// </summary>
        internal static volatile string LastProbeDetail;
        /// <summary>
        /// UTC ticks of the last finished probe, written with Interlocked.Exchange. Zero means no
        /// probe has finished yet, which HealthLine shows as no result.
        /// </summary>
        internal static long LastProbeTicksUtc;

        private Harmony _harmony;
        private Thread _healthThread;
        /// <summary>
        /// Cleared by OnExit. The health loop checks it between probes and during each one-second
        /// sleep slice.
        /// </summary>
        private volatile bool _running = true;

        [Init]
        public Plugin(IPA.Logging.Logger logger)
        {
            Log = logger;
            // Loading here, before OnStart, means Enabled, ProxyBase and Secret are settled before
            // anything is patched.
            PluginConfig.Load();
        }

        [OnStart]
        public void OnStart()
        {
            // A disabled config leaves the game with no patch, no menu and no health thread. Load
            // also sets this when proxyBase lacks an http or https scheme.
            if (!PluginConfig.Enabled)
            {
                Log.Info("Per Config deaktiviert (UserData/DalviNo.json) -> tue nichts.");
                return;
            }

            // Patch zuerst -- ohne ihn ist die ganze Mod nutzlos, alles andere darf scheitern.
            try
            {
                _harmony = new Harmony(HarmonyId);
                // PatchAll applies every HarmonyPatch class in this assembly, here
                // SendWebRequestPatch. If it throws, the method returns and Active stays false.
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                Log.Info("Harmony-Patch aktiv. Proxy-Ziel: " + PluginConfig.ProxyBase);
            }
            catch (Exception e)
            {
                Log.Error("Harmony-Patching fehlgeschlagen -> Mod bleibt passiv: " + e);
                return;
            }

            // A menu failure is only a warning, because rewriting does not depend on the panel.
            try { StatusMenu.Init(); }
            catch (Exception e) { Log.Warn("Status-Menue konnte nicht angelegt werden (Mod laeuft normal weiter): " + e.Message); }

            if (!PluginConfig.HealthCheck)
            {
                // Without a health check nothing ever verifies the proxy, so rewriting starts
                // immediately and stays on until exit.
                Active = true;
                Log.Info("Healthcheck deaktiviert -> Rewriting sofort AKTIV.");
                return;
            }

            // A background thread, so a pending probe or sleep does not keep the process alive at
            // shutdown.
            _healthThread = new Thread(HealthLoop) { IsBackground = true, Name = "DalviNo-Health" };
            _healthThread.Start();
        }

        /// <summary>
        /// Runs on its own thread and ends in one of three ways: the first successful probe sets
        /// Active and returns, OnExit clears _running, or an unexpected exception is logged and the
        /// loop stops with Active unchanged.
        /// </summary>
        private void HealthLoop()
        {
            try
            {
                // TLS 1.2 fuer den Healthcheck zusaetzlich erlauben.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch {}

                // Makes only the first failure a Notice. Later failures go to Debug, so a long
                // outage does not flood the log.
                bool announcedWait = false;
                while (_running)
                {
                    string detail;
                    bool ok = Probe(out detail);
                    // Detail and timestamp are published before the result is checked, so the
                    // panel shows failed probes as well as the success.
                    LastProbeDetail = detail;
                    Interlocked.Exchange(ref LastProbeTicksUtc, DateTime.UtcNow.Ticks);

                    if (ok)
                    {
                        // This loop never resets Active to false. Once on, it stays on until
                        // OnExit, even if the proxy later becomes unreachable.
                        Active = true;
                        Log.Info("Proxy erreichbar (" + detail + ") -> CDN-Rewriting AKTIV.");
                        return;
                    }

                    if (!announcedWait)
                    {
                        Log.Notice("Proxy nicht nutzbar (" + detail + ") -> Rewriting bleibt AUS, "
                            + "Downloads laufen direkt. Neuer Versuch alle " + PluginConfig.RetrySeconds + "s.");
                        announcedWait = true;
                    }
                    else
                    {
                        Log.Debug("Proxy weiterhin nicht nutzbar (" + detail + ").");
                    }
                    // Sleeping in one-second steps lets OnExit end the wait within about a second
                    // instead of up to RetrySeconds. With the minimum of 5, the loop sleeps five
                    // times between probes.
                    for (int i = 0; i < PluginConfig.RetrySeconds && _running; i++)
                        Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                // Log may be null, or logging may throw during shutdown, so the error write is
                // itself guarded.
                try { Log?.Error("HealthLoop abgebrochen -> Mod bleibt passiv: " + e); } catch {}
            }
        }

        // Kontaktiert /health mit HEAD -- 200 heisst gesund; eine nginx-403 mit
        // falschem/fehlendem X-MIVONEX-Key ist "erreichbar, aber falsch konfiguriert"
        // und zaehlt absichtlich als Fehler.
        private static bool Probe(out string detail)
        {
            try
            {
                // The probe URL is ProxyBase followed by "/health". This relies on Load having
                // removed trailing slashes, which avoids a double slash.
                var req = (HttpWebRequest)WebRequest.Create(PluginConfig.ProxyBase + "/health");
                req.Method = "HEAD";
                // Timeout covers obtaining the response and ReadWriteTimeout covers the stream.
                // Both take milliseconds from the config, with a default of 2000.
                req.Timeout = PluginConfig.HealthTimeoutMs;
                req.ReadWriteTimeout = PluginConfig.HealthTimeoutMs;
                req.AllowAutoRedirect = true;
                req.UserAgent = "DalviNo/" + Version;
                // The same secret header the prefix adds to rewritten downloads, sent only when a
                // secret is configured.
                if (!string.IsNullOrEmpty(PluginConfig.Secret))
                    req.Headers["X-MIVONEX-Key"] = PluginConfig.Secret;

                // Any response that GetResponse returns without throwing counts as healthy. Error
                // status codes arrive as a WebException instead.
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    detail = "HTTP " + (int)resp.StatusCode;
                    return true;
                }
            }
            catch (WebException we) when (we.Response is HttpWebResponse hr)
            {
                // The error response is closed here because this path does not dispose it, which
                // frees the connection before the next probe.
                detail = "HTTP " + (int)hr.StatusCode + " — nginx-Config/Secret pruefen";
                hr.Close();
                return false;
            }
            catch (Exception e)
            {
                // Timeouts, DNS failures and refused connections land here with no HTTP status and
                // are recorded as type name and message.
                detail = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        [OnExit]
        public void OnExit()
        {
            try
            {
                _running = false; // Healthcheck-Thread endet beim naechsten Poll
                // Clearing Active makes any prefix call still running during shutdown leave URLs
                // unchanged.
                Active = false;
                // _harmony is null when the mod was disabled or patching failed, and the
                // null-conditional then skips unpatching.
                try { _harmony?.UnpatchAll(HarmonyId); } catch {}
                Log?.Info("Beendet. Umgeschriebene Requests diese Session: " + RewriteCount);
            }
            catch (Exception e)
            {
                try { Log?.Error("OnExit-Fehler: " + e.Message); } catch {}
            }
        }
    }

    /// <summary>
    /// Holds the settings as static fields with built-in defaults. Load overwrites only the keys
    /// found in the file, and writes a default file when none exists.
    /// </summary>
    internal static class PluginConfig
    {
        private const string FileName = "DalviNo.json";

        public static bool Enabled = true;
        /// <summary>
        /// Base URL for both the probe and the rewritten downloads. Load trims it and strips
        /// trailing slashes before use.
        /// </summary>
        public static string ProxyBase = "https://bsc.proxy.example";
        /// <summary>
        /// An empty secret means no header is sent, by either Probe or the prefix.
        /// </summary>
        public static string Secret = "";
        public static bool HealthCheck = true;
        public static int HealthTimeoutMs = 2000;
        /// <summary>
        /// Seconds between health probes. Load raises values below 5 to 5, so a configured 2
        /// becomes 5.
        /// </summary>
        public static int RetrySeconds = 60;
        /// <summary>
        /// Empty until Load runs. Save writes to this path, so Save must only run after Load has
        /// set it.
        /// </summary>
        public static string ConfigPath { get; private set; } = "";

        public static void Load()
        {
            try
            {
                string dir = FindUserDataDir();
                // CreateDirectory does nothing if the folder already exists. Either way, both
                // reading and the first Save have a folder to use.
                Directory.CreateDirectory(dir);
                ConfigPath = Path.Combine(dir, FileName);

                // On first start the current defaults are written out so there is a file to edit.
                // The early return keeps those defaults.
                if (!File.Exists(ConfigPath)) { Save(); return; }

                string json = File.ReadAllText(ConfigPath);
                Enabled = GetBool(json, "enabled", Enabled);
                // Surrounding spaces and any trailing slashes are removed, so the value can be
                // joined with "/health" or "/leg/path" without a double slash.
                ProxyBase = GetString(json, "proxyBase", ProxyBase).Trim().TrimEnd('/');
                Secret = GetString(json, "secret", Secret);
                HealthCheck = GetBool(json, "healthCheck", HealthCheck);
                HealthTimeoutMs = GetInt(json, "healthTimeoutMs", HealthTimeoutMs);
                RetrySeconds = Math.Max(5, GetInt(json, "retrySeconds", RetrySeconds));

                // Only the scheme is checked. A value that fails this disables the whole mod,
                // because OnStart reads Enabled afterwards.
                if (!ProxyBase.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !ProxyBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log?.Warn("proxyBase '" + ProxyBase + "' ist keine gueltige URL -> Mod deaktiviert.");
                    Enabled = false;
                }
            }
            catch (Exception e)
            {
                // Fields assigned before the exception keep their new values; the rest stay at
                // their defaults.
                Plugin.Log?.Error("Config konnte nicht geladen werden, nutze Defaults: " + e.Message);
            }
        }

        public static void Save()
        {
            try
            {
                // Builds the JSON by hand in a flat form that the Get readers can parse back.
                // Strings go through Escape so that quotes and backslashes survive the round trip.
                File.WriteAllText(ConfigPath,
                    "{\n  \"enabled\": " + (Enabled ? "true" : "false") + ",\n" +
                    "  \"proxyBase\": \"" + Escape(ProxyBase) + "\",\n" +
                    "  \"secret\": \"" + Escape(Secret) + "\",\n" +
                    "  \"healthCheck\": " + (HealthCheck ? "true" : "false") + ",\n" +
                    string.Format("  \"healthTimeoutMs\": {0},\n", HealthTimeoutMs) +
                    string.Format("  \"retrySeconds\": {0}\n", RetrySeconds) + "}\n");
            }
            catch (Exception e) { Plugin.Log?.Error("Config konnte nicht geschrieben werden: " + e.Message); }
        }

        // Assembly liegt in <Beat Saber>/Plugins/DalviNo.dll -> UserData liegt eine Ebene hoeher
        private static string FindUserDataDir()
        {
            try
            {
                // Location can be empty for assemblies loaded from memory. In that case, or on any
                // exception, the working directory is used instead.
                var loc = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(loc))
                {
                    var pluginsDir = Path.GetDirectoryName(loc);
                    // Two GetDirectoryName steps go from the DLL file to its folder, and then to
                    // that folder's parent.
                    var beatDir = pluginsDir != null ? Path.GetDirectoryName(pluginsDir) : null;
                    if (!string.IsNullOrEmpty(beatDir))
                        return Path.Combine(beatDir, "UserData");
                }
            }
            catch {}
            return Path.Combine(Directory.GetCurrentDirectory(), "UserData");
        }

        /// <summary>
        /// Only backslash and double quote are escaped, matching the escapes GetString reverses
        /// with Regex.Unescape. A null input becomes an empty string.
        /// </summary>
        private static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        // Mini-Parser fuer flache JSON-Configs mit String/Bool/Int-Werten.
        // Kein Newtonsoft noetig.
        private static string GetString(string json, string key, string def)
        {
            // Matches the quoted key, a colon with optional whitespace, then a quoted value in
            // which a backslash escapes the next character. The first occurrence anywhere in the
            // text wins, with no awareness of nesting.
            var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            // Regex.Unescape turns sequences such as \" and \\ back into plain characters.
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : def;
        }

        private static bool GetBool(string json, string key, bool def)
        {
            // Case-insensitive, so True or FALSE are accepted. A quoted "true" does not match, and
            // the default stays.
            var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase) : def;
        }

        private static int GetInt(string json, string key, int def)
        {
            var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)");
            // A number too large for int fails TryParse, and the default is kept instead of
            // throwing.
            return m.Success && int.TryParse(m.Groups[1].Value, out int v) ? v : def;
        }
    }

    // CDN-Rewriting: Map-Downloads laufen per UnityWebRequest. Vor dem Senden wird die URL
    // bekannter BeatSaver-CDN-Hosts auf den Proxy umgeschrieben; Pfad und Query bleiben erhalten.
    [HarmonyPatch(typeof(UnityWebRequest), nameof(UnityWebRequest.SendWebRequest))]
    internal static class SendWebRequestPatch
    {
        // Die drei BeatSaver-CDN-Hosts bzw. die zugehoerigen Proxy-Legs.
        private static readonly string[] Hosts = { "r2cdn.beatsaver.com", "cfcdn.beatsaver.com", "cdn.beatsaver.com" };

        /// <summary>
        /// Set after the first exception, so a repeatedly failing prefix logs only one error per
        /// session.
        /// </summary>
        private static bool _errorLogged;

        /// <summary>
        /// Runs before every SendWebRequest call in the game, so the URL and header have to be
        /// changed here, before the request is sent.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(UnityWebRequest __instance)
        {
            try
            {
                // Kein Proxy verifiziert -> Spiel bleibt 100% auf direktem BeatSaver-Pfad (sicherer Default)
                if (!Plugin.Active) return;
                var url = __instance.url;
                if (string.IsNullOrEmpty(url)) return;
                // Relative or unparsable URLs, and schemes other than http and https, pass through
                // untouched.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return;
                if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return;

                // Exakter Hostname-Match (kein RegEx/Substring) gegen BeatSaver-CDN -- siehe Hosts oben
                string host = u.Host.ToLowerInvariant();
                bool known = false;
                for (int i = 0; i < Hosts.Length; i++)
                    if (host == Hosts[i]) { known = true; break; }
                // Subdomains of these hosts, and any other host, do not match, and the request
                // goes out directly.
                if (!known) return;

                // Leg = erstes Label des Hostnamens -> <ProxyBase>/<leg>/<rest>, z.B. .../r2cdn/<pfad>
                string leg = host.Substring(0, host.IndexOf('.'));

                // Example: a request to r2cdn.beatsaver.com with path and query "/abc.zip?x=1"
                // becomes ProxyBase + "/r2cdn/abc.zip?x=1". PathAndQuery always starts with "/".
                __instance.url = PluginConfig.ProxyBase + "/" + leg + u.PathAndQuery;
                if (!string.IsNullOrEmpty(PluginConfig.Secret))
                    __instance.SetRequestHeader("X-MIVONEX-Key", PluginConfig.Secret);

                // Rewrites 1 to 5 and every 25th one (25, 50, …) are logged at Info, without the
                // query. Others, such as rewrite 6 or 26, go to Debug only.
                int n = Interlocked.Increment(ref Plugin.RewriteCount);
                Interlocked.Exchange(ref Plugin.LastRewriteTicksUtc, DateTime.UtcNow.Ticks);
                if (n <= 5 || (n % 25 == 0))
                    Plugin.Log?.Info("Rewrite #" + n + ": " + host + u.AbsolutePath + " -> Proxy");
                else
                    Plugin.Log?.Debug("Rewrite #" + n + ": " + host + u.PathAndQuery);
            }
            catch (Exception e)
            {
                // Niemals das Spiel blockieren: kaputter Patch = voll funktionsfaehiger Beat Saber
                if (!_errorLogged) { _errorLogged = true; Plugin.Log?.Error("Rewrite-Prefix fehlgeschlagen (weitere Fehler werden unterdrueckt): " + e); }
            }
        }
    }

    // Status-Menue: persistentes GameObject mit MenuRegistrar, der das BSML-Settings-Menue
    // registriert. Defensiv: BSML fehlt/inkompatibel -> Warnung im Log, uebrige Mod laeuft normal.
    internal static class StatusMenu
    {
        /// <summary>
        /// Creates a GameObject that survives scene loads, so MenuRegistrar's Update keeps retrying
        /// registration and refreshing the panel for the whole session.
        /// </summary>
        public static void Init() {
            var go = new GameObject("DalviNo_StatusMenu");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MenuRegistrar>();
        }
    }

    /// <summary>
    /// A MonoBehaviour whose Update runs three timed jobs on the main thread: BSML registration
    /// retries, ping rounds, and a once-a-second panel refresh. Every deadline is an
    /// Environment.TickCount value and is checked as now minus deadline, which stays correct when
    /// the counter wraps around. For example, a deadline of int.MaxValue-100 and a current tick of
    /// int.MinValue+50 give a difference of 151, which counts as due.
    /// </summary>
    internal class MenuRegistrar : MonoBehaviour
    {
        /// <summary>
        /// The single model instance given to BSML. Ping results are written into it, and Refresh
        /// pushes its changed lines.
        /// </summary>
        private readonly StatusHost _host = new StatusHost();
        private object _registeredWith;   // gerade registrierte BSMLSettings-Instanz
        private bool _bsmlBroken;         // BSML fehlt/inkompatibel -> nicht endlos versuchen
        private int _nextRegisterTry, _nextRefresh;
        private const string CdnHost = "r2cdn.beatsaver.com";
        private const int PingIntervalMs = 30000;
        private const int PingTimeoutMs = 5000;
        // Ergebnisse der Hintergrund-Threads; null = noch nicht ermittelt / Laeuft gerade
        private volatile string _proxyIp, _cdnIp;
        /// <summary>
        /// Prevents queuing a second resolve while one is still running. It is cleared in
        /// ResolveDns's finally block.
        /// </summary>
        private volatile bool _dnsRunning;
        private int _nextDnsTry;
        private int _nextPingRound;
        private int _pingStartedAt;
        /// <summary>
        /// Non-null while a ping round is in flight. A new round only starts once both are null.
        /// </summary>
        private Ping _proxyPing, _cdnPing;

        /// <summary>
        /// Setting every deadline to the current tick makes the first Update register, resolve and
        /// refresh at once.
        /// </summary>
        private void Awake() {
            int now = Environment.TickCount;
            _nextRegisterTry = now; _nextRefresh = now;
            _nextDnsTry = now; _nextPingRound = now;
        }

        private void Update() {
            int now = Environment.TickCount;
            // Bis zum Erfolg alle 5 s versuchen -- wird BSML nachgeladen, steht nach
            // spaetestens ~5 s die Registrierung (billiger No-op danach).
            if (!_bsmlBroken && now - _nextRegisterTry >= 0) {
                // The next attempt is PingTimeoutMs (5000 ms) later. Once registered, RegisterCore
                // returns early on its reference check.
                _nextRegisterTry = now + PingTimeoutMs;
                TryRegister();
            }
            UpdatePings(now);
            if (now - _nextRefresh >= 0) {
                _nextRefresh = now + 1000;
                // Panel errors are swallowed so Update keeps running every frame.
                try { _host.Refresh(); } catch {}
            }
        }

        // Latenz-Messung per UnityEngine.Ping mit IP-Zielen: ein Hintergrund-Thread loest
        // die Hostnamen auf und reicht IP-Strings an Ping weiter, damit keine
        // DNS-Aufloesung den Main-Thread blockiert.
        private void UpdatePings(int now) {
            // 1) IP-Ziele einmalig ermitteln (Hintergrund-Thread, nie am Main-Thread)
            if (_proxyIp == null || _cdnIp == null) {
                if (!_dnsRunning && now - _nextDnsTry >= 0) {
                    _dnsRunning = true;
                    // If resolving fails or finds no IPv4 address, this gate delays the next
                    // attempt. Once both IPs are set, this block no longer runs.
                    _nextDnsTry = now + 60000;   // Fehlerfall: erst nach 60 s erneut
                    ThreadPool.QueueUserWorkItem(_ => ResolveDns());
                }
            }

            // 2) Messung starten: 30-s-Takt, erst sobald IP-Ziele bekannt sind
            if (_proxyPing == null && _cdnPing == null) {
                // A round starts as soon as at least one IP is known, so the CDN can still be
                // pinged when the proxy host did not resolve.
                if ((_proxyIp != null || _cdnIp != null) && now - _nextPingRound >= 0) {
                    _nextPingRound = now + PingIntervalMs;
                    _pingStartedAt = now;
                    try {
                        if (_proxyIp != null) _proxyPing = new Ping(_proxyIp);
                        if (_cdnIp != null) _cdnPing = new Ping(_cdnIp);
                    } catch (Exception e) { Plugin.Log?.Debug("Ping-Start fehlgeschlagen: " + e.Message); }
                }
            }

            // 3) Ergebnis uebernehmen oder nach Timeout aufraeumen -- auch bei ausbleibender
            //    Antwort (Firewall/kein ICMP), sonst startet keine neue Messrunde
            bool expired = now - _pingStartedAt > PingTimeoutMs;
            // Example: a round started at tick 10000 counts as expired from tick 15001. A ping
            // that has not finished by then records -1, which the panel shows as no reply.
            if (_proxyPing != null && (_proxyPing.isDone || expired)) {
                _host.ProxyPingMs = (_proxyPing.isDone && _proxyPing.time >= 0) ? _proxyPing.time : -1;
                // DestroyPing releases the Unity ping. Setting the field to null lets step 2 start
                // the next round once the 30 s interval has passed.
                _proxyPing.DestroyPing();
                _proxyPing = null;
            }
            if (_cdnPing != null && (_cdnPing.isDone || expired)) {
                _host.CdnPingMs = (_cdnPing.isDone && _cdnPing.time >= 0) ? _cdnPing.time : -1;
                _cdnPing.DestroyPing();
                _cdnPing = null;
            }
        }

        // Hintergrund-Thread: nur der IP-String wandert spaeter zum Main-Thread
        private void ResolveDns() {
            try {
                // Each IP is set once and then kept. When FirstV4 returns null, that target is
                // left for the next attempt.
                if (_cdnIp == null) _cdnIp = FirstV4(CdnHost);
                // new Uri throws for a malformed ProxyBase. The catch logs this at Debug, and a
                // CDN IP already found above is kept.
                if (_proxyIp == null) _proxyIp = FirstV4(new Uri(PluginConfig.ProxyBase).Host);
            } catch (Exception e) { Plugin.Log?.Debug("Ping-DNS fehlgeschlagen (naechster Versuch in 60 s): " + e.Message); }
            finally { _dnsRunning = false; }
        }

        // Fuer die Messung reicht die erste IPv4-Adresse.
        private static string FirstV4(string host) {
            // Returns the first IPv4 entry in resolver order. A host with only IPv6 addresses
            // gives null.
            foreach (var a in Dns.GetHostAddresses(host))
                if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return a.ToString();
            return null;
        }

        private void TryRegister() {
            // InvalidOperationException means retry on the next attempt. Any other exception sets
            // _bsmlBroken, which stops all further attempts for the session.
            try { RegisterCore(); }
            catch (InvalidOperationException) {
                // BSML noch nicht bereit -- harmlos, der naechste 5-s-Versuch wiederholt.
            }
            catch (Exception e) {
                // BSML fehlt/inkompatibel -> still weiterlaufen, nur einmal ins Log
                _bsmlBroken = true;
                Plugin.Log?.Warn("BSML nicht verfuegbar/inkompatibel -> kein Status-Menue "
                    + "(Mod laeuft normal weiter): " + e.GetType().Name + ": " + e.Message);
            }
        }

        // Eigene Methode: die JIT-Verdrahtung der BSML/Zenject-Referenz passiert beim
        // Methodenaufruf -- NoInlining haelt sie strikt im try/catch oben.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterCore() {
            // Comparing against the instance last used means a new BSMLSettings instance gets the
            // menu registered again, while the same instance is a no-op.
            var s = BeatSaberMarkupLanguage.Settings.BSMLSettings.Instance;
            if (s == null || ReferenceEquals(s, _registeredWith)) return;
            // Registers under a display title with the embedded resource path of the BSML layout,
            // and _host supplies the UIValue properties.
            s.AddSettingsMenu("MIVONEX BS Proxy", "DalviNo.Views.settings.bsml", _host);
            _registeredWith = s;
            Plugin.Log?.Info("Status-Menue in Mod Settings registriert.");
        }
    }

    // Host = Model des BSML-Panels: die [UIValue]-Properties liefern die Textzeilen der Statusanzeige.
    internal class StatusHost : INotifyPropertyChanged
    {
        /// <summary>
        /// Distinct from -1: NoPing means no round has finished yet.
        /// </summary>
        internal const int NoPing = int.MinValue;  // noch kein Messwert
        /// <summary>
        /// Written by MenuRegistrar when a ping round ends, and formatted by FmtPing.
        /// </summary>
        internal volatile int ProxyPingMs = NoPing, CdnPingMs = NoPing;  // -1 = keine Antwort

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The last text sent for each line. Refresh compares against these values to skip lines
        /// that have not changed.
        /// </summary>
        private string _lastStatus, _lastRewrites, _lastHealth, _lastPing;

        [UIValue("status-line")]
        public string StatusLine
        {
            get
            {
                // Reads Plugin.Active on every call, so the line changes on the next refresh after
                // the health thread sets the flag.
                return Plugin.Active
                    ? "<color=#6BD46B>AKTIV</color> - Map-Downloads laufen durch den Proxy"
                    : "<color=#E0B040>WARTET</color> - Proxy nicht erreichbar, Downloads gehen direkt zu BeatSaver";
            }
        }

        /// <summary>
        /// Not part of Refresh. ProxyBase is fixed after Load, so the value first read stays
        /// correct.
        /// </summary>
        [UIValue("proxy-line")]
        public string ProxyLine { get { return "Proxy: " + PluginConfig.ProxyBase; } }

        [UIValue("rewrites-line")]
        public string RewritesLine
        {
            get
            {
                var s = "Umgeleitete Downloads (Session): " + Plugin.RewriteCount;
                // Zero means no rewrite has happened yet, so the age suffix is left out.
                long t = Interlocked.Read(ref Plugin.LastRewriteTicksUtc);
                if (t != 0) s += "   (zuletzt " + Ago(t) + ")";
                return s;
            }
        }

        [UIValue("ping-line")]
        public string PingLine {
            get { return "Ping: Proxy " + FmtPing(ProxyPingMs) + "  |  BeatSaver-CDN " + FmtPing(CdnPingMs); }
        }

        [UIValue("health-line")]
        public string HealthLine
        {
            get
            {
                // With health checks off, no probe timestamp is ever written, so this fixed text
                // is returned.
                if (!PluginConfig.HealthCheck) return "Healthcheck: deaktiviert (Config)";
                long t = Interlocked.Read(ref Plugin.LastProbeTicksUtc);
                return t == 0
                    ? "Healthcheck: noch kein Ergebnis"
                    : "Letzter Healthcheck: " + (Plugin.LastProbeDetail ?? "?") + " (" + Ago(t) + ")";
            }
        }

        // Meldet nur geaenderte Werte an BSML (Aufruf vom Main-Thread)
        internal void Refresh()
        {
            // A local copy of the delegate. It is null until BSML has bound the panel, and then no
            // lines are computed.
            var pc = PropertyChanged;
            if (pc == null) return;
            Notify(pc, StatusLine, ref _lastStatus, "StatusLine", "status-line");
            Notify(pc, RewritesLine, ref _lastRewrites, "RewritesLine", "rewrites-line");
            Notify(pc, PingLine, ref _lastPing, "PingLine", "ping-line");
            Notify(pc, HealthLine, ref _lastHealth, "HealthLine", "health-line");
        }

        private void Notify(PropertyChangedEventHandler pc, string current, ref string last, string propName, string id)
        {
            // String == compares the text, so unchanged lines send no event.
            if (current == last) return;
            last = current;
            // Two events are raised, one with the property name and one with the UIValue ID, so a
            // binding keyed on either one is updated.
            pc(this, new PropertyChangedEventArgs(propName));     // Property-Name
            pc(this, new PropertyChangedEventArgs(id));           // UIValue-ID
        }

        // Latenz-Anzeige: gruen unter 60 ms, gelb unter 150 ms, rot darueber.
        private static string FmtPing(int ms) {
            if (ms == NoPing) return "...";         // noch nicht gemessen
            if (ms < 0) return "keine Antwort";     // Timeout/Firewall
            // Boundaries: 59 ms is green, exactly 60 ms is yellow, and exactly 150 ms is red.
            string c = ms < 60 ? "#6BD46B" : (ms < 150 ? "#E0B040" : "#E06060");
            return "<color=" + c + ">" + ms + " ms</color>";
        }

        private static string Ago(long ticksUtc)
        {
            // Elapsed seconds are truncated: 89.9 s shows 89 s, 90 s shows 1 min, 5399 s shows 89
            // min, and 5400 s shows 1 h.
            var s = (DateTime.UtcNow - new DateTime(ticksUtc, DateTimeKind.Utc)).TotalSeconds;
            if (s < 5) return "gerade eben";
            if (s < 90) return "vor " + (int)s + " s";
            if (s < 5400) return "vor " + (int)(s / 60) + " min";
            return "vor " + (int)(s / 3600) + " h";
        }
    }
}
