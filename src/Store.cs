/*
 * Keeps per-job records and agent credentials on disk, encrypted with DPAPI for the current
 * Windows user. Atomic writes them to a temp file and then puts that file in place. Each lookup
 * first runs Recover, which turns any leftover temp file into either a restored record that is not
 * yet acknowledged or a .blocked marker. Find then reports such a marker as an uncertain record
 * with an empty lease.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Raltetix {
public sealed class Store:IJournal{
 public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JalvoMex");
 readonly string folder=Path.Combine(Root,"journal");
 public Store(){Directory.CreateDirectory(folder);Recover();}
 static byte[] Protect(string json){return ProtectedData.Protect(Encoding.UTF8.GetBytes(json),null,DataProtectionScope.CurrentUser);}
 static string Unprotect(byte[] bytes){return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes,null,DataProtectionScope.CurrentUser));}
 public static void Atomic(string file,byte[] bytes){
  Directory.CreateDirectory(Path.GetDirectoryName(file));
  string temp=file+".tmp";
  // Write-through plus Flush(true) puts the bytes on disk before the rename, so the rename
  // publishes only flushed content.
  using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){
   stream.Write(bytes,0,bytes.Length);stream.Flush(true);
  }
  if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
 }
 public static Credentials LoadCredentials(){
  var file=Path.Combine(Root,"access.dat");
  if(!File.Exists(file))return null;
  return Json.Decode<Credentials>(Unprotect(File.ReadAllBytes(file)));
 }
 public static void SaveCredentials(Credentials c){
  Atomic(Path.Combine(Root,"access.dat"),Protect(Json.Encode(c)));}
 public static string NewToken(){
  var bytes=new byte[32];using(var random=RandomNumberGenerator.Create())random.GetBytes(bytes);
  // 32 random bytes become 64 lowercase hex characters.
  return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();
 }
 string PathFor(string id){
  Guid guid;if(!Guid.TryParse(id,out guid))throw new InvalidOperationException("Identificador inválido.");
  // The D format makes differently written GUIDs share one file and lets Recover compare paths.
  return Path.Combine(folder,guid.ToString("D")+".dat");
 }
 public Record Find(string id){
  Recover();var path=PathFor(id);
  if(File.Exists(path))return Json.Decode<Record>(Unprotect(File.ReadAllBytes(path)));
  return File.Exists(path+".blocked")?new Record{id=id,state="uncertain",lease=""}:null;
 }
 public void Save(Record record){Atomic(PathFor(record.id),Protect(Json.Encode(record)));}
 void Recover(){
  foreach(var file in Directory.EnumerateFiles(folder,"*.dat.tmp").ToArray()){
   var target=file.Substring(0,file.Length-4);Record record=null;
   try{
    record=Json.Decode<Record>(Unprotect(File.ReadAllBytes(file)));
    if(record==null||PathFor(record.id)!=target||record.lease==null||record.lease.Length!=64||
       (record.state!="spooled"&&record.state!="uncertain"))record=null;
   }catch{record=null;}
   // A readable temp file is restored with acked cleared, since the ack state it carries may never
   // have reached the final file.
   if(record!=null){record.acked=false;Save(record);continue;}
   // Una lectura parcial no es evidencia de un recibo ya acknowledged. Conservamos
   // el representante conservador si existe; en caso contrario solo registramos
   // que inspeccionamos la interrupción y que el lease no debe usarse de nuevo.
   string blocked=target+".blocked";
   // Deleting the temp file when a marker already exists keeps one marker per job.
   if(File.Exists(blocked))File.Delete(file);else File.Move(file,blocked);
  }
 }
 public IEnumerable<Record> Pending(){
  Recover();
  // Any record still lacking an ack is returned, including uncertain ones.
  return Directory.EnumerateFiles(folder,"*.dat").Select(f=>Json.Decode<Record>(Unprotect(File.ReadAllBytes(f)))).Where(r=>!r.acked).ToArray();
 }
}
}
