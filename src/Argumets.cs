/*
 * Holds the settings for an updater run as a record of strings and one flag, and turns them into
 * two outputs: query-string fragments such as UriPlatform and UriBranch, and a flat command-line
 * list in args_raw. Every check goes through goodarg, so a null, empty or whitespace-only value
 * counts as absent and is left out of both outputs. Setting Updater changes other outputs:
 * RemoteDirectory then reads as "Updater", UriBranch forces Master, and Verify passes on Updater
 * alone.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Updater
{
    /// <summary>
    /// Argumets.
    /// </summary>
    public record Argumets
    {
        string _updater;
        string _procesName = null;
        string _loc = null;
        /// <summary>
        /// _remDir starts as an empty string rather than null, but goodarg treats both alike, so
        /// RemoteDirectory stays out of args_raw until it is set or Updater is set.
        /// </summary>
        string _remDir = "";
        string _branch = null;
        string _locDir = null;
        string _dll = null;
        string _version = null;
        string _platform = null;
        bool _selfContind = false;
        /// <summary>
        /// Extra arguments, appended verbatim after all the named flags in args_raw.
        /// </summary>
        List<string> _args = null;

        /// <inheritdoc cref="Handler._arg" />
        public string Updater
        {
            // Any non-null value here, even an empty string, makes RemoteDirectory read "Updater"
            // and UriBranch give Master, because those getters test for null rather than calling
            // goodarg.
            set => _updater = value;
            get => _updater;
        }
        /// <inheritdoc cref="Handler._exeName" />
        public string Process { set => _procesName = value; get => _procesName; }
        /// <inheritdoc cref="Handler._loc" />
        public string Loc { set { if (goodarg(value)) _loc = value; } get => _loc; }
        /// <inheritdoc cref="Handler.RemDirectory" />
        public string RemoteDirectory { get => this.Updater != null ? "Updater" : _remDir; set => _remDir = value; }
        /// <inheritdoc cref="Handler._branch" />
        public string Branch { set => _branch = value; get => _branch; }
        /// <inheritdoc cref="Handler.LocDirectory" />
        public string LocalDirectory { set => _locDir = value; get => _locDir; }
        /// <inheritdoc cref="Handler._exeName" />
        public string DLL { set => _dll = value; get => _dll; }
        /// <inheritdoc cref="Handler.version" />
        public string Version { set => _version = value; get => _version; }
        /// <inheritdoc cref="Handler._platform" />
        public string Platform { set => _platform = value; get => _platform; }
        /// <inheritdoc cref="Handler._selfContind" />
        public bool SeflContaind { set => _selfContind = value; get => _selfContind; }

        /// <inheritdoc cref="Handler.UriPlatform"/>
        public string UriPlatform { get { if (goodarg(Platform)) return "&platform=" + Platform; else return ""; } }
        /// <inheritdoc cref="Handler.UriSelfContaind"/>
        public string UriSeflContaind { get { if (goodarg(SeflContaind.ToString())) return "&selfcontained=" + SeflContaind.ToString().ToLower(); else return ""; } }
        /// <inheritdoc cref="Handler.UriBranch"/>
        public string UriBranch { get { if (goodarg(Branch) && this.Updater == null) return "&branch=" + Branch; else if (this.Updater != null) return "&branch=Master"; else return ""; } }
        /// <inheritdoc cref="Handler.version"/>
        public string UriVersion { get { if (goodarg(Version) && Version != null) return "&version=" + Version; else return ""; } }
        /// <inheritdoc cref="Handler._arg"/>
        public List<string> args { get => _args; set => _args = value; }

        /// <summary>
        /// Gets <see cref="Argumets"/> in format used by updater.
        /// </summary>
        public ReadOnlyCollection<string> args_raw
        {
            // Builds a new list on each read, adding each present value as a flag followed by its
            // value in a fixed order; Loc, Platform and SeflContaind are never added. For example,
            // Updater "u" and Process "p" with nothing else set give --Updater u --Process p
            // --RemoteDirectory Updater.
            get
            {
                List<string> raw = new List<string>();
                if (goodarg(this.Updater))
                {
                    raw.Add("--Updater");
                    raw.Add(this.Updater);
                }
                if (goodarg(this.Process))
                {
                    raw.Add("--Process");
                    raw.Add(this.Process);
                }
                if (goodarg(this.Branch))
                {
                    raw.Add("--Branch");
                    raw.Add(this.Branch);
                }
                if (goodarg(this.RemoteDirectory))
                {
                    raw.Add("--RemoteDirectory");
                    raw.Add(this.RemoteDirectory);
                }
                if (goodarg(this.LocalDirectory))
                {
                    raw.Add("--LocalDirectory");
                    raw.Add(this.LocalDirectory);
                }
                if (goodarg(this.DLL))
                {
                    raw.Add("--DLL");
                    raw.Add(this.DLL);
                }
                if (goodarg(this.Version))
                {
                    raw.Add("--Version");
                    raw.Add(this.Version);
                }
                // args defaults to null, which appends nothing.
                foreach (string arg in args ?? [])
                {
                    raw.Add(arg);
                }

                // The caller gets a read-only view of a list that only this call created, so later
                // changes to the record do not alter a list already returned.
                return raw.AsReadOnly();
            }
        }

        /// <summary>
        /// Check if the <see cref="Argumets"/> has needed data.
        /// </summary>
        /// <returns>True if has needed data.</returns>
        public bool Verify()
        {
            // && binds tighter than ||, so this means all of Process, RemoteDirectory and
            // LocalDirectory are present, or Updater is present; only Updater set gives true,
            // while Process and LocalDirectory without RemoteDirectory give false.
            if (goodarg(Process) && goodarg(RemoteDirectory) && goodarg(LocalDirectory) || goodarg(this.Updater))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Checks if data good:<br/>
        /// <see cref="string.IsNullOrWhiteSpace(string?)"/> is false <br/>
        /// <see cref="string.IsNullOrEmpty(string?)"/> is false
        /// </summary>
        /// <param name="arg">Data.</param>
        /// <returns>true if above</returns>
        bool goodarg(string arg)
        {
            // Returns false for null, "" and whitespace-only strings such as "  ", and true for
            // anything else.
            return !string.IsNullOrEmpty(arg) && !string.IsNullOrWhiteSpace(arg);
        }
    }
}
