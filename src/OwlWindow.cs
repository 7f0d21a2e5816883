/*
 * Runs a borderless, transparent desktop widget that shows an owl avatar and reflects a local
 * dashboard's status. Every 5 seconds it polls the dashboard's status endpoint, turns the counts
 * into a mood and a status text, and chirps when new decisions or red alerts appear. The
 * constructor loads preferences and wires mouse and key handlers. On Loaded the window either runs
 * a self-test and closes, or builds the tray icon and starts polling. Poll fills the shared
 * counters, lastStatus and mood, which the tooltip, status popup and menus then read. Position and
 * settings are written back to a JSON state file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace ZalreZo {
 public sealed class OwlWindow : Window {
  private readonly string root, stateFile;
  private readonly Preferences prefs;
  private readonly OwlAvatar owl;
  private readonly DispatcherTimer polling=new DispatcherTimer();
  private readonly Forms.NotifyIcon tray=new Forms.NotifyIcon();
  private readonly HttpClient http=new HttpClient();
  private readonly JavaScriptSerializer json=new JavaScriptSerializer();
  private bool pollingNow, dragging, testing, connected, hasSnapshot, diagnostics;
  private Point down;
  /// <summary>
  /// Counters that each Poll refills from the status response; releases is kept across polls so an
  /// increase can be detected.
  /// </summary>
  private int working, total, decisions, alerts, warnings, releases;
  private string mood="offline", lastStatus="", notice="";
  /// <summary>
  /// MinValue means no chirp cooldown, demo window or happy window is active.
  /// </summary>
  private DateTime lastSound=DateTime.MinValue, demoUntil=DateTime.MinValue, happyUntil=DateTime.MinValue;
  private SoundPlayer player; private MemoryStream soundBuffer;
  /// <summary>
  /// Event keys from the latest successful poll, compared against the next poll to find new items.
  /// </summary>
  private HashSet<string> seenEvents=new HashSet<string>();
  public OwlWindow(bool test, bool diagnose){
   testing=test; diagnostics=diagnose;
   root=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..")); stateFile=Path.Combine(root,".tmp","owl-widget-state.json");
   // Read or parse failures fall back to defaults, and a null result is also replaced. A file
   // without a "Version" key has its size reset to 96. Size is then clamped to 64–160, so a stored
   // 200 becomes 160.
   try{ string raw=File.ReadAllText(stateFile); prefs=json.Deserialize<Preferences>(raw); if(!raw.Contains("\"Version\"")){ prefs.Size=96; prefs.Version=2; } }catch{prefs=new Preferences();} if(prefs==null)prefs=new Preferences(); prefs.Size=Math.Max(64,Math.Min(160,prefs.Size));
   // The widget appears in the taskbar only in diagnostics mode.
   Title="Selrirex — Owl companion"; Width=Height=prefs.Size; WindowStyle=WindowStyle.None; ResizeMode=ResizeMode.NoResize; AllowsTransparency=true; Background=Brushes.Transparent; ShowInTaskbar=diagnostics; Topmost=prefs.AlwaysOnTop; UseLayoutRounding=false;
   owl=new OwlAvatar(Path.Combine(root,"widget","owl-avatar.svg")){Width=prefs.Size,Height=prefs.Size,Motion=prefs.Motion,Cursor=Cursors.Hand}; Content=owl;
   // Keeps the avatar filling the window when a size menu item changes Width and Height.
   SizeChanged+=(_,__)=>{ owl.Width=ActualWidth; owl.Height=ActualHeight; };
   // Capturing the mouse lets moves and the release still reach the owl when the pointer leaves
   // the small window during a drag.
   owl.MouseLeftButtonDown+=(sender,e)=>{ if(e.ClickCount==2)OpenDashboard(); else {down=e.GetPosition(this); dragging=false; owl.CaptureMouse();}};
   // A drag starts only after at least 5 px of Manhattan distance, so a move of (3,1) sums to 4
   // and is still a click. The pointer position is relative to the moving window, so adding its
   // offset from the press point keeps the window under the cursor.
   owl.MouseMove+=(sender,e)=>{ if(e.LeftButton!=MouseButtonState.Pressed||!owl.IsMouseCaptured)return; Point p=e.GetPosition(this); if(!dragging && Math.Abs(p.X-down.X)+Math.Abs(p.Y-down.Y)<5)return; dragging=true; Left+=p.X-down.X; Top+=p.Y-down.Y;};
   // A release without a drag counts as a click and shows the status popup. Every release saves
   // the position.
   owl.MouseLeftButtonUp+=(_,__)=>{ owl.ReleaseMouseCapture(); if(!dragging){ ShowStatus(); owl.Wave(); } dragging=false; Save();};
   // The fresh strip is disposed once it closes, after the clicked item's handler has run.
   owl.MouseRightButtonUp+=(sender,e)=>{ var m=Menu(); m.Closed+=(_,__)=>Dispatcher.BeginInvoke(new Action(m.Dispose)); m.Show(Forms.Cursor.Position);};
   // Escape only hides the window; the tray icon can show it again.
   KeyDown+=(sender,e)=>{ if(e.Key==Key.Escape)Hide(); if(e.Key==Key.Space){e.Handled=true;owl.Wave();} if(e.Key==Key.Return)OpenDashboard();};
   // The IsLoaded check stops moves made before Place runs from overwriting the stored
   // coordinates.
   LocationChanged+=(_,__)=>{ if(IsLoaded)Save(); };
   // Test mode renders, checks and closes without a tray or polling. Otherwise Poll is also called
   // at once, so the first status does not wait for the first 5-second tick.
   Loaded+=async(sender,e)=>{ Place(); if(testing){ SelfTest(); Close(); return; } BuildTray(); polling.Interval=TimeSpan.FromSeconds(5); polling.Tick+=async(_,__)=>await Poll(); polling.Start(); await Poll(); };
   Closed+=(_,__)=>{ polling.Stop(); tray.Visible=false; tray.Dispose(); http.Dispose(); if(player!=null)player.Dispose(); if(soundBuffer!=null)soundBuffer.Dispose(); Save(); };
   // A request that passes 3 seconds fails inside Poll and marks the widget disconnected.
   http.Timeout=TimeSpan.FromSeconds(3);
  }
  /// <summary>
  /// English is used only when Language is exactly "en"; any other value gives Russian.
  /// </summary>
  private string T(string ru,string en){return prefs.Language=="en"?en:ru;}
  /// <summary>
  /// A stored coordinate of -1 means no position was saved, so the owl goes to the work area's
  /// bottom-right corner. Otherwise it is clamped so the window stays inside the virtual screen
  /// across all monitors.
  /// </summary>
  private void Place(){Rect work=SystemParameters.WorkArea; double x=prefs.Left, y=prefs.Top; Left=x==-1?work.Right-Width-24:Math.Max(SystemParameters.VirtualScreenLeft,Math.Min(x,SystemParameters.VirtualScreenLeft+SystemParameters.VirtualScreenWidth-Width)); Top=y==-1?work.Bottom-Height-20:Math.Max(SystemParameters.VirtualScreenTop,Math.Min(y,SystemParameters.VirtualScreenTop+SystemParameters.VirtualScreenHeight-Height));}
  /// <summary>
  /// Test runs never write the state file, and write errors are ignored.
  /// </summary>
  private void Save(){ if(testing)return; try{prefs.Left=Left;prefs.Top=Top;Directory.CreateDirectory(Path.GetDirectoryName(stateFile));File.WriteAllText(stateFile,json.Serialize(prefs));}catch{}}
  public void Reveal(){Show();Activate();owl.Wave();}
  private void OpenDashboard()=>Process.Start(new ProcessStartInfo("http://127.0.0.1:7090/"){UseShellExecute=true});
  /// <summary>
  /// Anything that is not enumerable, including null, counts as 0.
  /// </summary>
  private static int Count(object items){int n=0;var e=items as IEnumerable;if(e!=null)foreach(object i in e)n++;return n;}
  /// <summary>
  /// A missing key gives 0.
  /// </summary>
  private static int Number(Dictionary<string,object> d,string key){return d.ContainsKey(key)?Convert.ToInt32(d[key]):0;}
  /// <summary>
  /// pollingNow stops a tick from starting a second request while one is still awaiting. The local
  /// notice shadows the field until it is copied back below. A missing "summary" throws and is
  /// handled as disconnected.
  /// </summary>
  private async Task Poll(){ if(pollingNow)return; pollingNow=true; try{ string raw=await http.GetStringAsync("http://127.0.0.1:7090/api/status"); var d=json.Deserialize<Dictionary<string,object>>(raw); var s=(Dictionary<string,object>)d["summary"]; working=Number(s,"working"); total=Count(d["lanes"]); decisions=alerts=warnings=0; var current=new HashSet<string>(); string notice="",alertNotice="";
   // A decision is open when "answered" is missing, null or false. The first open decision's text
   // becomes the notice, and its key uses the id, or the text when there is no id.
   if(d.ContainsKey("decisions")) foreach(object o in (IEnumerable)d["decisions"]){var item=(Dictionary<string,object>)o; if(!item.ContainsKey("answered") || item["answered"]==null || (item["answered"] is bool && !(bool)item["answered"])){decisions++;if(notice=="" && item.ContainsKey("what"))notice=Convert.ToString(item["what"]);current.Add("decision:"+(item.ContainsKey("id")?Convert.ToString(item["id"]):Convert.ToString(item["what"])));}}
   // Red items count as alerts and are keyed by who plus action, with "resource" used when action
   // is missing. Yellow and amber count as warnings, and other levels are ignored.
   if(d.ContainsKey("attention")) foreach(object o in (IEnumerable)d["attention"]){var item=(Dictionary<string,object>)o; string level=item.ContainsKey("level")?Convert.ToString(item["level"]):""; if(level=="red"){alerts++; if(alertNotice=="" && item.ContainsKey("text"))alertNotice=Convert.ToString(item["text"]); current.Add("alert:"+(item.ContainsKey("who")?Convert.ToString(item["who"]):"")+":"+(item.ContainsKey("action")&&item["action"]!=null?Convert.ToString(item["action"]):"resource"));} else if(level=="yellow"||level=="amber") warnings++;}
   // Red alert text takes precedence over decision text. A 200-character text becomes its first
   // 177 characters plus "…".
   notice=alertNotice!=""?alertNotice:notice; if(notice.Length>180)notice=notice.Substring(0,177)+"…"; this.notice=notice;
   // connected still holds the previous poll's result here, so no chirp sounds on the first
   // snapshot or on the first poll after a reconnect, even when items are present.
   bool fresh=false; foreach(string key in current) if(!seenEvents.Contains(key))fresh=true; if(hasSnapshot&&connected&&fresh){owl.CallAttention();Chirp(alerts>0?"alert":"attention");}
   // Replacing the set means an item that disappears and later returns counts as new again.
   seenEvents=current;
   // Summary figures can raise the counts but never lower them: one red item with stuck=3 gives
   // alerts=3.
   alerts=Math.Max(alerts,Number(s,"stuck")); warnings=Math.Max(warnings,Number(s,"warn")); int nextReleases=Number(s,"releasesToday");
   // A rise in releasesToday gives a 4-second happy window.
   if(hasSnapshot&&connected&&nextReleases>releases)happyUntil=DateTime.UtcNow.AddSeconds(4);releases=nextReleases; connected=true;}catch{connected=false;}
   pollingNow=false;
   string next=OwlState.Select(connected,working,decisions,alerts,warnings);
   // Happy overrides only working and calm. While a demo is running, status results do not replace
   // the previewed mood.
   if(DateTime.UtcNow<happyUntil && (next=="working"||next=="calm"))next="happy";if(DateTime.UtcNow>=demoUntil)ApplyMood(next,true);
   lastStatus=connected?T("В работе: ","Working: ")+working+"/"+total+"\n"+T("Нужно решений: ","Decisions needed: ")+decisions+"\n"+T("Тревог: ","Critical alerts: ")+alerts:T("Связи с табло нет. Жду подключения.","Dashboard disconnected. Waiting for connection.");
   if(connected&&!string.IsNullOrEmpty(this.notice))lastStatus+="\n\n"+this.notice;
   // hasSnapshot becomes true after the first poll, even if it failed.
   owl.ToolTip=new TextBlock{Text="Selrirex · "+MoodLabel(mood)+"\n"+lastStatus+"\n"+T("Клик — сводка · правая кнопка — настройки","Click: status · right-click: settings"),TextWrapping=TextWrapping.Wrap,MaxWidth=280}; hasSnapshot=true;
   // In diagnostics mode a health snapshot is rewritten on every poll.
   if(diagnostics)try{Directory.CreateDirectory(Path.Combine(root,".tmp"));File.WriteAllText(Path.Combine(root,".tmp","owl-widget-health.json"),json.Serialize(new{connected,mood,prefs.Size,OwlWidth=owl.ActualWidth,OwlHeight=owl.ActualHeight,owl.RenderedFrames,IsVisible,LastPoll=DateTime.UtcNow.ToString("s")}));}catch{}}
  /// <summary>
  /// Unknown mood names, and "calm", fall through to the calm label.
  /// </summary>
  private string MoodLabel(string s){switch(s){case "working":return T("Сосредоточен","Focused");case "happy":return T("Доволен","Happy");case "attention":return T("Нужен твой ответ","Your input is needed");case "alert":return T("Хозяин, нужна помощь!","Hey, I need your help!");case "thinking":return T("Проверим ситуацию","Let’s check this");case "resting":return T("Отдыхаю","Resting");case "offline":return T("Жду связи","Waiting for connection");default:return T("Всё спокойно","All calm");}}
  /// <summary>
  /// Only status-driven changes into alert or attention chirp; demo previews pass fromStatus=false.
  /// </summary>
  private void ApplyMood(string next,bool fromStatus){ bool changed=next!=mood; mood=next; owl.SetMood(next); if(fromStatus&&changed&&hasSnapshot&&(next=="alert"||next=="attention"))Chirp(next);}
  /// <summary>
  /// Nothing plays when sound is off, the window is hidden, or less than 90 s have passed since the
  /// last chirp. lastSound is set before synthesis, so a failure still starts the cooldown. The
  /// buffer holds 9261 samples (22050 × 0.42): two 0.21 s segments, each with a 0.16 s sin² swell
  /// and 0.05 s of silence, falling 850 Hz per second from 740 Hz for alerts or 540 Hz otherwise.
  /// </summary>
  private void Chirp(string kind){ if(!prefs.Sound||!IsVisible||DateTime.UtcNow-lastSound<TimeSpan.FromSeconds(90))return; lastSound=DateTime.UtcNow; try{ if(player!=null)player.Dispose(); if(soundBuffer!=null)soundBuffer.Dispose(); int rate=22050,n=(int)(rate*0.42); soundBuffer=new MemoryStream();BinaryWriter w=new BinaryWriter(soundBuffer);
   // A short synthesized double chirp as 16-bit mono PCM; no sound asset needed.
   w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));w.Write(36+n*2);w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);w.Write((short)1);w.Write((short)1);w.Write(rate);w.Write(rate*2);w.Write((short)2);w.Write((short)16);w.Write(System.Text.Encoding.ASCII.GetBytes("data"));w.Write(n*2);double ph=0;for(int i=0;i<n;i++){double t=i/(double)rate;double local=t%0.21;double envelope=local<0.16?Math.Pow(Math.Sin(Math.PI*local/0.16),2):0;double freq=(kind=="alert"?740:540)-(local*850);ph+=2*Math.PI*freq/rate;w.Write((short)(Math.Sin(ph)*envelope*1500));}soundBuffer.Position=0;
   // The player and buffer stay in fields, because Play returns while playback continues. They are
   // disposed at the next chirp or when the window closes.
   player=new SoundPlayer(soundBuffer);player.Play();}catch{}}
  /// <summary>
  /// The popup opens to the left of the window and closes on an outside click. Its button closes it
  /// before opening the dashboard.
  /// </summary>
  private void ShowStatus(){ owl.Acknowledge(); var pop=new Popup{PlacementTarget=this,Placement=PlacementMode.Left,AllowsTransparency=true,StaysOpen=false}; var panel=new StackPanel{Margin=new Thickness(14),MaxWidth=260};panel.Children.Add(new TextBlock{Text="Selrirex · "+MoodLabel(mood),Foreground=Brushes.Bisque,FontSize=14,TextWrapping=TextWrapping.Wrap});panel.Children.Add(new TextBlock{Text=lastStatus,Foreground=Brushes.LightGray,FontSize=12,Margin=new Thickness(0,8,0,12),TextWrapping=TextWrapping.Wrap}); var button=new Button{Content=T("Открыть табло","Open dashboard"),Padding=new Thickness(10,5,10,5)}; button.Click+=(_,__)=>{pop.IsOpen=false;OpenDashboard();}; panel.Children.Add(button); pop.Child=new Border{Background=new SolidColorBrush(Color.FromRgb(32,32,32)),BorderBrush=new SolidColorBrush(Color.FromRgb(74,74,74)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Child=panel}; pop.IsOpen=true;}
  /// <summary>
  /// A new strip is built on every call, so checkmarks and labels match the current preferences.
  /// After a size change, Place clamps the position again for the new size.
  /// </summary>
  private Forms.ContextMenuStrip Menu(){ var m=new Forms.ContextMenuStrip(); m.Items.Add(T("Показать Selrirex","Show Selrirex"),null,(_,__)=>Reveal()); m.Items.Add(T("Открыть табло","Open dashboard"),null,(_,__)=>OpenDashboard()); m.Items.Add(T("Помахать крылом","Wave hello"),null,(_,__)=>owl.Wave()); var size=new Forms.ToolStripMenuItem(T("Размер","Size")); foreach(int s in new[]{64,80,96,120,160}){var it=new Forms.ToolStripMenuItem(s+" px"){Checked=prefs.Size==s}; it.Click+=(_,__)=>{prefs.Size=s;Width=Height=s;Place();Save();}; size.DropDownItems.Add(it);} m.Items.Add(size);
   var motion=new Forms.ToolStripMenuItem(T("Живая анимация","Living animation")){Checked=prefs.Motion}; motion.Click+=(_,__)=>{prefs.Motion=!prefs.Motion;owl.Motion=prefs.Motion;Save();}; m.Items.Add(motion);
   var sound=new Forms.ToolStripMenuItem(T("Тихие звуки (редко)","Soft sounds (infrequent)")){Checked=prefs.Sound}; sound.Click+=(_,__)=>{prefs.Sound=!prefs.Sound;Save();}; m.Items.Add(sound);
   var top=new Forms.ToolStripMenuItem(T("Поверх окон","Always on top")){Checked=prefs.AlwaysOnTop}; top.Click+=(_,__)=>{prefs.AlwaysOnTop=!prefs.AlwaysOnTop;Topmost=prefs.AlwaysOnTop;Save();}; m.Items.Add(top);
   // A preview holds its mood for 8 seconds against status updates. Only the alert preview chirps,
   // and it still obeys the cooldown.
   var emotions=new Forms.ToolStripMenuItem(T("Посмотреть эмоции · демо","Preview emotions · demo")); foreach(string moodName in new[]{"calm","working","happy","attention","alert","thinking","resting","offline"}){emotions.DropDownItems.Add(MoodLabel(moodName),null,(_,__)=>{demoUntil=DateTime.UtcNow.AddSeconds(8);ApplyMood(moodName,false);if(moodName=="alert")Chirp(moodName);});} m.Items.Add(emotions);
   // New labels appear the next time a menu is built; the tooltip changes on the next poll.
   m.Items.Add("Русский / English",null,(_,__)=>{prefs.Language=prefs.Language=="ru"?"en":"ru";Save();}); m.Items.Add(new Forms.ToolStripSeparator());
   m.Items.Add(T("Скрыть / свернуть в трей","Hide / minimize to tray"),null,(_,__)=>{Hide();Save();}); m.Items.Add(T("Закрыть только виджет","Exit widget only"),null,(_,__)=>Close()); return m;}
  /// <summary>
  /// Adding an item to the tray strip removes it from the fresh strip, so the loop keeps taking
  /// item 0 until the fresh strip is empty. The tray menu is rebuilt this way on every opening.
  /// </summary>
  private void BuildTray(){ using(System.Drawing.Bitmap bitmap=new System.Drawing.Bitmap(Path.Combine(root,"brand","exports","mark-champagne-64.png"))){ tray.Icon=System.Drawing.Icon.FromHandle(bitmap.GetHicon()); } tray.Text="Selrirex"; tray.Visible=true; tray.MouseClick+=(sender,e)=>{if(e.Button==Forms.MouseButtons.Left)Reveal();}; tray.ContextMenuStrip=Menu(); tray.ContextMenuStrip.Opening+=(_,__)=>{var fresh=Menu();tray.ContextMenuStrip.Items.Clear();while(fresh.Items.Count>0)tray.ContextMenuStrip.Items.Add(fresh.Items[0]);fresh.Dispose();};}
  /// <summary>
  /// Renders each of the 8 moods at pose time 2.7 into 256×256 PNGs, then checks the mood priority
  /// offline &gt; alert &gt; attention &gt; thinking &gt; working &gt; calm. A mismatch throws
  /// before result.json is written.
  /// </summary>
  private void SelfTest(){string directory=Path.Combine(root,".tmp","owl-widget-selftest");Directory.CreateDirectory(directory);Width=Height=160;foreach(string m in new[]{"calm","working","happy","attention","alert","thinking","resting","offline"}){owl.RenderPose(m,2.7);owl.Measure(new Size(256,256));owl.Arrange(new Rect(0,0,256,256));owl.UpdateLayout();var encoder=new PngBitmapEncoder();var bmp=new RenderTargetBitmap(256,256,96,96,PixelFormats.Pbgra32);bmp.Render(owl);encoder.Frames.Add(BitmapFrame.Create(bmp));using(var stream=File.Create(Path.Combine(directory,m+".png")))encoder.Save(stream);}if(OwlState.Select(false,2,1,1,1)!="offline"||OwlState.Select(true,2,1,1,1)!="alert"||OwlState.Select(true,2,1,0,1)!="attention"||OwlState.Select(true,2,0,0,1)!="thinking"||OwlState.Select(true,2,0,0,0)!="working"||OwlState.Select(true,0,0,0,0)!="calm")throw new Exception("Mood priority test failed");File.WriteAllText(Path.Combine(directory,"result.json"),json.Serialize(new{AllowsTransparency,Width,Height,Frames=8,Renderer="cached vector rig",Status="passed",SoundCooldown=90,Failures=0}));}
 }
}
