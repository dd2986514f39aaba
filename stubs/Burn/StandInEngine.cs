/*
 * Runs a bootstrapper application outside Burn: variables are seeded from the bundle data and kept
 * in a locked dictionary, and log lines are appended to a file. Detect, Plan and Apply only queue
 * work for a single background thread, which exists only once Start has run. Quit closes that
 * queue and releases WaitForQuit with the exit code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStandIn
{
    /// <summary>
    /// The engine's side of Burn, for running the bootstrapper application here: variables, the
    /// log, registration kept as files in a state folder, and Detect, Plan and Apply, which run on
    /// the engine's own thread and call the application back as Burn does.
    /// </summary>
    public sealed partial class StandInEngine : MarshalByRefObject, IBootstrapperEngine
    {
        /// <summary>
        /// Environment variable that names the state folder (registration and package cache).
        /// </summary>
        public const string StateFolderVariable = "BURN_STANDIN_STATE";

        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int ERROR_INSTALL_USEREXIT = 1602;

        private readonly BundleData _bundle;
        private readonly string _stateFolder;
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly ManualResetEvent _quit = new ManualResetEvent(false);
        private readonly object _logLock = new object();
        private IBootstrapperApplication _application;
        private int _exitCode;

        public StandInEngine(string bundleFolder, string logFile, string stateFolder = null)
        {
            _bundle = BundleData.Load(bundleFolder);
            _stateFolder = stateFolder ?? Environment.GetEnvironmentVariable(StateFolderVariable)
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BurnStandIn");
            foreach (var variable in _bundle.Variables)
            {
                _variables[variable.Key] = variable.Value;
            }
            _variables["WixBundleVersion"] = _bundle.Version;
            _variables["WixBundleLog"] = logFile ?? Path.Combine(Path.GetTempPath(), string.Format("Setup_{0:yyyyMMddHHmmss}.log", DateTime.Now));
        }

        public string LogFile => (string)_variables["WixBundleLog"];

        public string StateFolder => _stateFolder;

        /// <summary>
        /// The update that the application set, as "source size", or null.
        /// </summary>
        public string Update { get; private set; }

        /// <summary>
        /// Hands the engine the application it calls back, and starts the engine's thread.
        /// </summary>
        public void Start(IBootstrapperApplication application)
        {
            _application = application;
            new Thread(() =>
            {
                // The engine calls back in the bundle's language.
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo((string)_variables["BACulture"]);
                foreach (Action work in _work.GetConsumingEnumerable())
                {
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        this.Log(LogLevel.Error, "Engine: " + ex);
                    }
                }
            }) { Name = "Engine", IsBackground = true }.Start();
        }

        /// <summary>
        /// Waits for the application to call Quit, and returns its exit code.
        /// </summary>
        public int WaitForQuit()
        {
            _quit.WaitOne();
            return _exitCode;
        }

        public override object InitializeLifetimeService()
        {
            return null; // lives as long as the process
        }

        #region IBootstrapperEngine

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = _bundle.Packages.Count;
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            pllValue = 0;
            object value;
            if (!this.TryGetVariable(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            if (value is long)
            {
                pllValue = (long)value;
                return S_OK;
            }
            return long.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out pllValue) ? S_OK : E_INVALIDARG;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            object value;
            if (!this.TryGetVariable(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (wzValue == IntPtr.Zero || pcchValue <= text.Length)
            {
                pcchValue = text.Length + 1;
                return E_MOREDATA;
            }
            char[] chars = (text + "\0").ToCharArray();
            Marshal.Copy(chars, 0, wzValue, chars.Length);
            pcchValue = text.Length;
            return S_OK;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            pqwValue = 0;
            object value;
            if (!this.TryGetVariable(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            Version version = value as Version;
            if (version == null && !Version.TryParse(value as string, out version))
            {
                return E_INVALIDARG;
            }
            pqwValue = VersionToLong(version);
            return S_OK;
        }

        /// <summary>
        /// Real Burn replaces [Variable] references in the text; this stub formats nothing and
        /// always returns E_FAIL.
        /// </summary>
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            return E_FAIL; // not used by the application
        }

        /// <summary>
        /// Real Burn escapes the characters that formatting treats as special; here E_FAIL always
        /// comes back.
        /// </summary>
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            return E_FAIL; // not used by the application
        }

        /// <summary>
        /// Real Burn evaluates the condition against its variables; this stub throws
        /// NotSupportedException instead.
        /// </summary>
        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            throw new NotSupportedException("Conditions are not evaluated by the stand-in.");
        }

        public void Log(LogLevel level, string wzMessage)
        {
            lock (_logLock)
            {
                // Others may read the log while it is written.
                using (var log = new StreamWriter(new FileStream(this.LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                {
                    log.WriteLine("[{0:HH:mm:ss.fff}] {1}: {2}", DateTime.Now, level, wzMessage);
                }
            }
        }

        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult)
        {
            throw new NotSupportedException("There is no embedding bundle.");
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            throw new NotSupportedException("There is no embedding bundle.");
        }

        /// <summary>
        /// Only a source-and-size string is kept, and the hash type and hash are ignored, whereas
        /// real Burn registers the update together with its hash.
        /// </summary>
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
            this.Update = string.Format("{0} {1}", wzLocalSource ?? wzDownloadSource, qwValue);
            this.Log(LogLevel.Standard, string.Format("Update set: source {0}, size {1}.", wzLocalSource ?? wzDownloadSource, qwValue));
        }

        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
            throw new NotSupportedException("Not used by the application.");
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
            throw new NotSupportedException("Not used by the application.");
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            lock (_variables)
            {
                _variables[wzVariable] = llValue;
            }
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            lock (_variables)
            {
                if (wzValue == IntPtr.Zero)
                {
                    _variables.Remove(wzVariable);
                }
                else
                {
                    _variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
                }
            }
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            lock (_variables)
            {
                _variables[wzVariable] = LongToVersion(qwValue);
            }
        }

        public void CloseSplashScreen()
        {
            // There is no splash screen.
        }

        public void Detect(IntPtr hwndParent)
        {
            _work.Add(this.DoDetect);
        }

        public void Plan(LaunchAction action)
        {
            _work.Add(() => this.DoPlan(action));
        }

        /// <summary>
        /// Real Burn starts an elevated engine process here; this stub starts nothing, shows no
        /// prompt and always reports success.
        /// </summary>
        public int Elevate(IntPtr hwndParent)
        {
            return S_OK; // the stand-in runs everything in this process
        }

        public void Apply(IntPtr hwndParent)
        {
            _work.Add(this.DoApply);
        }

        public void Quit(int dwExitCode)
        {
            this.Log(LogLevel.Standard, string.Format("Quit, exit code {0}.", dwExitCode));
            _exitCode = dwExitCode;
            _work.CompleteAdding();
            _quit.Set();
        }

        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
            throw new NotSupportedException("Not used by the application.");
        }

        #endregion

        private bool TryGetVariable(string name, out object value)
        {
            lock (_variables)
            {
                return _variables.TryGetValue(name, out value);
            }
        }

        private static long VersionToLong(Version version)
        {
            return ((long)version.Major << 48) | ((long)version.Minor << 32) | ((long)Math.Max(version.Build, 0) << 16) | (long)Math.Max(version.Revision, 0);
        }

        private static Version LongToVersion(long value)
        {
            return new Version((int)(value >> 48 & 0xFFFF), (int)(value >> 32 & 0xFFFF), (int)(value >> 16 & 0xFFFF), (int)(value & 0xFFFF));
        }

        private static int HresultFromWin32(int error)
        {
            return error <= 0 ? error : unchecked((int)(0x80070000 | (uint)(error & 0xFFFF)));
        }
    }
}
