/*
 * Checks the HTTP client against the scripted server of the base class. Answer sets the status and
 * body returned for each path, and Requests records each call as path, authorization header and
 * body.
 */
using System;
using System.Threading.Tasks;
using Xunit;
namespace Raltetix.Tests {
public class BackendTests:Local{
 [Fact]public async Task StartSendsTheBearerTokenAndTheLease(){
  Answer=(path,body)=>Tuple.Create(200,"{\"ok\":true,\"authorized\":true}");
  var job=Job();
  using(var backend=new Backend("secreto"))Assert.True(await backend.Start(job));
  Assert.Equal("/api/print-agent/jobs/"+job.id+"/start",Requests[0][0]);
  Assert.Equal("Bearer secreto",Requests[0][1]);Assert.Contains(job.lease,Requests[0][2]);
 }
 [Fact]public async Task ErrorsKeepTheServersTextAndStatusAndBigAnswersAreRefused(){
  using(var backend=new Backend("secreto")){
   Answer=(path,body)=>Tuple.Create(409,"{\"error\":\"Lease vencido.\"}");
   var e=await Assert.ThrowsAsync<ApiError>(()=>backend.Post<Answer>("/poll",new{}));
   Assert.Equal("Lease vencido.",e.Message);Assert.Equal(409,e.Status);
   // A body that is not JSON error text falls back to a generic message but keeps the status.
   Answer=(path,body)=>Tuple.Create(502,"<html>Bad gateway</html>");
   e=await Assert.ThrowsAsync<ApiError>(()=>backend.Post<Answer>("/poll",new{}));
   Assert.Equal("No se pudo conectar al Centro de Control.",e.Message);Assert.Equal(502,e.Status);
   // One character over 524288 must be refused as too large before any parsing.
   Answer=(path,body)=>Tuple.Create(200,new string(' ',524289));
   Assert.Equal("Respuesta demasiado grande.",(await Assert.ThrowsAsync<InvalidOperationException>(()=>backend.Post<Answer>("/poll",new{}))).Message);
  }
 }
}
}
