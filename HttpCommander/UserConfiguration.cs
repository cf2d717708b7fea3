/*
 * Makes a per-object copy of the shared default settings. Under the defaults' read lock, each
 * public property is read from DefaultConfiguation.Instance by reflection and written to the new
 * object, and string lists, dictionaries and metadata field lists are rebuilt so that changes to
 * the copy leave the defaults alone.
 */
namespace HttpCommander
{
   using System.Collections.Generic;
   using System.Reflection;

   public class UserConfiguration : Configuation
   {
      public UserConfiguration()
      {
         DefaultConfiguation.Instance.syncRoot.EnterReadLock();
         try
         {
            foreach (PropertyInfo propInfo in this.GetType().GetProperties())
            {
               object value = propInfo.GetValue(DefaultConfiguation.Instance, null);
               var valueType = value.GetType();
               if (valueType == typeof(List<string>))
               {
                  List<string> newList = new List<string>();
                  foreach (string str in (List<string>) value)
                     newList.Add(str);
                  propInfo.SetValue(this, newList, null);
               }
               else if (valueType == typeof(Dictionary<string, bool>))
               {
                  // The copy always uses a case-insensitive comparer, whatever comparer the source
                  // dictionary had.
                  Dictionary<string, bool> newDict = new Dictionary<string, bool>(System.StringComparer.InvariantCultureIgnoreCase);
                  foreach (string key in ((Dictionary<string, bool>) value).Keys)
                     newDict[key] = ((Dictionary<string, bool>) value)[key];
                  propInfo.SetValue(this, newDict, null);
               }
               else if (valueType == typeof(List<MetaDataField>))
               {
                  List<MetaDataField> newDict = new List<MetaDataField>();
                  foreach (MetaDataField mdf in (List<MetaDataField>) value)
                     newDict.Add(new MetaDataField(mdf.Name, mdf.Type));
                  propInfo.SetValue(this, newDict, null);
               }
               else
                  propInfo.SetValue(this, value, null);
            }
         }
         finally
         {
            // Released in finally, so an exception from a getter or setter cannot leave the lock
            // held.
            DefaultConfiguation.Instance.syncRoot.ExitReadLock();
         }
      }
   }
}
