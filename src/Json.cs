/*
 * Serializes with JavaScriptSerializer, capping JSON at 524288 characters and limiting decoded
 * nesting to 40 levels.
 */
using System.Web.Script.Serialization;
namespace Raltetix {
public static class Json {
 public static string Encode(object value){
  var serializer=new JavaScriptSerializer{MaxJsonLength=524288};return serializer.Serialize(value);}
 public static T Decode<T>(string value){
  var serializer=new JavaScriptSerializer{MaxJsonLength=524288,RecursionLimit=40};return serializer.Deserialize<T>(value);}
}
}
