// Stand-in for BSIPA, the game's plug-in loader: the attributes it looks for and its Logger.
using System;

namespace IPA
{
    public enum RuntimeOptions { SingleStartInit }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(RuntimeOptions runtimeOptions) { }
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    public class InitAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class OnStartAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class OnExitAttribute : Attribute { }
}

namespace IPA.Logging
{
    // Writes "[Level @ time | plug-in] message" to the console, as the game's log does.
    public class Logger
    {
        private readonly string _name;
        public Logger(string name) { _name = name; }

        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Notice(string message) => Write("NOTICE", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message) =>
            Console.WriteLine("[" + level + " @ " + DateTime.Now.ToString("HH:mm:ss") + " | " + _name + "] " + message);
    }
}
