/*
 * Exercises the printer, the spooler status and a full poll pass against a real CUPS queue. NewPdf
 * finds the output by returning the text of a PDF produced after a given time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
namespace Raltetix.Tests {
/// <summary>Runs against the CUPS queue PDF that stubs/setup makes; each ticket lands in ~/PDF.</summary>
public class PrintTests:Local{
 /// <summary>
 /// Runs a CUPS command line tool on the PDF queue and waits for it, so the queue state has changed
 /// before the next check.
 /// </summary>
 static void Cups(string command){using(var p=Process.Start(command,"PDF"))p.WaitForExit();}
 [Fact]public void ReceiptComesOutOfTheQueueWithAPageForEachCopy(){
  var r=Job().receipt;r.copies=2;r.paper_mm=58;
  r.qr=new Qr{text="https://example.com/A-1",quiet=4,modules=new[]{"101","010","101"}};
  var since=DateTime.UtcNow;new Printer("PDF").Print(r);
  // The count is of page objects, and the lookahead skips /Pages; two copies must give two pages.
  Assert.Equal(2,Regex.Matches(NewPdf(since),@"/Type\s*/Page(?!s)").Count);
  Assert.Equal("La impresora no está disponible.",Assert.Throws<InvalidOperationException>(()=>new Printer("NoHay").Print(r)).Message);
 }
 [Fact]public void StatusReadsTheQueue(){
  Assert.Equal("ready",Spooler.Status("PDF"));
  try{Cups("cupsdisable");Assert.Equal("paused",Spooler.Status("PDF"));}finally{Cups("cupsenable");}
  Assert.Equal("offline",Spooler.Status("NoHay"));
 }
 [Fact]public async Task OnePassPrintsTheJobOfferedAndAcknowledgesIt(){
  var job=Job();
  // One handler answers both kinds of request: the poll offers the job, and every other path,
  // start and ack, authorizes.
  Answer=(path,body)=>Tuple.Create(200,path.EndsWith("/poll")?Json.Encode(new Poll{ok=true,enabled=true,job=job}):"{\"ok\":true,\"authorized\":true}");
  var since=DateTime.UtcNow;var store=new Store();
  var pending=Job();store.Save(new Record{id=pending.id,lease=pending.lease,hash=pending.hash,state="spooled"});
  using(var backend=new Backend("secreto"))
   Assert.True(await Program.Pass(store,backend,new Coordinator(store,backend,new Printer("PDF")),"PDF"));
  // The journal's unacknowledged records are confirmed before the poll.
  var paths=Requests.Select(q=>q[0].Substring(16)).ToList();
  // The ack of the pending record must come before the poll, and afterwards nothing is left
  // pending.
  Assert.InRange(paths.IndexOf("/jobs/"+pending.id+"/ack"),0,paths.IndexOf("/poll"));Assert.Empty(store.Pending());
  Assert.Equal(new[]{"/poll","/jobs/"+job.id+"/start","/jobs/"+job.id+"/ack"},paths.Skip(paths.Count-3));
  Assert.Contains("\"status\":\"ready\"",Requests[paths.IndexOf("/poll")][2]);Assert.Contains("spooled",Requests.Last()[2]);
  Assert.NotNull(NewPdf(since));
 }
}
}
