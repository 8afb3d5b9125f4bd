using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TorneDex
{
    /// <summary>
    /// Setup installs AllaLia.exe with only WebView2Loader.dll and allalia.ico beside it, so the
    /// WebView2 assemblies, the icon and the logo are resources inside the exe.
    /// </summary>
    internal static class EmbeddedResources
    {
        private static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        public static void Initialize()
        {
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
