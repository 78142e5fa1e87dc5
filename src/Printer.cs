using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
namespace Raltetix {
/// <summary>
/// Prints a receipt on the named printer with no dialog. Ticket printers print 72 mm of 80 mm paper
/// and 48 mm of 58 mm; a ticket longer than a page goes on over further pages.
/// </summary>
public sealed class Printer:IPrinter{
 readonly string name;
 public Printer(string printer){name=printer;}
 static int Hundredths(float mm){return (int)Math.Round(mm/25.4f*100);}
 public void Print(Receipt r){
  if(!PrinterSettings.InstalledPrinters.Cast<string>().Contains(name))throw new InvalidOperationException("La impresora no está disponible.");
  using(var doc=new PrintDocument())
  using(var regular=new Font(FontFamily.GenericSansSerif,8f))using(var bold=new Font(regular,FontStyle.Bold))
  using(var small=new Font(FontFamily.GenericSansSerif,6.5f))using(var smallBold=new Font(small,FontStyle.Bold))
  using(var heading=new Font(FontFamily.GenericSansSerif,10.5f,FontStyle.Bold)){
   Func<Line,Font> font=l=>l.Heading?heading:l.Small?(l.Bold?smallBold:small):l.Bold?bold:regular;
   doc.PrintController=new StandardPrintController();doc.DocumentName="Ticket "+r.reference;
   doc.PrinterSettings.PrinterName=name;doc.PrinterSettings.Copies=(short)r.copies;
   int margin=Hundredths((r.paper_mm-(r.paper_mm==58?48:72))/2f);
   doc.DefaultPageSettings.PaperSize=new PaperSize("Ticket",Hundredths(r.paper_mm),Hundredths(297));
   doc.DefaultPageSettings.Margins=new Margins(margin,margin,margin,margin);
   // Each block is laid out on the first page: its height, and how to draw it at a top.
   List<KeyValuePair<float,Action<Graphics,float>>> blocks=null;int next=0;
   doc.PrintPage+=(sender,e)=>{
    // Drawn in points, the unit in which Mono's text, measures and shapes agree; margins come in
    // hundredths of an inch.
    var g=e.Graphics;g.PageUnit=GraphicsUnit.Point;var m=e.MarginBounds;
    var box=new RectangleF(m.X*0.72f,m.Y*0.72f,m.Width*0.72f,m.Height*0.72f);
    if(blocks==null){
     blocks=new List<KeyValuePair<float,Action<Graphics,float>>>();
     Func<string,Line,float> measure=(t,l)=>g.MeasureString(t,font(l)).Width;
     Action<IEnumerable<Line>,bool> rows=(lines,centre)=>{
      foreach(var l in TicketLayout.Wrap(lines,box.Width,measure)){
       // Heights are measured as drawn too: under Mono, Font.GetHeight falls short of the drawn text.
       float h=g.MeasureString("Ág",font(l)).Height,x=centre?box.Left+(box.Width-measure(l.Text,l))/2:box.Left,
        right=l.Right==null?0:box.Right-measure(l.Right,l);
       blocks.Add(new KeyValuePair<float,Action<Graphics,float>>(h,(page,y)=>{
        if(l.Rule){page.DrawLine(Pens.Black,box.Left,y+h/2,box.Right,y+h/2);return;}
        page.DrawString(l.Text,font(l),Brushes.Black,x,y);
        if(l.Right!=null)page.DrawString(l.Right,font(l),Brushes.Black,right,y);
       }));
      }
     };
     rows(Ticket.Lines(r),false);
     var q=r.qr;
     if(q!=null&&q.modules!=null){
      // Square modules of at most 1 mm, with quiet modules of white on every side.
      float size=Math.Min(box.Width/(q.modules.Length+2*q.quiet),72/25.4f),side=size*(q.modules.Length+2*q.quiet);
      blocks.Add(new KeyValuePair<float,Action<Graphics,float>>(side,(page,y)=>{
       float left=box.Left+(box.Width-side)/2+size*q.quiet,top=y+size*q.quiet;
       for(int row=0;row<q.modules.Length;row++)for(int col=0;col<q.modules[row].Length;col++)
        if(q.modules[row][col]=='1')page.FillRectangle(Brushes.Black,left+col*size,top+row*size,size,size);
      }));
      if(!string.IsNullOrWhiteSpace(q.text))rows(new[]{new Line(q.text,small:true)},true);
     }
    }
    float at=box.Top;
    for(;next<blocks.Count;next++){
     if(at+blocks[next].Key>box.Bottom&&at>box.Top){e.HasMorePages=true;return;}
     blocks[next].Value(g,at);at+=blocks[next].Key;
    }
   };
   doc.Print();
  }
 }
}
}
