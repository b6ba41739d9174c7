/*
 * Opens embedded manifest resources by a relative path, as a stream or a text reader, from a given
 * assembly or the caller's.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MailClient.Utils.Testing
{
    public static class TestUtils
    {
        public static bool IsUnitTestRunning { get; set; } = false;

        public static Stream GetEmbededResourceAsStream(this Assembly asm, string localPath)
        {
            // The root is the simple name before the first comma, minus ".Core": "App.Core,
            // Version=…" gives "App".
            string baseName = asm.FullName.Substring(0, asm.FullName.IndexOf(',')).Replace(".Core", "");
            // Both kinds of separator become dots, so "data/x.txt" resolves to "App.data.x.txt".
            localPath = localPath.Replace('/', '.').Replace('\\', '.');
            string fullResourceName = baseName + "." + localPath;
            return asm.GetManifestResourceStream(fullResourceName);
        }

        /// <summary>
        /// NoInlining keeps this frame real so GetCallingAssembly names the caller's assembly, not
        /// this one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Stream GetEmbededResourceAsStream(string localPath)
            => GetEmbededResourceAsStream(Assembly.GetCallingAssembly(), localPath);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TextReader GetEmbededResourceAsReader(this Assembly asm, string localPath)
            => new StreamReader(GetEmbededResourceAsStream(asm, localPath));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TextReader GetEmbededResourceAsReader(string localPath)
            => GetEmbededResourceAsReader(Assembly.GetCallingAssembly(), localPath);
    }
}
