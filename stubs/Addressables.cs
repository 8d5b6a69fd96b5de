// Stand-in for Unity's Addressables package, which can't be had here. Only the members RunCard calls,
// plus Register, with which the host puts an asset under a key in place of the game's catalogs.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, object> assets = new Dictionary<object, object>();

        public static void Register(object key, Object asset) { assets[key] = asset; }
        public static void Clear() { assets.Clear(); }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            if (!assets.TryGetValue(key, out var asset) || !(asset is T found))
                throw new InvalidOperationException("No " + typeof(T).Name + " is registered under the key " + key);
            return new AsyncOperationHandle<T>(found);
        }
    }

    public class AssetReference
    {
        private readonly string guid;
        public AssetReference(string guid) { this.guid = guid; }
        public virtual object RuntimeKey { get { return guid ?? ""; } }
        public bool RuntimeKeyIsValid() { return Guid.TryParse(guid, out _); }
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;
        internal AsyncOperationHandle(TObject result) { this.result = result; }
        public TObject Result { get { return result; } }
        public TObject WaitForCompletion() { return result; }
    }
}
