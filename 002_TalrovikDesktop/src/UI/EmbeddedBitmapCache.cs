/*
 * Process-wide cache of bitmaps decoded from embedded assets, keyed by URI. GetOrAdd returns the
 * stored Lazy and ExecutionAndPublication runs Load at most once, so each URI is decoded once even
 * under concurrent calls. Missing or undecodable assets are cached as null and never retried.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Talrovik.Desktop.UI
{
    internal static class EmbeddedBitmapCache
    {
        private static readonly ConcurrentDictionary<Uri, Lazy<Bitmap?>> Cache = new();

        public static Bitmap? Get(Uri uri)
        {
            ArgumentNullException.ThrowIfNull(uri);
            return Cache.GetOrAdd(
                    uri,
                    static key => new Lazy<Bitmap?>(() => Load(key), LazyThreadSafetyMode.ExecutionAndPublication))
                .Value;
        }

        private static Bitmap? Load(Uri uri)
        {
            if (!AssetLoader.Exists(uri))
                return null;

            try
            {
                using Stream stream = AssetLoader.Open(uri);
                return new Bitmap(stream);
            }
            catch (Exception ex) when (ex
                                           is IOException
                                           or ArgumentException
                                           or InvalidOperationException)
            {
                return null;
            }
        }
    }
}
