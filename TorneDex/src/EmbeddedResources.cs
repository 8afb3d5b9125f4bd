using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorneDex
{
    /// <summary>
    /// Setup installs AllaLia.exe with only WebView2Loader.dll and allalia.ico beside it, so the
    /// WebView2 assemblies, the icon and the logo are resources inside the exe.
    /// </summary>
    internal static class EmbeddedResources
    {
        private static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Program.Main calls this first thing, which is early enough for .NET. Mono, though, loads
        /// the WebView2 assembly when it compiles Main (to lay out MainForm), so this also runs as
        /// the module initializer, before any code of AllaLia.exe. Subscribing twice is harmless.
        /// </summary>
        [ModuleInitializer]
        public static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name + ".dll";
            lock (Loaded)
            {
                // Each assembly is loaded once, so its types keep one identity across requests.
                Assembly asm;
                if (!Loaded.TryGetValue(name, out asm))
                {
                    byte[] data = ReadResource(name);
                    asm = data != null ? Assembly.Load(data) : null;
                    Loaded[name] = asm;
                }
                return asm;
            }
        }

        public static Icon LoadAppIcon()
        {
            try
            {
                byte[] data = ReadResource("allalia.ico");
                if (data != null)
                {
                    return new Icon(new MemoryStream(data));
                }
            }
            catch
            {
            }
            return SystemIcons.Application;
        }

        /// <summary>
        /// May return null; the splash then shows no logo.
        /// </summary>
        public static Image LoadLogoImage()
        {
            try
            {
                byte[] data = ReadResource("logo.png");
                if (data != null)
                {
                    // The stream stays open for the image's lifetime, as Image.FromStream needs.
                    return Image.FromStream(new MemoryStream(data));
                }
            }
            catch
            {
            }
            return null;
        }

        private static byte[] ReadResource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // .NET Framework's class library lacks the attribute; the compiler only needs its name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
