/*
 * Updates the launcher's own binaries in two phases. StageAsync fetches a signed descriptor,
 * checks it with Verify, downloads each listed file into a per-version stage directory, and saves
 * the descriptor bytes and signature. On a later start, OnStartup takes a per-install mutex and
 * runs Startup. Startup re-verifies the stage, copies it in as .new files, journals the swap,
 * renames live files to .previous and the .new ones into place, and returns the exe to relaunch.
 * state.json carries the pending version and a count of starts; ConfirmHealthy clears both, while
 * too many unconfirmed starts make RestorePrevious move the .previous files back and block that
 * version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenvaRen {
    // The launcher's own updater. It governs the launcher itself: its own exe and
    // support DLLs, which a running process can never replace in place. A signed,
    // versioned descriptor names only files from the allow-list below.
    //
    // Replacement: Windows lets a running .exe be RENAMED but not overwritten, so the
    // verified staged files are copied beside the live ones as `.new`, every live file
    // is renamed aside to `<name>.previous`, and every `.new` is renamed into place,
    // recorded in a recovery journal. The relaunched process counts health checks;
    // confirming deletes the journal. Three attempts without confirmation restores them.
    public sealed class SelfUpdater {
        /// <summary>
        /// Appended to the origin passed to StageAsync; the signed body served there must stay
        /// within 64 KiB.
        /// </summary>
        public const string DescriptorPath = "/.well-known/zenvaren-launcher-update-v1.json";
        /// <summary>
        /// Must equal the descriptor's format field exactly (ordinal string comparison), or Verify
        /// rejects the descriptor.
        /// </summary>
        public const string Format = "zenvaren-launcher-update-v1";
        /// <summary>
        /// Startup counts one attempt per unconfirmed start of the pending version: after the swap
        /// the counts run 1, 2, 3, and the fourth such start finds 3 and rolls back instead.
        /// </summary>
        public const int MaxAttempts = 3;
        /// <summary>
        /// Allow-list for descriptor entries and journal rows, matched ordinally and so
        /// case-sensitively; its length also caps how many entries a descriptor may list.
        /// </summary>
        public static readonly string[] InstallFiles = {
            "ZenvaRen.exe", "ZenvaRen.exe.config", "ZenvaRen.ico",
            "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll"
        };

        /// <summary>
        /// Install directory holding the live files and their .new, .previous and .failed siblings.
        /// </summary>
        readonly string appDir;
        /// <summary>
        /// Holds state.json, the journal, the staged descriptor and the stage-&lt;version&gt;
        /// directories; OnStartup, DiscardStaged and ConfirmHealthy return at once if it is absent.
        /// </summary>
        readonly string stateDir;
        /// <summary>
        /// Never null after construction; an empty array leaves Armed false, which makes every
        /// public entry point return early.
        /// </summary>
        readonly string[] keys;            // trust anchors
        /// <summary>
        /// Compared with Version ordering, where 1.2 sorts below 1.2.0 and the two are not equal,
        /// so descriptor and pending strings must use the same number of parts.
        /// </summary>
        readonly Version current;          // this launcher's running version
        /// <summary>
        /// Short tag for the last operation, such as up-to-date, staged-1.4.0, health-check-2 or
        /// swap-failed; no logic in this class reads it back.
        /// </summary>
        public string LastOutcome { get; private set; }

        public SelfUpdater(string appDir, string stateDir, string[] keys, string currentVersion) {
            this.appDir = appDir;
            this.stateDir = stateDir;
            this.keys = keys ?? new string[0];
            // new Version throws on a malformed string, so a bad currentVersion fails
            // construction.
            this.current = new Version(currentVersion);
            LastOutcome = "idle";
        }
        // No trust anchor means the lane is inert — never an unsigned acceptance path.
        public bool Armed { get { return keys.Length > 0; } }

        /// <summary>
        /// Exact bytes of the last verified descriptor, written by StageAsync after all files and
        /// re-verified by Startup.
        /// </summary>
        string StagedDescriptor { get { return Path.Combine(stateDir, "staged-descriptor.json"); } }
        string StagedSignature { get { return Path.Combine(stateDir, "staged-descriptor.sig"); } }
        /// <summary>
        /// Durable swap state, written only through WriteState.
        /// </summary>
        string StateFile { get { return Path.Combine(stateDir, "state.json"); } }
        /// <summary>
        /// One directory per version, e.g. stage-1.4.0; ClearStage deletes every stage-* directory,
        /// not only this one.
        /// </summary>
        string StageDir(string version) { return Path.Combine(stateDir, "stage-" + version); }

        // ---- Descriptor -------------------------------------------------------

        // Two to four dotted numbers of up to five digits, no sign, no whitespace.
        static Version ParseVersion(string v) {
            // The regex runs first, so only plain digit groups reach TryParse: 1.4.0 passes, while
            // 1.4.0-beta, 1.2.3.4.5 and 123456.1 return null.
            Version parsed;
            return (v != null && Regex.IsMatch(v, @"\A[0-9]{1,5}(\.[0-9]{1,5}){1,3}\z") && Version.TryParse(v, out parsed))
                ? parsed : null;
        }

        // Returns null unless the bytes are a well-formed descriptor over the
        // allow-list, under a verified signature.
        public UpdateDescriptor Verify(byte[] body, string signature) {
            // Size is checked before any signature work, so bodies over 64 KiB are refused
            // outright.
            if (!Armed || body == null || body.Length > 65536) return null;
            // The signature covers the raw bytes and is checked before parsing, so unsigned JSON
            // is never deserialized.
            if (!TrustAnchors.VerifyBase64(body, signature, keys)) return null;
            UpdateDescriptor d;
            try {
                var js = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 6 };
                // The UTF-8 decoder is set to throw on invalid byte sequences, and that exception,
                // like any JSON error, becomes a null result below.
                d = js.Deserialize<UpdateDescriptor>(new UTF8Encoding(false, true).GetString(body));
            } catch (Exception) { return null; }
            if (d == null || d.format != Format || ParseVersion(d.version) == null) return null;
            // One entry per allow-listed name at most, so six at most.
            if (d.files == null || d.files.Length == 0 || d.files.Length > InstallFiles.Length) return null;
            // Duplicates are caught case-insensitively while the allow-list match is ordinal, so a
            // name must match its entry's case exactly and cannot appear twice in any casing.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in d.files) {
                if (f == null) return null;
                if (!InstallFiles.Contains(f.name, StringComparer.Ordinal)) return null;  // allow-list
                if (!names.Add(f.name)) return null;
                // Lowercase hex only, the same form Sha and StageAsync produce, so later
                // comparisons can be plain string equality.
                if (f.sha256 == null || !Regex.IsMatch(f.sha256, @"\A[a-f0-9]{64}\z")) return null;
                // Sizes run from 1 byte to 256 MiB; StageAsync relies on this cap when it casts
                // bytes + 1 to an int read limit.
                if (f.bytes <= 0 || f.bytes > 256L * 1024 * 1024) return null;
                // The path is fetched only at the given origin; a path that escaped
                // the root would aim the updater somewhere else.
                if (f.path == null || f.path.Length > 256
                    || !Regex.IsMatch(f.path, @"\A/[A-Za-z0-9_./-]+\z")
                    || f.path.Contains("..") || f.path.Contains("//")) return null;
            }
            // The exe itself must be named, or a "version" could carry other files only.
            return names.Contains("ZenvaRen.exe") ? d : null;
        }

        // ---- Durable state ----------------------------------------------------
        //
        // state.json records any staged-but-unconfirmed swap, the blocked version and
        // the health-check count. A missing, oversized, or corrupt file reads as a
        // clean "no pending update".

        public UpdateState ReadState() {
            try {
                // A file of 4096 bytes or more is not parsed, and a JSON null also yields a fresh
                // state, so either reads as no pending update.
                if (File.Exists(StateFile) && new FileInfo(StateFile).Length < 4096)
                    return new JavaScriptSerializer().Deserialize<UpdateState>(File.ReadAllText(StateFile, Encoding.UTF8))
                           ?? new UpdateState();
            } catch (Exception) { }
            return new UpdateState();
        }

        /// <summary>
        /// Flush(true) asks the OS to write through to disk before the stream closes, so the
        /// journal and state outlast a crash right after this call.
        /// </summary>
        static void WriteDurable(string file, byte[] bytes) {
            using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None)) {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
        }
        /// <summary>
        /// The new content goes to a .partial sibling first and then takes the real name, so a
        /// crash mid-write leaves the previous state.json intact.
        /// </summary>
        void WriteState(UpdateState s) {
            Directory.CreateDirectory(stateDir);
            var tmp = StateFile + ".partial";
            WriteDurable(tmp, new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(s)));
            // File.Replace needs an existing destination, hence the plain Move on the very first
            // write.
            if (File.Exists(StateFile)) File.Replace(tmp, StateFile, null);
            else File.Move(tmp, StateFile);
        }

        // ---- Check + stage ----------------------------------------------------

        bool Wanted(UpdateDescriptor d, UpdateState s) {
            // Only a strictly newer version that is not the one last blocked: running 1.2.0 with
            // blocked 1.3.0, a 1.3.0 descriptor is refused but 1.3.1 is taken; only one blocked
            // version is kept.
            var v = ParseVersion(d.version);
            return v != null && v > current && !string.Equals(s.blocked, d.version, StringComparison.Ordinal);
        }

        /// <summary>
        /// Streams the file and yields the same lowercase 64-character hex form as the descriptor's
        /// sha256 field.
        /// </summary>
        static string Sha(string file) {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // A staged file is reusable only if it is exactly what the signed descriptor
        // says and is not a reparse point a local attacker left behind.
        bool StagedFileOk(UpdateDescriptor d, UpdateFile f) {
            var p = Path.Combine(StageDir(d.version), f.name);
            try {
                return File.Exists(p)
                    && (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0
                    && new FileInfo(p).Length == f.bytes
                    && Sha(p) == f.sha256;
            } catch (Exception) { return false; }
        }

        // Fetches and verifies the descriptor, then downloads only the files the
        // staged copy lacks. Never renames a live launcher file. Returns true when a
        // complete, verified set is staged for OnStartup to install.
        public async Task<bool> StageAsync(string origin, HttpMessageHandler handler, string launcherToken, CancellationToken token) {
            // Without trust anchors nothing is fetched.
            if (!Armed) { LastOutcome = "inert-no-key"; return false; }
            // Passing false keeps the caller's handler usable after this client is disposed.
            using (var client = new HttpClient(handler, false)) {
                client.Timeout = TimeSpan.FromMinutes(5);  // whole exchange
                if (launcherToken != null) client.DefaultRequestHeaders.TryAddWithoutValidation("X-ZenvaRen-Launcher", launcherToken);
                // The version header is LauncherInfo.Version, the same string ForThisInstall passes
                // as currentVersion.
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-ZenvaRen-Launcher-Version", LauncherInfo.Version);

                byte[] body;
                string sig = null;
                // ResponseHeadersRead makes the status and signature header available before the
                // body is read by WireDecoding.ReadAllAsync with a 64 KiB limit argument.
                using (var resp = await client.GetAsync(origin + DescriptorPath, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                    if (resp.StatusCode != HttpStatusCode.OK) { LastOutcome = "descriptor-" + (int)resp.StatusCode; return false; }
                    IEnumerable<string> vals;
                    // Only the first signature header value is used; a missing header leaves sig
                    // null and Verify decides.
                    if (resp.Headers.TryGetValues(TrustAnchors.SignatureHeader, out vals)) sig = vals.FirstOrDefault();
                    body = (await WireDecoding.ReadAllAsync(resp, 64 * 1024, token).ConfigureAwait(false)).Body;
                }
                var d = Verify(body, sig);
                if (d == null) { LastOutcome = "descriptor-rejected"; return false; }
                // State is read here only for its blocked version.
                var st = ReadState();
                if (!Wanted(d, st)) { LastOutcome = "up-to-date"; return false; }

                var stage = StageDir(d.version);
                Directory.CreateDirectory(stage);
                foreach (var f in d.files) {
                    // A file already staged with the right size and hash, e.g. from an interrupted
                    // earlier run, is skipped, so a rerun resumes instead of downloading
                    // everything again.
                    if (StagedFileOk(d, f)) continue;
                    var dest = Path.Combine(stage, f.name);
                    var partial = dest + ".partial";
                    try {
                        // A mismatched leftover is removed first, so a failed download leaves
                        // nothing under the final name.
                        if (File.Exists(dest)) File.Delete(dest);
                        using (var resp = await client.GetAsync(origin + f.path, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                            if (resp.StatusCode != HttpStatusCode.OK) { LastOutcome = "file-" + (int)resp.StatusCode; return false; }
                            // bytes + 1 fits an int because Verify caps bytes at 256 MiB; a body
                            // of any other length fails the size check below.
                            var b = (await WireDecoding.ReadAllAsync(resp, (int)Math.Min(f.bytes + 1, int.MaxValue), token).ConfigureAwait(false)).Body;
                            if (b.LongLength != f.bytes) { LastOutcome = "file-size"; return false; }
                            // The hash is taken over the in-memory bytes, so nothing unverified is
                            // written to disk.
                            using (var sha = SHA256.Create())
                                if (BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant() != f.sha256) {
                                    LastOutcome = "file-hash"; return false;
                                }
                            // The final name appears only for a complete, verified file; the
                            // finally deletes a .partial left by a failed write or move.
                            File.WriteAllBytes(partial, b);
                            File.Move(partial, dest);
                        }
                    } finally {
                        if (File.Exists(partial)) File.Delete(partial);
                    }
                }
                // The verified descriptor itself is staged with its exact bytes, so the
                // next launcher re-verifies the same signature rather than trusting the
                // files alone.
                File.WriteAllBytes(StagedSignature, Encoding.ASCII.GetBytes(sig));
                // The descriptor is written last, and Startup needs both it and the signature, so
                // a stage cut short never looks complete.
                File.WriteAllBytes(StagedDescriptor, body);
                LastOutcome = "staged-" + d.version;
                return true;
            }
        }

        // ---- Install ----------------------------------------------------------

        string Journal { get { return Path.Combine(stateDir, "swapped-files.txt"); } }

        string MutexName { get { return @"Local\ZenvaRenMMO-LauncherUpdate-" + ContentKeys.Sha256Hex(appDir.ToLowerInvariant()).Substring(0, 16); } }

        // `relaunch` starts the (new or restored) launcher and must not wait on it;
        // returning true means this process should exit now. Holds a per-install
        // mutex so two launches cannot both manage the swap.
        public bool OnStartup(Func<string, bool> relaunch) {
            // Without anchors or a state directory there is nothing to install or recover.
            if (!Armed || !Directory.Exists(stateDir)) return false;
            string relaunchTarget = null;
            // The name uses the first 16 characters of ContentKeys.Sha256Hex over the lowercased
            // install path, so launches of one folder exclude each other while other folders do
            // not; Local scopes it to the session.
            using (var mutex = new Mutex(false, MutexName)) {
                bool acquired;
                // WaitOne(0) never blocks; an abandoned mutex means the previous holder ended
                // without releasing it, and this call still owns it.
                try { acquired = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) { LastOutcome = "busy"; return false; }
                // The mutex is released before relaunching, so the started process can take it in
                // turn.
                try { relaunchTarget = Startup(); }
                finally { mutex.ReleaseMutex(); }
            }
            // relaunch runs only when Startup chose an exe; true tells the caller to exit.
            return relaunchTarget != null && relaunch(relaunchTarget);
        }

        string Startup() {
            var st = ReadState();
            var exe = Path.Combine(appDir, "ZenvaRen.exe");

            // First: a pending swap either survived a crash (restore half-renamed
            // files, block the version) or is the just-swapped launcher, whose
            // health check decides.
            if (st.pending != null && ParseVersion(st.pending) != current) {
                // The pending version is not the one running, e.g. pending 1.3.0 while 1.2.0 runs
                // after a crash mid-rename, so journaled files are restored and 1.3.0 is blocked.
                bool restored = false;
                // With no journal, restored stays false and this process keeps running; a failed
                // restore leaves state untouched so the next start retries.
                if (File.Exists(Journal) && !RestorePrevious(out restored)) { LastOutcome = "recover-failed"; return null; }
                st.blocked = st.pending;
                st.pending = null;
                st.attempts = 0;
                WriteState(st);
                TryDelete(Journal);
                LastOutcome = "recovered";
                // Relaunch only when the exe at the install path was moved back, since that file
                // is then a different binary from this process.
                return restored ? exe : null;
            }
            if (st.pending != null && ParseVersion(st.pending) == current) {
                // Three counted starts have passed without ConfirmHealthy.
                if (st.attempts >= MaxAttempts) {
                    bool restored;
                    if (RestorePrevious(out restored)) {
                        st.blocked = st.pending;
                        st.pending = null;
                        st.attempts = 0;
                        WriteState(st);
                        TryDelete(Journal);
                        LastOutcome = "rolled-back";
                        return restored ? exe : null;
                    }
                    // State keeps pending and attempts, so the next start attempts the rollback
                    // again.
                    LastOutcome = "rollback-failed";
                    return null;
                }
                // Each unconfirmed start is counted and persisted before the launcher goes on, so
                // a crash later in this run still counts.
                st.attempts += 1;
                WriteState(st);
                LastOutcome = "health-check-" + st.attempts;
                return null;
            }

            // No pending swap: a verified staged set newer than this launcher.
            if (!File.Exists(StagedDescriptor) || !File.Exists(StagedSignature)) return null;
            UpdateDescriptor d = null;
            try {
                // The staged bytes are re-verified with their signature rather than trusted from
                // StageAsync.
                d = Verify(File.ReadAllBytes(StagedDescriptor), File.ReadAllText(StagedSignature, Encoding.ASCII));
            } catch (Exception) { }
            // Besides the signature, Wanted drops a stage for a version now blocked or no longer
            // newer, and every file must still match its size and hash.
            if (d == null || !Wanted(d, st) || !d.files.All(f => StagedFileOk(d, f))) {
                ClearStage();
                LastOutcome = "stage-discarded";
                return null;
            }

            // Verify already rejected duplicate names in any casing, so ToDictionary cannot meet a
            // duplicate key.
            var shaOf = d.files.ToDictionary(f => f.name, f => f.sha256, StringComparer.Ordinal);
            // Exe last: it is swapped after every file it depends on.
            var names = d.files.Select(f => f.name).OrderBy(n => n == "ZenvaRen.exe" ? 1 : 0).ToArray();
            try {
                foreach (var n in names) {
                    var live = Path.Combine(appDir, n);
                    TryDelete(live + ".new");
                    // Copying leaves the stage intact until every rename succeeds; a stale .new is
                    // deleted first because Copy with overwrite false throws on an existing
                    // target.
                    File.Copy(Path.Combine(StageDir(d.version), n), live + ".new", false);
                }
                // A stale `.previous` left by an earlier attempt is removed before
                // any live file moves.
                foreach (var n in names) {
                    // Clearing these first leaves the renames below free to use the .previous
                    // names.
                    var prev = Path.Combine(appDir, n) + ".previous";
                    if (File.Exists(prev)) File.Delete(prev);
                }
                // Journal: "+Name" for an added file, else the name, then the new
                // sha256 so restore recognises its own file once renamed in.
                WriteDurable(Journal, new UTF8Encoding(false).GetBytes(
                    string.Join("\n", names.Select(n => (File.Exists(Path.Combine(appDir, n)) ? n : "+" + n) + "\t" + shaOf[n]).ToArray()) + "\n"));
                // The journal is written before state names the pending version, so any start that
                // sees pending can find the journal too.
                st.previousVersion = current.ToString();
                st.pending = d.version;
                st.attempts = 0;
                WriteState(st);
            } catch (Exception) {
                // Nothing live has moved yet, so removing the .new copies and the journal undoes
                // the step; pending is reset only if this call had set it.
                foreach (var n in names) {
                    TryDelete(Path.Combine(appDir, n) + ".new");
                }
                if (st.pending == d.version) {
                    st.pending = null;
                    try { WriteState(st); } catch (Exception) { }
                }
                TryDelete(Journal);
                LastOutcome = "swap-failed";
                return null;
            }

            try {
                foreach (var n in names) {
                    var live = Path.Combine(appDir, n);
                    // A live file is renamed aside before its .new takes the name; a file the
                    // update adds has no live copy, which the journal marks with +.
                    if (File.Exists(live)) File.Move(live, live + ".previous");
                    File.Move(live + ".new", live);
                }
            } catch (Exception) {
                // A partial rename is restored before running anything.
                bool restored;
                // Pending is cleared only when every file came back; otherwise state and journal
                // remain, and the next start, running a version other than pending, restores
                // through the first branch.
                if (RestorePrevious(out restored)) {
                    st.pending = null;
                    st.attempts = 0;
                    try { WriteState(st); } catch (Exception) { }
                    TryDelete(Journal);
                }
                LastOutcome = "swap-failed";
                return null;
            }
            // Staged copies go only after every rename succeeded; the .previous files stay for a
            // possible rollback.
            ClearStage();
            LastOutcome = "swapped-" + d.version;
            return exe;
        }

        // Restores every journaled file to its `.previous` content; returns false if
        // any file could not be restored.
        bool RestorePrevious(out bool exeRestored) {
            // Set only once the exe itself has been moved back.
            exeRestored = false;
            string[] lines;
            // A missing or unreadable journal counts as a failed restore.
            try { lines = File.ReadAllLines(Journal); } catch (Exception) { return false; }
            // Each nonblank line gives name, added flag and hash, e.g. "+WebView2Loader.dll" then
            // a tab and 64 hex digits gives added true; rows outside the allow-list or with a
            // malformed hash are dropped.
            var rows = lines.Where(l => l.Length > 0).Select(l => {
                int t = l.IndexOf('\t');
                string name = t < 0 ? l : l.Substring(0, t);
                var added = name.StartsWith("+", StringComparison.Ordinal);
                if (added) name = name.Substring(1);
                return new { name, added, sha = t < 0 ? null : l.Substring(t + 1) };
            }).Where(e => InstallFiles.Contains(e.name, StringComparer.Ordinal)
                          && (e.sha == null || Regex.IsMatch(e.sha, @"\A[a-f0-9]{64}\z"))).ToArray();
            var all = true;
            // Exe last, the same order Startup used.
            foreach (var e in rows.OrderBy(e => e.name == "ZenvaRen.exe" ? 1 : 0)) {
                var live = Path.Combine(appDir, e.name);
                var bad = live + ".failed";
                try {
                    // A leftover .new from an interrupted copy is removed for every row.
                    TryDelete(live + ".new");
                    if (e.added) {
                        // A file the update added: only ours (its hash matches the
                        // journaled new content) is removed, into `<name>.failed`.
                        if (File.Exists(live) && Ours(live, e.sha)) {
                            // Only one .failed copy is kept per name.
                            if (File.Exists(bad)) File.Delete(bad);
                            File.Move(live, bad);
                        }
                        continue;
                    }
                    // No .previous means the file was never set aside or an earlier pass already
                    // restored it.
                    if (!File.Exists(live + ".previous")) continue;
                    // Keep a newer file at the path; never set it aside.
                    if (File.Exists(live) && !Ours(live, e.sha)) { File.Delete(live + ".previous"); continue; }
                    // The swapped-in file is set aside as .failed rather than deleted.
                    if (File.Exists(live)) {
                        if (File.Exists(bad)) File.Delete(bad);
                        File.Move(live, bad);
                    }
                    File.Move(live + ".previous", live);
                    if (e.name == "ZenvaRen.exe") exeRestored = true;
                } catch (Exception) {
                    // One failing file does not stop the rest; the result reports whether all
                    // succeeded.
                    all = false;
                }
            }
            return all;
        }

        /// <summary>
        /// A row without a hash treats any file at the path as the update's own.
        /// </summary>
        static bool Ours(string live, string sha) {
            return sha == null || Sha(live) == sha;
        }

        /// <summary>
        /// Cleanup that must not stop the caller; failures are ignored.
        /// </summary>
        static void TryDelete(string file) {
            try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }
        }

        /// <summary>
        /// Errors are swallowed, so a stage may survive partly, and Startup re-verifies every file
        /// before using it.
        /// </summary>
        void ClearStage() {
            try {
                if (File.Exists(StagedDescriptor)) File.Delete(StagedDescriptor);
                if (File.Exists(StagedSignature)) File.Delete(StagedSignature);
                foreach (var dir in Directory.GetDirectories(stateDir, "stage-*")) Directory.Delete(dir, true);
            } catch (Exception) { }
        }

        // Drops any staged descriptor and staged files.
        public void DiscardStaged() {
            // Same early-return conditions as OnStartup.
            if (!Armed || !Directory.Exists(stateDir)) return;
            ClearStage();
            LastOutcome = "stage-discarded";
        }

        // Marks the pending version confirmed and clears the recovery journal once
        // the relaunched launcher is healthy. Idempotent. Waits for the update mutex, so a second
        // launch's Startup cannot write state.json over the confirmation.
        public void ConfirmHealthy() {
            if (!Armed || !Directory.Exists(stateDir)) return;
            var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
            try {
                var st = ReadState();
                // Only the version the swap installed can confirm it; an older launcher running
                // beside a pending swap returns here without changing state.
                if (st.pending == null || ParseVersion(st.pending) != current) return;
                // The confirmed version is recorded and attempts reset, so the next start neither
                // counts nor rolls back.
                st.confirmed = st.pending;
                st.pending = null;
                st.attempts = 0;
                WriteState(st);
                TryDelete(Journal);
                LastOutcome = "confirmed";
            } catch (Exception) { } finally { mutex.ReleaseMutex(); mutex.Dispose(); }
        }

        /// <summary>
        /// Starts the exe directly, without the shell, in its own folder, and does not wait for it;
        /// false if the start throws.
        /// </summary>
        public static bool Relaunch(string exe) {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
                return true;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// The process base directory is the install folder and a per-user local app-data folder
        /// holds state, with the built-in trust anchors and LauncherInfo.Version.
        /// </summary>
        public static SelfUpdater ForThisInstall() {
            return new SelfUpdater(AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "ZenvaRenMMO", "LauncherUpdate"),
                TrustAnchors.Keys, LauncherInfo.Version);
        }
    }

    // The JavaScriptSerializer shapes of the signed descriptor and of state.json.
    public sealed class UpdateDescriptor {
        public string format { get; set; }
        public string version { get; set; }
        public UpdateFile[] files { get; set; }
    }

    public sealed class UpdateFile {
        public string name { get; set; }
        public string path { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
    }

    public sealed class UpdateState {
        public string pending { get; set; }
        public string blocked { get; set; }
        public string confirmed { get; set; }
        public string previousVersion { get; set; }
        public int attempts { get; set; }
    }
}
