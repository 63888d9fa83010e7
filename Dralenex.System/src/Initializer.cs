/*
 * Sets up the application once per process and hands out a shared, lazily built Configuration that
 * can be dropped and rebuilt. Initialize sets up the root and configuration, then runs every
 * static method marked with InvokeDuringInitializationAttribute, putting dependencies first. After
 * that it returns the cached configuration, creating it if absent. ResetConfiguration clears that
 * cache, and Watch wires file system events to the same reset. Any later Initialize call then
 * builds a new configuration without repeating the one-time setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Gurock.SmartInspect;

namespace Dralenex.System {
    public sealed class Initializer : IConfigurationValidator {
        private static readonly object __Lock = new object();
        private static Configuration __CurrentConfiguration;
        private static List<FileSystemWatcher> __FileSystemWatchers;
        private static string __Version;
        private static bool __Initialized;
        /// <summary>
        /// Only the "Resource" property gets validators; any other name registers nothing.
        /// Configuration.xml is checked twice, first for presence and then against its schema.
        /// Passwords.xml gets only the schema check.
        /// </summary>
        public void DefineConfigurationValidators(string property, global::System.Action<string, ConfigurationValidator> define) {
            switch (property) {
                case "Resource":
                    define("/Configuration.xsd", new NotNullConfigurationValidator());
                    define("/Configuration.xml", new NotNullConfigurationValidator());
                    define("/Configuration.xml", new XmlSchemaConfigurationValidator("Dralenex.System.Configuration.xsd"));
                    define("/Passwords.xsd", new NotNullConfigurationValidator());
                    define("/Passwords.xml", new XmlSchemaConfigurationValidator("Dralenex.System.Passwords.xsd"));
                    break;
            }
        }
        /// <summary>
        /// Turns off SmartInspect output before ending the log sessions.
        /// </summary>
        public static void Dispose() {
            SiAuto.Si.Enabled = false;
            Log.EndSessions();
        }
        private static void __FileSystemWatcher_Changed(object sender, FileSystemEventArgs e) {
            ResetConfiguration();
        }
        /// <summary>
        /// Log.Initialize and the version assignment run on every call. Only the block guarded by
        /// __Initialized runs once.
        /// </summary>
        public static Configuration Initialize(string rootUrlPath, string defaultRootFilePath, Delegate writeHelp, int helpLevel, string version) {
            Log.Initialize(writeHelp);
            lock (__Lock) {
                __Version = version;
                if (!__Initialized) {
                    Root.Initialize(rootUrlPath, defaultRootFilePath);
                    Configuration.Initialize();
                    List<global::System.Type> types = new List<global::System.Type>();
                    Dictionary<global::System.Type, MethodInfo> typeInitializers = new Dictionary<global::System.Type, MethodInfo>();
                    foreach (global::System.Type type in Configuration.GetApplicationTypes()) {
                        // Dictionary.Add throws if one type has more than one marked method.
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)) {
                            if (Attribute.IsDefined(method, typeof(InvokeDuringInitializationAttribute))) {
                                types.Add(type);
                                typeInitializers.Add(type, method);
                            }
                        }
                    }
                    foreach (global::System.Type type in types) {
                        __Initialize(type, typeInitializers);
                    }
                    __Initialized = true;
                }
                if (__CurrentConfiguration == null) {
                    __CurrentConfiguration = Configuration.Create();
                }
                return __CurrentConfiguration;
            }
        }
        /// <summary>
        /// Runs the type's initializer after recursively running those of its declared
        /// dependencies. Removing the entry afterwards turns later visits into no-ops, so each
        /// method runs once. Example: if A depends on B, visiting A runs B, removes it, then runs
        /// A; the outer loop's later visit to B returns at once. Dependencies must not form a
        /// cycle, because a type leaves the map only after its method has run.
        /// </summary>
        private static void __Initialize(global::System.Type type, Dictionary<global::System.Type, MethodInfo> typeInitializers) {
            if (!typeInitializers.ContainsKey(type)) {
                return;
            }
            MethodInfo method = typeInitializers[type];
            InvokeDuringInitializationAttribute attribute = (InvokeDuringInitializationAttribute)Attribute.GetCustomAttribute(method, typeof(InvokeDuringInitializationAttribute));
            foreach (global::System.Type type2 in attribute.Dependencies) {
                __Initialize(type2, typeInitializers);
            }
            method.Invoke(null, null);
            typeInitializers.Remove(type);
        }
        /// <summary>
        /// Does not undo initialization; the next Initialize call only recreates the configuration.
        /// </summary>
        public static void ResetConfiguration() {
            lock (__Lock) {
                __CurrentConfiguration = null;
            }
        }
        public static string Version {
            get {
                return __Version;
            }
        }
        /// <summary>
        /// Each call adds another watcher. Any change, creation, deletion or rename under the path
        /// clears the cached configuration. The list keeps every watcher referenced.
        /// </summary>
        public static void Watch(string path, string filter) {
            lock (__Lock) {
                if (__FileSystemWatchers == null) {
                    __FileSystemWatchers = new List<FileSystemWatcher>();
                }
                FileSystemWatcher watcher = new FileSystemWatcher();
                watcher.Path = path;
                watcher.Filter = filter;
                // An empty filter also watches subdirectories.
                watcher.IncludeSubdirectories = filter == "";
                watcher.EnableRaisingEvents = true;
                watcher.Changed += new FileSystemEventHandler(__FileSystemWatcher_Changed);
                watcher.Created += new FileSystemEventHandler(__FileSystemWatcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(__FileSystemWatcher_Changed);
                watcher.Renamed += new RenamedEventHandler(__FileSystemWatcher_Changed);
                __FileSystemWatchers.Add(watcher);
            }
        }
    }
}
