/*
 * Tests the journal and the coordinator, with the test class itself acting as backend and printer.
 * Start answers with the authorize flag, Ack stores a copy of each record, and Print counts calls.
 * Together they check that a job prints at most once, that every outcome is acknowledged with a
 * state, and how leftover temporary files in the journal folder are recovered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace Raltetix.Tests {
public class JournalTests:Local,IBackend,IPrinter{
 readonly Store store;readonly List<Record> acks=new List<Record>();
 // In the body, so that the base class moves the data folder first.
 public JournalTests(){store=new Store();}
 int printed;bool authorize=true;
 Task<bool> IBackend.Start(Job j){return Task.FromResult(authorize);}
 /// <summary>
 /// A copy is kept so that later changes to the record do not alter what was acknowledged.
 /// </summary>
 Task IBackend.Ack(Record r){acks.Add(new Record{id=r.id,lease=r.lease,state=r.state});return Task.FromResult(0);}
 void IPrinter.Print(Receipt r){printed++;}
 static string Folder{get{return Path.Combine(Store.Root,"journal");}}
 [Fact]public void FirstStartCredentialsAreSavedAndLoadedBack(){
  var token=Store.NewToken();Assert.Matches("^[0-9a-f]{64}$",token);Assert.NotEqual(token,Store.NewToken());
  Store.SaveCredentials(new Credentials{token=token,printer="PDF"});
  var c=Store.LoadCredentials();Assert.Equal(token,c.token);Assert.Equal("PDF",c.printer);
 }
 [Fact]public async Task NewJobIsPrintedOnceAndAcknowledgedAsSpooled(){
  var job=Job();await new Coordinator(store,this,this).Process(job);
  Assert.Equal(1,printed);Assert.Equal("spooled",acks.Single().state);
  Assert.True(store.Find(job.id).acked);Assert.DoesNotContain(store.Pending(),r=>r.id==job.id);
 }
 [Fact]public async Task RefusedJobIsNotPrintedAndAcknowledgedAsUncertain(){
  authorize=false;var job=Job();
  var e=await Assert.ThrowsAsync<InvalidOperationException>(()=>new Coordinator(store,this,this).Process(job));
  Assert.Equal("El Centro de Control no autorizó el ticket.",e.Message);
  Assert.Equal(0,printed);Assert.Equal("uncertain",acks.Single().state);
 }
 [Fact]public async Task KnownJobWithANewLeaseIsOnlyConfirmed(){
  var job=Job();var coordinator=new Coordinator(store,this,this);await coordinator.Process(job);
  // The same id with a fresh lease is already in the journal, so it is only acknowledged as
  // uncertain and never printed again.
  job.lease=new string('c',64);await coordinator.Process(job);
  Assert.Equal(1,printed);Assert.Equal(job.lease,acks.Last().lease);Assert.Equal("uncertain",acks.Last().state);
 }
 [Fact]public async Task LeftoverTmpIsPromotedOrBlockedAndABlockedJobNeverPrints(){
  var good=Job();store.Save(new Record{id=good.id,lease=good.lease,hash=good.hash,state="spooled",acked=true});
  // Renaming the saved file to .tmp leaves a write without its final rename; a readable tmp is
  // promoted back.
  var file=Path.Combine(Folder,good.id+".dat");File.Move(file,file+".tmp");
  Assert.Equal("spooled",store.Pending().Single(r=>r.id==good.id).state);
  // An unreadable tmp is moved aside as .blocked and its record comes back without a lease;
  // processing it must only acknowledge it as uncertain.
  var bad=Job();File.WriteAllText(Path.Combine(Folder,bad.id+".dat.tmp"),"partial");
  Assert.Equal("",store.Find(bad.id).lease);Assert.True(File.Exists(Path.Combine(Folder,bad.id+".dat.blocked")));
  await new Coordinator(store,this,this).Process(bad);
  Assert.Equal(0,printed);Assert.Equal("uncertain",acks.Single().state);
 }
}
}
