using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage
{
   /// <summary>
   /// Extension forms of DataStorageUtils, called on the document.
   /// </summary>
   public static class DataStorageExtensions
   {
      public static DataStorage Create(this Document document, string name) => DataStorageUtils.Create(document, name);

      public static DataStorage DataStorageByName(this Document document, string name) => DataStorageUtils.DataStorageByName(document, name);
   }
}
