using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;
namespace PelnoVia.Inspector.Tests{
// The machine file is named by a process-wide variable: the tests that set it run alone.
[CollectionDefinition("MachineFile",DisableParallelization=true)]public class MachineFileCollection{}
[Collection("MachineFile")]
public class CollectionTests{
 static JObject Machine(string bios)=>JObject.Parse(@"{
  'Win32_ComputerSystem':[{'Manufacturer':'Dell Inc.','Model':'Latitude 5420','SystemFamily':'Latitude','SystemSKUNumber':'0A6C'}],
  'Win32_ComputerSystemProduct':[{'Name':'Latitude 5420','Version':'','IdentifyingNumber':'7HQK2L3'}],
  'Win32_BIOS':[{'SerialNumber':'"+bios+@"'}],
  'Win32_Processor':[{'Name':'Intel(R) Core(TM) i7-1185G7 @ 3.00GHz','NumberOfCores':4,'NumberOfLogicalProcessors':8}],
  'Win32_PhysicalMemory':[{'Capacity':17179869184,'Speed':3200},{'Capacity':17179869184,'Speed':3200}],
  'Win32_DiskDrive':[{'Model':'KXG60ZNV1T02 NVMe KIOXIA 1024GB','Size':1024203640320,'InterfaceType':'SCSI','PNPDeviceID':'SCSI\\DISK&VEN_NVME\\4&1','MediaType':'Fixed hard disk media'},
   {'Model':'Kingston DataTraveler 3.0 USB Device','Size':31042805760,'InterfaceType':'USB','PNPDeviceID':'USBSTOR\\DISK&VEN_KINGSTON\\1','MediaType':'Removable Media'}],
  'Win32_VideoController':[{'Name':'Intel(R) Iris(R) Xe Graphics','PNPDeviceID':'PCI\\VEN_8086&DEV_9A49\\3&1','Status':'OK'}],
  'Win32_PnPEntity':[{'Name':'Intel(R) Iris(R) Xe Graphics','PNPClass':'Display'},{'Name':'Integrated Webcam','PNPClass':'Camera'}],
  'BatteryStaticData':[{'InstanceName':'ACPI\\PNP0C0A\\1_0','DesignedCapacity':63000}],
  'BatteryFullChargedCapacity':[{'InstanceName':'ACPI\\PNP0C0A\\1_0','FullChargedCapacity':51030}],
  'BatteryCycleCount':[{'InstanceName':'ACPI\\PNP0C0A\\1_0','CycleCount':143}]}");
 /// <summary>
 /// Two 17179869184-byte modules give 34359738368 bytes, shown as "32 GB"; the 1024203640320-byte
 /// NVMe disk gives "1.02 TB" while the USB stick is left out; 51030 of 63000 design capacity gives
 /// "81%". The file has no MSFT_NetAdapter class, so that query ends up as a warning, not as a
 /// missing field.
 /// </summary>
 [Fact]public void CollectReadsTheMachineAgainOnEachCollect(){
  var file=Path.GetTempFileName();var before=Environment.GetEnvironmentVariable("PELNOVIA_MACHINE_FILE");
  try{
   Environment.SetEnvironmentVariable("PELNOVIA_MACHINE_FILE",file);
   File.WriteAllText(file,Machine("5CD1234ABC").ToString());
   var collected=HardwareCollector.Collect();var report=(JObject)collected["report"];
   Assert.Equal("5CD1234ABC",(string)report["serial"]);Assert.Equal("Latitude 5420",(string)report["model"]);Assert.Equal(4,(int)report["cpu"]);
   Assert.Equal("32 GB",(string)report["memory"]);Assert.Equal("1.02 TB",(string)report["disk"]);Assert.Equal("Intel(R) Iris(R) Xe Graphics",(string)report["graphics"]);
   Assert.Equal("81%",(string)report["batteryHealth"]);Assert.Equal(143,(int)report["cycles"]);
   Assert.Empty(collected["missing"]);Assert.Equal(new[]{"MSFT_NetAdapter: Invalid class"},collected["warnings"].Select(x=>(string)x));
   File.WriteAllText(file,Machine("To be filled by O.E.M.").ToString());
   report=(JObject)HardwareCollector.Collect()["report"];
   Assert.Equal("7HQK2L3",(string)report["serial"]);
  }finally{Environment.SetEnvironmentVariable("PELNOVIA_MACHINE_FILE",before);File.Delete(file);}
 }
 /// <summary>
 /// A fixed date keeps the normalized output the same on every run.
 /// </summary>
 static JObject Normalize(string raw)=>(JObject)ReportNormalizer.Normalize(JObject.Parse(raw),new DateTime(2025,1,1))["report"];
 [Theory]
 [InlineData("' PF3K7Q2M '","'X1'","PF3K7Q2M")]
 [InlineData("'To be filled by O.E.M.'","'5CG1234XYZ'","5CG1234XYZ")]
 [InlineData("'0000000'","'Default string'",null)]
 [InlineData("'-ABC'","'AB\\u0001C'",null)]
 [InlineData("12345","null",null)]
 public void SerialPrefersAValidBiosSerialThenTheProductNumber(string bios,string product,string expected){
  // A padded BIOS serial is trimmed and preferred over a valid product number. A placeholder falls
  // through to the product number. All-zero, "Default string", a leading dash, a control
  // character, a numeric BIOS value or a null product all end in no serial.
  Assert.Equal(expected,(string)Normalize("{bios:{SerialNumber:"+bios+"},product:{IdentifyingNumber:"+product+"}}")["serial"]);
 }
 [Theory]
 [InlineData("{InterfaceType:'IDE',PNPDeviceID:'SCSI\\\\DISK&VEN_WD',MediaType:'Fixed hard disk media',Model:'WDC WD10SPZX',Size:1000204886016}","256 GB + 1 TB")]
 [InlineData("{InterfaceType:'usb',Model:'Seagate Expansion',Size:2000398934016}","256 GB")]
 [InlineData("{InterfaceType:'SCSI',PNPDeviceID:'USBSTOR\\\\DISK&VEN_SAMSUNG',Size:500107862016}","256 GB")]
 [InlineData("{InterfaceType:'SCSI',MediaType:'Removable Media',Model:'SD Card',Size:63864569856}","256 GB")]
 [InlineData("{InterfaceType:'SCSI',Model:'Microsoft Virtual Disk',Size:10737418240}","256 GB")]
 [InlineData("{InterfaceType:'SCSI',Model:'Micron 2210',Size:null}",null)]
 public void DiskCountsOnlyBuiltInDisksWithASize(string second,string expected){
  // The 256060514304-byte first disk reads "256 GB". An IDE disk with 1000204886016 bytes adds " +
  // 1 TB". Disks marked USB by interface (in any case) or by a USBSTOR device id, removable media
  // and a virtual disk are dropped. A built-in disk with a null Size leaves the whole field null.
  Assert.Equal(expected,(string)Normalize("{disks:[{InterfaceType:'SCSI',Model:'SK hynix BC711',Size:256060514304},"+second+"]}")["disk"]);
 }
 [Theory]
 [InlineData("['Microsoft Basic Display Adapter']",null)]
 [InlineData("['Microsoft 基本显示适配器','Microsoft Remote Display Adapter']",null)]
 [InlineData("['Microsoft Basic Display Adapter','NVIDIA GeForce MX450','Intel(R) UHD Graphics','NVIDIA GeForce MX450']","NVIDIA GeForce MX450 + Intel(R) UHD Graphics")]
 public void GraphicsLeavesOutGenericAdapters(string names,string expected){
  // Generic, basic and remote display adapters are dropped, and a repeated name is kept once, in
  // first-seen order. When nothing is left, the field is null and "显卡" is listed as missing.
  var graphics=new JArray(JArray.Parse(names).Select(x=>new JObject{["Name"]=x}));
  var collected=ReportNormalizer.Normalize(new JObject{["graphics"]=graphics},null);
  Assert.Equal(expected,(string)collected["report"]["graphics"]);Assert.Equal(expected==null,collected["missing"].Any(x=>(string)x=="显卡"));
 }
 [Theory]
 [InlineData("[{design:50000,full:45000,cycles:300}]","90%",300)]
 [InlineData("[{design:'50000',full:52000,cycles:'0'}]","100%",0)]
 [InlineData("[{design:40000,full:30000,cycles:10},{design:40000,full:40000,cycles:20}]","88%",null)]
 [InlineData("[{design:50000,full:null,cycles:12.5}]",null,null)]
 [InlineData("[{design:4294967295,full:40000,cycles:100001}]",null,null)]
 public void BatteryHealthNeedsEveryCapacityAndCyclesOneWholeCount(string batteries,string health,int? cycles){
  // 45000/50000 gives "90%". String numbers are read, and 52000/50000 is held at "100%". Two
  // batteries pool their capacities, 70000/80000 = 87.5%, shown as "88%", with no cycles. A null
  // capacity, fractional cycles, or 4294967295 with 100001 cycles leave both fields null.
  var report=Normalize("{batteries:"+batteries+"}");
  Assert.Equal(health,(string)report["batteryHealth"]);Assert.Equal(cycles,(int?)report["cycles"]);
 }
}
}
