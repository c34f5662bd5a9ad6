// Stand-in for the engine's Addressables package over folders of assets: a key names a file
// below a content folder, without its extension. A text file loads as a TextAsset, a sound file
// as a blank placeholder clip. Loads complete on the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly string[] SoundExtensions = { ".wav", ".mp3", ".ogg" };

        /// <summary>The content folders searched, in order; a loaded catalog adds its folder.</summary>
        public static readonly List<string> Roots = new List<string>();

        /// <summary>Loads a content catalog: the catalog file's folder (or the folder itself) becomes a content folder.</summary>
        public static AsyncOperationHandle<bool> LoadContentCatalogAsync(string catalogPath, bool autoReleaseHandle = true)
        {
            // No catalog file is parsed and autoReleaseHandle is ignored; the Addressables package
            // reads the catalog and returns its resource locator, not a bool.
            var folder = Directory.Exists(catalogPath) ? catalogPath : Path.GetDirectoryName(catalogPath);
            var found = folder != null && Directory.Exists(folder);
            if (found && !Roots.Contains(folder)) Roots.Add(folder);
            return AsyncOperationHandle<bool>.Completing(found, found ? null : new InvalidOperationException("Unable to load content catalog at " + catalogPath));
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var name = key.ToString();
            // The type argument is ignored here, so every file matching the key is returned; the
            // Addressables package filters the locations by type when one is given.
            IList<IResourceLocation> found = Roots
                .Select(root => Path.Combine(root, name))
                .SelectMany(path => Directory.Exists(Path.GetDirectoryName(path))
                    ? Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + ".*")
                    : new string[0])
                .Select(file => (IResourceLocation)new ResourceLocation(name, file))
                .ToList();
            return AsyncOperationHandle<IList<IResourceLocation>>.Completing(found, null);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(IResourceLocation location) => AsyncOperationHandle<T>.Completing(Load<T>(location), null);

        private static T Load<T>(IResourceLocation location)
        {
            var file = location.InternalId;
            Object asset;
            if (typeof(T) == typeof(AudioClip) || SoundExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                asset = new AudioClip { name = location.PrimaryKey };
            else
                asset = new TextAsset(File.ReadAllText(file)) { name = location.PrimaryKey };
            // A type mismatch yields default with a Succeeded status, whereas the Addressables
            // package fails the operation.
            return asset is T typed ? typed : default;
        }

        /// <summary>
        /// Releasing does nothing in this stub; the Addressables package decrements the reference
        /// count and unloads the asset once no references remain.
        /// </summary>
        public static void Release<T>(T obj)
        {
        }

        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
        }
    }

    internal class ResourceLocation : IResourceLocation
    {
        public ResourceLocation(string primaryKey, string internalId)
        {
            PrimaryKey = primaryKey;
            InternalId = internalId;
        }

        public string PrimaryKey { get; }
        public string InternalId { get; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
        string InternalId { get; }
    }
}

namespace UnityEngine.ResourceManagement.Exceptions
{
    public class OperationException : Exception
    {
        public OperationException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    /// <summary>A load that completes on the next frame; awaitable, and a coroutine can yield it.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        private readonly Operation operation;

        private AsyncOperationHandle(Operation operation)
        {
            this.operation = operation;
        }

        private class Operation
        {
            public readonly TaskCompletionSource<TObject> source = new TaskCompletionSource<TObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            public TObject result;
            public Exception exception;
            public bool done;

            public void Finish()
            {
                done = true;
                source.SetResult(result);
            }
        }

        internal static AsyncOperationHandle<TObject> Completing(TObject result, Exception exception)
        {
            var handle = new AsyncOperationHandle<TObject>(new Operation { result = result, exception = exception });
            EngineLoop.NextFrame(handle.operation.Finish);
            return handle;
        }

        public bool IsDone => operation != null && operation.done;
        public AsyncOperationStatus Status => !IsDone ? AsyncOperationStatus.None : operation.exception == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject Result => operation.result;
        public Exception OperationException => operation?.exception;
        public Task<TObject> Task => operation.source.Task;

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => !IsDone;

        void IEnumerator.Reset()
        {
        }
    }
}
