// Stand-in for RoR2's console (RoR2.Console, ConCommandAttribute, ConCommandArgs, ConVarFlags): [ConCommand] static
// methods of opted-in assemblies are found at boot and run by name from a submitted command line.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HG.Reflection;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : SearchableAttribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public LocalUser localUserSender;
        public string commandName;
        public string this[int i] => userArgs[i];
        public int Count => userArgs.Count;
        public GameObject senderMasterObject => sender ? sender.masterObject : null;
    }

    public class Console : MonoBehaviour
    {
        public delegate void ConCommandDelegate(ConCommandArgs args);
        private class ConCommand { public ConVarFlags flags; public ConCommandDelegate action; public string helpText; }

        public static Console instance { get; private set; }
        private static readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>(StringComparer.OrdinalIgnoreCase);

        private void Awake() => instance = this;

        internal static void CollectCommands()
        {
            concommandCatalog.Clear();
            foreach (SearchableAttribute found in SearchableAttribute.GetInstances<ConCommandAttribute>())
            {
                var attribute = (ConCommandAttribute)found;
                if (!(attribute.target is MethodInfo method) || !method.IsStatic || string.IsNullOrEmpty(attribute.commandName)) continue;
                try
                {
                    var action = (ConCommandDelegate)Delegate.CreateDelegate(typeof(ConCommandDelegate), method);
                    concommandCatalog[attribute.commandName] = new ConCommand { flags = attribute.flags, action = action, helpText = attribute.helpText };
                }
                catch (ArgumentException) { Debug.LogError($"ConCommand {attribute.commandName} has the wrong signature."); }
            }
        }

        /// <summary>
        /// recordSubmit is ignored, and every command runs locally at once. The game's console also
        /// records submitted lines in its history, and it sends commands flagged ExecuteOnServer
        /// from a client to the server. Here the stored flags are never read.
        /// </summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (List<string> tokens in Split(cmd ?? ""))
            {
                if (tokens.Count == 0) continue;
                string name = tokens[0];
                tokens.RemoveAt(0);
                if (!concommandCatalog.TryGetValue(name, out ConCommand command))
                {
                    Debug.Log($"Command \"{name}\" not found.");
                    continue;
                }
                var args = new ConCommandArgs { userArgs = tokens, sender = sender, localUserSender = sender ? sender.localUser : null, commandName = name };
                command.action(args);
            }
        }

        private static IEnumerable<List<string>> Split(string line)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (!quoted && (c == ';' || char.IsWhiteSpace(c)))
                {
                    if (any) { tokens.Add(current.ToString()); current.Clear(); any = false; }
                    if (c == ';') { yield return tokens; tokens = new List<string>(); }
                    continue;
                }
                current.Append(c); any = true;
            }
            if (any) tokens.Add(current.ToString());
            yield return tokens;
        }
    }
}
