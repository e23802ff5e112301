/*
 * Gathers raw hardware facts through WMI queries into one JObject, fills in battery capacities
 * from a powercfg battery report when WMI gives none that are usable, and hands the result to
 * ReportNormalizer.Normalize. Every query goes through Read, which catches its own errors and logs
 * them as warnings, so a missing class or namespace leaves an empty array instead of aborting the
 * collection. The normalized report also gets the unnormalized graphics rows, plus a warning when
 * no graphics name was recognized.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
namespace PelnoVia.Inspector{
internal static class HardwareCollector{
 /// <summary>
 /// Selects only the listed properties, optionally filtered, with an 8 s timeout; each row becomes
 /// an object whose missing values are JSON null. On any exception the rows read so far are kept
 /// and a warning is added, but only while fewer than 30 warnings are recorded.
 /// </summary>
 static JArray Read(string name,string[] properties,JArray warnings,string scope="root\\cimv2",string filter=null){var result=new JArray();try{using(var searcher=new ManagementObjectSearcher(scope,"SELECT "+string.Join(",",properties)+" FROM "+name+(filter==null?"":" WHERE "+filter))){searcher.Options.Timeout=TimeSpan.FromSeconds(8);searcher.Options.ReturnImmediately=false;using(var collection=searcher.Get())foreach(ManagementObject item in collection)using(item){var value=new JObject();foreach(var property in properties){var raw=item[property];value[property]=raw==null?JValue.CreateNull():JToken.FromObject(raw);}result.Add(value);}}}catch(Exception ex){if(warnings.Count<30)warnings.Add(name+": "+ex.Message);}return result;}
 /// <summary>
 /// SystemSKUNumber is read in its own query, so if that query fails the "system" rows are still
 /// kept. Graphics joins video controllers with Display-class PnP entities in one array.
 /// </summary>
 public static JObject Collect(){var warnings=new JArray();var raw=new JObject();raw["system"]=Read("Win32_ComputerSystem",new[]{"Manufacturer","Model","SystemFamily"},warnings);raw["systemSku"]=Read("Win32_ComputerSystem",new[]{"SystemSKUNumber"},warnings);raw["product"]=Read("Win32_ComputerSystemProduct",new[]{"Name","Version","IdentifyingNumber"},warnings);raw["bios"]=Read("Win32_BIOS",new[]{"SerialNumber"},warnings);raw["processors"]=Read("Win32_Processor",new[]{"Name","NumberOfCores","NumberOfLogicalProcessors"},warnings);raw["memory"]=Read("Win32_PhysicalMemory",new[]{"Capacity","Speed","SMBIOSMemoryType"},warnings);raw["disks"]=Read("Win32_DiskDrive",new[]{"Model","Size","InterfaceType","PNPDeviceID","MediaType"},warnings);var controllers=Read("Win32_VideoController",new[]{"Name","PNPDeviceID","Status","DriverVersion","ConfigManagerErrorCode"},warnings);var entities=Read("Win32_PnPEntity",new[]{"Name","PNPDeviceID","Status","ConfigManagerErrorCode"},warnings,filter:"PNPClass = 'Display'");raw["graphics"]=new JArray(controllers.Concat(entities));
 // The WMI battery classes are joined on InstanceName; a battery with no matching capacity or
 // cycle row gets null in that field.
 var batteries=Read("BatteryStaticData",new[]{"InstanceName","DesignedCapacity"},warnings,"root\\wmi");var full=Read("BatteryFullChargedCapacity",new[]{"InstanceName","FullChargedCapacity"},warnings,"root\\wmi");var cycles=Read("BatteryCycleCount",new[]{"InstanceName","CycleCount"},warnings,"root\\wmi");var matched=new JArray();foreach(var b in batteries)matched.Add(new JObject{["design"]=b["DesignedCapacity"],["full"]=full.FirstOrDefault(x=>(string)x["InstanceName"]==(string)b["InstanceName"])?["FullChargedCapacity"],["cycles"]=cycles.FirstOrDefault(x=>(string)x["InstanceName"]==(string)b["InstanceName"])?["CycleCount"]});
 // The report is used when there are no batteries or any battery lacks a positive design or full
 // capacity. Both output streams are drained so powercfg cannot block on a full pipe, and it gets
 // 20 s. Only the first Batteries element is read, elements are matched by local name, and values
 // stay strings. The WMI result is replaced only if at least one Battery was found. The temp file,
 // unique per call, is deleted whatever the outcome.
 if(matched.Count==0||matched.Any(x=>ReportNormalizer.Positive(x["design"])==null||ReportNormalizer.Positive(x["full"])==null)){var xml=Path.Combine(Path.GetTempPath(),"MacBookBattery-"+Guid.NewGuid().ToString("N")+".xml");try{var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"powercfg.exe"),"/batteryreport /xml /output \""+xml+"\""){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};using(var process=Process.Start(start)){process.OutputDataReceived+=(s,e)=>{};process.ErrorDataReceived+=(s,e)=>{};process.BeginOutputReadLine();process.BeginErrorReadLine();if(!process.WaitForExit(20000)){process.Kill();process.WaitForExit();throw new TimeoutException("电池报告超时");}if(process.ExitCode==0&&File.Exists(xml)){var settings=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null};using(var reader=System.Xml.XmlReader.Create(xml,settings)){while(reader.Read())if(reader.NodeType==System.Xml.XmlNodeType.Element&&reader.LocalName=="Batteries"){using(var sub=reader.ReadSubtree()){var element=System.Xml.Linq.XElement.Load(sub);var fallback=new JArray();foreach(var battery in element.Elements().Where(x=>x.Name.LocalName=="Battery"))fallback.Add(new JObject{["design"]=battery.Elements().FirstOrDefault(x=>x.Name.LocalName=="DesignCapacity")?.Value,["full"]=battery.Elements().FirstOrDefault(x=>x.Name.LocalName=="FullChargeCapacity"||x.Name.LocalName=="FullChargedCapacity")?.Value,["cycles"]=battery.Elements().FirstOrDefault(x=>x.Name.LocalName=="CycleCount")?.Value});if(fallback.Count>0)matched=fallback;break;}}}}}}catch(Exception ex){warnings.Add("Battery report: "+ex.Message);}finally{try{if(File.Exists(xml))File.Delete(xml);}catch{}}}
 raw["batteries"]=matched;
 raw["adapters"]=Read("MSFT_NetAdapter",new[]{"Name","InterfaceDescription","InterfaceOperationalStatus","ReceiveLinkSpeed","TransmitLinkSpeed"},warnings,"root\\StandardCimv2");raw["warnings"]=warnings;var report=ReportNormalizer.Normalize(raw,null);report["graphicsDevices"]=raw["graphics"].DeepClone();if(report["report"]?["graphics"]?.Type==JTokenType.Null)((JArray)report["warnings"]).Add("系统未提供可识别的显卡名称；请核对显卡驱动。未将通用显示适配器作为实际显卡型号。");return report;}}
}
