/*
 * Sets up the WPF application so that assemblies stored as .dll resources inside the executable
 * can be used. The App constructor calls EmbeddedLibsResolver.Init, which loads every such
 * resource into memory at once and then answers the runtime's AssemblyResolve requests from that
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Reflection;

namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Runs before the startup window is created, so the handler is in place when its types
            // first need an embedded library.
            EmbeddedLibsResolver.Init();
        }
    }

    class EmbeddedLibsResolver
    {
        public static void Init()
        {
            var assemblies = new Dictionary<string, Assembly>();
            var thisAsm = Assembly.GetExecutingAssembly();
            foreach (var res in thisAsm.GetManifestResourceNames().Where(n => n.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase)))
            {
                using (var stream = thisAsm.GetManifestResourceStream(res))
                using (var tempStream = new MemoryStream())
                {
                    stream.CopyTo(tempStream);
                    // Keyed by the full manifest resource name; every resource is loaded here, not
                    // on demand.
                    assemblies.Add(res, Assembly.Load(tempStream.ToArray()));
                }
            }
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name);
                // Lookups use the simple name plus .dll, so a request whose simple name is Foo
                // matches the resource Foo.dll, with or without a prefix such as AssetEditor.Libs.
                var suffix = "." + name.Name + ".dll";
                var key = assemblies.Keys.FirstOrDefault(k => ("." + k).EndsWith(suffix, StringComparison.InvariantCultureIgnoreCase));
                if (key == null)
                {
                    // Returning null leaves the assembly unresolved, so the runtime reports the
                    // load failure as usual.
                    return null;
                }
                return assemblies[key];
            };
        }
    }
}
