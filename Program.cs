using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelnoVia.Inspector.Native;

namespace PelnoVia.Inspector{
/// <summary>
/// Without arguments opens the main window. With a mode it serves one of the child processes that
/// the window starts through Application.ExecutablePath: each writes its answer as JSON to standard
/// output, and a failure as one HelperConsole error line with exit code 1.
/// </summary>
static class Program{
 [STAThread] static int Main(string[] args){
  if(args.Length==0){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm());return 0;}
  HelperConsole.Initialize();
  try{
   switch(args[0]){
    case "--collect-probe":Console.WriteLine(HardwareCollector.Collect().ToString(Formatting.None));return 0;
    case "--cameras":Console.WriteLine(new JObject{["devices"]=CameraHelper.Devices()}.ToString(Formatting.None));return 0;
    case "--camera":return CameraHelper.Preview(int.Parse(args[1]),(nint)long.Parse(args[2]));
    case "--audio":using(var test=new AudioTest())test.Run(int.Parse(args[1]),args[2]=="1",int.Parse(args[3]),(stage,detail)=>Console.WriteLine(new JObject{["stage"]=stage,["detail"]=detail}.ToString(Formatting.None))).GetAwaiter().GetResult();return 0;
    case "--bluetooth-probe":Console.WriteLine(PelnoViaBluetooth.Scan().ToString(Formatting.None));return 0;
    default:throw new ArgumentException("检测模式无效");
   }
  }catch(Exception e){HelperConsole.WriteError(args[0],e);return 1;}
 }
}
}
