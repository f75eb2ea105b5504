// Stand-in for Unity's Localization package (UnityEngine.Localization): locales, string tables and a database that asks its table provider.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        public LocaleIdentifier(string code) { Code = code ?? ""; }
        public string Code { get; }
        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public bool Equals(LocaleIdentifier other) => string.Equals(Code ?? "", other.Code ?? "", StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Code ?? "");
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);
        public override string ToString() => Code ?? "";
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get => name; set => name = value; }
        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));
        public static Locale CreateLocale(LocaleIdentifier identifier) { var locale = CreateInstance<Locale>(); locale.Identifier = identifier; locale.LocaleName = identifier.Code; return locale; }
        public override string ToString() => Identifier.Code;
    }

    public class LocalizedString
    {
        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference) { TableReference = tableReference; TableEntryReference = entryReference; }
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(TableReference.TableCollectionName) || TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;
        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference);
        public override string ToString() => TableReference + "/" + TableEntryReference;
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
        Locale GetLocale(LocaleIdentifier id);
        void AddLocale(Locale locale);
    }

    public class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
        public Locale GetLocale(LocaleIdentifier id) => Locales.Find(l => l && l.Identifier == id);
        public void AddLocale(Locale locale) { if (!Locales.Contains(locale)) Locales.Add(locale); }
    }

    public class LocalizationSettings : ScriptableObject
    {
        public static ILocalesProvider AvailableLocales { get; set; } = new LocalesProvider();
        /// <summary>
        /// The stub starts with an "en" locale already registered and selected; in the package the
        /// selected locale is chosen by its startup selectors during initialization.
        /// </summary>
        static Locale selected = English();
        static Locale English() { var locale = Locale.CreateLocale("en"); AvailableLocales.AddLocale(locale); return locale; }
        public static event Action<Locale> SelectedLocaleChanged;
        public static LocalizedStringDatabase StringDatabase { get; set; } = new LocalizedStringDatabase();
        public static Locale SelectedLocale
        {
            get => selected;
            set { if (ReferenceEquals(selected, value)) return; selected = value; SelectedLocaleChanged?.Invoke(value); }
        }
    }

    public class LocalizedStringDatabase
    {
        public ITableProvider TableProvider { get; set; }
        /// <summary>
        /// The package loads tables through Addressables; here the fallback reads a Resources asset
        /// named after the collection and the locale code, so collection "Menu" with locale "en"
        /// loads "Menu_en".
        /// </summary>
        public AsyncOperationHandle<StringTable> GetTableAsync(TableReference tableReference, Locale locale = null)
        {
            string table = tableReference.TableCollectionName; locale ??= LocalizationSettings.SelectedLocale;
            var handle = TableProvider == null || table == null ? default : TableProvider.ProvideTableAsync<StringTable>(table, locale);
            // A provider that cannot give the table hands back an invalid handle, and the table the project ships is loaded instead.
            return handle.IsValid() || table == null || !locale ? handle : AddressableAssets.Addressables.ResourceManager.CreateCompletedOperation(Resources.Load<StringTable>(table + "_" + locale.Identifier.Code), null);
        }
        public StringTable GetTable(TableReference tableReference, Locale locale = null) => GetTableAsync(tableReference, locale).Result;
        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null)
        {
            StringTable table = GetTable(tableReference, locale);
            StringTableEntry entry = table ? table.GetEntryFromReference(tableEntryReference) : null;
            return entry != null ? entry.GetLocalizedString() : "No translation found for '" + tableEntryReference + "' in " + tableReference;
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    public interface ITableProvider
    {
        AsyncOperationHandle<TTable> ProvideTableAsync<TTable>(string tableCollectionName, Locale locale) where TTable : LocalizationTable;
    }

    public struct TableReference
    {
        public string TableCollectionName { get; private set; }
        /// <summary>
        /// Only name references exist in this stub; the package's TableReference can also refer to
        /// a table collection by Guid.
        /// </summary>
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
        public override string ToString() => TableCollectionName ?? "";
    }

    public struct TableEntryReference
    {
        public enum Type { Empty, Name, Id }
        public Type ReferenceType { get; private set; }
        public string Key { get; private set; }
        public long KeyId { get; private set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key, ReferenceType = key == null ? Type.Empty : Type.Name };
        public static implicit operator TableEntryReference(long id) => new TableEntryReference { KeyId = id, ReferenceType = Type.Id };
        public override string ToString() => ReferenceType == Type.Id ? KeyId.ToString() : Key ?? "";
    }

    public class SharedTableData : ScriptableObject
    {
        public class SharedTableEntry
        {
            public long Id { get; internal set; }
            public string Key { get; internal set; }
        }
        readonly Dictionary<string, SharedTableEntry> byKey = new Dictionary<string, SharedTableEntry>();
        readonly Dictionary<long, SharedTableEntry> byId = new Dictionary<long, SharedTableEntry>();
        public string TableCollectionName { get; set; }
        public List<SharedTableEntry> Entries { get; } = new List<SharedTableEntry>();
        public SharedTableEntry AddKey(string key)
        {
            if (key == null || byKey.ContainsKey(key)) return null;
            // Ids here are the entry count plus one, stepped past any id already in use, so keys
            // added to an empty table get 1, 2, 3; the package draws ids from its key generator
            // instead.
            var entry = new SharedTableEntry { Id = Entries.Count + 1, Key = key };
            while (byId.ContainsKey(entry.Id)) entry.Id++;
            Entries.Add(entry); byKey[key] = entry; byId[entry.Id] = entry; return entry;
        }
        public bool Contains(string key) => key != null && byKey.ContainsKey(key);
        public SharedTableEntry GetEntry(string key) => key != null && byKey.TryGetValue(key, out var entry) ? entry : null;
        public SharedTableEntry GetEntry(long id) => byId.TryGetValue(id, out var entry) ? entry : null;
        public long GetId(string key) => GetEntry(key)?.Id ?? 0;
        public string GetKey(long id) => GetEntry(id)?.Key;
    }

    public abstract class LocalizationTable : ScriptableObject
    {
        public LocaleIdentifier LocaleIdentifier { get; set; }
        public SharedTableData SharedData { get; set; }
        public string TableCollectionName => SharedData ? SharedData.TableCollectionName : null;
    }

    public class StringTableEntry
    {
        internal StringTableEntry(StringTable table, long id) { Table = table; KeyId = id; }
        public StringTable Table { get; }
        public long KeyId { get; }
        public string Key => Table.SharedData ? Table.SharedData.GetKey(KeyId) : null;
        public string Value { get; set; }
        /// <summary>
        /// Returns Value as stored; the package's entry can apply Smart Format and arguments before
        /// returning the text.
        /// </summary>
        public string GetLocalizedString() => Value;
    }

    public class StringTable : LocalizationTable
    {
        readonly Dictionary<long, StringTableEntry> entries = new Dictionary<long, StringTableEntry>();
        public StringTableEntry AddEntry(string key, string localized)
        {
            if (!SharedData) SharedData = CreateInstance<SharedTableData>();
            return AddEntry((SharedData.GetEntry(key) ?? SharedData.AddKey(key)).Id, localized);
        }
        public StringTableEntry AddEntry(long keyId, string localized)
        {
            if (!entries.TryGetValue(keyId, out var entry)) entries[keyId] = entry = new StringTableEntry(this, keyId);
            entry.Value = localized; return entry;
        }
        public StringTableEntry GetEntry(string key) { long id = SharedData ? SharedData.GetId(key) : 0; return id == 0 ? null : GetEntry(id); }
        public StringTableEntry GetEntry(long keyId) => entries.TryGetValue(keyId, out var entry) ? entry : null;
        public StringTableEntry GetEntryFromReference(TableEntryReference reference) => reference.ReferenceType == TableEntryReference.Type.Id ? GetEntry(reference.KeyId) : reference.ReferenceType == TableEntryReference.Type.Name ? GetEntry(reference.Key) : null;
    }
}
