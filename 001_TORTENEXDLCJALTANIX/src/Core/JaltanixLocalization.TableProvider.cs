using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace TORTENEX.DLC.JALTANIX.Core{
sealed partial class JaltanixLocalization{
 /// <summary>
 /// Builds the "JALTANIX.Runtime" string table once per locale code from every registered entry,
 /// Russian for "ru*" codes and English otherwise, all sharing one SharedTableData. Any other
 /// table goes to the previous provider, or to the default loading when there was none.
 /// </summary>
 public AsyncOperationHandle<TTable> ProvideTableAsync<TTable>(string tableCollectionName,Locale locale)where TTable:LocalizationTable{
  if(tableCollectionName!=Table||!typeof(TTable).IsAssignableFrom(typeof(StringTable))||!locale)return previous!=null?previous.ProvideTableAsync<TTable>(tableCollectionName,locale):default;
  string code=locale.Identifier.Code??"";
  if(!tables.TryGetValue(code,out StringTable table)){
   if(!shared){shared=ScriptableObject.CreateInstance<SharedTableData>();shared.TableCollectionName=Table;}
   table=ScriptableObject.CreateInstance<StringTable>();table.name=Table+"_"+code;table.SharedData=shared;table.LocaleIdentifier=locale.Identifier;
   foreach(KeyValuePair<string,Entry> entry in entries)table.AddEntry(entry.Key,Russian(code)?entry.Value.Ru:entry.Value.En);
   tables.Add(code,table);
  }
  return Addressables.ResourceManager.CreateCompletedOperation(table as TTable,null);
 }
}}
