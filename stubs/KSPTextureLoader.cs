// Stand-in for KSPTextureLoader, another mod: only the member that Real Worlds finds by name and patches.
using System;
using System.Runtime.CompilerServices;

namespace KSPTextureLoader.Format
{
    public static class DDSLoader
    {
        /// <summary>Whether a texture is loaded through an asset bundle: the compressed ones, its DDS files, are. Patched, so not inlined.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldLoadViaBundle(string path) { return path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase); }
    }
}
