/*
 * Main window of a laptop inspection tool. It gathers the machine's configuration from a separate
 * probe process and shows it in a sidebar. It runs hands-on checks on separate tabs: Wi-Fi,
 * Bluetooth, keyboard, touchpad, screen, audio and camera. Each check records its state in a
 * shared Results model, whose Changed event repaints the matching overview card, banner and
 * buttons. Async handlers capture a generation counter that page changes and closing increment, so
 * late callbacks from an abandoned check are dropped. The collected report goes out either to a
 * LAN station through ActiveSender or through CloudRelay to a five-digit receive code. The Shown
 * handler must create both senders before the first collection runs.
 */
using PelnoVia.Inspector.Native; using NAudio.Wave; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.IO; using System.Linq; using System.Net; using System.Net.NetworkInformation; using System.Net.Sockets; using System.Reflection; using System.Security.Principal; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
namespace PelnoVia.Inspector {
 /// <summary>
 /// Implements IMessageFilter so that raw key messages reach PreFilterMessage before any control
 /// handles them. The constructor registers the filter and OnFormClosing removes it.
 /// </summary>
 sealed class MainForm : Form, IMessageFilter {
  /// <summary>
  /// cloudRelay stays null until the Shown handler reads the client settings. relayBusy blocks a
  /// second relay send while one is in flight.
  /// </summary>
  CloudRelay cloudRelay; bool relayBusy;
  /// <summary>
  /// lifetime is cancelled in OnFormClosing, which aborts running probe processes and any relay
  /// send that received its token.
  /// </summary>
  readonly Results results=new Results(); readonly KeyboardModel keyboard=new KeyboardModel(); readonly CancellationTokenSource lifetime=new CancellationTokenSource();
  /// <summary>
  /// ToString(3) keeps three version fields, for example major.minor.build.
  /// </summary>
  static readonly string AppVersion=typeof(MainForm).Assembly.GetName().Version.ToString(3);
  readonly TabControl tabs=new TabControl{Dock=DockStyle.Fill}; readonly Dictionary<string,TabPage> pages=new Dictionary<string,TabPage>();
  /// <summary>
  /// These dictionaries and the ones on the next line are keyed by catalog item id. BuildOverview
  /// fills the cards and Feedback fills the banners and buttons. UpdateResult indexes them
  /// directly, so every id in Catalog.Ids needs both a card and a Feedback call.
  /// </summary>
  readonly Dictionary<string,InspectionResultBanner> feedbackLabels=new Dictionary<string,InspectionResultBanner>(); readonly Dictionary<string,Label> keyLabels=new Dictionary<string,Label>();
  readonly Dictionary<string,RoundedResultButton> confirmations=new Dictionary<string,RoundedResultButton>(); readonly Dictionary<string,RoundedResultButton> rejections=new Dictionary<string,RoundedResultButton>(); readonly Dictionary<string,InspectionResultCard> cards=new Dictionary<string,InspectionResultCard>(); readonly Dictionary<string,Label> configLabels=new Dictionary<string,Label>();
  /// <summary>
  /// refreshTimer ticks every second to refresh the station list and local addresses. wifiTimer
  /// polls Wi-Fi every five seconds, starts from the Wi-Fi button and stops on any page change.
  /// </summary>
  readonly System.Windows.Forms.Timer refreshTimer=new System.Windows.Forms.Timer{Interval=1000}, wifiTimer=new System.Windows.Forms.Timer{Interval=5000};
  readonly Label connection=new Label{AutoSize=true}, addresses=new Label{AutoSize=true}, summary=new Label{AutoSize=true}, missing=new Label{AutoSize=true,MaximumSize=new Size(750,0)};
  readonly ComboBox stations=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=340}; readonly Button collectButton=Button(L10n.Source("重新采集配置")),exportButton=Button(L10n.Source("保存配置报告"));
  readonly CameraSession camera=new CameraSession(); readonly AudioSession audio=new AudioSession(); readonly BluetoothTest bluetooth=new BluetoothTest(); readonly JArray diagnostics=new JArray();
  /// <summary>
  /// MaxLength caps the receive code at five characters. The KeyPress handler in the constructor
  /// blocks typed non-digits.
  /// </summary>
  readonly TextBox receiveCode=new TextBox{Width=155,MaxLength=5}; readonly Label relayStatus=Label(L10n.Source("输入工作端的 5 位接收码，按回车发送（需要互联网）")); readonly Button relaySend=Button(L10n.Source("发送到接收码"));
  /// <summary>
  /// generation goes up on every page change and on closing. audioGeneration also tells successive
  /// audio runs apart on the same page. receivedAt holds the last confirmed delivery and is shown
  /// beside the addresses. stationSignature lets RefreshNetwork skip rebuilding an unchanged list.
  /// lastPage names the tab being left when the selection changes.
  /// </summary>
  JObject configuration,report; ActiveSender sender; bool collecting,closing; int generation,audioGeneration; DateTime? receivedAt; string stationSignature=""; string lastPage="overview";
  /// <summary>
  /// These fields are assigned by the Build methods during construction and are null before that.
  /// </summary>
  Label wifiStatus,bluetoothStatus,keyboardStatus,cameraStatus,audioStatus,screenStatus,touchStatus; Button bluetoothStart,cameraStart,audioStart,speakerStart; ComboBox layout,cameraDevices,microphoneDevices,audioMode; KeyboardSurface keyboardPanel; CheckedListBox customKeys; Panel cameraPanel; TouchCanvas touch; TouchpadTest touchWindow; ScreenTest screen;
  public MainForm() {
   // SuspendLayout is paired with ResumeLayout(true) at the end of the constructor, so building
   // all tabs triggers a single layout pass.
   SuspendLayout(); AutoScaleDimensions=new SizeF(96,96); AutoScaleMode=AutoScaleMode.Dpi; Text=L10n.T("windows.title",("version",AppVersion));
   Width=1320; Height=920; MinimumSize=new Size(980,600); StartPosition=FormStartPosition.CenterScreen; Font=new Font("Microsoft YaHei UI",10);
    Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    // Column 0 is a fixed 280-pixel sidebar and column 1 takes the rest. Row 0 holds the header
    // across both columns, row 1 the tabs and row 2 the connection controls. The configuration
    // sidebar spans rows 1 and 2.
    var shell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(15),BackColor=Color.FromArgb(245,247,251)};
    shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,280)); shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    shell.RowStyles.Add(new RowStyle(SizeType.AutoSize)); shell.RowStyles.Add(new RowStyle(SizeType.Percent,100)); shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    Controls.Add(shell);
    var about=Button(L10n.Source("关于")); about.Click+=(s,e)=>ShowAbout();
    var header=Row(new PictureBox{Image=Icon.ToBitmap(),Width=42,Height=42,SizeMode=PictureBoxSizeMode.Zoom}, Label(L10n.T("windows.header",("version",AppVersion))),about);
    shell.Controls.Add(header,0,0); shell.SetColumnSpan(header,2);
    var config=Stack(); config.Controls.Add(Row(Label(L10n.T("common.configuration")),collectButton));
    // Each tuple pairs a report key with its source label text. Collect reads "threads" from the
    // top level of the probe output and every other key from its "report" object.
    var fields=new[]{
     ("modelName","品牌／型号"),("model","型号标识"),("serial","序列号"),("chip","CPU"),("cpu","CPU 核心"),("threads","逻辑线程"),("memory","内存"),("graphics","显卡"),("videoMemory","显存"),("disk","硬盘"),("batteryHealth","电池健康"),("cycles","电池循环")
    };
    // Each value label starts as the unread placeholder and is registered under its report key, so
    // Collect can overwrite it.
    foreach(var field in fields){config.Controls.Add(Label(L10n.Source(field.Item2)));var value=Label(L10n.T("common.unread"));value.MaximumSize=new Size(265,0);config.Controls.Add(value);configLabels[field.Item1]=value;}
    shell.Controls.Add(config,0,1); shell.SetRowSpan(config,2); shell.Controls.Add(tabs,1,1);
    tabs.Padding=new Point(14,8);
    // Each tab's Tag holds its page key. The Page property reads it back, and Target maps item ids
    // onto these keys.
    foreach(var page in new[]{("overview","验机总览"),("wireless","Wi-Fi / 蓝牙"),("keyboard","键盘"),("touchpad","触摸板"),("screen","屏幕"),("audio","声音与麦克风"),("camera","摄像头")}){var p=new TabPage(L10n.Source(page.Item2)){Tag=page.Item1,BackColor=Color.White};tabs.TabPages.Add(p);pages[page.Item1]=p;}
    // All Build methods must run before the UpdateResult loop further down, which needs every card
    // and banner to exist.
    BuildOverview(); BuildWireless(); BuildKeyboard(); BuildCamera(); BuildTouch(); BuildScreen(); BuildAudio();
    var control=Stack();control.AutoScroll=false;control.AutoSize=true;control.AutoSizeMode=AutoSizeMode.GrowAndShrink;control.Controls.Add(Row(Label(L10n.Source("工作端接收码")),receiveCode,relaySend));control.Controls.Add(relayStatus);
    // Control characters such as Backspace pass through, and any other non-digit key is swallowed.
    receiveCode.KeyPress+=(s,e)=>{if(!char.IsControl(e.KeyChar)&&(e.KeyChar<'0'||e.KeyChar>'9'))e.Handled=true;};
    // Typing a receive code pauses the LAN sender so a report is not pushed over both paths;
    // clearing the box resumes it. Before Shown, sender is null and the call is skipped.
    receiveCode.TextChanged+=(s,e)=>sender?.Suspend(receiveCode.Text.Length>0);
    // SuppressKeyPress keeps Enter from reaching the text box as a key press.
    receiveCode.KeyDown+=async(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;await SendCloud();}};
    relaySend.Click+=async(s,e)=>await SendCloud();
    control.Controls.Add(connection);control.Controls.Add(addresses);var connect=Button(L10n.Source("连接并发送"));connect.Click+=ConnectStation;var export=Button(L10n.Source("导出诊断"));export.Click+=(s,e)=>ExportDiagnostics();control.Controls.Add(Row(stations,connect,exportButton,export));control.Controls.Add(missing);shell.Controls.Add(control,1,2);
    collectButton.Click+=async(s,e)=>await Collect();
    // The file name is built from the report's serial. report is only non-null after Collect
    // accepted a valid serial and model, which is also when the button is enabled.
    exportButton.Click+=(s,e)=>{if(report!=null)Save(ReportNormalizer.SerialFileStem((string)report["serial"])+".macreport",report);};exportButton.Enabled=false;
    // The loop paints every catalog item once at startup. After that, each Changed event repaints
    // only the affected item.
    results.Changed+=id=>UpdateResult(id);foreach(var id in Catalog.Ids)UpdateResult(id);tabs.SelectedIndexChanged+=(s,e)=>ChangePage();refreshTimer.Tick+=(s,e)=>RefreshNetwork();wifiTimer.Tick+=(s,e)=>CheckWifi();Application.AddMessageFilter(this);
    // The DPI handler is deferred with BeginInvoke so resizing and the keyboard re-layout run
    // after the framework has rescaled the controls.
    Shown+=(s,e)=>FitWorkingArea(); DpiChanged+=(s,e)=>BeginInvoke(new Action(()=>{FitWorkingArea();ArrangeKeyboard();}));
    // config/client.json is read relative to the executable folder. The sender receives a getter
    // rather than a value, so it always sees the current report, which is null during collection.
    // Status and Received may be raised off the UI thread, so both go through Ui. The suspend
    // state is applied before Start so a code typed early is respected, and the first collection
    // runs only after both senders exist.
    Shown+=async(s,e)=>{var client=JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"config/client.json")));cloudRelay=new CloudRelay((string)client["licenseServer"],(string)client["publicKey"]);sender=new ActiveSender((string)client["publicKey"],()=>report,new Discovery(host:(string)client["discoveryHost"]));sender.Suspend(receiveCode.Text.Length>0);sender.Status+=(m,bad)=>Ui(()=>{if(connection.Text!=m)connection.Text=m;connection.ForeColor=bad?Color.Firebrick:Color.FromArgb(45,55,75);});sender.Received+=()=>Ui(()=>receivedAt=DateTime.Now);sender.Start();refreshTimer.Start();await Collect();};
    ResumeLayout(true);
  }

  /// <summary>
  /// Returns quietly while a send is running, and shows a status message when no report is ready or
  /// the relay is missing. A deep clone is sent so that a later re-collection, which replaces
  /// report, cannot change the payload mid-send. Progress messages are marshalled through Ui.
  /// Cancellation and other failures get different texts, and no controls are touched once the form
  /// is closing.
  /// </summary>
  async Task SendCloud(){if(relayBusy)return;if(report==null||collecting){relayStatus.Text="请先等待本机配置采集完成";return;}if(cloudRelay==null){relayStatus.Text="中转服务配置未就绪";return;}relayBusy=true;relaySend.Enabled=false;receiveCode.Enabled=false;try{await cloudRelay.SendAsync(receiveCode.Text.Trim(),(JObject)report.DeepClone(),lifetime.Token,message=>Ui(()=>{relayStatus.Text=message;relayStatus.ForeColor=Color.FromArgb(25,110,65);}));receivedAt=DateTime.Now;}catch(OperationCanceledException){if(!closing){relayStatus.Text="暂未确认工作端保存；请查看工作端记录，保持联网后可重试";relayStatus.ForeColor=Color.Firebrick;}}catch(Exception e){if(!closing){relayStatus.Text="发送未完成："+e.Message;relayStatus.ForeColor=Color.Firebrick;}}finally{relayBusy=false;if(!closing){relaySend.Enabled=true;receiveCode.Enabled=true;}}}

  /// <summary>
  /// Converts 96-DPI design pixels to device pixels. For example, Px(200) at 144 DPI is 200 × 1.5 =
  /// 300.
  /// </summary>
  int Px(int value)=>(int)Math.Round(value*DeviceDpi/96.0);
  /// <summary>
  /// The minimum size is clamped to the working area first, so it never exceeds the screen. In the
  /// Normal window state, the window is then shrunk to fit and moved inside. For example, a
  /// 1320×920 window on a 1280×720 area becomes 1280×720 at the area's top-left corner.
  /// </summary>
  void FitWorkingArea(){var area=Screen.FromControl(this).WorkingArea;MinimumSize=new Size(Math.Min(Px(980),area.Width),Math.Min(Px(600),area.Height));if(WindowState!=FormWindowState.Normal)return;Size=new Size(Math.Min(Width,area.Width),Math.Min(Height,area.Height));Location=new Point(Math.Max(area.Left,Math.Min(Left,area.Right-Width)),Math.Max(area.Top,Math.Min(Top,area.Bottom-Height)));}
  /// <summary>
  /// The image and the dialog are both disposed when the modal dialog returns. The one button acts
  /// as both the Accept and Cancel button, so Enter and Esc both close it.
  /// </summary>
  void ShowAbout(){using(var image=Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"about.png")))using(var about=new Form{Text="关于 Windows 测机端",Size=new Size(490,320),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=Font}){var panel=Stack();panel.Controls.Add(new PictureBox{Image=image,Width=64,Height=64,SizeMode=PictureBoxSizeMode.Zoom});panel.Controls.Add(Label(L10n.T("windows.about",("version",AppVersion))));var ok=Button(L10n.Source("关闭"));ok.DialogResult=DialogResult.OK;panel.Controls.Add(ok);about.AcceptButton=about.CancelButton=ok;about.Controls.Add(panel);about.ShowDialog(this);}}
  string Page=>(string)tabs.SelectedTab.Tag;
  /// <summary>
  /// Adds a new stack to the named tab and returns it, so each Build method fills its own tab.
  /// </summary>
  FlowLayoutPanel Content(string name){var p=Stack();pages[name].Controls.Add(p);return p;}
  static Button Button(string text)=>new Button{Text=L10n.Source(text),AutoSize=true,Padding=new Padding(6),Margin=new Padding(4),FlatStyle=FlatStyle.System};
  static Label Label(string text)=>new Label{Text=text,AutoSize=true,UseMnemonic=false,Margin=new Padding(6),MaximumSize=new Size(820,0)};
  static FlowLayoutPanel Stack()=>new ResponsiveStack();
  static FlowLayoutPanel Row(params Control[] controls){var r=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=new Padding(0,3,0,7)};r.Controls.AddRange(controls);return r;}
  /// <summary>
  /// Drops the action once closing starts or the form is disposed. Off the UI thread, it queues the
  /// action with BeginInvoke and checks the same conditions again when it runs, because the form
  /// may close in between. The InvalidOperationException that BeginInvoke throws when no handle is
  /// available is ignored. On the UI thread, the action runs inline.
  /// </summary>
  void Ui(Action action){if(closing||IsDisposed)return;if(InvokeRequired){try{BeginInvoke(new Action(()=>{if(!closing&&!IsDisposed)action();}));}catch(InvalidOperationException){}}else action();}
  /// <summary>
  /// Keeps only the newest 30 entries, each with a UTC ISO 8601 time and a detail cut to 500
  /// characters. Going through Ui confines all changes to the JArray to the UI thread.
  /// </summary>
  void Log(string stage,string detail)=>Ui(()=>{diagnostics.Add(new JObject{["at"]=DateTime.UtcNow.ToString("o"),["stage"]=stage,["detail"]=detail?.Substring(0,Math.Min(500,detail.Length))});while(diagnostics.Count>30)diagnostics.RemoveAt(0);});
  /// <summary>
  /// Maps an item id to its tab key. For example, "bluetooth" gives "wireless", "microphone" gives
  /// "audio", and "screen" is returned unchanged.
  /// </summary>
  static string Target(string id){return id=="wifi"||id=="bluetooth"?"wireless":id=="leftSpeaker"||id=="rightSpeaker"||id=="microphone"?"audio":id;}
  /// <summary>
  /// Pass and fail both go through results.Confirm, and the Changed event then restyles the buttons
  /// in UpdateResult. Reset for the keyboard also clears the key model and redraws it. Reset for
  /// the touchpad clears the canvas before resetting the result.
  /// </summary>
  void Feedback(FlowLayoutPanel parent,string id){var label=new InspectionResultBanner{Tag="stretch"};feedbackLabels[id]=label;var confirm=new RoundedResultButton{Text=L10n.T("common.passMarked")};confirmations[id]=confirm;confirm.Click+=(s,e)=>results.Confirm(id,true);var reject=new RoundedResultButton{Text=L10n.T("common.fail"),Positive=false,Width=112};rejections[id]=reject;reject.Click+=(s,e)=>results.Confirm(id,false);var reset=Button(L10n.Source("重置"));reset.Click+=(s,e)=>{if(id=="keyboard"){ResetKeyboard();return;}if(id=="touchpad")touch.Reset();results.Reset(id);};parent.Controls.Add(label);parent.Controls.Add(Row(confirm,reject,reset));}
  /// <summary>
  /// The cards are re-laid out whenever the grid's client size or DPI changes.
  /// </summary>
  void BuildOverview(){var c=Content("overview");c.Controls.Add(Label(L10n.Source("逐项检查这台电脑")));c.Controls.Add(summary);var grid=new FlowLayoutPanel{Width=820,Height=546,WrapContents=true,Tag="stretch",BackColor=Color.White};grid.ClientSizeChanged+=(s,e)=>ArrangeCards();grid.DpiChangedAfterParent+=(s,e)=>ArrangeCards();
   // Card width is the grid width split into the computed columns less margins, never below 200
   // design pixels. The height fits a card for each catalog item; e.g. 9 cards in 4 columns need 3
   // rows. With no cards, 178 design pixels is the fallback row height.
   void ArrangeCards(){int columns=InspectionLayout.OverviewColumns(grid.ClientSize.Width,DeviceDpi);grid.SuspendLayout();foreach(Control card in grid.Controls){card.Margin=new Padding(Px(6));card.Size=new Size(Math.Max(Px(200),grid.ClientSize.Width/columns-card.Margin.Horizontal-1),Px(166));}int height=grid.Controls.Cast<Control>().Select(card=>card.Height+card.Margin.Vertical).DefaultIfEmpty(Px(178)).Max();grid.Height=(int)Math.Ceiling(Catalog.Ids.Length/(double)columns)*height+Px(4);grid.ResumeLayout();}
   // Clicking a card switches to the tab that holds that item's check.
   foreach(var id in Catalog.Ids){var card=new InspectionResultCard();card.Click+=(s,e)=>tabs.SelectedTab=pages[Target(id)];cards[id]=card;grid.Controls.Add(card);}
   c.Controls.Add(grid);ArrangeCards();}
  /// <summary>
  /// Refreshes the card, banner and both buttons of one item, then recounts the whole summary. The
  /// remaining count is out of every catalog item.
  /// </summary>
  void UpdateResult(string id){var result=results.Get(id);var title=Catalog.Titles[Array.IndexOf(Catalog.Ids,id)];cards[id].SetResult(title,result.State,result.Detail);feedbackLabels[id].SetResult(title,result.State,result.Detail);RoundedResultButton yes=confirmations[id];yes.Enabled=result.CanConfirm;yes.Confirmed=result.State=="passed";yes.Text=L10n.T(yes.Confirmed?"common.passedMarked":"common.passMarked");yes.Invalidate();RoundedResultButton no=rejections[id];no.Confirmed=result.State=="failed";no.Text=L10n.T(no.Confirmed?"common.failMarked":"common.fail");no.Invalidate();int passed=Catalog.Ids.Count(x=>results.Get(x).State=="passed"),failed=Catalog.Ids.Count(x=>results.Get(x).State=="failed");summary.Text=L10n.T("inspector.windowsSummary",("passed",passed),("failed",failed),("remaining",Catalog.Ids.Length-passed-failed));}
  /// <summary>
  /// Re-entry is ignored. report is cleared first so neither export nor the senders use stale data
  /// while the probe runs; the probe gets a 90000 limit and the lifetime token. A value that is
  /// missing, JSON null or empty shows as the unread placeholder.
  /// </summary>
  async Task Collect(){if(collecting)return;collecting=true;collectButton.Enabled=false;exportButton.Enabled=false;report=null;connection.Text="正在读取本机配置…";try{configuration=await ProbeProcess.Run("--collect-probe",90000,lifetime.Token);if(closing)return;var item=(JObject)configuration["report"];foreach(var label in configLabels){var v=label.Key=="threads"?configuration[label.Key]:item[label.Key];label.Value.Text=v==null||v.Type==JTokenType.Null||v.ToString()==""?"未读取":v.ToString();}
     // Lists the names the probe reports under "missing".
     missing.Text="未读取到："+string.Join("、",((JArray)configuration["missing"]).Select(x=>(string)x));
     // The report is accepted only when ValidSerial passes and the model is not blank. Only then
     // is export enabled and the sender asked to refresh; otherwise report stays null and nothing
     // can be sent.
     if(ReportNormalizer.ValidSerial((string)item["serial"])&&!string.IsNullOrWhiteSpace((string)item["model"])){report=item;exportButton.Enabled=true;sender.Refresh();}
     else{connection.Text="未读取到有效序列号或型号，暂不能发送报告。";}}
    catch(OperationCanceledException){}catch(Exception e){if(closing)return;connection.Text="采集失败："+e.Message;Log("collect",e.Message);}
   finally{collecting=false;if(!closing)collectButton.Enabled=true;}
  }
  void RefreshNetwork(){
   // The signature joins "id:name" pairs with "|". For example, two stations give
   // "a1:Desk|b2:Lab", and the combo box is rebuilt only when that string changes.
   var currentStations=sender?.Stations??Array.Empty<Station>();var signature=string.Join("|",currentStations.Select(x=>x.Id+":"+x.Name));
   // Keeps the previous choice, taken from the combo box or else from the sender, and falls back
   // to the first station. The six-character prefix needs every station id to be at least six
   // characters long.
   if(signature!=stationSignature){stationSignature=signature;var selected=(stations.SelectedItem as Choice)?.Value as string??sender?.Selected;stations.Items.Clear();foreach(var station in currentStations)stations.Items.Add(new Choice{Text=station.Name+" · "+station.Id.Substring(0,6),Value=station.Id});for(int i=0;i<stations.Items.Count;i++)if((string)((Choice)stations.Items[i]).Value==selected)stations.SelectedIndex=i;if(stations.SelectedIndex<0&&stations.Items.Count>0)stations.SelectedIndex=0;}
   // Lists distinct IPv4 unicast addresses on active interfaces that Discovery.Local accepts. The
   // text is written only when it changes, and any failure is ignored so the next tick simply
   // tries again.
   try{var value=string.Join("、",NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Select(x=>x.Address).Where(x=>x.AddressFamily==AddressFamily.InterNetwork&&Discovery.Local(x)).Select(x=>x.ToString()).Distinct().ToArray());var next="本机网络地址："+value+(receivedAt.HasValue?"  最近接收："+receivedAt.Value.ToString("HH:mm:ss"):"");if(addresses.Text!=next)addresses.Text=next;}catch{}
 }
  /// <summary>
  /// The generation is incremented first so callbacks from the previous page are dropped. The
  /// camera and audio stops are started but awaited further down. lastPage, not Page, names the tab
  /// being left, and its running items return to pending. The touchpad window opens after the tab
  /// switch settles, and only if no further switch happened in between.
  /// </summary>
  async void ChangePage(){var token=++generation;wifiTimer.Stop();var cameraStop=camera.StopAsync();var audioStop=audio.StopAsync();bluetooth.Dispose();screen?.Close();touchWindow?.Close();foreach(var id in Catalog.Ids)if(Target(id)==lastPage&&results.Get(id).State=="running")results.Set(id,"pending","检测已停止，可重新开始");lastPage=Page;if(Page=="touchpad")BeginInvoke(new Action(()=>{if(token==generation)OpenTouchpad();}));
   // The media start buttons stay disabled until both stops finish, so a device is not reopened
   // while it is still closing. Bluetooth can be enabled at once because it was disposed
   // synchronously. Focusing the keyboard panel lets PreFilterMessage start catching keys.
   cameraStart.Enabled=audioStart.Enabled=speakerStart.Enabled=false;bluetoothStart.Enabled=true;if(Page=="keyboard")keyboardPanel.Focus();
   // The buttons come back only if no newer page change or closing happened during the wait.
   try{await Task.WhenAll(cameraStop,audioStop);if(token==generation&&!closing){cameraStart.Enabled=audioStart.Enabled=speakerStart.Enabled=true;}}
   catch(Exception e){Log("mediaStop",e.Message);if(token==generation&&!closing)cameraStatus.Text=audioStatus.Text=e.Message;}
   }
  /// <summary>
  /// The dialog filter depends on the extension of the suggested name. A write error is shown in a
  /// message box instead of being thrown.
  /// </summary>
  void Save(string name,JObject value){using(var dialog=new SaveFileDialog{FileName=name,Filter=name.EndsWith(".macreport")?"配置报告|*.macreport":"诊断文件|*.json"})if(dialog.ShowDialog(this)==DialogResult.OK){try{File.WriteAllText(dialog.FileName,value.ToString(Formatting.Indented));}catch(Exception e){MessageBox.Show(this,e.Message,"保存失败");}}}
  /// <summary>
  /// ToString supplies the text that combo and list boxes display; Value carries the id or index.
  /// </summary>
  sealed class Choice{public string Text;public object Value;public override string ToString()=>Text;}
  /// <summary>
  /// LAN selection is refused while a receive code is entered, because that code keeps the LAN
  /// sender suspended.
  /// </summary>
  void ConnectStation(object s,EventArgs e){if(receiveCode.Text.Length>0){MessageBox.Show(this,"正在使用接收码，请清空接收码后再使用局域网连接。");return;}try{sender?.Select((stations.SelectedItem as Choice)?.Value as string);}catch(Exception ex){MessageBox.Show(this,ex.Message);}}
  /// <summary>
  /// Bundles the configuration, result snapshot, media log, connection and relay state, and sender
  /// diagnostics into one JSON file. Deep clones make the saved file independent of live objects.
  /// </summary>
  void ExportDiagnostics(){var value=new JObject{["schemaVersion"]=1,["createdAt"]=DateTime.UtcNow.ToString("o"),["app"]=new JObject{["version"]=AppVersion,["platform"]="win32",["arch"]="x64",["framework"]=".NET Framework 4.8 / Windows Forms"},["os"]=Environment.OSVersion.ToString(),["ui"]=new JObject{["dpi"]=DeviceDpi,["clientWidth"]=ClientSize.Width,["clientHeight"]=ClientSize.Height,["workingArea"]=Screen.FromControl(this).WorkingArea.ToString()},["configuration"]=configuration?.DeepClone(),["inspection"]=results.Snapshot(),["mediaDiagnostics"]=diagnostics.DeepClone(),["connection"]=connection.Text,["cloudRelay"]=new JObject{["status"]=relayStatus.Text,["busy"]=relayBusy,["codeEntered"]=receiveCode.Text.Length>0},["networkDiagnostics"]=sender?.Diagnostics(),["receivedAt"]=receivedAt?.ToUniversalTime().ToString("o"),["reportServer"]=new JObject{["listening"]=false,["mode"]="outbound"}};Save("Windows原生测机端诊断.json",value);}
  /// <summary>
  /// closing is set first so Ui and the async handlers stop writing to controls. The generation
  /// increment and token cancellation then end pending work before the sessions and windows are
  /// disposed.
  /// </summary>
  protected override void OnFormClosing(FormClosingEventArgs e){closing=true;generation++;lifetime.Cancel();refreshTimer.Dispose();wifiTimer.Dispose();sender?.Dispose();cloudRelay?.Dispose();camera.Dispose();audio.Dispose();bluetooth.Dispose();screen?.Close();touchWindow?.Close();touch.Dispose();Application.RemoveMessageFilter(this);base.OnFormClosing(e);}
  /// <summary>
  /// The Wi-Fi button marks the item as started, checks once immediately and then polls every five
  /// seconds until the page changes.
  /// </summary>
  void BuildWireless(){var c=Content("wireless");c.Controls.Add(Label("Wi-Fi"));wifiStatus=Label(L10n.Source("连接 Wi-Fi 后开始检测，已成功连接会自动通过。"));c.Controls.Add(wifiStatus);var button=Button(L10n.Source("开始 Wi-Fi 检测"));button.Click+=(s,e)=>{results.Begin("wifi");CheckWifi();wifiTimer.Start();};c.Controls.Add(button);c.Controls.Add(Label(L10n.Source("只核对无线网卡实际连接状态，有线网络和蓝牙网络不算 Wi-Fi 通过。")));Feedback(c,"wifi");
   // The scan callback and error path are ignored after a page change. A cancelled scan leaves the
   // item as it is. The finally block re-enables the button only if the page is still the same,
   // since ChangePage already handles it otherwise.
   c.Controls.Add(Label(L10n.Source("蓝牙")));bluetoothStatus=Label(L10n.Source("让附近配件进入可发现状态。"));c.Controls.Add(bluetoothStatus);bluetoothStart=Button(L10n.Source("扫描蓝牙 · 最多 25 秒"));c.Controls.Add(bluetoothStart);bluetoothStart.Click+=async(s,e)=>{var token=generation;bluetoothStart.Enabled=false;results.Begin("bluetooth");bluetoothStatus.Text="正在扫描普通蓝牙与低功耗蓝牙…";try{await bluetooth.Run((state,names)=>{if(token!=generation)return;bluetoothStatus.Text=string.Join("、",names);results.Set("bluetooth",state,state=="passed"?"已发现在线蓝牙设备，自动通过":"未发现在线设备，请检查开关与可发现状态");Log("bluetooth",bluetoothStatus.Text);});}catch(OperationCanceledException){}catch(Exception ex){if(token==generation){bluetoothStatus.Text=ex.Message;results.Set("bluetooth","pending","蓝牙扫描未完成，请重试");Log("bluetooth",ex.Message);}}finally{if(token==generation&&!closing)bluetoothStart.Enabled=true;}};c.Controls.Add(Label(L10n.Source("发现在线设备即通过，无需配对。离线配对缓存不算通过。")));Feedback(c,"bluetooth");}
  /// <summary>
  /// Skips when the wireless tab is not shown. An adapter whose State is 1 is counted as connected,
  /// and any one such adapter passes the item. Otherwise the item stays pending, with different
  /// texts for "adapter found" and "no adapter". This method never marks the item as failed.
  /// </summary>
  void CheckWifi(){if(Page!="wireless")return;try{var items=PelnoViaWifi.Read();var connected=items.Any(x=>x.State==1);var text=connected?"Wi-Fi 已成功连接，自动通过":items.Length>0?"无线网卡已识别，尚未连接 Wi-Fi":"未读取到无线网卡，请在系统中核对";wifiStatus.Text=text+"\n"+string.Join("、",items.Select(x=>x.Description));results.Set("wifi",connected?"passed":"pending",text);}catch(Exception e){wifiStatus.Text="检测未完成："+e.Message;results.Set("wifi","pending","请检查无线网卡与系统服务后重试");Log("wifi",e.Message);}}
  /// <summary>
  /// Each choice carries a layout key that goes to keyboard.Change. The custom key is handled
  /// separately below.
  /// </summary>
  void BuildKeyboard(){var c=Content("keyboard");layout=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=225};foreach(var item in new[]{("紧凑笔记本键盘","laptop"),("标准无数字区键盘","standard"),("完整键盘（含数字区）","full"),("自定义实体按键","custom")})layout.Items.Add(new Choice{Text=item.Item1,Value=item.Item2});layout.SelectedIndex=0;var reset=Button(L10n.Source("重新检测"));reset.Click+=(s,e)=>ResetKeyboard();c.Controls.Add(Row(layout,reset));keyboardStatus=Label("");c.Controls.Add(keyboardStatus);
   // A preset layout is applied and the test restarts at once. Custom mode instead lists every key
   // of the full layout and pre-checks the keys that are currently required.
   customKeys=new CheckedListBox{Width=700,Height=170,MultiColumn=true,CheckOnClick=true,Visible=false,Tag="stretch"};var apply=Button(L10n.Source("应用布局并重新检测"));apply.Visible=false;c.Controls.Add(customKeys);c.Controls.Add(apply);layout.SelectedIndexChanged+=(s,e)=>{var value=(string)((Choice)layout.SelectedItem).Value;customKeys.Visible=apply.Visible=value=="custom";if(value!="custom"){keyboard.Change(value);ResetKeyboard();return;}customKeys.Items.Clear();foreach(var x in Catalog.Data["keyboards"]["full"].SelectMany(x=>x)){var code=(string)x["code"];customKeys.Items.Add(new Choice{Text=(string)x["label"]+" ("+code+")",Value=code},keyboard.Required.Contains(code));}};
   // If Configure throws, the message is shown and the list stays open for another try.
   apply.Click+=(s,e)=>{try{keyboard.Configure(customKeys.CheckedItems.Cast<Choice>().Select(x=>(string)x.Value));customKeys.Visible=apply.Visible=false;ResetKeyboard();}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
   // The keyboard is re-laid out on client-size and DPI changes, just like the overview grid.
   keyboardPanel=new KeyboardSurface{Width=800,Height=355,AutoScroll=true,BackColor=Color.FromArgb(246,248,253),Tag="stretch"};keyboardPanel.ClientSizeChanged+=(s,e)=>ArrangeKeyboard();keyboardPanel.DpiChangedAfterParent+=(s,e)=>ArrangeKeyboard();c.Controls.Add(keyboardPanel);c.Controls.Add(Label(L10n.Source("先点击键盘区域，再逐个按下实体按键。Fn、电源和系统拦截键无法强制获取，未收到的按键不会假装通过。Win 键打开开始菜单后返回继续。")));Feedback(c,"keyboard");DrawKeyboard();}

  /// <summary>
  /// The old key labels are disposed before new ones are created. Keys already seen start pale
  /// green. A mouse click on a key focuses the panel so capture keeps working.
  /// </summary>
  void DrawKeyboard(){foreach(var old in keyboardPanel.Controls.Cast<Control>().ToArray())old.Dispose();keyboardPanel.Controls.Clear();keyLabels.Clear();foreach(JArray row in keyboard.Rows)foreach(JObject key in row){string code=(string)key["code"];var label=new Label{Text=(string)key["label"],TextAlign=ContentAlignment.MiddleCenter,AutoSize=false,BorderStyle=BorderStyle.FixedSingle,BackColor=keyboard.Seen.Contains(code)?Color.FromArgb(227,245,233):Color.White,UseMnemonic=false};label.MouseDown+=(s,e)=>keyboardPanel.Focus();keyLabels[code]=label;keyboardPanel.Controls.Add(label);}ArrangeKeyboard();keyboardStatus.Text="已识别 "+keyboard.Seen.Count+" / "+keyboard.Required.Count+" 个按键";}
  /// <summary>
  /// Guards against re-entry, since setting the panel's Height or scroll size inside
  /// ArrangeKeyboard can raise ClientSizeChanged again.
  /// </summary>
  bool arrangingKeyboard;
  /// <summary>
  /// Each key's relative width comes from its "width" value in the layout data.
  /// </summary>
  void ArrangeKeyboard(){if(keyboardPanel==null||keyLabels.Count==0||arrangingKeyboard)return;arrangingKeyboard=true;try{var rows=keyboard.Rows.Select(row=>row.ToArray()).ToArray();var widths=rows.Select(row=>row.Select(key=>(double)key["width"]).ToArray()).ToArray();
      // Measures each label on a single line so InspectionLayout can widen keys whose text would
      // not fit.
      var labelWidths=rows.Select(row=>row.Select(key=>TextRenderer.MeasureText((string)key["label"],keyboardPanel.Font,new Size(int.MaxValue,int.MaxValue),SingleLineLabel.MeasureFlags).Width).ToArray()).ToArray();
      // The vertical scrollbar width is reserved in advance so its appearing does not change the
      // layout. Boxes are shifted by AutoScrollPosition, which is negative when scrolled, so they
      // line up with the scrolled content. The scroll extent adds a 12-design-pixel margin, and
      // the height leaves room for a horizontal scrollbar.
      var boxes=InspectionLayout.Keyboard(widths,labelWidths,keyboardPanel.ClientSize.Width-SystemInformation.VerticalScrollBarWidth,DeviceDpi);int right=0,bottom=0;keyboardPanel.SuspendLayout();for(int r=0;r<boxes.Length;r++)for(int c=0;c<boxes[r].Length;c++){var box=boxes[r][c];keyLabels[(string)rows[r][c]["code"]].Bounds=new Rectangle(box.X+keyboardPanel.AutoScrollPosition.X,box.Y+keyboardPanel.AutoScrollPosition.Y,box.Width,box.Height);right=Math.Max(right,box.X+box.Width+Px(12));bottom=Math.Max(bottom,box.Y+box.Height+Px(12));}keyboardPanel.AutoScrollMinSize=new Size(right,bottom);keyboardPanel.Height=bottom+SystemInformation.HorizontalScrollBarHeight;keyboardPanel.ResumeLayout();}finally{arrangingKeyboard=false;}}
  void ResetKeyboard(){keyboard.Reset();results.Reset("keyboard");DrawKeyboard();keyboardPanel.Focus();}
  /// <summary>
  /// Acts only on the keyboard tab while the panel has focus, and only for WM_KEYDOWN, WM_KEYUP,
  /// WM_SYSKEYDOWN and WM_SYSKEYUP. Bits 16 to 23 of lParam give the scan code and bit 24 the
  /// extended-key flag. Keys outside the required set pass through. Required keys are consumed,
  /// turn dark green while held and light green on release, and the item passes once Press reports
  /// that all keys were seen.
  /// </summary>
  public bool PreFilterMessage(ref Message message){if(closing||Page!="keyboard"||!keyboardPanel.ContainsFocus)return false;if(message.Msg!=0x100&&message.Msg!=0x101&&message.Msg!=0x104&&message.Msg!=0x105)return false;long lp=message.LParam.ToInt64();string code=KeyboardModel.PhysicalCode(message.WParam.ToInt32(),(int)((lp>>16)&0xff),(lp&0x1000000)!=0);if(!keyboard.Required.Contains(code))return false;bool complete=keyboard.Press(code);bool down=message.Msg==0x100||message.Msg==0x104;if(keyLabels.TryGetValue(code,out var label))label.BackColor=down?Color.FromArgb(143,224,178):Color.FromArgb(227,245,233);keyboardStatus.Text="已识别 "+keyboard.Seen.Count+" / "+keyboard.Required.Count+" 个按键";results.Set("keyboard",complete?"passed":"running",complete?"当前布局全部按键已识别，自动通过":keyboardStatus.Text);return true;}
  void BuildCamera(){var c=Content("camera");cameraStatus=Label(L10n.Source("点击打开摄像头，观察清晰度、颜色和画面是否正常。"));c.Controls.Add(cameraStatus);
   // The device list starts with index 0 as the default entry. The preview keeps a 16:9 height
   // clamped between 220 and 400 design pixels; for example, a width of 640 at 96 DPI gives 360.
   cameraDevices=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=260};cameraDevices.Items.Add(new Choice{Text="默认前置摄像头",Value=0});cameraDevices.SelectedIndex=0;cameraStart=Button(L10n.Source("打开摄像头"));var stop=Button(L10n.Source("关闭摄像头"));var refresh=Button(L10n.Source("刷新设备"));c.Controls.Add(Row(cameraDevices,cameraStart,stop,refresh));cameraPanel=new Panel{Width=770,Height=350,BackColor=Color.Black,Tag="stretch"};c.Controls.Add(cameraPanel);cameraPanel.ClientSizeChanged+=(s,e)=>cameraPanel.Height=Math.Min(Px(400),Math.Max(Px(220),cameraPanel.Width*9/16));
   // Replaces the device list with the probe's output, using a 15000 limit. Results arriving after
   // a page change are discarded.
   refresh.Click+=async(s,e)=>{var token=generation;refresh.Enabled=false;try{var probe=await ProbeProcess.Run("--cameras",15000,lifetime.Token);if(token!=generation)return;cameraDevices.Items.Clear();foreach(JObject device in(JArray)probe["devices"])cameraDevices.Items.Add(new Choice{Text=(string)device["name"],Value=(int)device["index"]});if(cameraDevices.Items.Count>0)cameraDevices.SelectedIndex=0;else cameraStatus.Text="未发现摄像头，请检查硬件连接和系统隐私设置";}catch(Exception ex){if(token==generation)cameraStatus.Text=ex.Message;}finally{if(!closing)refresh.Enabled=true;}};
   // The video is drawn straight into the panel's window handle. Success asks for a manual check
   // because the picture can only be judged by eye.
   cameraStart.Click+=async(s,e)=>{var token=generation;cameraStart.Enabled=false;results.Begin("camera");cameraStatus.Text="正在请求摄像头…";try{var device=cameraDevices.SelectedItem as Choice;if(device==null)throw new InvalidOperationException("未发现摄像头，请检查设备连接后刷新列表");await camera.Open((int)device.Value,cameraPanel.Handle);if(token!=generation)return;cameraStatus.Text="摄像头已打开，请观察实时画面后确认结果";results.Set("camera","needsConfirmation","实时画面已打开，请人工确认",true);}catch(OperationCanceledException){if(token==generation)results.Set("camera","pending","已停止");}catch(Exception ex){if(token==generation){cameraStatus.Text="摄像头未打开："+ex.Message;results.Set("camera","pending","请检查摄像头开关、系统隐私权限或占用情况");Log("camera",ex.Message);}}finally{if(token==generation&&!closing)cameraStart.Enabled=true;}};
   // Stopping by hand returns a running camera check to pending, but leaves a result that needs
   // confirmation or is already confirmed untouched.
   stop.Click+=async(s,e)=>{try{await camera.StopAsync();if(!closing)cameraStatus.Text="摄像头已关闭";}catch(Exception ex){if(!closing)cameraStatus.Text=ex.Message;}if(!closing&&results.Get("camera").State=="running")results.Set("camera","pending","已停止");};c.Controls.Add(Label(L10n.Source("仅本机实时预览，不保存画面；离开本页立即关闭摄像头。Windows 隐私设置需要允许桌面应用访问摄像头。")));Feedback(c,"camera");}
  /// <summary>
  /// The item needs confirmation once the canvas reports IsReady. Any movement or click so far
  /// makes it running, and nothing yet leaves it pending.
  /// </summary>
  void BuildTouch(){var c=Content("touchpad");c.Controls.Add(Label(L10n.Source("全屏白色画布 · 蓝色滑动轨迹。使用待测触摸板移动光标画线，无需按住左键。")));c.Controls.Add(Label(L10n.Source("左键成功提示显示在左下角，右键成功提示显示在右下角。按 Esc 返回，再确认通过或不通过。")));var open=Button(L10n.Source("进入全屏检测"));var clear=Button(L10n.Source("清空轨迹并重测"));c.Controls.Add(Row(open,clear));touch=new TouchCanvas{Font=Font};touchStatus=Label(L10n.Source("等待滑动触摸板，并分别测试左右键。"));c.Controls.Add(touchStatus);touch.Changed+=()=>{touchStatus.Text="轨迹："+(touch.HasMovement?"已记录":"等待滑动")+"　左键："+touch.LeftCount+" 次　右键："+touch.RightCount+" 次";results.Set("touchpad",touch.IsReady?"needsConfirmation":touch.HasMovement||touch.LeftCount>0||touch.RightCount>0?"running":"pending",touch.IsReady?"轨迹和左右键均已识别，请观察是否断触":"请滑动触摸板并分别点按左右键",touch.IsReady);};open.Click+=(s,e)=>OpenTouchpad();clear.Click+=(s,e)=>{results.Reset("touchpad");touch.Reset();OpenTouchpad();};Feedback(c,"touchpad");}
  /// <summary>
  /// Only one touchpad window is kept. FormClosed clears the field only if it still points to this
  /// window, so an older window closing cannot clear a newer one.
  /// </summary>
  void OpenTouchpad(){if(closing||Page!="touchpad"||touchWindow!=null)return;var window=new TouchpadTest(Screen.FromControl(this),touch);touchWindow=window;window.FormClosed+=(s,e)=>{if(touchWindow==window)touchWindow=null;};window.Show(this);}
  /// <summary>
  /// Any previous colour window is closed before a new one opens. When the shown count equals the
  /// total, the item waits for confirmation. Closing the window early returns a running check to
  /// pending.
  /// </summary>
  void BuildScreen(){var c=Content("screen");c.Controls.Add(Label("共 16 种纯色："+string.Join("、",Catalog.Data["screenColors"].Select(x=>(string)x["name"]))));c.Controls.Add(Label(L10n.Source("观察亮点、暗点、色斑和显示不均。左键切换，Esc 或右键退出，提示显示 2 秒。")));var open=Button(L10n.Source("进入纯色检测"));c.Controls.Add(open);screenStatus=Label(L10n.Source("待开始"));c.Controls.Add(screenStatus);open.Click+=(s,e)=>{results.Begin("screen");screen?.Close();screen=new ScreenTest(Screen.FromControl(this));screen.Progress+=(count,total,color)=>{screenStatus.Text="当前："+color+" · 已显示 "+count+" / "+total+" 种颜色";if(count==total)results.Set("screen","needsConfirmation","16 种纯色已显示，请人工确认",true);};screen.FormClosed+=(sender,args)=>{if(results.Get("screen").State=="running")results.Set("screen","pending","已退出纯色检测，可重新开始");};screen.Show(this);};Feedback(c,"screen");}
  /// <summary>
  /// The value -1 marks the default microphone, and the other entries use NAudio input device
  /// indices. Refreshing rebuilds the list and reselects the default.
  /// </summary>
  void BuildAudio(){var c=Content("audio");c.Controls.Add(Label(L10n.Source("播放测试音的同时录音，结束后回放录音，分别确认左右扬声器和麦克风。")));audioMode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=220};audioMode.Items.AddRange(new object[]{"自动：左声道 → 右声道","只测左声道","只测右声道"});audioMode.SelectedIndex=0;microphoneDevices=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=220};microphoneDevices.Items.Add(new Choice{Text="默认麦克风",Value=-1});microphoneDevices.SelectedIndex=0;var refreshMicrophones=Button(L10n.Source("刷新麦克风"));refreshMicrophones.Click+=(s,e)=>{try{microphoneDevices.Items.Clear();microphoneDevices.Items.Add(new Choice{Text="默认麦克风",Value=-1});for(int i=0;i<WaveInEvent.DeviceCount;i++)microphoneDevices.Items.Add(new Choice{Text=WaveInEvent.GetCapabilities(i).ProductName,Value=i});microphoneDevices.SelectedIndex=0;}catch(Exception ex){Log("microphones",ex.Message);audioStatus.Text=ex.Message;}};c.Controls.Add(Row(audioMode,microphoneDevices,refreshMicrophones));audioStart=Button(L10n.Source("开始播放与录音"));speakerStart=Button(L10n.Source("仅播放左右声道"));var stop=Button(L10n.Source("停止"));c.Controls.Add(Row(audioStart,speakerStart,stop));audioStatus=Label(L10n.Source("准备就绪。请使用内置扬声器，并确认系统输出设备和音量。"));c.Controls.Add(audioStatus);
   // The stop button disposes the audio session outright, which ends any running playback or
   // recording. Three Feedback calls put all three audio items on this tab.
   audioStart.Click+=async(s,e)=>await RunAudio(true);speakerStart.Click+=async(s,e)=>await RunAudio(false);stop.Click+=(s,e)=>{audio.Dispose();audioStatus.Text="已停止播放与录音";};c.Controls.Add(Label(L10n.Source("录音仅在内存中回放，不写入磁盘。麦克风权限失败时仍可检测扬声器；离开页面停止。系统单声道设置会影响左右声道区分。")));Feedback(c,"leftSpeaker");Feedback(c,"rightSpeaker");Feedback(c,"microphone");}
  async Task RunAudio(bool record){
   // Capturing both counters lets callbacks from an older run, or from before a page change, be
   // ignored.
   var token=generation;var run=++audioGeneration;
   // Mode index 0 tests both channels, 1 only the left and 2 only the right. For example, mode 1
   // with recording gives leftSpeaker and microphone.
   int mode=audioMode.SelectedIndex;var speakerIds=mode==2?new[]{"rightSpeaker"}:mode==1?new[]{"leftSpeaker"}:new[]{"leftSpeaker","rightSpeaker"};var ids=speakerIds.Concat(record?new[]{"microphone"}:Array.Empty<string>()).ToArray();
   // A microphone error marks only the microphone as pending. The speakers keep running, and later
   // status texts note the error. The leftDone, rightDone and complete stages each move one item
   // to confirmation. On failure or cancellation, items still running return to pending with the
   // status text.
   foreach(var id in ids)results.Begin(id);audioStart.Enabled=speakerStart.Enabled=false;string micError="";try{await audio.Run(mode,record,(int)((Choice)microphoneDevices.SelectedItem).Value,(stage,detail)=>{if(token!=generation||run!=audioGeneration)return;Log(stage,detail);if(stage=="microphoneError"){micError=detail;results.Set("microphone","pending","麦克风未打开："+detail);}var stageTexts=new Dictionary<string,string>{["microphoneOpening"]="正在打开麦克风…",["recording"]="正在录音…",["left"]="正在播放左声道…",["right"]="正在播放右声道…",["speak"]="测试音结束，可以对麦克风说一句话…",["replay"]="正在回放麦克风收到的声音…",["complete"]="回放结束，请确认扬声器和麦克风是否正常。",["speakersComplete"]="声道测试结束，请确认是否听到对应扬声器发声。"};string stageText;if(stageTexts.TryGetValue(stage,out stageText))audioStatus.Text=stageText+(micError.Length>0?" 麦克风未打开："+micError+"；扬声器仍可单独检测。":"");if(stage=="leftDone")results.Set("leftSpeaker","needsConfirmation","左声道播放结束，请确认听感",true);if(stage=="rightDone")results.Set("rightSpeaker","needsConfirmation","右声道播放结束，请确认听感",true);if(stage=="complete")results.Set("microphone","needsConfirmation","录音已回放，请确认收音质量",true);});}catch(Exception e){if(token==generation&&run==audioGeneration){audioStatus.Text=e is OperationCanceledException?"已停止播放与录音":"检测未完成："+e.Message;foreach(var id in ids)if(results.Get(id).State=="running")results.Set(id,"pending",audioStatus.Text);Log("audioError",e.Message);}}
   finally{if(token==generation&&run==audioGeneration&&!closing)audioStart.Enabled=speakerStart.Enabled=true;}}
 }
}
