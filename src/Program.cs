/*
 * Runs the print agent. On first start it creates and saves credentials, then it polls the control
 * centre in an endless loop. Each pass first confirms the journal records still unacknowledged and
 * then prints the job offered.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Raltetix {
public static class Program{
 public static void Main(string[] args){
  var c=Store.LoadCredentials();
  if(c==null){
   // On first run only, the queue name comes from the first argument; with no argument it stays
   // null.
   c=new Credentials{token=Store.NewToken(),printer=args.Length>0?args[0]:null};Store.SaveCredentials(c);
   Console.WriteLine("Vincule este agente en el Centro de Control con el token: "+c.token);
  }
  var store=new Store();
  using(var backend=new Backend(c.token)){
   var coordinator=new Coordinator(store,backend,new Printer(c.printer));
   while(true){
    bool printed=false;
    try{printed=Pass(store,backend,coordinator,c.printer).GetAwaiter().GetResult();}
    catch(ApiError e){Console.WriteLine(e.Message+" ("+e.Status+")");}
    catch(Exception e){Console.WriteLine(e.Message);}
    // After a print the loop polls again at once; otherwise, and after any error, it waits five
    // seconds.
    if(!printed)Thread.Sleep(5000);
   }
  }
 }
 /// <summary>
 /// One poll: confirms what the journal holds unacknowledged, then processes the job offered, if
 /// any. True when a job was printed.
 /// </summary>
 public static async Task<bool> Pass(Store store,Backend backend,Coordinator coordinator,string printer){
  foreach(var record in store.Pending())await coordinator.Confirm(record);
  // Each poll reports the spooler status of the configured queue.
  var poll=await backend.Post<Poll>("/poll",new{version=Backend.Version,printer=printer,status=Spooler.Status(printer)});
  if(!string.IsNullOrEmpty(poll.warning))Console.WriteLine(poll.warning);
  if(!poll.ok||!poll.enabled||poll.job==null)return false;
  await coordinator.Process(poll.job);Console.WriteLine("Impreso: "+poll.job.id);
  return true;
 }
}
}
