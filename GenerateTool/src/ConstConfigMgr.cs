/*
 * Supplies named string settings from two sources: public constants of the
 * ConstConfig.ServiceConfig type in ConstConfig.dll, resolved against the current directory, and
 * the application's appSettings. The constants are read once by reflection into a shared
 * dictionary on first access and reused until ClearCache drops it. Lookups by name prefer a
 * constant over an appSettings entry with the same name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace GenerateTool
{
    public static class ConstConfigMgr
    {
        /// <summary>
        /// Serializes loading so only one thread fills the dictionary at a time.
        /// </summary>
        private readonly static object lockObj = new Object();

        /// <summary>
        /// 从内存中加载的话，C#的DLL只有在退出程序的时候才会卸载
        /// </summary>
        public static bool LoadDllInMemorry { get; set; }

        public const string AssembleFile = "ConstConfig.dll";
        public const string NameSpace = "ConstConfig";
        public const string ClassName = "ServiceConfig";
        /// <summary>
        /// Null means not loaded yet. It also stays null when the file is missing or the type has
        /// no constants, so each later call repeats the load attempt.
        /// </summary>
        static Dictionary<string, string> keyValuePairs;
        private static void LoadClassDatas()
        {
            lock (lockObj)
            {
                // Checked again under the lock because a caller may have passed the unlocked null
                // check while another thread was loading.
                if (keyValuePairs != null) return;
                if (!File.Exists(AssembleFile)) return;

                var asm = LoadAssembly(AssembleFile);
                var type = asm.GetType(NameSpace + "." + ClassName);
                var fields = type.GetFields(BindingFlags.Static | BindingFlags.Public);
                // Filled aside and published whole, so readers without the lock never see a
                // partial set.
                Dictionary<string, string> pairs = null;
                foreach (var field in fields)
                {
                    // IsLiteral keeps only const fields and skips static readonly ones. Each value
                    // is cast to string, so a const of another type throws InvalidCastException
                    // here.
                    if (field.IsLiteral)
                    {
                        if (pairs == null)
                        {
                            pairs = new Dictionary<string, string>();
                        }
                        pairs.Add(field.Name, (string)field.GetValue(null));
                    }
                }
                keyValuePairs = pairs;
            }
        }

        public static List<string> GetNames(bool hasAppSettings = false)
        {
            if (keyValuePairs == null) LoadClassDatas();

            // Constant names come first, and the Contains check keeps an appSettings key with the
            // same name from being added twice.
            List<string> keys = new List<string>(keyValuePairs?.Keys ?? Enumerable.Empty<string>());
            if (hasAppSettings)
            {
                foreach (var item in System.Configuration.ConfigurationManager.AppSettings.AllKeys)
                {
                    if (!keys.Contains(item))
                    {
                        keys.Add(item);
                    }
                }
            }
            return keys;
        }

        public static Dictionary<string, string> GetKeyValues()
        {
            if (keyValuePairs == null) LoadClassDatas();
            // Returns the cached dictionary instance itself, or null when nothing was loaded.
            return keyValuePairs;
        }

        public static string GetConst(string name)
        {
            // A name found in neither source returns null. For example, if "Host" exists both as a
            // constant and in appSettings, the constant's value is returned.
            var names = GetNames(true);
            if (!names.Contains(name)) return null;
            string value;
            if (keyValuePairs != null && keyValuePairs.TryGetValue(name, out value)) return value;
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        public static void ClearCache()
        {
            // The next read runs LoadClassDatas again and reloads the assembly.
            keyValuePairs = null;
        }


        public static Assembly LoadAssembly(string path = null)
        {
            path = Path.GetFullPath(path ?? AssembleFile);
            Exception ex = null;
            Assembly assembly = null;
            bool canLoadInMemory = LoadDllInMemorry;
            // By default the file is loaded by path. Only NotSupportedException switches to
            // reading the bytes; any other load error propagates.
            if (!canLoadInMemory)
            {
                try
                {
                    assembly = Assembly.LoadFile(path);
                }
                catch (NotSupportedException e)
                {
                    canLoadInMemory = true;
                    ex = e;
                }
            }
            if (canLoadInMemory)
            {
                byte[] buffer = File.ReadAllBytes(path);
                try
                {
                    assembly = Assembly.Load(buffer);
                }
                catch (Exception e)
                {
                    ex = ex ?? e;
                }
                // When byte loading was only a fallback and it failed, Assembly.UnsafeLoadFrom is
                // looked up by reflection and used only if the running runtime exposes it.
                if (assembly == null && !LoadDllInMemorry)
                {
                    //DLL已经被加载过了
                    var methodInfo = typeof(Assembly).GetMethod("UnsafeLoadFrom", BindingFlags.Public | BindingFlags.Static);
                    if (methodInfo != null)
                    {
                        assembly = methodInfo.Invoke(null, new object[] { path }) as Assembly;
                    }
                }
            }
            // The first recorded exception is rethrown, so a LoadFile failure is reported in
            // preference to a later byte-load failure.
            if (assembly == null && ex != null) throw ex;

            return assembly;
        }


        /// <summary>
        /// Uses the enum member's identifier as the key, so ConstName.Host looks up "Host".
        /// </summary>
        public static string GetConst(ConstName name)
        {
            return GetConst(name.ToString());
        }

    }
}
