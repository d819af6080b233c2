/*
 * Finds an assembly's file on disk and reads text embedded as manifest resources. GetFolder builds
 * on GetFullPath, and the two loaders differ only in reading synchronously or asynchronously.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Platform.Extensions
{
    public static class AssemblyExtensions
    {
        public static String GetFullPath(this Assembly assembly)
        {
            // CodeBase is a URI, so its path is unescaped, for example %20 back to a space, before
            // being normalized.
            return (Path.GetFullPath(Uri.UnescapeDataString(new Uri(assembly.CodeBase).AbsolutePath)));
        }

        public static String GetFolder(this Assembly assembly)
        {
            return (Path.GetDirectoryName(assembly.GetFullPath()));
        }

        public static String LoadTextFileResource(this Assembly assembly, params String[] path)
        {
            // The resource name is the assembly's simple name, then the path parts joined by dots:
            // parts "Templates", "a.txt" give "<name>.Templates.a.txt". A missing resource yields
            // a null stream, which the StreamReader constructor rejects.
            using (var stream = assembly.GetManifestResourceStream(string.Format("{0}.", assembly.GetName().Name) + string.Join(".", path)))
            {
                using (var reader = new StreamReader(stream))
                {
                    return (reader.ReadToEnd());
                }
            }
        }

        public static async Task<String> LoadTextFileResourceAsync(this Assembly assembly, params String[] path)
        {
            using (var stream = assembly.GetManifestResourceStream(string.Format("{0}.", assembly.GetName().Name) + string.Join(".", path)))
            {
                using (var reader = new StreamReader(stream))
                {
                    return (await reader.ReadToEndAsync());
                }
            }
        }
    }
}
