/*
 * Builds, on first read and under a lock, one BthAdaptor for each socket path named in
 * LAMEBT_ADAPTORS (or the default path). Every later caller gets that same read-only list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LameBT.Supports;

namespace LameBT.Lips
{
    /// <summary>
    /// The adaptors installed on this host
    /// </summary>
    public static class BthCluster
    {
        /// <summary>
        /// The setting: socket paths of the adaptors, separated by ':'
        /// </summary>
        private const string AdaptorsVariable = "LAMEBT_ADAPTORS";
        private const string DefaultAdaptor = "/tmp/bt-server-bredr";

        private static ReadOnlyCollection<BthAdaptor> _InstalledBthAdaptors;
        private static object CreateLock = new object();

        /// <summary>
        /// The adaptors that open, made once. An adaptor that fails to open is left out.
        /// </summary>
        public static ReadOnlyCollection<BthAdaptor> InstalledBthAdaptors
        {
            get
            {
                lock (CreateLock)
                {
                    if (_InstalledBthAdaptors == null)
                    {
                        List<BthAdaptor> list = new List<BthAdaptor>();
                        foreach (string path in AdaptorPaths())
                        {
                            try
                            {
                                // Only BthException is swallowed; any other exception leaves the
                                // field null, so the next read tries all paths again.
                                list.Add(new BthAdaptor(new HciUsb(path)));
                            }
                            catch (BthException)
                            {
                            }
                        }
                        _InstalledBthAdaptors = list.AsReadOnly();
                    }
                    return _InstalledBthAdaptors;
                }
            }
        }

        internal static string[] AdaptorPaths()
        {
            string setting = Environment.GetEnvironmentVariable(AdaptorsVariable);
            if (string.IsNullOrEmpty(setting))
                setting = DefaultAdaptor;
            // Empty entries are dropped: "/a::/b:" gives "/a" and "/b", and a setting of only
            // colons gives no paths at all.
            return setting.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
