namespace HttpCommander
{
   /// <summary>A details (metadata) field: its name and its type (string, int, float, boolean, date).</summary>
   public class MetaDataField
   {
      public string Name;
      public string Type;

      public MetaDataField(string name) : this(name, "string")
      {
      }

      public MetaDataField(string name, string type)
      {
         Name = name;
         Type = type;
      }
   }
}
