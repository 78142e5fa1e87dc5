/*
 * Reports a printer's state as a short word by opening it through the Windows spooler and reading
 * its status flags. A printer that cannot be opened counts as offline. The flags are tested in
 * order, so offline outranks paper_out, which outranks paused, and any other listed flag gives
 * error.
 */
using System;
using System.Runtime.InteropServices;
namespace Raltetix {
public static class Spooler{
 [DllImport("winspool.drv",SetLastError=true,CharSet=CharSet.Unicode)]
 static extern bool OpenPrinter(string name,out IntPtr handle,IntPtr defaults);
 [DllImport("winspool.drv",SetLastError=true)]static extern bool ClosePrinter(IntPtr handle);
 [DllImport("winspool.drv",SetLastError=true)]static extern bool GetPrinter(IntPtr handle,uint level,IntPtr buffer,uint bytes,out uint needed);
 public static string Status(string printer){
  IntPtr handle;
  if(!OpenPrinter(printer,out handle,IntPtr.Zero))return "offline";
  try{
   IntPtr buffer=Marshal.AllocHGlobal(4);
   try{
    uint needed;
    // Level 6 returns a single 4-byte status word.
    if(!GetPrinter(handle,6,buffer,4,out needed))return "unknown";
    uint flags=(uint)Marshal.ReadInt32(buffer);
    if((flags&0x80)!=0)return "offline";if((flags&0x10)!=0)return "paper_out";
    if((flags&0x1)!=0)return "paused";
    if((flags&0x400000)!=0||(flags&0x200000)!=0||(flags&0x100000)!=0||(flags&0x80000)!=0||(flags&0x40)!=0||(flags&0x8)!=0||(flags&0x2)!=0)
      return "error";
    return "ready";
   }finally{Marshal.FreeHGlobal(buffer);}
  }finally{ClosePrinter(handle);}
 }
}
}
