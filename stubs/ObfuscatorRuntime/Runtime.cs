// Stand-in for the obfuscator's runtime (hidden strings, metadata-token lookups, module initializers) that the
// obfuscated parts call. It decodes nothing: a hidden string comes back as its id's decimal text, and a token is
// resolved with reflection in the assembly that asks, where it names a type there.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Bootstrap
{
    public static class AppInitializer
    {
        private static bool initialized;

        public static bool IsInitialized { get { return initialized; } }

        /// <summary>Module bootstrap: nothing to unpack here, so it only records that it ran.</summary>
        public static void Initialize() { initialized = true; }

        public static void kLjw4iIsCLsZtxc4lksN0j() { Initialize(); }
    }
}

namespace Startup
{
    public static class ModuleInitializer
    {
        /// <summary>Per-call runtime hook; runs the module bootstrap once.</summary>
        public static void PrepareRuntime()
        {
            if (!Bootstrap.AppInitializer.IsInitialized) Bootstrap.AppInitializer.Initialize();
        }
    }
}

namespace StringResources
{
    public static class Resolver
    {
        /// <summary>A hidden string is not decoded: it is returned as its id's decimal text.</summary>
        public static string GetString(int id) { return id.ToString(CultureInfo.InvariantCulture); }

        public static string BVbCN2uCM(int id) { return GetString(id); }

        /// <summary>The runtime's hash (16 bytes).</summary>
        public static byte[] ComputeHash(byte[] data)
        {
            using (var md5 = MD5.Create()) return md5.ComputeHash(data);
        }
    }
}

namespace CryptoHelpers
{
    public static class ByteArrayOps
    {
        public static string GetString(int id) { return StringResources.Resolver.GetString(id); }
    }
}

namespace Tokens
{
    public static class MetadataResolver
    {
        /// <summary>Resolves a TypeDef/TypeRef token in the calling assembly; throws when it names no type there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RuntimeTypeHandle GetTypeHandle(int metadataToken)
        {
            return Assembly.GetCallingAssembly().ManifestModule.ResolveType(metadataToken).TypeHandle;
        }
    }
}

public static class StringDecoder
{
    public static string GetString(int id) { return StringResources.Resolver.GetString(id); }
}
