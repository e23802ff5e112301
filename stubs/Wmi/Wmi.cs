// Stand-in for Windows Management Instrumentation (System.Management), which Mono does not
// implement. It is a stand-in: each query is answered from a JSON file describing a machine,
// {"<class>":[{"<property>":<value>,...},...],...}, named by PELNOVIA_MACHINE_FILE or else
// machine.json beside the program. The file is read again on every query.
using Newtonsoft.Json.Linq;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace System.Management{
public class ManagementException:SystemException{public ManagementException(string message):base(message){}}
public class EnumerationOptions{public TimeSpan Timeout{get;set;}public bool ReturnImmediately{get;set;}}
public class ManagementObject:IDisposable{
 readonly JObject row;internal ManagementObject(JObject row){this.row=row;}
 /// <summary>The property's value as WMI types it (string, number, bool), or null when the row lacks it.</summary>
 public object this[string propertyName]=>row[propertyName]?.ToObject<object>();
 public void Dispose(){}}
public class ManagementObjectCollection:IEnumerable,IDisposable{
 readonly ManagementObject[] items;internal ManagementObjectCollection(ManagementObject[] items){this.items=items;}
 public IEnumerator GetEnumerator()=>items.GetEnumerator();
 public void Dispose(){}}
public class ManagementObjectSearcher:IDisposable{
 readonly string query;
 public EnumerationOptions Options{get;}=new EnumerationOptions();
 /// <summary>The scope is not modelled: the machine file holds every namespace's classes by name.</summary>
 public ManagementObjectSearcher(string scope,string queryString){query=queryString;}
 /// <summary>
 /// Runs "SELECT a,b FROM Class [WHERE Property = 'value']": each row of the class that passes the
 /// filter (compared without case, as WMI does) gives an object with only the selected properties.
 /// </summary>
 public ManagementObjectCollection Get(){
  var m=Regex.Match(query,@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$",RegexOptions.IgnoreCase);
  if(!m.Success)throw new ManagementException("Invalid query");
  var path=Environment.GetEnvironmentVariable("PELNOVIA_MACHINE_FILE");
  if(string.IsNullOrEmpty(path))path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"machine.json");
  var machine=JObject.Parse(File.ReadAllText(path));
  var rows=machine.Properties().FirstOrDefault(x=>string.Equals(x.Name,m.Groups[2].Value,StringComparison.OrdinalIgnoreCase))?.Value as JArray;
  if(rows==null)throw new ManagementException("Invalid class ");
  var properties=m.Groups[1].Value.Split(',').Select(x=>x.Trim()).ToArray();
  return new ManagementObjectCollection(rows.OfType<JObject>()
   .Where(row=>!m.Groups[3].Success||string.Equals((string)row.GetValue(m.Groups[3].Value,StringComparison.OrdinalIgnoreCase),m.Groups[4].Value,StringComparison.OrdinalIgnoreCase))
   .Select(row=>new ManagementObject(new JObject(properties.Select(p=>new JProperty(p,row.GetValue(p,StringComparison.OrdinalIgnoreCase)??JValue.CreateNull())))))
   .ToArray());}
 public void Dispose(){}}
}
