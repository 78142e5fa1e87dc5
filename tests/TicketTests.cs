/*
 * Tests the ticket rules: validation that refuses each kind of faulty job with its own message,
 * money formatting with Venezuelan separators, the text lines of a shop receipt versus a shipped
 * one, and wrapping of lines to a print width.
 */
using System;
using System.Linq;
using Xunit;
namespace Raltetix.Tests {
public class TicketTests:Local{
 /// <summary>
 /// Changes a fresh valid job by one fault and expects Validate to refuse it with exactly that
 /// message.
 /// </summary>
 static void Refused(Action<Job> change,string message){
  var j=Job();change(j);Assert.Equal(message,Assert.Throws<InvalidOperationException>(()=>Ticket.Validate(j)).Message);}
 [Fact]public void ValidateAcceptsAGoodJobAndRefusesEachFault(){
  Ticket.Validate(Job());
  Refused(j=>j.id="no-guid","Trabajo de impresión no válido.");
  Refused(j=>j.receipt.currency="EUR","Formato o importe del ticket no válido.");
  Refused(j=>j.receipt.due_units=1,"El estado de cobro no coincide con el saldo.");
  Refused(j=>j.receipt.adjustment_units=1,"El detalle no suma el total del pedido.");
  Refused(j=>j.receipt.customer="Ana\nBea","El ticket contiene texto no válido.");
 }
 [Fact]public void LinesShowMoneyInVenezuelanFiguresAndTheShippingBranch(){
  // Amounts are in units of 10^8, so 123456789012 is 1234.56789012, shown rounded as 1.234,57 with
  // dot thousands and comma decimals.
  Assert.Equal("USD 1.234,57",Ticket.Money(123456789012,"USD"));
  Assert.Equal("Bs -0,50",Ticket.Money(-50000000,"VES"));
  var r=Job().receipt;var shop=Ticket.Lines(r).Select(l=>l.Text).ToList();
  Assert.Contains("Cliente: Ana",shop);Assert.Contains("POR COBRAR: USD 0,00",shop);
  // Setting a delivery switches the receipt to the shipping layout, with recipient, branch and
  // order balance.
  r.delivery="Zoom Valencia";var shipped=Ticket.Lines(r).Select(l=>l.Text).ToList();
  Assert.Contains("Destinatario: Ana",shipped);Assert.Contains("Zoom Valencia",shipped);
  Assert.Contains("POR COBRAR PEDIDO: USD 0,00",shipped);Assert.Contains(shipped,t=>t.EndsWith("Envío nacional"));
 }
 [Fact]public void WrapKeepsRowsWithinTheWidth(){
  // Width is measured as one per character, so a width of 14 fits "uno dos tres" (12) but not with
  // " cuatro" added.
  Func<string,Line,float> measure=(t,l)=>t.Length;
  // A TOTAL whose right part fits keeps it on the same row; when "USD 10,00" does not fit beside
  // it, the amount moves to its own row with no right part.
  var rows=TicketLayout.Wrap(new[]{new Line("uno dos tres cuatro"),new Line("TOTAL",right:"9"),new Line("TOTAL",right:"USD 10,00")},14,measure);
  Assert.Equal(new[]{"uno dos tres","cuatro","TOTAL","TOTAL","USD 10,00"},rows.Select(l=>l.Text));
  Assert.Equal("9",rows[2].Right);Assert.Null(rows[4].Right);
  // A word too wide is broken by text elements: the surrogate pair stays whole.
  Assert.Equal(new[]{"abc","\U0001F600"},TicketLayout.Wrap(new[]{new Line("abc\U0001F600")},4,measure).Select(l=>l.Text));
  // A width of half a unit cannot hold even one character, so wrapping fails.
  Assert.Equal("El ancho de impresión es insuficiente.",Assert.Throws<InvalidOperationException>(()=>TicketLayout.Wrap(new[]{new Line("abc")},0.5f,measure)).Message);
 }
}
}
