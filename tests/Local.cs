using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]
namespace Raltetix.Tests {
/// <summary>
/// Base of every test class: before any test runs, the data folder moves to a temporary one and the
/// back end's origin to a listener on 127.0.0.1 that answers with Answer and logs each request.
/// </summary>
public abstract class Local{
 public static Func<string,string,Tuple<int,string>> Answer;
 public static readonly List<string[]> Requests=new List<string[]>();
 static Local(){
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString())).FullName);
  var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();int port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
  var listener=new HttpListener();listener.Prefixes.Add("http://127.0.0.1:"+port+"/");listener.Start();
  Environment.SetEnvironmentVariable("RALTETIX_ORIGIN","http://127.0.0.1:"+port);
  new Thread(()=>{while(true){
   var c=listener.GetContext();string body=new StreamReader(c.Request.InputStream).ReadToEnd();
   lock(Requests)Requests.Add(new[]{c.Request.Url.AbsolutePath,c.Request.Headers["Authorization"],body});
   var a=Answer(c.Request.Url.AbsolutePath,body);var bytes=Encoding.UTF8.GetBytes(a.Item2);
   c.Response.StatusCode=a.Item1;c.Response.OutputStream.Write(bytes,0,bytes.Length);c.Response.Close();
  }}){IsBackground=true}.Start();
 }
 protected Local(){lock(Requests)Requests.Clear();}
 public static Job Job(){
  return new Job{id=Guid.NewGuid().ToString(),lease=new string('a',64),hash=new string('b',64),receipt=new Receipt{
   schema=1,paper_mm=80,copies=1,reference="A-1",state="PAGADO",currency="USD",customer="Ana",delivery="Retiro en tienda",
   total_units=300000000,items=new[]{new Item{name="Café",quantity=2,line_units=200000000},new Item{name="Pan",quantity=1,line_units=100000000}}}};
 }
 /// <summary>Waits up to 30 s for a PDF written whole to ~/PDF since a time, and returns its text.</summary>
 public static string NewPdf(DateTime since){
  var folder=new DirectoryInfo(Path.Combine(Environment.GetEnvironmentVariable("HOME"),"PDF"));
  for(int i=0;i<300;i++,Thread.Sleep(100)){
   var f=folder.Exists?folder.GetFiles("*.pdf").FirstOrDefault(x=>x.LastWriteTimeUtc>=since):null;
   var text=f==null?"":Encoding.ASCII.GetString(File.ReadAllBytes(f.FullName));
   if(text.TrimEnd().EndsWith("%%EOF"))return text;
  }
  return null;
 }
}
}
