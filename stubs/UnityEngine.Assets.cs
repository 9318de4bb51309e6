// Stand-in for Unity's Addressables and Localization packages: assets load at once from a table
// the host or a test fills; the selected locale is a plain setting.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject _result;
        public AsyncOperationHandle(TObject result) { _result = result; }
        public TObject WaitForCompletion() => _result;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation { }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // Assets by address.
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        private sealed class Location : IResourceLocation { }

        /// <summary>
        /// Only string keys are looked up here, and any other key misses and gives default;
        /// Addressables also accepts other key types, such as an IResourceLocation.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject>(Assets.TryGetValue(key as string ?? "", out Object o) && o is TObject t ? t : default);

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            IList<IResourceLocation> found = new List<IResourceLocation>();
            if (Assets.TryGetValue(key as string ?? "", out Object o) && (type == null || type.IsInstanceOfType(o))) found.Add(new Location());
            return new AsyncOperationHandle<IList<IResourceLocation>>(found);
        }
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
    }

    public class Locale : Object
    {
        public LocaleIdentifier Identifier { get; set; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizationSettings : Object
    {
        public static Locale SelectedLocale { get; set; }
    }
}
