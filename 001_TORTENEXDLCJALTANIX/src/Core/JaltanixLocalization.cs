/*
 * Supplies runtime Russian and English strings through Unity Localization. On the first Name call
 * it installs itself as the string database's table provider and keeps the earlier provider in a
 * field. Name registers each key once with both texts and adds it to every table already held in
 * tables. Text derives a stable key from the text pair. Resolve falls back to the authored text
 * matching the selected locale whenever a lookup throws, returns empty, echoes the key or reports
 * no translation, warning once per key. JaltanixLocalizedLabel binds a TMP text to a delegate and
 * refreshes it on enable and on locale changes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
namespace TORTENEX.DLC.JALTANIX.Core{
sealed partial class JaltanixLocalization:ITableProvider{
 const string Table="JALTANIX.Runtime";
 sealed class Entry{internal string Ru,En;internal LocalizedString Value;}
 static readonly Dictionary<string,Entry> entries=new Dictionary<string,Entry>();
 static readonly Dictionary<string,StringTable> tables=new Dictionary<string,StringTable>();
 static readonly HashSet<string> missing=new HashSet<string>();static readonly Dictionary<string,string> textKeys=new Dictionary<string,string>();
 static SharedTableData shared;
 /// <summary>
 /// A locale counts as Russian when its code starts with "ru" in any case, for example "ru-RU".
 /// </summary>
 static JaltanixLocalization provider;ITableProvider previous;static bool Russian(string code)=>code.StartsWith("ru",StringComparison.OrdinalIgnoreCase);
 internal static LocalizedString Name(string key,string ru,string en){
  if(provider==null){provider=new JaltanixLocalization{previous=LocalizationSettings.StringDatabase.TableProvider};LocalizationSettings.StringDatabase.TableProvider=provider;}
  if(!entries.TryGetValue(key,out Entry entry)){
   entry=new Entry{Ru=ru,En=en,Value=new LocalizedString(Table,key)};entries.Add(key,entry);
   // A key that is already registered keeps its first texts; later calls with different ru/en
   // values do not update it.
   foreach(KeyValuePair<string,StringTable> table in tables)table.Value.AddEntry(key,Russian(table.Key)?ru:en);
  }
  return entry.Value;
 }
 internal static string BaitName(BaitInfo bait)=>bait?bait.NameLocalized.GetLocalizedString():"";
 /// <summary>
 /// The key is a 64-bit FNV-1a hash of ru, a NUL and en, written as 16 hex digits and cached per
 /// pair. The NUL keeps ("ab","c") and ("a","bc") apart.
 /// </summary>
 internal static string Text(string ru,string en){string raw=ru+"\0"+en;if(!textKeys.TryGetValue(raw,out string key)){ulong h=14695981039346656037;foreach(char c in raw){h^=c;h*=1099511628211;}key="text."+h.ToString("x16");textKeys.Add(raw,key);}return Resolve(key,ru,en);}
 internal static string Resolve(string key,string ru,string en){
  LocalizedString value=Name(key,ru,en);
  try{string localized=value.GetLocalizedString();if(!string.IsNullOrEmpty(localized)&&localized!=key&&!localized.StartsWith("No translation found",StringComparison.OrdinalIgnoreCase))return localized;}catch(Exception){}
  if(missing.Add(key))Debug.LogWarning("[JALTANIX localization] Missing/unavailable entry: "+key+"; using authored fallback");
  Locale locale=LocalizationSettings.SelectedLocale;return locale!=null&&Russian(locale.Identifier.Code)?ru:en;
 }
}
sealed class JaltanixLocalizedLabel:MonoBehaviour{
 TMP_Text target;Func<string> resolve;bool refreshPending;
 /// <summary>
 /// An existing label component on the same object is reused, so binding again replaces the
 /// delegate.
 /// </summary>
 internal static JaltanixLocalizedLabel Bind(TMP_Text text,Func<string> value){JaltanixLocalizedLabel label=text.GetComponent<JaltanixLocalizedLabel>()??text.gameObject.AddComponent<JaltanixLocalizedLabel>();label.target=text;label.resolve=value;label.Refresh();return label;}
 void OnEnable(){LocalizationSettings.SelectedLocaleChanged+=Changed;Refresh();}
 void OnDisable(){LocalizationSettings.SelectedLocaleChanged-=Changed;}
 /// <summary>
 /// Refreshes at once and again in the next LateUpdate.
 /// </summary>
 void Changed(Locale locale){Refresh();refreshPending=true;}
 void LateUpdate(){if(refreshPending){refreshPending=false;Refresh();}}
 internal void Refresh(){
  // Switches to the TMP default font and its material only when both exist. A null result from the
  // delegate becomes an empty string.
  if(!target||resolve==null)return;TMP_FontAsset font=TMP_Settings.defaultFontAsset;if(font&&font.material){target.font=font;target.fontSharedMaterial=font.material;}
  target.text=resolve()??"";target.ForceMeshUpdate(false,true);
 }
}}
