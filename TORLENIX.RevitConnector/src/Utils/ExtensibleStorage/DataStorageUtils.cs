/*
 * Creates named DataStorage elements and finds them again by name, optionally only among those
 * carrying an entity of a given schema.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage
{
   public static class DataStorageUtils
   {
      public static DataStorage Create(Document doc, string name)
      {
         // Like any document change, this needs an open transaction.
         var ds = DataStorage.Create(doc);
         ds.Name = name;
         return ds;
      }

      public static DataStorage DataStorageByName(Document document, Guid schemaGuid, string name)
      {
         var filter = new ExtensibleStorageFilter(schemaGuid);
         // Exact, case-sensitive name match; among duplicates the first collected element wins,
         // and null comes back when none matches.
         var elem = new FilteredElementCollector(document)
             .OfClass(typeof(DataStorage))
             .WherePasses(filter)
             .Where(e => name.Equals(e.Name))
             .FirstOrDefault();

         return elem as DataStorage;
      }

      public static DataStorage DataStorageByName(Document document, string name)
      {
         // Unlike the overload above, any DataStorage with this name matches, whatever schema it
         // holds.
         var result =
             new FilteredElementCollector(document)
                 .OfClass(typeof(DataStorage))
                 .Where(e => name.Equals(e.Name)).FirstOrDefault() as DataStorage;
         return result;
      }
   }
}
