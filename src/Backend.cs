/*
 * Sends JSON POST requests to the print-agent API under Origin and decodes the JSON replies into
 * the requested type. Start asks the server to authorize a job's lease and hash, and it succeeds
 * only when the reply has both ok and authorized set. Ack reports a record's final state.
 * Non-success status codes come back as ApiError carrying the HTTP status.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Raltetix {
public sealed class Credentials{public string token,printer;}
public sealed class Poll{public bool ok,enabled;public Job job;public string warning;}
public sealed class Answer{public bool ok,authorized;public string error;}
public sealed class ApiError:Exception{
 public int Status;public ApiError(string message,int status):base(message){Status=status;}
}
public sealed class Backend:IBackend,IDisposable{
 /// <summary>
 /// Read once when the type loads, so changing the environment variable later has no effect until a
 /// restart.
 /// </summary>
 public static readonly string Origin=Environment.GetEnvironmentVariable("RALTETIX_ORIGIN")??"https://api.example";
 public const string Version="1.3.0";
 readonly HttpClient http;readonly string token;
 public Backend(string value){
  token=value;ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false});
  http.Timeout=TimeSpan.FromSeconds(35);
 }
 public async Task<T> Post<T>(string path,object body){
  // One 35-second token covers sending, the headers and the body read, so a slow body still times
  // out.
  using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(35)))
  using(var req=new HttpRequestMessage(HttpMethod.Post,Origin+"/api/print-agent"+path)){
   req.Content=new StringContent(Json.Encode(body),Encoding.UTF8,"application/json");
   if(!string.IsNullOrEmpty(token))req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
   using(var response=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,timeout.Token))
   using(var stream=await response.Content.ReadAsStreamAsync())
   using(var memory=new MemoryStream()){
    var buffer=new byte[8192];int read;
    while((read=await stream.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0){
     // Caps the body at 524288 bytes, and the check runs before each write so the buffer never
     // goes past that size.
     if(memory.Length+read>524288)throw new InvalidOperationException("Respuesta demasiado grande.");
     memory.Write(buffer,0,read);
    }
    string text=Encoding.UTF8.GetString(memory.ToArray());
    if(!response.IsSuccessStatusCode){
     // Error bodies that are not JSON, or that have no error field, fall back to the generic
     // message.
     string message=null;try{message=Json.Decode<Answer>(text).error;}catch{}
     throw new ApiError(message??"No se pudo conectar al Centro de Control.",(int)response.StatusCode);}
    return Json.Decode<T>(text);
   }
  }
 }
 public async Task<bool> Start(Job j){
  var r=await Post<Answer>("/jobs/"+j.id+"/start",new{lease=j.lease,hash=j.hash});
  return r.ok&&r.authorized;}
 public async Task Ack(Record r){
  await Post<Answer>("/jobs/"+r.id+"/ack",new{lease=r.lease,state=r.state});}
 public void Dispose(){http.Dispose();}
}
}
