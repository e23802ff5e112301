using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace PelnoVia.Inspector.Native{
internal sealed class WifiAdapter{public string Description;public int State;}
/// <summary>
/// Reads the wireless adapters through the Native Wifi API. State is the WLAN_INTERFACE_STATE, where
/// 1 is connected. A non-zero return becomes a Win32Exception; the list is freed and the handle
/// closed in every case, and a failed close is reported only when the read itself succeeded.
/// </summary>
internal static class PelnoViaWifi{
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct Interface{public Guid Id;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=256)]public string Description;public int State;}
 [DllImport("wlanapi.dll")] static extern int WlanOpenHandle(int clientVersion,IntPtr reserved,out int negotiatedVersion,out IntPtr client);
 [DllImport("wlanapi.dll")] static extern int WlanEnumInterfaces(IntPtr client,IntPtr reserved,out IntPtr list);
 [DllImport("wlanapi.dll")] static extern void WlanFreeMemory(IntPtr memory);
 [DllImport("wlanapi.dll")] static extern int WlanCloseHandle(IntPtr client,IntPtr reserved);
 /// <summary>
 /// Client version 2 is the Vista and later API. WLAN_INTERFACE_INFO_LIST holds two DWORD counts
 /// before its 532-byte entries.
 /// </summary>
 public static WifiAdapter[] Read(){var result=WlanOpenHandle(2,IntPtr.Zero,out _,out var client);if(result!=0)throw new Win32Exception(result);var list=IntPtr.Zero;WifiAdapter[] items;int closed;
  try{result=WlanEnumInterfaces(client,IntPtr.Zero,out list);if(result!=0)throw new Win32Exception(result);var size=Marshal.SizeOf(typeof(Interface));items=new WifiAdapter[Marshal.ReadInt32(list)];for(int i=0;i<items.Length;i++){var info=(Interface)Marshal.PtrToStructure(list+8+i*size,typeof(Interface));items[i]=new WifiAdapter{Description=info.Description,State=info.State};}}
  finally{if(list!=IntPtr.Zero)WlanFreeMemory(list);closed=WlanCloseHandle(client,IntPtr.Zero);}
  if(closed!=0)throw new Win32Exception(closed);return items;}
}
/// <summary>
/// The classic Bluetooth scan of the --bluetooth-probe child: one inquiry over every local radio.
/// </summary>
internal static class PelnoViaBluetooth{
 [StructLayout(LayoutKind.Sequential)]struct SearchParams{public int Size,ReturnAuthenticated,ReturnRemembered,ReturnUnknown,ReturnConnected,IssueInquiry;public byte TimeoutMultiplier;public IntPtr Radio;}
 [StructLayout(LayoutKind.Sequential)]struct SystemTime{public short Year,Month,DayOfWeek,Day,Hour,Minute,Second,Milliseconds;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct DeviceInfo{public int Size;public ulong Address;public uint Class;public int Connected,Remembered,Authenticated;public SystemTime LastSeen,LastUsed;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=248)]public string Name;}
 [DllImport("bthprops.cpl",SetLastError=true)] static extern IntPtr BluetoothFindFirstDevice(ref SearchParams search,ref DeviceInfo info);
 [DllImport("bthprops.cpl",SetLastError=true)] static extern bool BluetoothFindNextDevice(IntPtr find,ref DeviceInfo info);
 [DllImport("bthprops.cpl",SetLastError=true)] static extern bool BluetoothFindDeviceClose(IntPtr find);
 /// <summary>
 /// The inquiry lasts 8 × 1.28 s (10.24 s, the standard inquiry length), well inside the parent's
 /// 23 s limit. The API also returns remembered devices that are out of range, so only connected
 /// devices and those last seen (UTC) since the inquiry began count; the second of slack covers a
 /// stack that stores the time without milliseconds. An unnamed device is listed by its address.
 /// errorCode is the last Win32 error when no device counted (259, no more items, after a clean
 /// search), else 0.
 /// </summary>
 public static JObject Scan(){var since=DateTime.UtcNow.AddSeconds(-1);var search=new SearchParams{Size=Marshal.SizeOf(typeof(SearchParams)),ReturnAuthenticated=1,ReturnRemembered=1,ReturnUnknown=1,ReturnConnected=1,IssueInquiry=1,TimeoutMultiplier=8};var info=new DeviceInfo{Size=Marshal.SizeOf(typeof(DeviceInfo))};var devices=new JArray();
  var find=BluetoothFindFirstDevice(ref search,ref info);if(find==IntPtr.Zero)return new JObject{["devices"]=devices,["errorCode"]=Marshal.GetLastWin32Error()};int error;bool closed;
  try{do{if(info.Connected!=0||Seen(info.LastSeen)>=since)devices.Add(new JObject{["name"]=string.IsNullOrEmpty(info.Name)?Address(info.Address):info.Name});info=new DeviceInfo{Size=Marshal.SizeOf(typeof(DeviceInfo))};}while(BluetoothFindNextDevice(find,ref info));error=Marshal.GetLastWin32Error();}
  finally{closed=BluetoothFindDeviceClose(find);}
  if(!closed)throw new Win32Exception();return new JObject{["devices"]=devices,["errorCode"]=devices.Count==0?error:0};}
 static DateTime Seen(SystemTime t){return t.Year==0?DateTime.MinValue:new DateTime(t.Year,t.Month,t.Day,t.Hour,t.Minute,t.Second,t.Milliseconds,DateTimeKind.Utc);}
 static string Address(ulong value){return string.Join(":",Enumerable.Range(0,6).Select(i=>((value>>(40-8*i))&0xff).ToString("X2")));}
}
}
