using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStandIn
{
    /// <summary>
    /// Detect, Plan and Apply: these run on the engine's thread.
    /// </summary>
    public sealed partial class StandInEngine
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_INVALID_DATA = 13;
        private const int ERROR_INSTALL_FAILURE = 1603;
        private const int MB_RETRYCANCEL = 5;

        private Registration _own;
        private readonly Dictionary<string, PackageState> _packageStates = new Dictionary<string, PackageState>();
        private readonly List<Registration> _olderBundles = new List<Registration>();
        private LaunchAction _plannedAction;
        private readonly List<KeyValuePair<PackageData, ActionState>> _plan = new List<KeyValuePair<PackageData, ActionState>>();

        private string CacheFolder => Path.Combine(_stateFolder, "cache", _bundle.Id);

        private static bool Succeeded(int hr) => hr >= 0;

        private static int UserExit => HresultFromWin32(ERROR_INSTALL_USEREXIT);

        private void DoDetect()
        {
            this.Log(LogLevel.Standard, "Detect begin.");
            IList<Registration> registrations;
            try
            {
                registrations = Registration.ReadAll(_stateFolder);
            }
            catch (Exception ex)
            {
                this.Log(LogLevel.Error, "Failed to read the registration. " + ex.Message);
                _application.OnDetectBegin(false, _bundle.Packages.Count);
                _application.OnDetectComplete(HresultFromWin32(ERROR_INVALID_DATA));
                this.Log(LogLevel.Standard, "Detect complete: failed.");
                return;
            }

            _own = registrations.FirstOrDefault(r => r.Id == _bundle.Id);
            _application.OnDetectBegin(_own != null, _bundle.Packages.Count);
            this.DetectUpdate();

            _olderBundles.Clear();
            foreach (Registration related in registrations.Where(r => r.Id != _bundle.Id && r.UpgradeCode == _bundle.UpgradeCode))
            {
                RelatedOperation operation = related.Version < _bundle.Version ? RelatedOperation.MajorUpgrade
                    : related.Version > _bundle.Version ? RelatedOperation.Downgrade : RelatedOperation.None;
                if (operation == RelatedOperation.MajorUpgrade)
                {
                    _olderBundles.Add(related);
                }
                this.Log(LogLevel.Standard, string.Format("Detected related bundle {0}, version {1}, operation {2}.", related.Id, related.Version, operation));
                // Burn reports each related bundle's own relation type, tag and per-machine flag,
                // but here every one is reported as an upgrade, per machine and with an empty tag.
                _application.OnDetectRelatedBundle(related.Id, RelationType.Upgrade, string.Empty, true, VersionToLong(related.Version), operation);
            }

            foreach (PackageData package in _bundle.Packages)
            {
                _application.OnDetectPackageBegin(package.Id);
                PackageState state = _own != null && _own.Packages.Contains(package.Id) ? PackageState.Present : PackageState.Absent;
                _packageStates[package.Id] = state;
                this.Log(LogLevel.Standard, string.Format("Detected package {0}: {1}.", package.Id, state));
                _application.OnDetectPackageComplete(package.Id, S_OK, state);
            }

            _application.OnDetectComplete(S_OK);
            this.Log(LogLevel.Standard, "Detect complete.");
        }

        /// <summary>
        /// Reads the update feed that the bundle description names: an ATOM feed whose entries carry
        /// a version and an enclosure link.
        /// </summary>
        private void DetectUpdate()
        {
            if (string.IsNullOrEmpty(_bundle.UpdateFeed))
            {
                return;
            }

            // Burn downloads the update feed from its URL, whereas here the feed is a file path
            // taken relative to the bundle folder.
            string feed = Path.Combine(_bundle.Folder, _bundle.UpdateFeed);
            if (_application.OnDetectUpdateBegin(feed, (int)Result.Ok) == Result.Cancel)
            {
                this.Log(LogLevel.Standard, "Update check skipped.");
                return;
            }

            int hr = S_OK;
            try
            {
                XNamespace atom = "http://www.w3.org/2005/Atom";
                XNamespace syndication = "http://appsyndication.org/2006/appsyn";
                // Burn hands the feed's entries newest first; Ok (take this one) and Cancel both
                // stop, only NoAction (None) asks for the next.
                foreach (XElement entry in XDocument.Load(feed).Root.Elements(atom + "entry").OrderByDescending(e => new Version((string)e.Element(syndication + "version"))))
                {
                    XElement link = entry.Elements(atom + "link").First(l => (string)l.Attribute("rel") == "enclosure");
                    XElement content = entry.Element(atom + "content");
                    var version = new Version((string)entry.Element(syndication + "version"));
                    this.Log(LogLevel.Standard, string.Format("Update feed entry: version {0} at {1}.", version, (string)link.Attribute("href")));
                    if (_application.OnDetectUpdate((string)link.Attribute("href"), (long?)link.Attribute("length") ?? 0, VersionToLong(version),
                        (string)entry.Element(atom + "title"), (string)entry.Element(atom + "summary"),
                        (string)content?.Attribute("type"), (string)content, (int)Result.Ok) != Result.None)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log(LogLevel.Error, "Failed to read the update feed. " + ex.Message);
                hr = HresultFromWin32(ex is FileNotFoundException || ex is DirectoryNotFoundException ? ERROR_FILE_NOT_FOUND : ERROR_INVALID_DATA);
            }
            _application.OnDetectUpdateComplete(hr, feed);
        }

        /// <summary>
        /// No OnPlanRelatedBundle is raised, and only Install and Uninstall request a package
        /// state, whereas Burn also plans related bundles and handles repair and modify.
        /// </summary>
        private void DoPlan(LaunchAction action)
        {
            this.Log(LogLevel.Standard, string.Format("Plan begin: {0}.", action));
            _plannedAction = action;
            _plan.Clear();
            int hr = _application.OnPlanBegin(_bundle.Packages.Count) == Result.Cancel ? UserExit : S_OK;
            foreach (PackageData package in _bundle.Packages.TakeWhile(p => Succeeded(hr)))
            {
                RequestState requested = action == LaunchAction.Install ? RequestState.Present
                    : action == LaunchAction.Uninstall ? RequestState.Absent : RequestState.None;
                if (_application.OnPlanPackageBegin(package.Id, ref requested) == Result.Cancel)
                {
                    hr = UserExit;
                    break;
                }

                PackageState state = _packageStates.TryGetValue(package.Id, out state) ? state : PackageState.Absent;
                ActionState execute = requested == RequestState.Present && state != PackageState.Present ? ActionState.Install
                    : (requested == RequestState.Absent || requested == RequestState.ForceAbsent) && state == PackageState.Present ? ActionState.Uninstall
                    : ActionState.None;
                ActionState rollback = execute == ActionState.Install ? ActionState.Uninstall : execute == ActionState.Uninstall ? ActionState.Install : ActionState.None;
                _plan.Add(new KeyValuePair<PackageData, ActionState>(package, execute));
                this.Log(LogLevel.Standard, string.Format("Planned package {0}: {1} -> {2}.", package.Id, state, execute));
                _application.OnPlanPackageComplete(package.Id, S_OK, state, requested, execute, rollback);
            }
            this.Log(LogLevel.Standard, string.Format("Plan complete: 0x{0:X8}.", hr));
            _application.OnPlanComplete(hr);
        }

        private void DoApply()
        {
            this.Log(LogLevel.Standard, "Apply begin.");
            var executed = new List<KeyValuePair<PackageData, ActionState>>();
            int hr = _application.OnApplyBegin() == Result.Cancel ? UserExit : S_OK;
            try
            {
                if (Succeeded(hr) && _plannedAction == LaunchAction.Layout)
                {
                    hr = this.Layout();
                }
                else if (Succeeded(hr))
                {
                    hr = this.Cache(_plan.Where(p => p.Value == ActionState.Install).Select(p => p.Key).ToList(), this.CacheFolder);
                    if (Succeeded(hr))
                    {
                        hr = this.Execute(executed);
                    }
                    if (Succeeded(hr))
                    {
                        hr = this.Register(executed);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure inside the work still completes the apply, with its HRESULT (Mono puts
                // an errno, no failure code, into some I/O exceptions' HResult).
                this.Log(LogLevel.Error, "Apply failed. " + ex.Message);
                hr = ex.HResult < 0 ? ex.HResult : HresultFromWin32(ERROR_INSTALL_FAILURE);
            }
            if (!Succeeded(hr))
            {
                this.Rollback(executed);
            }
            this.Log(LogLevel.Standard, string.Format("Apply complete: 0x{0:X8}.", hr));
            _application.OnApplyComplete(hr, ApplyRestart.None);
        }

        /// <summary>
        /// Payloads are copied into a cache folder under the state folder, without the hash
        /// verification and OnCacheVerify callbacks that Burn performs for its package cache.
        /// </summary>
        private int Cache(IList<PackageData> packages, string destination)
        {
            _application.OnCacheBegin();
            int hr = S_OK;
            int done = 0, total = packages.Sum(p => p.Payloads.Count);
            foreach (PackageData package in packages)
            {
                if (_application.OnCachePackageBegin(package.Id, package.Payloads.Count, 0) == Result.Cancel)
                {
                    hr = UserExit;
                    break;
                }
                foreach (PayloadData payload in package.Payloads.TakeWhile(p => Succeeded(hr)))
                {
                    hr = this.Acquire(package, payload, destination, done++, total);
                }
                _application.OnCachePackageComplete(package.Id, hr, (int)Result.None);
                if (!Succeeded(hr))
                {
                    break;
                }
            }
            _application.OnCacheComplete(hr);
            return hr;
        }

        /// <summary>
        /// Copies a payload from the bundle folder; a missing one is resolved with the application
        /// (Download copies it from its download source, a local path or a file: URL), and a payload
        /// that cannot be had is an error that the application may retry.
        /// </summary>
        private int Acquire(PackageData package, PayloadData payload, string destination, int index, int total)
        {
            string localSource = Path.Combine(_bundle.Folder, payload.Name);
            for (;;)
            {
                if (_application.OnCacheAcquireBegin(package.Id, payload.Id, CacheOperation.Copy, localSource) == Result.Cancel)
                {
                    return UserExit;
                }

                string source = localSource;
                while (source != null && !File.Exists(source))
                {
                    // Burn downloads a payload from an http or https URL when the application
                    // answers Download, but here LocalPathOf only turns a file: URL into a path
                    // and keeps any other URL unchanged.
                    Result answer = _application.OnResolveSource(package.Id, payload.Id, localSource, payload.DownloadUrl);
                    source = answer == Result.Retry ? localSource
                        : answer == Result.Download && !string.IsNullOrEmpty(payload.DownloadUrl) ? LocalPathOf(payload.DownloadUrl) : null;
                    this.Log(LogLevel.Standard, string.Format("Resolve source of {0}: {1}, {2}.", payload.Id, answer, source ?? "failed"));
                }

                int hr = source == null ? HresultFromWin32(ERROR_FILE_NOT_FOUND) : this.CopyPayload(package, payload, source, destination, index, total);
                _application.OnCacheAcquireComplete(package.Id, payload.Id, hr, (int)Result.None);
                if (Succeeded(hr) || hr == UserExit)
                {
                    return hr;
                }

                string message = string.Format("The payload {0} of package {1} cannot be found.", payload.Name, package.Id);
                this.Log(LogLevel.Error, message);
                if (_application.OnError(ErrorType.Apply, package.Id, ERROR_FILE_NOT_FOUND, message, MB_RETRYCANCEL, 0, new string[0], (int)Result.None) != Result.Retry)
                {
                    return hr;
                }
            }
        }

        private int CopyPayload(PackageData package, PayloadData payload, string source, string destination, int index, int total)
        {
            Directory.CreateDirectory(destination);
            string target = Path.Combine(destination, payload.Name);
            if (Path.GetFullPath(source) == Path.GetFullPath(target))
            {
                return S_OK;
            }

            using (var input = File.OpenRead(source))
            using (var output = File.Create(target))
            {
                var buffer = new byte[4096];
                long copied = 0;
                int read;
                do
                {
                    read = input.Read(buffer, 0, buffer.Length);
                    output.Write(buffer, 0, read);
                    copied += read;
                    int percentage = input.Length == 0 ? 100 : (int)(copied * 100 / input.Length);
                    if (_application.OnCacheAcquireProgress(package.Id, payload.Id, copied, input.Length, (index * 100 + percentage) / total) == Result.Cancel)
                    {
                        return UserExit;
                    }
                }
                while (read > 0);
            }
            this.Log(LogLevel.Standard, string.Format("Cached {0} from {1}.", payload.Id, source));
            return S_OK;
        }

        private static string LocalPathOf(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : url;
        }

        private int Execute(List<KeyValuePair<PackageData, ActionState>> executed)
        {
            var packages = _plan.Where(p => p.Value != ActionState.None).ToList();
            int hr = _application.OnExecuteBegin(packages.Count) == Result.Cancel ? UserExit : S_OK;
            for (int i = 0; i < packages.Count && Succeeded(hr); i++)
            {
                string id = packages[i].Key.Id;
                if (_application.OnExecutePackageBegin(id, true) == Result.Cancel)
                {
                    hr = UserExit;
                    break;
                }
                executed.Add(packages[i]);
                for (int percentage = 0; percentage <= 100 && Succeeded(hr); percentage += 25)
                {
                    System.Threading.Thread.Sleep(50); // the packages' own work is not part of the stand-in
                    if (_application.OnExecuteProgress(id, percentage, (i * 100 + percentage) / packages.Count) == Result.Cancel)
                    {
                        hr = UserExit;
                    }
                }
                if (packages[i].Value == ActionState.Uninstall)
                {
                    this.RemoveFromCache(packages[i].Key);
                }
                this.Log(LogLevel.Standard, string.Format("Executed package {0}: {1}, 0x{2:X8}.", id, packages[i].Value, hr));
                _application.OnExecutePackageComplete(id, hr, ApplyRestart.None, (int)Result.None);
            }
            _application.OnExecuteComplete(hr);
            return hr;
        }

        /// <summary>
        /// Undoes what the apply executed, last package first.
        /// </summary>
        private void Rollback(List<KeyValuePair<PackageData, ActionState>> executed)
        {
            // Burn runs each package's rollback action, but here no package runs: only the cache
            // files of installed packages are deleted, and an uninstalled package is not restored.
            foreach (var package in Enumerable.Reverse(executed))
            {
                this.Log(LogLevel.Standard, string.Format("Rolling back package {0}.", package.Key.Id));
                _application.OnExecutePackageBegin(package.Key.Id, false);
                if (package.Value == ActionState.Install)
                {
                    this.RemoveFromCache(package.Key);
                }
                _application.OnExecutePackageComplete(package.Key.Id, S_OK, ApplyRestart.None, (int)Result.None);
            }
        }

        private void RemoveFromCache(PackageData package)
        {
            package.Payloads.ToList().ForEach(p => File.Delete(Path.Combine(this.CacheFolder, p.Name)));
        }

        /// <summary>
        /// Registers the bundle with its packages and the variables handed to them (an older related
        /// bundle is replaced), or unregisters it when no package stays.
        /// </summary>
        private int Register(List<KeyValuePair<PackageData, ActionState>> executed)
        {
            var registration = _own ?? new Registration { Id = _bundle.Id, UpgradeCode = _bundle.UpgradeCode, Version = _bundle.Version };
            foreach (var package in executed)
            {
                if (package.Value == ActionState.Install)
                {
                    registration.Packages.Add(package.Key.Id);
                }
                else
                {
                    registration.Packages.Remove(package.Key.Id);
                }
            }
            lock (_variables)
            {
                foreach (var variable in _variables.Where(v => !v.Key.StartsWith("WixBundle", StringComparison.Ordinal)))
                {
                    registration.Variables[variable.Key] = Convert.ToString(variable.Value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            // Burn writes the registration before caching and executing, and removes it at the end
            // of an uninstall, whereas here both happen only after every package has executed.
            for (;;)
            {
                try
                {
                    if (registration.Packages.Count == 0)
                    {
                        _application.OnUnregisterBegin();
                        File.Delete(Registration.FileOf(_stateFolder, registration.Id));
                        _application.OnUnregisterComplete(S_OK);
                    }
                    else
                    {
                        _application.OnRegisterBegin();
                        registration.Write(_stateFolder);
                        // Burn removes an older related bundle by running its uninstall, whereas
                        // here only its registration file is deleted.
                        _olderBundles.ForEach(older => File.Delete(Registration.FileOf(_stateFolder, older.Id)));
                        _application.OnRegisterComplete(S_OK);
                    }
                    this.Log(LogLevel.Standard, string.Format("Registration of {0}: {1} package(s).", registration.Id, registration.Packages.Count));
                    return S_OK;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    int code = (ex.HResult & 0xFFFF0000) == 0x80070000 ? ex.HResult & 0xFFFF : ERROR_INSTALL_FAILURE;
                    string message = "Failed to write the registration. " + ex.Message;
                    this.Log(LogLevel.Error, message);
                    string package = executed.Select(p => p.Key.Id).LastOrDefault();
                    if (_application.OnError(ErrorType.Apply, package, code, message, MB_RETRYCANCEL, 0, new string[0], (int)Result.None) != Result.Retry)
                    {
                        return HresultFromWin32(code);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the bundle folder into the layout folder: the payloads with the cache callbacks,
        /// then the bundle's other files.
        /// </summary>
        private int Layout()
        {
            object value;
            string folder = this.TryGetVariable("WixBundleLayoutDirectory", out value) ? (string)value : Directory.GetCurrentDirectory();
            this.Log(LogLevel.Standard, "Layout into " + folder);
            int hr = this.Cache(_bundle.Packages, folder);
            if (Succeeded(hr))
            {
                var payloads = new HashSet<string>(_bundle.Packages.SelectMany(p => p.Payloads).Select(p => p.Name));
                foreach (string file in Directory.GetFiles(_bundle.Folder).Where(f => !payloads.Contains(Path.GetFileName(f))))
                {
                    string target = Path.Combine(folder, Path.GetFileName(file));
                    if (Path.GetFullPath(file) != Path.GetFullPath(target))
                    {
                        File.Copy(file, target, true);
                    }
                }
            }
            return hr;
        }
    }
}
