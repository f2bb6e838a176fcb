/*
 * Drives the plug-in end to end through the host stubs. Each test writes the user's config file
 * and starts a Plugin as the loader would, then checks what that changes: the url and headers of
 * UnityWebRequest, the health probe against a local HttpListener, the Mod Settings menu texts, and
 * the ping and age lines. Plugin's statics and the config file outlive a test, so the constructor
 * restores the default file and zeroes the statics before each one. Dispose calls OnExit on the
 * last started plug-in. Defaults is taken once by a first start in a separate AppDomain, so that
 * no test's file can end up as the restored default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BeatSaberMarkupLanguage.Settings;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The plug-in's state is static and Harmony patches are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalviNo.Tests
{
    // One test a job of ../shared/PLAN.md, through the plug-in as the game joins it (stubs/ as host).
    public class JobTests : IDisposable
    {
        // The file that the very first start writes, made in a fresh AppDomain, untouched by any test.
        private static readonly string Defaults = FirstStart();
        private Plugin _plugin;

        private static string FirstStart()
        {
            var domain = AppDomain.CreateDomain("first start", null, AppDomain.CurrentDomain.SetupInformation);
            // The file is deleted between two loads, so the second load starts from a missing
            // file, as on a very first start, and the default file is left on disk.
            try { domain.DoCallBack(() => { PluginConfig.Load(); File.Delete(PluginConfig.ConfigPath); PluginConfig.Load(); }); }
            finally { AppDomain.Unload(domain); }
            PluginConfig.Load();
            return File.ReadAllText(PluginConfig.ConfigPath);
        }

        public JobTests()
        {
            // As at the game's start: the default config, nothing active, probed or counted.
            File.WriteAllText(PluginConfig.ConfigPath, Defaults);
            PluginConfig.Load();
            // These statics belong to no Plugin instance, so rewrites or probe results from an
            // earlier test would reach this one without the reset.
            Plugin.Active = false;
            Plugin.RewriteCount = 0;
            Plugin.LastProbeTicksUtc = 0;
            Plugin.LastRewriteTicksUtc = 0;
        }

        public void Dispose() => _plugin?.OnExit();

        // Writes UserData/DalviNo.json as a user would, then starts the plug-in as BSIPA does.
        private void Start(string json)
        {
            // Written before the Plugin is built, so its start reads this test's settings and not
            // the restored defaults.
            File.WriteAllText(PluginConfig.ConfigPath, json);
            _plugin = new Plugin(new IPA.Logging.Logger("DalviNo"));
            _plugin.OnStart();
        }

        // A map download as the game starts it.
        private static UnityWebRequest Send(string url)
        {
            // The stub sends nothing, so the returned request shows only what the plug-in's patch
            // on SendWebRequest did to its url and headers.
            var req = new UnityWebRequest(url);
            req.SendWebRequest();
            return req;
        }

        [Fact]
        public void Config_FirstStartWritesDefaults_LaterStartsAreReadTrimmedUnescapedAndBounded()
        {
            string dll = typeof(Plugin).Assembly.Location;
            // The path is the plug-in DLL's folder, one level up, then UserData: a DLL in
            // Game/Plugins gives Game/UserData/DalviNo.json.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(dll)), "UserData", "DalviNo.json"), PluginConfig.ConfigPath);
            Assert.Equal("{\n  \"enabled\": true,\n  \"proxyBase\": \"https://bsc.proxy.example\",\n  \"secret\": \"\",\n"
                + "  \"healthCheck\": true,\n  \"healthTimeoutMs\": 2000,\n  \"retrySeconds\": 60\n}\n", Defaults);

            // This file checks trimming of spaces and trailing slashes in proxyBase, the JSON
            // escapes in secret and the lower bound on retrySeconds.
            File.WriteAllText(PluginConfig.ConfigPath, "{\"enabled\": false, \"proxyBase\": \" HTTP://p.test:81// \", \"secret\": \"a\\\"b\\\\c\","
                + " \"healthCheck\": false, \"healthTimeoutMs\": 700, \"retrySeconds\": 1}");
            PluginConfig.Load();
            Assert.False(PluginConfig.Enabled);
            Assert.Equal("HTTP://p.test:81", PluginConfig.ProxyBase);
            Assert.Equal("a\"b\\c", PluginConfig.Secret);
            Assert.False(PluginConfig.HealthCheck);
            Assert.Equal(700, PluginConfig.HealthTimeoutMs);
            // A retrySeconds of 1 is read as 5.
            Assert.Equal(5, PluginConfig.RetrySeconds);

            // An ftp proxyBase leaves the plug-in disabled although the file says enabled.
            File.WriteAllText(PluginConfig.ConfigPath, "{\"enabled\": true, \"proxyBase\": \"ftp://x\"}");
            PluginConfig.Load();
            Assert.False(PluginConfig.Enabled);
        }

        [Fact]
        public void Start_PatchesAndCreatesTheMenuOnlyWhenEnabled_ExitUnpatchesAndLogsTheCount()
        {
            const string cdn = "https://r2cdn.beatsaver.com/a.zip";
            // A frame first lets components left by earlier tests do their registering, so the
            // menu count taken next changes only through this test.
            MonoBehaviour.RunFrame();
            int menus = BSMLSettings.Instance.Menus.Count;
            Start("{\"enabled\": false, \"healthCheck\": false}");
            MonoBehaviour.RunFrame();
            // Active is forced on, so an unchanged url can only mean that the disabled start
            // applied no patch.
            Plugin.Active = true;
            Assert.Equal(cdn, Send(cdn).url);
            Assert.Equal(menus, BSMLSettings.Instance.Menus.Count);

            Start("{\"enabled\": true, \"healthCheck\": false, \"proxyBase\": \"http://proxy.test\"}");
            MonoBehaviour.RunFrame();
            // The r2cdn host becomes the proxy base plus its leg: a.zip on r2cdn goes to the
            // proxy.test base with /r2cdn/a.zip.
            Assert.Equal("http://proxy.test/r2cdn/a.zip", Send(cdn).url);
            Assert.Equal(menus + 1, BSMLSettings.Instance.Menus.Count);

            var log = new StringWriter();
            var console = Console.Out;
            // The Logger stub writes to the console, so the exit summary is captured there.
            Console.SetOut(log);
            try { _plugin.OnExit(); } finally { Console.SetOut(console); }
            // One rewrite, the request sent after the enabled start; the disabled start rewrote
            // nothing.
            Assert.Contains("Umgeschriebene Requests diese Session: 1", log.ToString());
            Plugin.Active = true;  // only the patch could rewrite now
            Assert.Equal(cdn, Send(cdn).url);
        }

        [Fact]
        public void HealthCheck_403StaysOffAndRetries_200Activates_OffActivatesAtOnce()
        {
            // Binding port 0 makes the system pick a free port, which is released at once for the
            // HttpListener.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            using (var proxy = new HttpListener())
            {
                proxy.Prefixes.Add("http://127.0.0.1:" + port + "/");
                proxy.Start();
                // healthCheck is left out, so the default of true applies and the probe goes to
                // this listener.
                Start("{\"proxyBase\": \"http://127.0.0.1:" + port + "\", \"secret\": \"k\", \"retrySeconds\": 5}");

                Answer(proxy, 403);
                // The probe time is set once the answer is handled, so after this wait the 403 has
                // been seen.
                Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref Plugin.LastProbeTicksUtc) != 0, 10000));
                Assert.False(Plugin.Active);
                Assert.StartsWith("HTTP 403", Plugin.LastProbeDetail);

                // This is the next probe after the 403. Its wait of up to 10 s has room for a
                // retrySeconds of 5.
                var req = Answer(proxy, 200);
                Assert.True(SpinWait.SpinUntil(() => Plugin.Active, 10000));
                // The probe is a HEAD to /health carrying the secret and the plug-in's user agent.
                Assert.Equal("HEAD", req.HttpMethod);
                Assert.Equal("/health", req.Url.AbsolutePath);
                Assert.Equal("k", req.Headers["X-MIVONEX-Key"]);
                Assert.Equal("DalviNo/0.2.0", req.UserAgent);
                _plugin.OnExit();
            }

            // With the health check off, the plug-in becomes active at once, without any probe.
            Start("{\"healthCheck\": false}");
            Assert.True(Plugin.Active);
        }

        // The proxy's side: waits for the next request and answers it with the status.
        private static HttpListenerRequest Answer(HttpListener proxy, int status)
        {
            // Takes the next request to arrive. Closing the response sends the status, and after
            // 10 s with no request the test fails.
            var next = proxy.GetContextAsync();
            Assert.True(next.Wait(10000));
            next.Result.Response.StatusCode = status;
            next.Result.Response.Close();
            return next.Result.Request;
        }

        [Fact]
        public void Rewrite_CdnHostsGoToTheirLegWithKey_OtherHostsAndInactiveStayDirect()
        {
            Start("{\"healthCheck\": false, \"proxyBase\": \"http://proxy.test\", \"secret\": \"k\"}");
            // Host case is ignored. For each leg, path and query are kept and the key header is
            // added.
            foreach (var leg in new[] { "r2cdn", "cfcdn", "cdn" })
            {
                var req = Send("https://" + leg + ".BeatSaver.com/maps/a.zip?x=1&y=2");
                Assert.Equal("http://proxy.test/" + leg + "/maps/a.zip?x=1&y=2", req.url);
                Assert.Equal("k", req.Headers["X-MIVONEX-Key"]);
            }
            Assert.Equal(3, Plugin.RewriteCount);

            // A deeper subdomain, the bare site host and a non-HTTP scheme all stay as they are,
            // with no headers added.
            foreach (var url in new[] { "https://eu.cdn.beatsaver.com/a.zip", "https://beatsaver.com/a.zip", "ftp://cdn.beatsaver.com/a.zip" })
            {
                var other = Send(url);
                Assert.Equal(url, other.url);
                Assert.Empty(other.Headers);
            }
            // When inactive, the patch leaves a CDN url alone and the count stays at 3.
            Plugin.Active = false;
            Assert.Equal("https://cdn.beatsaver.com/a.zip", Send("https://cdn.beatsaver.com/a.zip").url);
            Assert.Equal(3, Plugin.RewriteCount);
        }

        [Fact]
        public void StatusPanel_RegistersTheViewInModSettings_AndRefreshesOnlyChangedLines()
        {
            MonoBehaviour.RunFrame();
            int menus = BSMLSettings.Instance.Menus.Count;
            // The menu is registered on the following frame, not by Init itself.
            StatusMenu.Init();
            MonoBehaviour.RunFrame();
            Assert.Equal(menus + 1, BSMLSettings.Instance.Menus.Count);
            var menu = BSMLSettings.Instance.Menus.Last();
            Assert.Equal("MIVONEX BS Proxy", menu.Name);
            // Keys come in the order of the view's ~ids, and only those ids.
            Assert.Equal(new[] { "status-line", "proxy-line", "rewrites-line", "ping-line", "health-line" }, menu.Texts.Keys);
            // The proxy line shows the default proxyBase from the restored config file.
            Assert.Equal("Proxy: https://bsc.proxy.example", menu.Texts["proxy-line"]);

            Plugin.RewriteCount = 4;
            // The wait of more than a second before the frame lets the refresh show the count of
            // 4.
            Thread.Sleep(1100);
            MonoBehaviour.RunFrame();
            Assert.Equal("Umgeleitete Downloads (Session): 4", menu.Texts["rewrites-line"]);

            var host = new StatusHost();
            var changed = new List<string>();
            host.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            host.Refresh();
            changed.Clear();
            // A refresh with nothing changed raises no events.
            host.Refresh();
            Assert.Empty(changed);
            Plugin.Active = true;
            host.Refresh();
            // One change raises two events: the C# property name and the view id. The settings
            // stub updates a text on either.
            Assert.Equal(new[] { "StatusLine", "status-line" }, changed);
        }

        [Fact]
        public void Latency_MeasuredWithPing_ColouredAtThresholds_AndAgesInSecondsMinutesHours()
        {
            // AddComponent runs Awake, which sets up the private _host read here.
            var reg = new GameObject("t").AddComponent<MenuRegistrar>();
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var host = (StatusHost)typeof(MenuRegistrar).GetField("_host", flags).GetValue(reg);
            Assert.Equal("Ping: Proxy ...  |  BeatSaver-CDN ...", host.PingLine);
            // As if both names resolved (there is no DNS here): the next frames ping loopback.
            typeof(MenuRegistrar).GetField("_proxyIp", flags).SetValue(reg, "127.0.0.1");
            typeof(MenuRegistrar).GetField("_cdnIp", flags).SetValue(reg, "127.0.0.1");
            // Frames run until both Ping results arrive; a time of -1 means no answer yet.
            Assert.True(SpinWait.SpinUntil(() => { MonoBehaviour.RunFrame(); return host.ProxyPingMs >= 0 && host.CdnPingMs >= 0; }, 6000));
            // A loopback ping gives one digit of milliseconds, which is under 60 and so green.
            Assert.Matches("^Ping: Proxy <color=#6BD46B>\\d ms</color>  \\|  BeatSaver-CDN <color=#6BD46B>\\d ms</color>$", host.PingLine);

            // 59 is green and 60 is amber, so amber starts at 60.
            host.ProxyPingMs = 59; host.CdnPingMs = 60;
            Assert.Equal("Ping: Proxy <color=#6BD46B>59 ms</color>  |  BeatSaver-CDN <color=#E0B040>60 ms</color>", host.PingLine);
            // 149 is amber and 150 is red, so red starts at 150. A value of -1 shows as no answer.
            host.ProxyPingMs = 149; host.CdnPingMs = 150;
            Assert.Equal("Ping: Proxy <color=#E0B040>149 ms</color>  |  BeatSaver-CDN <color=#E06060>150 ms</color>", host.PingLine);
            host.ProxyPingMs = -1;
            Assert.StartsWith("Ping: Proxy keine Antwort  |", host.PingLine);

            // Ages are cut down, not rounded: under 5 s reads as just now, 90 s is 1 min, and 5399
            // s is 89.98 min, shown as 89 min. Hours start at 5400 s.
            var ages = new Dictionary<int, string> { { 4, "gerade eben" }, { 5, "vor 5 s" }, { 89, "vor 89 s" }, { 90, "vor 1 min" }, { 5399, "vor 89 min" }, { 5400, "vor 1 h" } };
            foreach (var age in ages)
            {
                // The last rewrite is set that many seconds before now, so the line's age is that
                // number.
                Plugin.LastRewriteTicksUtc = DateTime.UtcNow.AddSeconds(-age.Key).Ticks;
                Assert.EndsWith("(zuletzt " + age.Value + ")", host.RewritesLine);
            }
        }
    }
}
