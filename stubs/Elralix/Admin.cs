// Stand-in for the maker's admin library (Elralix.Admin and Elralix.Clock), written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;

namespace Elralix.Clock
{
    public static class RealClock
    {
        /// <summary>Real UTC time in seconds since 1970.</summary>
        public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    }
}

namespace Elralix.Admin
{
    /// <summary>An admin line: the verb is its first word, the argument the trimmed rest.</summary>
    public sealed class AdminCommand
    {
        public string Verb { get; private set; }
        public string Argument { get; private set; }

        public static AdminCommand Parse(string line)
        {
            string s = (line ?? "").Trim();
            int space = s.IndexOfAny(new[] { ' ', '\t' });
            return space < 0
                ? new AdminCommand { Verb = s, Argument = "" }
                : new AdminCommand { Verb = s.Substring(0, space), Argument = s.Substring(space + 1).Trim() };
        }

        /// <summary>"@ID" names a player by id: true with the id after the @.</summary>
        public static bool TryId(string text, out string id)
        {
            id = text != null && text.Length > 1 && text[0] == '@' ? text.Substring(1) : null;
            return id != null;
        }
    }

    /// <summary>The machine form the admin window reads: tab-separated lines.</summary>
    public static class AdminUi
    {
        public static string Row(string kind, params object[] values) =>
            string.Join("\t", new[] { kind }.Concat(values.Select(v => Clean(Convert.ToString(v, CultureInfo.InvariantCulture)))));

        public static string Text(string[] rows) =>
            string.Join("\n", new[] { Row("text", rows.Length) }.Concat(rows));

        public static string Note(string text) => Row("note", text);

        private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ');
    }

    public static class AdminProtocol
    {
        public static string Unknown(string verb, IEnumerable<string> verbs) =>
            $"неизвестная команда «{verb}»; команды: {string.Join(", ", verbs)}";
    }

    /// <summary>
    /// The admin window's channel: requests <c>&lt;module&gt; &lt;verb&gt; [argument]</c> wait here
    /// until Tick hands each to its module's handler and delivers the answer back to the window.
    /// </summary>
    public static class AdminChannel
    {
        private sealed class Module
        {
            public Func<string, string, string, string> Handler;
            public ManualLogSource Log;
        }

        private static readonly Dictionary<string, Module> Modules = new Dictionary<string, Module>(StringComparer.Ordinal);
        private static readonly Queue<(string Line, string Admin, string AdminId, Action<string> Answer)> Requests =
            new Queue<(string, string, string, Action<string>)>();

        public static void Register(string module, string[] verbs, Func<string, string, string, string> handler,
            ManualLogSource log)
        {
            Modules[module] = new Module { Handler = handler, Log = log };
        }

        /// <summary>The window's side: sends a request; the answer comes back on the next Tick.</summary>
        public static void Send(string line, string admin, string adminId, Action<string> answer)
        {
            Requests.Enqueue((line, admin, adminId, answer));
        }

        public static void Tick()
        {
            while (Requests.Count > 0)
            {
                var r = Requests.Dequeue();
                AdminCommand cmd = AdminCommand.Parse(r.Line);
                if (!Modules.TryGetValue(cmd.Verb, out Module m))
                {
                    r.Answer(AdminProtocol.Unknown(cmd.Verb, Modules.Keys));
                    continue;
                }
                string answer;
                try { answer = m.Handler(cmd.Argument, r.Admin, r.AdminId); }
                catch (Exception e)
                {
                    m.Log.LogError($"Admin: {r.Line}: {e}");
                    answer = "ошибка: " + e.Message;
                }
                r.Answer(answer);
            }
        }
    }
}
