// The device file that the device stand-ins share: stubs/devices.txt copied beside the program, or
// the file named by PELNOVIA_DEVICES_FILE. One device a line, "<kind> <fields> <name>", fields
// separated by one space and the name last; "#" starts a comment line.
using System;
using System.IO;
using System.Linq;

namespace PelnoVia.Devices{
static class DeviceFile{
 /// <summary>Each line of the kind, read again at each call, as its fields and then its name.</summary>
 public static string[][] Lines(string kind,int fields){
  var path=Environment.GetEnvironmentVariable("PELNOVIA_DEVICES_FILE");
  if(string.IsNullOrEmpty(path))path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"devices.txt");
  return File.ReadLines(path).Where(x=>!x.StartsWith("#")).Select(x=>x.Split(new[]{' '},fields+2)).Where(x=>x.Length==fields+2&&x[0]==kind).Select(x=>x.Skip(1).ToArray()).ToArray();}
}
}
