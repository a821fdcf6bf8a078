// Stand-in for WMI's Win32_Process on Linux: reads the running processes from /proc.
// Only what the launcher calls; on Windows the framework's System.Management is used instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];

        /// <summary>
        /// Only GetOwner is supported, and this stub fills just args[0], with the user name from
        /// /etc/passwd or the raw uid if no entry matches; args[1], where Windows puts the domain,
        /// is left untouched.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
                throw new NotSupportedException(methodName);
            args[0] = UserName((string)properties["Uid"]);
            return 0;
        }

        internal static ManagementObject Read(string pidDir)
        {
            try
            {
                var pid = int.Parse(Path.GetFileName(pidDir));
                var argv = File.ReadAllText(Path.Combine(pidDir, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                var uid = File.ReadAllLines(Path.Combine(pidDir, "status")).First(l => l.StartsWith("Uid:"))
                    .Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                var name = argv.Length == 0 ? File.ReadAllText(Path.Combine(pidDir, "comm")).Trim() : Path.GetFileName(argv[0]);
                if (name.StartsWith("mono"))
                    name = Path.GetFileName(argv.FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? name);
                return new ManagementObject(new Dictionary<string, object>
                {
                    ["ProcessId"] = pid,
                    ["Name"] = name,
                    ["CommandLine"] = string.Join(" ", argv),
                    ["Uid"] = uid,
                });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                return null; // the process ended while it was read
            }
        }

        private static string UserName(string uid)
        {
            var entry = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[2] == uid);
            return entry?[0] ?? uid;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(Func<ManagementObject, bool> filter)
        {
            objects = Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit))
                .Select(ManagementObject.Read).Where(o => o != null && filter(o)).ToList();
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Unlike WMI, this stub understands only one trailing WHERE property = 'text' or number
        /// clause and ignores the class after FROM, so every query searches processes and matches
        /// by comparing ToString() text.
        /// </summary>
        private static readonly Regex Where = new Regex(@"WHERE\s+(\w+)\s*=\s*(?:'((?:\\.|[^'\\])*)'|(\d+))\s*$", RegexOptions.IgnoreCase);
        private readonly string property;
        private readonly string value;

        public ManagementObjectSearcher(string query)
        {
            var match = Where.Match(query);
            if (!match.Success)
                throw new NotSupportedException(query);
            property = match.Groups[1].Value;
            value = match.Groups[3].Success ? match.Groups[3].Value : Regex.Replace(match.Groups[2].Value, @"\\(.)", "$1");
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(o => o[property].ToString() == value);

        public void Dispose() { }
    }

    public class ManagementClass
    {
        public ManagementClass(string path)
        {
            if (path != "Win32_Process")
                throw new NotSupportedException(path);
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(o => true);
    }
}
