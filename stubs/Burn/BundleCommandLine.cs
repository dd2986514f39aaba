/*
 * Parses the bundle's switches into a launch action, display, layout folder and log file, then
 * packs them into BootstrapperCore's Command by marshaling a struct with the same native layout.
 * Only the switches named below are recognized, while Burn also handles others, such as /repair,
 * /modify and /norestart, which this stub silently passes over.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStandIn
{
    /// <summary>
    /// A bundle's command line: /help (or /?), /quiet, /passive, /uninstall, /layout [folder] and
    /// /log file; switches may start with / or -. Anything else is left for the application.
    /// </summary>
    public sealed class BundleCommandLine
    {
        public LaunchAction Action { get; private set; } = LaunchAction.Install;
        public Display Display { get; private set; } = Display.Full;
        public string LayoutDirectory { get; private set; }
        public string LogFile { get; private set; }

        /// <summary>
        /// The whole command line, as the application reads it in Command.CommandLine.
        /// </summary>
        public string CommandLine { get; private set; }

        public static BundleCommandLine Parse(params string[] args)
        {
            var result = new BundleCommandLine { CommandLine = string.Join(" ", args.Select(Quote)) };
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-'))
                {
                    continue;
                }

                bool hasValue = i + 1 < args.Length && !IsSwitch(args[i + 1]);
                switch (arg.Substring(1).ToLowerInvariant())
                {
                    case "?":
                    case "help": result.Action = LaunchAction.Help; break;
                    case "quiet": result.Display = Display.None; break;
                    case "passive": result.Display = Display.Passive; break;
                    case "uninstall": result.Action = LaunchAction.Uninstall; break;
                    case "layout":
                        result.Action = LaunchAction.Layout;
                        if (hasValue)
                        {
                            result.LayoutDirectory = args[++i];
                        }
                        break;
                    case "log":
                        if (hasValue)
                        {
                            result.LogFile = args[++i];
                        }
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// A switch of the bundle: a value after /log or /layout may be a path that starts with /.
        /// </summary>
        private static bool IsSwitch(string arg)
        {
            return arg.Length > 1 && (arg[0] == '/' || arg[0] == '-') &&
                Switches.Contains(arg.Substring(1).ToLowerInvariant());
        }

        private static readonly string[] Switches = { "?", "help", "quiet", "passive", "uninstall", "layout", "log" };

        /// <summary>
        /// Fills BootstrapperCore's Command, whose fields are private, through its native layout.
        /// </summary>
        public Command ToCommand()
        {
            // Restart is always Prompt, and resume, relation, splash screen and passthrough are
            // always none or zero, whereas Burn sets these from its switches and from how it was
            // started, for example as a related bundle.
            var data = new CommandData
            {
                Action = this.Action,
                Display = this.Display,
                Restart = Restart.Prompt,
                CommandLine = this.CommandLine,
                CmdShow = 1, // SW_SHOWNORMAL
                Resume = ResumeType.None,
                Relation = RelationType.None,
                LayoutDirectory = this.LayoutDirectory,
            };
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CommandData)));
            try
            {
                Marshal.StructureToPtr(data, buffer, false);
                Command command = (Command)Marshal.PtrToStructure(buffer, typeof(Command));
                Marshal.DestroyStructure(buffer, typeof(CommandData));
                return command;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Quotes an argument so that Windows' command-line rules split it back as it was.
        /// </summary>
        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }

            var quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? 2 * slashes + 1 : slashes).Append(c);
                slashes = 0;
            }
            return quoted.Append('\\', 2 * slashes).Append('"').ToString();
        }

        /// <summary>
        /// The native layout of Command (BOOTSTRAPPER_COMMAND).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CommandData
        {
            [MarshalAs(UnmanagedType.U4)] public LaunchAction Action;
            [MarshalAs(UnmanagedType.U4)] public Display Display;
            [MarshalAs(UnmanagedType.U4)] public Restart Restart;
            [MarshalAs(UnmanagedType.LPWStr)] public string CommandLine;
            [MarshalAs(UnmanagedType.I4)] public int CmdShow;
            [MarshalAs(UnmanagedType.U4)] public ResumeType Resume;
            public IntPtr SplashScreen;
            [MarshalAs(UnmanagedType.I4)] public RelationType Relation;
            [MarshalAs(UnmanagedType.Bool)] public bool Passthrough;
            [MarshalAs(UnmanagedType.LPWStr)] public string LayoutDirectory;
        }
    }
}
