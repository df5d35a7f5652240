/*
 * Resolves assemblies the runtime cannot find by serving them from the executing assembly's own
 * manifest resources. A module initializer hooks AppDomain.AssemblyResolve, and each request is
 * first matched by name and culture against assemblies already loaded in the domain. After that it
 * is looked up by a lowercased, culture-prefixed key in a map of resource names, with an optional
 * symbol resource loaded alongside. Resources whose names end in ".zip" are inflated into memory
 * first. Names that fail are remembered so later requests return null at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Keys are the full names passed to ResolveAssembly; only a key's presence matters, and
        /// the stored value is always true.
        /// </summary>
        static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
      
        /// <summary>
        /// Maps a lowercased short name, prefixed by the culture name and a dot for satellite
        /// assemblies, to a manifest resource name.
        /// </summary>
        readonly static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same key scheme as assemblyNames, but maps to resources holding symbol data.
        /// </summary>
        readonly static Dictionary<string, string> symbolNames = new Dictionary<string, string>();       

        static AssemblyLoader()
        {
            assemblyNames.Add("commandline", "costura.commandline.dll.zip");
        }

        /// <summary>
        /// The module initializer runs before other code in this module, so the handler is attached
        /// before any embedded assembly is first needed.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Attach()
        {
            var currentDomain = AppDomain.CurrentDomain;
            
            currentDomain.AssemblyResolve += (s,e) => ResolveAssembly(e.Name);
                
        }

        /// <summary>
        /// A null culture becomes the empty string, so it compares equal to a neutral culture.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null) return "";
            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                // Version and public key are ignored, so a request for any version of
                // "CommandLine" with neutral culture matches whichever CommandLine is already
                // loaded.
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                destination.Write(buffer, 0, read);
        }

        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            
            // A name such as "costura.commandline.dll.zip" is inflated and copied whole into a
            // rewound MemoryStream, which gives callers a Length; the using blocks dispose the
            // resource and deflate streams, but the returned copy stays open.
            if (fullname.EndsWith(".zip"))
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            // Any other name returns the raw resource stream, or null if no resource has that
            // name.
            return executingAssembly.GetManifestResourceStream(fullname);
        
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // A missing key yields null, which callers treat as "not embedded".
            if (resourceNames.TryGetValue(name, out resourceName))
                return LoadStream(resourceName);            
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // Relies on the stream reporting its Length, which both branches of LoadStream
            // provide.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // For example, a "CommandLine" request with culture "fr-FR" gives the key
            // "fr-FR.commandline", and a neutral request gives "commandline".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
                assemblyName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
           
                assemblyData = ReadStream(stream);
            }

            // Symbols are optional: when a symbol resource exists, it is loaded together with the
            // image.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

    
        public static Assembly ResolveAssembly(string assemblyName)
        {
            // This check comes first, so a name that failed once skips both the domain scan and
            // the resource lookup.
            if (nullCache.ContainsKey(assemblyName))
            {
                return null;
            }

            var name = new AssemblyName(assemblyName);

            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            existingAssembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (existingAssembly == null)
            {
                // Cache the null, so we don't keep pounding the file system.
                nullCache.Add(assemblyName, true);

                // For a retargetable name, a normal load is tried as a last resort and its result
                // is returned, even though the name now stays in nullCache.
                if (name.Flags == AssemblyNameFlags.Retargetable)
                {
                    existingAssembly = Assembly.Load(name);
                }
            }
    
            return existingAssembly;
        }
    }
}
