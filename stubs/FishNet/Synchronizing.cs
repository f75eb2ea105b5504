// Stand-in for FishNet's synchronized fields (FishNet.Object.Synchronizing): values that raise their change callbacks.
using System;
using System.Collections;
using System.Collections.Generic;

namespace FishNet.Object.Synchronizing
{
    public enum SyncDictionaryOperation : byte { Add, Clear, Remove, Set, Complete }

    /// <summary>
    /// Empty here, so the send rate, channel and permissions that FishNet's settings carry are
    /// ignored.
    /// </summary>
    public struct SyncTypeSettings { }

    [Serializable] public abstract class SyncBase
    {
        internal static bool AsServer => InstanceFinder.IsServerStarted || !InstanceFinder.IsClientStarted;
        internal static bool AlsoClient => InstanceFinder.IsHostStarted;
    }

    [Serializable] public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        public event OnChanged OnChange;
        private T _value;
        public SyncVar() { }
        public SyncVar(T initialValue, SyncTypeSettings settings = default) { _value = initialValue; }
        public T Value
        {
            get => _value;
            set
            {
                var prev = _value;
                if (EqualityComparer<T>.Default.Equals(prev, value)) return;
                _value = value;
                bool asServer = AsServer;
                OnChange?.Invoke(prev, value, asServer);
                if (asServer && AlsoClient) OnChange?.Invoke(prev, value, false);
            }
        }
        public override string ToString() => _value?.ToString();
    }

    public class SyncDictionary<TKey, TValue> : SyncBase, IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        public delegate void SyncDictionaryChanged(SyncDictionaryOperation op, TKey key, TValue value, bool asServer);
        public event SyncDictionaryChanged OnChange;
        public Dictionary<TKey, TValue> Collection { get; } = new Dictionary<TKey, TValue>();

        private void Raise(SyncDictionaryOperation op, TKey key, TValue value)
        {
            bool asServer = AsServer;
            OnChange?.Invoke(op, key, value, asServer);
            if (asServer && AlsoClient) OnChange?.Invoke(op, key, value, false);
        }

        public TValue this[TKey key]
        {
            get => Collection[key];
            set { bool had = Collection.ContainsKey(key); Collection[key] = value; Raise(had ? SyncDictionaryOperation.Set : SyncDictionaryOperation.Add, key, value); }
        }
        public void Add(TKey key, TValue value) { Collection.Add(key, value); Raise(SyncDictionaryOperation.Add, key, value); }
        public bool Remove(TKey key)
        {
            if (!Collection.TryGetValue(key, out var value)) return false;
            Collection.Remove(key); Raise(SyncDictionaryOperation.Remove, key, value); return true;
        }
        public void Clear() { Collection.Clear(); Raise(SyncDictionaryOperation.Clear, default, default); }
        public bool ContainsKey(TKey key) => Collection.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => Collection.TryGetValue(key, out value);
        public int Count => Collection.Count;
        public ICollection<TKey> Keys => Collection.Keys;
        public ICollection<TValue> Values => Collection.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Collection.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Collection.Values;
        public bool IsReadOnly => false;
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)Collection).Contains(item);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)Collection).CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => Collection.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
