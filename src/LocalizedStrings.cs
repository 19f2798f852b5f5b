/*
 * Static lookups that pass this class's type to StringManager, so each numbered id resolves
 * against this kit's strings, given together with default English text.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit{
   internal abstract class LocalizedStrings: StringManager{
      public static string Get (int id,string s){
         return StringManager.Get (typeof(LocalizedStrings),id,s);
      }
      public static string Get (StringList langs,int id,string s){
         return StringManager.Get (langs,typeof(LocalizedStrings),id,s);
      }
      public static string GetSL (int id,string s){
         return StringManager.GetSL (typeof(LocalizedStrings),id,s);
      }
      protected LocalizedStrings (){
      }
   }
}
