/*
 * Turns a validated print job into ticket lines and drives one job from authorization to
 * acknowledgement. Validate rejects malformed ids, amounts and states, and text that is too long
 * or holds control characters. Lines builds styled lines from the receipt, and TicketLayout.Wrap
 * fits them to a paper width with a measure the caller supplies. Coordinator saves a journal
 * record before the backend start, prints, then acknowledges, so a job already journaled is only
 * re-acknowledged, never printed again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace Raltetix {
/// <summary>
/// Amounts in the *_units fields are fixed-point, with 100000000 units per currency unit, as Money
/// shows.
/// </summary>
public sealed class Item{public string name;public int quantity;public long line_units;}
public sealed class Qr{public string text;public string[] modules;public int quiet;}
public sealed class Receipt{
 public Qr qr;
 public int schema,paper_mm,copies;public bool test;
 public string reference,state,currency,method,customer,phone,email,document,delivery,address,notes,footer,contact,destination,agency,agency_address;
 public long created_at,total_units,due_units,adjustment_units;public Item[] items;}
public sealed class Job{public string id,lease,hash;public Receipt receipt;}
public sealed class Record{public string id,lease,hash,state;public bool acked;}
public sealed class Line{
 public string Text;public string Right;
 public bool Bold,Small,Rule,Heading;
 public Line(string text,bool bold=false,bool small=false,bool rule=false,bool heading=false,string right=null){
  Text=text??""; Bold=bold; Small=small; Rule=rule; Heading=heading; Right=right;}
 public Line WithText(string text){return new Line(text,Bold,Small,Rule,Heading,Right);}
}
public static class TicketLayout{
 /// <summary>
 /// A line with a right-hand value stays whole only if both sides fit with an 8-unit gap, and
 /// otherwise the label and value wrap as separate lines. Words are packed greedily, and a word
 /// wider than the line is cut between text elements so combined characters stay whole. Example
 /// with 10 per character and width 50: "abc de fghijk" gives "abc", "de", "fghij", "k".
 /// </summary>
 public static List<Line> Wrap(IEnumerable<Line> paragraphs,float width,Func<string,Line,float> measure){
  if(width<=0) throw new ArgumentOutOfRangeException("width");
  var output=new List<Line>();
  foreach(var p in paragraphs){
   if(!string.IsNullOrEmpty(p.Right)){
    if(measure(p.Text,p)+measure(p.Right,p)+8f<=width){output.Add(p);continue;}
    var head=p.WithText(p.Text);head.Right=null;
    var tail=p.WithText(p.Right);tail.Right=null;
    output.AddRange(Wrap(new[]{head,tail},width,measure));continue;
   }
   if(p.Rule){output.Add(p.WithText(""));continue;}
   var words=Regex.Split(p.Text.Trim(),@"\s+").Where(w=>w.Length>0);
   var current="";
   foreach(var word in words){
    var candidate=current.Length==0?word:current+" "+word;
    if(measure(candidate,p)<=width){current=candidate;continue;}
    if(current.Length>0){output.Add(p.WithText(current));current="";}
    if(measure(word,p)<=width){current=word;continue;}
    var enumerator=StringInfo.GetTextElementEnumerator(word);
    while(enumerator.MoveNext()){
     var element=enumerator.GetTextElement();
     // A single text element wider than the line cannot be placed at all, so wrapping fails rather
     // than overflowing.
     if(measure(element,p)>width)throw new InvalidOperationException("El ancho de impresión es insuficiente.");
     if(current.Length>0&&measure(current+element,p)>width){output.Add(p.WithText(current));current="";}
     current+=element;
    }
   }
   output.Add(p.WithText(current));
  }
  return output;
 }
}
public static class Ticket{
 static void Bound(string text,int limit){
  if(text!=null&&(text.Length>limit||text.Any(char.IsControl)))throw new InvalidOperationException("El ticket contiene texto no válido.");}
 public static void Validate(Job j){
  // Ids must parse as GUIDs, and lease and hash must each be exactly 64 lowercase hex characters.
  Guid id;if(j==null||!Guid.TryParse(j.id,out id)||!Hex(j.lease,64)||!Hex(j.hash,64))throw new InvalidOperationException("Trabajo de impresión no válido.");
  var r=j.receipt;
  if(r==null||r.schema!=1||(r.paper_mm!=58&&r.paper_mm!=80)||r.copies<1||r.copies>3||
     (r.currency!="USD"&&r.currency!="VES"&&r.currency!="USDT")||
     r.total_units<=0||r.total_units>9000000000000000L||r.due_units<0||r.due_units>r.total_units)
   throw new InvalidOperationException("Formato o importe del ticket no válido.");
  // Test tickets skip this check; otherwise PAGADO needs nothing due and PENDIENTE POR COBRAR
  // needs a positive balance.
  if(!r.test&&!(r.state=="PAGADO"&&r.due_units==0)&&!(r.state=="PENDIENTE POR COBRAR"&&r.due_units>0))
   throw new InvalidOperationException("El estado de cobro no coincide con el saldo.");
  if(r.items==null||r.items.Length<1||r.items.Length>100)throw new InvalidOperationException("Productos no válidos.");
  foreach(var item in r.items){
   if(item==null||item.quantity<1||item.quantity>1000||item.line_units<0||item.line_units>9000000000000000L)
    throw new InvalidOperationException("Producto no válido.");
   Bound(item.name,240);
  }
  // Example: items of 100000000 and 50000000 units with an adjustment of -20000000 must total
  // 130000000.
  if(r.items.Sum(i=>i.line_units)+r.adjustment_units!=r.total_units)throw new InvalidOperationException("El detalle no suma el total del pedido.");
  Bound(r.reference,60);Bound(r.state,60);Bound(r.method,80);Bound(r.customer,160);
  Bound(r.phone,40);Bound(r.email,180);Bound(r.document,30);Bound(r.delivery,240);
  Bound(r.address,800);Bound(r.notes,1600);Bound(r.footer,160);Bound(r.contact,120);
  Bound(r.destination,200);Bound(r.agency,240);Bound(r.agency_address,800);
 }
 static bool Hex(string s,int len){return s!=null&&s.Length==len&&s.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'));}
 /// <summary>
 /// Example: 150000000 units in VES print as "Bs" and then 1.5 with two decimals in es-VE format;
 /// other currency codes print as they are.
 /// </summary>
 public static string Money(long units,string currency){
  return (currency=="VES"?"Bs":currency)+" "+((decimal)units/100000000m)
   .ToString("N2",CultureInfo.GetCultureInfo("es-VE"));}
 public static List<Line> Lines(Receipt r){
  var lines=new List<Line>();
  Action<string,string> add=(label,value)=>{
   if(!string.IsNullOrWhiteSpace(value))lines.Add(new Line(label+value));};
  // Shipping mode is chosen when the delivery text names any listed carrier, in any case, and it
  // changes the labels and which address fields print.
  bool shipping=Regex.IsMatch(r.delivery??"","mrw|zoom|tealca|domesa|nacional",RegexOptions.IgnoreCase);
  // The PAGADO state goes on the heading's right side; any other state gets its own bold line
  // below.
  lines.Add(new Line(r.test?"PRUEBA DE IMPRESIÓN":"PEDIDO "+r.reference,true,false,false,true,
   r.state=="PAGADO"?r.state:null));
  if(r.state!="PAGADO")lines.Add(new Line(r.state,true));
  // Converts the millisecond timestamp to a fixed UTC-4 offset, with no daylight rules.
  var created=DateTimeOffset.FromUnixTimeMilliseconds(r.created_at).ToOffset(TimeSpan.FromHours(-4))
   .ToString("dd/MM/yyyy HH:mm");
  lines.Add(new Line(created+" · "+(shipping?"Envío nacional":r.delivery),false,true));
  if(shipping&&!string.IsNullOrWhiteSpace(r.delivery))lines.Add(new Line(r.delivery,true));
  lines.Add(new Line((shipping?"Destinatario: ":"Cliente: ")+r.customer,true));
  add("Cédula / RIF: ",r.document);add("Tel.: ",r.phone);
  if(!string.IsNullOrWhiteSpace(r.email))lines.Add(new Line("Correo: "+r.email,false,true));
  if(shipping&&!string.IsNullOrWhiteSpace(r.agency)){add("Destino: ",r.destination);add("Agencia: ",r.agency);add("Dirección: ",r.agency_address);}
  else add(shipping?"Destino: ":"Dirección: ",r.address);
  lines.Add(new Line("",rule:true));
  foreach(var item in r.items){
   lines.Add(new Line(item.quantity+" × "+item.name));
   lines.Add(new Line(Money(item.line_units,r.currency),true));
  }
  if(r.adjustment_units!=0){
   lines.Add(new Line("Envío, descuentos y ajustes"));
   lines.Add(new Line(Money(r.adjustment_units,r.currency)));
  }
  lines.Add(new Line("",rule:true));
  lines.Add(new Line("TOTAL",true,false,false,true,Money(r.total_units,r.currency)));
  add("Forma de pago: ",r.method);
  lines.Add(new Line((shipping?"POR COBRAR PEDIDO: ":"POR COBRAR: ")+Money(r.due_units,r.currency),true));
  lines.Add(new Line("",rule:true));
  if(!string.IsNullOrWhiteSpace(r.footer))lines.Add(new Line(r.footer,false,true));
  if(!string.IsNullOrWhiteSpace(r.contact))lines.Add(new Line(r.contact,false,true));
  if(r.test)lines.Add(new Line("PRUEBA · NO ES UN PEDIDO",true));
  return lines;
 }
}
public interface IJournal{Record Find(string id);void Save(Record record);}
public interface IBackend{Task<bool> Start(Job j);Task Ack(Record r);}
public interface IPrinter{void Print(Receipt receipt);}
public sealed class Coordinator{
 readonly IJournal journal;readonly IBackend backend;readonly IPrinter printer;
 public Coordinator(IJournal j,IBackend b,IPrinter p){journal=j;backend=b;printer=p;}
 public async Task Process(Job job){
  Ticket.Validate(job);
  var record=journal.Find(job.id);
  // A record that exists means a print may already have happened, so this branch only
  // acknowledges. A different lease, including the empty one the store gives for blocked entries,
  // is first replaced by an uncertain record under the new lease.
  if(record!=null){
    if(record.lease!=job.lease){record=new Record{id=job.id,lease=job.lease,
      hash=job.hash,state="uncertain"};journal.Save(record);}
    if(!record.acked)await Confirm(record);
    return;
  }
  // Saved as uncertain before Start, so a crash after printing leaves a record and a rerun will
  // not print again.
  record=new Record{id=job.id,lease=job.lease,hash=job.hash,state="uncertain"};
  journal.Save(record);
  try{
    if(!await backend.Start(job))throw new InvalidOperationException("El Centro de Control no autorizó el ticket.");
    printer.Print(job.receipt);
    record.state="spooled";journal.Save(record);
  }catch{
    record.state="uncertain";journal.Save(record);
    try{await Confirm(record);}catch{}
    throw;
  }
  await Confirm(record);
 }
 /// <summary>
 /// acked is set and saved only after Ack returns, so a failed ack leaves the record among the
 /// pending ones.
 /// </summary>
 public async Task Confirm(Record record){
  await backend.Ack(record);record.acked=true;journal.Save(record);
 }
}
}
