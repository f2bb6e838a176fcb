// Stand-in for Beat Saber with BSIPA: loads the plug-ins from Plugins/ as BSIPA does, then runs
// Unity's frame loop (~60 frames a second) on the main thread. Commands on standard input play
// the game's part and run between frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using IPA;
using IPA.Logging;
using BeatSaberMarkupLanguage.Settings;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Stands in for the game: it loads each Plugins DLL that carries a manifest the way the loader
/// would, then runs frames and the stdin commands between them on the main thread until quit or end
/// of input.
/// </summary>
internal static class Program
{
    private static readonly List<object> Plugins = new List<object>();

    private static void Main()
    {
        string plugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
        foreach (var dll in Directory.GetFiles(plugins, "*.dll")) Load(Assembly.LoadFrom(dll));

        var commands = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();

        while (true)
        {
            MonoBehaviour.RunFrame();
            while (commands.TryDequeue(out var line))
                if (!Run(line.Trim())) return;
            Thread.Sleep(16);
        }
    }

    // BSIPA's part: a plug-in carries a manifest resource and one [Plugin] class.
    private static void Load(Assembly asm)
    {
        string res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("manifest.json"));
        if (res == null) return;
        string manifest = new StreamReader(asm.GetManifestResourceStream(res)).ReadToEnd();
        string id = Regex.Match(manifest, "\"id\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
        var type = asm.GetTypes().First(t => t.GetCustomAttribute<PluginAttribute>() != null);
        var init = type.GetConstructors().First(c => c.GetCustomAttribute<InitAttribute>() != null);
        var plugin = init.Invoke(new object[] { new Logger(id) });
        Plugins.Add(plugin);
        Call<OnStartAttribute>(plugin);
    }

    private static void Call<T>(object plugin) where T : Attribute =>
        plugin.GetType().GetMethods().First(m => m.GetCustomAttribute<T>() != null).Invoke(plugin, null);

    private static bool Run(string line)
    {
        if (line.StartsWith("download "))
        {
            var req = new UnityWebRequest(line.Substring(9).Trim());
            req.SendWebRequest();
            Console.WriteLine("GET " + req.url);
            foreach (var h in req.Headers) Console.WriteLine("  " + h.Key + ": " + h.Value);
        }
        else if (line == "settings")
        {
            foreach (var menu in BSMLSettings.Instance.Menus)
            {
                Console.WriteLine("Mod Settings > " + menu.Name);
                foreach (var text in menu.Texts.Values) Console.WriteLine("  " + text);
            }
        }
        else if (line == "quit")
        {
            foreach (var p in Plugins) Call<OnExitAttribute>(p);
            Thread.Sleep(1000);  // Unity's shutdown: threads told to stop in OnExit end meanwhile
            return false;
        }
        else if (line != "")
            Console.WriteLine("Commands: download <url> | settings | quit");
        return true;
    }
}
