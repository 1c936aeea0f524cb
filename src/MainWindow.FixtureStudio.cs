/*
 * Builds the studio's main window and its pages. The constructor sets up navigation, language, the
 * USB DMX search and the main render timer. Navigate rebuilds the Page panel for the chosen
 * section. The Live page writes colours, dimmer and pan/tilt into show.Frame for the fixtures that
 * the current group and liveSelection pick, and it records cues with motion and effect clips. The
 * fixture detector dialog pauses playback and the main timer, drives one channel range from its
 * own faders, and saves the chosen channel roles as a named profile that it can also patch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace WelraRen;
public partial class MainWindow {
 /// <summary>
 /// Modal dialog for working out a fixture's channel layout. PREPARAR FADERS builds a throwaway
 /// test fixture. LIBERAR TESTE lets this dialog's own 40 ms timer send the faders. SALVAR
 /// PERSONALIDADE stores the picked roles under the model name. Playback and the main timer are
 /// halted for the dialog's lifetime and restored in the finally block at the end.
 /// </summary>
 void FixtureDetector()
 {
  var w=new Window{Title="Fixture Detector • EVVALOR Sonorização",Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,Width=850,Height=720,MinWidth=650,MinHeight=500,Background=new SolidColorBrush(ColorFrom("#161719")),Foreground=Brushes.White,FontSize=14};
  var root=new DockPanel{Margin=new Thickness(14)};w.Content=root;
  var head=new StackPanel();DockPanel.SetDock(head,Dock.Top);root.Children.Add(head);
  head.Children.Add(T("Fixture Detector",23));
  head.Children.Add(T("Primeiro leia o aparelho real por Art-Net/sACN (recomendado): o gerenciador DMX retorna DMX invertido, Personality e tipo real do protocolo. Depois clique em identificar para gerar a máscara.",13));
  var config=new WrapPanel();head.Children.Add(config);
  // Index 0 is a plain string rather than a Fixture, so load() sees a null target and treats it as
  // a new fixture.
  var fixture=new ComboBox{MinWidth=240,Margin=new Thickness(4)};fixture.Items.Add("Novo aparelho / endereço livre");foreach(var f in show.Fixtures.OrderBy(f=>f.Address))fixture.Items.Add(f);fixture.SelectedIndex=0;
  var addr=Box("1",70);var count=Box("16",70);var kind=Combo(["Moving","Atomic","PAR LED","Outro"]);var name=Box("",200);
  void Field(string l,Control c){config.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(5),Children={T(l),c}});}
  Field("Aparelho",fixture);Field("Endereço",addr);Field("Canais",count);Field("Categoria",kind);Field("Nome do modelo",name);
  var actions=new WrapPanel();head.Children.Add(actions);
  var status=T("Selecione uma assinatura para começar.",13);head.Children.Add(status);
  var suggestion=T("As sugestões aparecem sem obrigar resposta: inversão, PAN/TILT, cores, strobe e efeitos podem ser mapeados em qualquer ordem.",13);head.Children.Add(suggestion);
  var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(scroll);
  var rows=new StackPanel();scroll.Content=rows;
  // Role vocabulary offered in every channel pick; its first entry is the default for channels
  // with no known role.
  string[] roles=["desconhecido","pan","panFine","tilt","tiltFine","moveSpeed","dimmer","shutter","strobe","red","green","blue","white","amber","uv","colorWheel","gobo","prism","focus","zoom","iris","macro","effectSpeed","ringDimmer","ringMode","ringEffect","ringColor","ring","strobeRGB","modeRGB","speedRGB","strobeWhite","modeWhite","speedWhite","reset","other"];
  var applyPatch=new CheckBox{Content="Aplicar ao aparelho selecionado ou adicionar ao Patch",Margin=new Thickness(4)};head.Children.Add(applyPatch);
  var template=Combo(["Sem modelo",.. Profiles.All.Keys]);Field("Mapa base",template);
  // test, start and n describe the range the faders drive: start is a 1-based DMX address and n is
  // the channel count. enabled gates whether tick writes that range; target is the existing
  // fixture being edited, or null.
  List<ComboBox> picks=[];List<Slider> sliders=[];Fixture? test=null;int start=0,n=0;bool enabled=false;Fixture? target=null;
  // vocabulary keeps the original array while roles may be replaced, so refresh() tells "no
  // template or fixture" apart from a chosen role list by comparing references.
  var vocabulary=roles;
  // Picking a template swaps roles for that profile's list, and refresh() then preselects it.
  // Choosing "Sem modelo" at index 0 leaves roles as it was.
  var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(40)};timer.Tick+=tick;fixture.SelectionChanged+=(_,_)=>load();template.SelectionChanged+=(_,_)=>{if(template.SelectedIndex>0)roles=Profiles.All[(string)template.SelectedItem!];refresh();};
  actions.Children.Add(B("PREPARAR FADERS",prepare,"#0D6EFD"));actions.Children.Add(B("LIBERAR TESTE",arm,"#198754"));actions.Children.Add(B("ZERAR / BLOQUEAR",zero,"#B02A37"));actions.Children.Add(B("SALVAR PERSONALIDADE",save,"#0D6EFD"));
  // The main Tick is stopped while the dialog is open, so this tick keeps the output fresh; the faders reach the tested range only while the test is enabled.
  void tick(object? s,EventArgs e){if(enabled&&test!=null)for(int i=0;i<n&&i<sliders.Count;i++)show.Frame[start-1+i]=(byte)sliders[i].Value;usb.Publish(black?new byte[DmxUsb.UniverseSize]:show.Frame);}
  // For a new fixture, the suggested address is the first channel after the highest patched
  // footprint, capped at 512. For example, fixtures at 1 (16 ch) and 40 (8 ch) give 48; an empty
  // patch gives 1.
  void load(){target=fixture.SelectedItem as Fixture;if(target!=null){addr.Text=target.Address.ToString();count.Text=target.Roles.Length.ToString();name.Text=target.Profile;roles=target.Roles;}else addr.Text=Math.Min(512,show.Fixtures.Select(f=>f.Address+f.Roles.Length).DefaultIfEmpty(1).Max()).ToString();refresh();}
  // One row per channel: the role picks offer the vocabulary plus the template's or fixture's roles, which preselect the channel.
  void refresh()
  {rows.Children.Clear();picks.Clear();sliders.Clear();if(!int.TryParse(count.Text,out int c))return;var items=vocabulary.Union(roles).ToList();
   // Every channel starts as the role preselected from roles when one exists for that index,
   // otherwise the first vocabulary entry. The slider snaps to whole steps from 0 to 255, and its
   // label mirrors the value.
   for(int i=0;i<Math.Clamp(c,0,512);i++){var pick=new ComboBox{ItemsSource=items,SelectedItem=roles!=vocabulary&&i<roles.Length?roles[i]:vocabulary[0],Width=170,Margin=new Thickness(4)};var value=T("0",13);var slider=new Slider{Minimum=0,Maximum=255,Width=380,Margin=new Thickness(4),TickFrequency=1,IsSnapToTickEnabled=true};slider.ValueChanged+=(_,e)=>value.Text=$"{e.NewValue:0}";picks.Add(pick);sliders.Add(slider);rows.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,Children={T($"CH {i+1:000}",13),pick,slider,value}});}}
  // zero() runs before test, start and n are replaced, so it clears the previous test range in
  // show.Frame. The new fixture's roles are all the default role, and refresh() recreates the
  // sliders at 0.
  void prepare(){var t=new Fixture{Name=name.Text,Profile=name.Text,Address=(int)Limit(addr,1,512),Roles=Enumerable.Repeat(vocabulary[0],(int)Limit(count,1,512)).ToArray()};Validate([t]);zero();test=t;start=t.Address;n=t.Roles.Length;refresh();status.Text=$"Faders prontos em A{start:000}–A{start+n-1:000}. Clique em LIBERAR TESTE.";}
  // The exception surfaces as a message box through the handler that B() attaches to every button.
  void arm(){if(test==null)throw new Exception("Clique em PREPARAR FADERS primeiro.");enabled=true;status.Text=$"Teste liberado: os faders enviam A{start:000}–A{start+n-1:000}.";}
  // Only the test range is cleared in show.Frame; the rest of the frame keeps what live control
  // wrote.
  void zero(){enabled=false;foreach(var s in sliders)s.Value=0;if(test!=null)Array.Clear(show.Frame,start-1,n);status.Text="Faders zerados e teste bloqueado.";}
  void save()
  {var key=name.Text.Trim();if(key.Length==0||picks.Count==0)throw new Exception("Informe o nome do modelo e os canais.");var map=picks.Select(c=>(string)c.SelectedItem).ToArray();Fixture? f=null;int a=0;
   // With the patch option on, a new fixture gets its place from PlanAutoPatch. An existing one is
   // checked against every other fixture at the new address with the new role map, so it does not
   // conflict with its own current range.
   if(applyPatch.IsChecked==true){a=(int)Limit(addr,1,512);if(target==null)f=PlanAutoPatch(show.Fixtures,key,map,1,a,key,false)[0];else{Validate(show.Fixtures.Where(x=>x!=target).Append(new Fixture{Address=a,Roles=map}));f=target;}}
   // The profile is saved whether or not the patch option is on.
   SaveDetectedProfile(key,map);
   // Patch order: validated above, then clear the old and new ranges, change the patch and save it. The fixture gets its own copy of the roles.
   if(f!=null){if(f==target)ClearPatchRange(f.Address,f.Roles.Length);ClearPatchRange(a,map.Length);f.Profile=key;f.Roles=map.ToArray();f.Address=a;if(target==null)show.Fixtures.Add(f);SaveStartupPatch();}
   status.Text=$"Personalidade {key} salva"+(f==null?".":$" e aplicada a {f.Name} em A{a:000}.");}
  // Live playback, auto show, movement and effect are all stopped, and the main timer is halted,
  // so only this dialog's tick writes the output while it is open.
  load();playing=auto=false;playback.Stop();motion="Parado";effect="Nenhum";this.timer.Stop();
  // The finally block runs even if the dialog throws. It blocks and zeroes the faders, clears the
  // test range, sends one last frame, restarts the main timer and rebuilds the current page so it
  // reflects any patch change.
  try{timer.Start();w.ShowDialog();}finally{timer.Stop();zero();if(test!=null)Array.Clear(show.Frame,start-1,n);usb.Publish(black?new byte[DmxUsb.UniverseSize]:show.Frame);this.timer.Start();Navigate(page);}
 }
 /// <summary>
 /// Grid of buttons for the current group's fixtures that edits liveSelection. A null liveSelection
 /// means every fixture counts as selected, while an empty set means none does. anchor remembers
 /// the last single click for Shift range selection.
 /// </summary>
 void BuildLiveSelection()
 {
  H("Equipamentos do grupo");
  Page.Children.Add(T("Selecione os canais do show para mover, trocar modelo, rotacionar ou modificar qualquer equipamento visível com segurança.",12));
  var fixtures=GroupFixtures().ToList();
  var tools=Row();var count=T("",13);var grid=Row();var buttons=new Dictionary<Guid,Button>();int anchor=-1;
  void Mark()
  {
   // liveSelection?.Contains(...)!=false is true both when the set holds the id and when the set
   // is null.
   count.Text=$"{fixtures.Count(f=>liveSelection?.Contains(f.Id)!=false)}/{fixtures.Count} canais visíveis selecionados";
   foreach(var f in fixtures)if(buttons.TryGetValue(f.Id,out var b))b.Background=new SolidColorBrush(ColorFrom(liveSelection?.Contains(f.Id)!=false?"#0D6EFD":"#2B2F35"));
  }
  tools.Children.Add(B("TODOS",()=>{if(liveSelection==null)liveSelection=new();foreach(var f in fixtures)liveSelection.Add(f.Id);Mark();}));
  tools.Children.Add(B("NENHUM",()=>{liveSelection=[];Mark();}));
  // When nothing was chosen yet (null, meaning all), the set is first filled with every visible
  // id, so inverting leaves the visible fixtures unselected.
  tools.Children.Add(B("INVERTER",()=>{if(liveSelection==null)liveSelection=fixtures.Select(f=>f.Id).ToHashSet();foreach(var f in fixtures)if(!liveSelection.Add(f.Id))liveSelection.Remove(f.Id);Mark();}));
  tools.Children.Add(count);
  for(var i=0;i<fixtures.Count;i++)
  {
   var j=i;var f=fixtures[j];
   // Show the real DMX footprint, not merely the profile title. This makes
   // overlaps visible immediately when a device consumes address + 1/2/3/4.
   var box=new StackPanel{Width=118};box.Children.Add(FixtureIcon(IsTrack(f,"Moving")?"Moving":IsTrack(f,"Strobo")?"Strobo":"PAR LED"));box.Children.Add(T(f.Name,12));box.Children.Add(T($"DMX {f.Address:000}–{f.Address+f.Roles.Length-1:000}",11));box.Children.Add(T(string.IsNullOrWhiteSpace(f.Group)?f.Profile:f.Group,10));
   var b=new Button{Content=box,ToolTip=f.ToString(),MinHeight=88};
   b.Click+=(_,_)=>
   {
    // Shift selects the inclusive range between anchor and this index in either direction. For
    // example, anchor 2 and click 5 add indices 2 to 5. The range is only added; it never
    // deselects.
    if(Keyboard.Modifiers==ModifierKeys.Shift&&anchor>=0){var a=anchor;var range=a<j?fixtures.Skip(a).Take(j-a+1).ToList():fixtures.Skip(j).Take(a-j+1).ToList();liveSelection??=new();foreach(var x in range)liveSelection.Add(x.Id);}
    else if(liveSelection==null||liveSelection.Count==0){liveSelection=new(){f.Id};anchor=j;}
    else if(!liveSelection.Add(f.Id))liveSelection.Remove(f.Id);
    Mark();
   };
   buttons.Add(f.Id,b);grid.Children.Add(b);
  }
  Mark();
 }
 public MainWindow()
 {
  InitializeComponent();InitUpdates();
  RemoteButton.Click+=(_,_)=>RemoteSettings();
  Closed+=(_,_)=>StopRemote();
  Title="ObsaRa • Studio "+typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
  ToolTip=AppContext.BaseDirectory;
  // Each button's Tag keeps the untranslated page key. Navigate compares against it, and
  // RefreshLanguage retranslates from it.
  foreach(var n in new[]{"LIVE","TIMELINE","SAMPLES","AUTO PATCH","PATCH","CALIBRAÇÃO","AUTOMÁTICO","CANAIS","PALCO 3D","DMX","PIXEL FX"}){var b=B(UiLanguage.T(n),()=>Navigate(n),n=="AUTO PATCH"?"#0D6EFD":null);b.Tag=n;Navigation.Children.Add(b);}
  RefreshLanguage();
  LanguageButton.Click+=(_,_)=>UiLanguage.Choose(this,RefreshLanguage);
  // Saved profiles load before the patch, then the Live page is built, and an all-zero universe is
  // sent so the output starts dark.
  LoadDetectedProfiles();LoadStartupPatch();Navigate("LIVE");usb.Publish(new byte[DmxUsb.UniverseSize]);
  timer.Tick+=(_,_)=>Tick();timer.Start();
  LoadUsbPreference();usb.EnableAuto();
  // The USB adapter is searched again every two seconds; SearchUsbAsync skips a search while
  // another is still running.
  var search=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};search.Tick+=async(_,_)=>await SearchUsbAsync();search.Start();
  Loaded+=async(_,_)=>{usb.EnableAuto();await SearchUsbAsync();};
  Closed+=(_,_)=>search.Stop();
  // The patch is saved and the USB device disposed in a finally block, so both happen even if
  // stopping the audio timecode throws.
  Closed+=(_,_)=>{timer.Stop();CloseNativePreview();try{StopAudioTimecode();}finally{SaveStartupPatch();usb.Dispose();}};
 }
 async Task SearchUsbAsync()
 {
  // usbSearchRunning keeps the two-second timer and the Loaded handler from running overlapping
  // searches on the worker thread.
  if(usbSearchRunning)return;usbSearchRunning=true;
  try{await Task.Run(()=>usb.Search());SaveUsbPreference();}finally{usbSearchRunning=false;}
 }
 void RefreshLanguage()
 {
  SaveShowButton.Content=UiLanguage.T("SALVAR SHOW");OpenShowButton.Content=UiLanguage.T("ABRIR SHOW");LanguageButton.Content=UiLanguage.T("IDIOMA");
  foreach(var b in Navigation.Children.OfType<Button>())if(b.Tag is string c)b.Content=UiLanguage.T(c);
  LicenseButton.Content=UiLanguage.T("MINHA LICENÇA")+" / "+UiLanguage.T("ALTERAR PLANO");
 }
 /// <summary>
 /// Any exception from the action is shown as a message box, which is how the validation exceptions
 /// thrown throughout these pages reach the user.
 /// </summary>
 Button B(string s,Action a,string? color=null)
 {
  var b=new Button{Content=s};
  if(color!=null)b.Background=(Brush)new BrushConverter().ConvertFromString(color)!;
  b.Click+=(_,_)=>{try{a();}catch(Exception e){MessageBox.Show(e.Message,"ObsaRa");}};
  return b;
 }
 TextBlock T(string s,int size=14)=>new(){Text=s,FontSize=size,TextWrapping=TextWrapping.Wrap};
 void H(string s)=>Page.Children.Add(T(s,22));
 WrapPanel Row(){var r=new WrapPanel();Page.Children.Add(r);return r;}
 TextBox Box(string s,double w=120)=>new(){Text=s,Width=w};
 ComboBox Combo(IEnumerable<string> s)=>new(){ItemsSource=s,SelectedIndex=0,MinWidth=160,Margin=new Thickness(4)};
 /// <summary>
 /// Parses with the current culture, so the decimal separator follows the system settings;
 /// unparsable text throws and surfaces through B().
 /// </summary>
 double Num(TextBox b)=>double.Parse(b.Text,CultureInfo.CurrentCulture);
 /// <summary>
 /// Rejects NaN, infinity and values outside the inclusive range with a message naming the range.
 /// </summary>
 double Limit(TextBox b,double min,double max){var v=Num(b);if(!double.IsFinite(v)||v<min||v>max)throw new Exception($"Valor entre {min} e {max}");return v;}
 void Slide(string name,double min,double max,double val,Action<double> action)
 {
  var label=T($"{name}: {val:0.0}");Page.Children.Add(label);
  var s=new Slider{Minimum=min,Maximum=max,Value=val,Width=340,HorizontalAlignment=HorizontalAlignment.Left};
  s.ValueChanged+=(_,e)=>{label.Text=$"{name}: {e.NewValue:0.0}";action(e.NewValue);};
  Page.Children.Add(s);
 }
 IEnumerable<Fixture> GroupFixtures()=>show.Fixtures.Where(f=>MatchesGroup(f,group)).OrderBy(f=>f.Address);
 /// <summary>
 /// A null liveSelection returns the whole group.
 /// </summary>
 IEnumerable<Fixture> Selected()=>GroupFixtures().Where(f=>liveSelection==null||liveSelection.Contains(f.Id));
 /// <summary>
 /// Writes every channel whose role matches, not just the first, clamping the value to 0–255.
 /// </summary>
 void Set(byte[] frame,Fixture f,string role,int value){for(var i=0;i<f.Roles.Length;i++)if(f.Roles[i]==role)frame[f.Address-1+i]=(byte)Math.Clamp(value,0,255);}
 void Color(byte[] f,Fixture fx,int r,int g,int b,int w){Set(f,fx,"red",r);Set(f,fx,"green",g);Set(f,fx,"blue",b);Set(f,fx,"white",w);}
 // Dimmer is an intensity wrapper.  RGB fixtures without a discrete dimmer
 // channel must therefore scale every colour channel, White included.
 void Intensity(byte[] f,Fixture fx,int v)
 {
  // Without a dimmer channel, each existing colour value is scaled by v/255 using integer
  // arithmetic. For example, 200 at v=128 becomes 200*128/255 = 100. The result depends on what
  // the frame already holds.
  if(fx.Roles.Contains("dimmer"))Set(f,fx,"dimmer",v);
  else foreach(var r in new[]{"red","green","blue","white"})for(int i=0;i<fx.Roles.Length;i++)if(fx.Roles[i]==r)f[fx.Address-1+i]=(byte)(f[fx.Address-1+i]*v/255);
 }
 void Axis(byte[] f,Fixture fx,string role,double v)
 {
  // v is a 0–1 fraction of travel; inversion mirrors it before the fixture's limits are applied.
  bool pan=role=="pan";if(pan?fx.InvertPan:fx.InvertTilt)v=1-v;
  // Pan and tilt limits are percentages. The fraction is mapped into lo..hi and then to 16 bits.
  // For example, limits 0–100 and v=0.5 give 32767.5, which Math.Round takes to the even 32768.
  double lo=pan?fx.PanMin:fx.TiltMin,hi=pan?fx.PanMax:fx.TiltMax;int x=(int)Math.Round(65535*Math.Clamp((lo+(hi-lo)*v)/100,0,1));
  // The high byte goes to the coarse channel and the low byte to the matching Fine channel, if the
  // fixture has one. For 32768 that is 128 and 0.
  Set(f,fx,role,x>>8);Set(f,fx,role+"Fine",x&255);
 }
 void Navigate(string n)
 {
  // Leaving a page tears down its live hooks first. The stage view capture runs once and is
  // dropped. Audio recording is finished unless the target is TIMELINE or PALCO 3D.
  pixelLive=null;captureStageView?.Invoke();captureStageView=null;if(n is "PATCH" or "AUTO PATCH" or "CANAIS")CloseNativePreview();if(audioRec&&n!="TIMELINE"&&n!="PALCO 3D")FinishAudioRec(false);
  // Those two pages manage their own scrolling, so the outer scroll is disabled for them. Page
  // references are nulled because the page is rebuilt from scratch.
  page=n;PageScroll.VerticalScrollBarVisibility=(n=="TIMELINE"||n=="PALCO 3D")?ScrollBarVisibility.Disabled:ScrollBarVisibility.Auto;foreach(var b in Navigation.Children.OfType<Button>())b.Background=new SolidColorBrush(ColorFrom((string)b.Tag==n?"#0D6EFD":"#343A40"));Page.Children.Clear();timeLabel=null;head=null;timeline=null;
  switch(n){
   case"LIVE":Live();break;
   case"TIMELINE":Timeline();break;case"SAMPLES":SamplePage();break;case"AUTO PATCH":AutoPatchPage();break;case"PATCH":Patch();break;case"CALIBRAÇÃO":Calibrate();break;case"AUTOMÁTICO":AutoPage();break;
   case"PALCO 3D":StagePage(null);break;case"DMX":DmxPage();break;case"PIXEL FX":PixelPage();break;case"CANAIS":Channels();break;
  }
 }
 void Live()
 {
  // Picking a group resets liveSelection to null, so the whole new group starts selected, then
  // rebuilds the page.
  H("Mesa Live / Programador");var g=Row();foreach(var name in GroupNames())g.Children.Add(B(name,()=>{group=name;liveSelection=null;Navigate("LIVE");},group==name?"#0D6EFD":null));
  BuildLiveSelection();
  H("Paleta de cores");
  // The colour keys also own the White channel: only Branco lights it.
  g=Row();
  foreach((string name,int r,int gr,int b,string c) in new[]{("Vermelho",255,0,0,"#A92336"),("Verde",0,255,0,"#198754"),("Azul",0,0,255,"#2447A8"),("Golden",255,170,0,"#926514"),("Roxo",170,0,255,"#7533A5"),("Ciano",0,255,255,"#0D6EFD"),("Branco",255,255,255,"#626E80")})
   g.Children.Add(B(name,()=>{foreach(var f in Selected())Color(show.Frame,f,r,gr,b,name=="Branco"?255:0);},c));
  // Writes only dimmer channels, unlike Intensity, so fixtures without a dimmer role are not
  // affected by this slider.
  Slide("Dimmer",0,255,0,v=>{foreach(var f in Selected())Set(show.Frame,f,"dimmer",(int)v);});
  Slide("PAN",0,100,50,v=>{foreach(var f in Selected())Axis(show.Frame,f,"pan",v/100);});
  Slide("TILT",0,100,50,v=>{foreach(var f in Selected())Axis(show.Frame,f,"tilt",v/100);});
  Row().Children.Add(B("PAD XY • PAN / TILT",()=>OpenMovingPad(false),"#0D6EFD"));
  H("Movimentos");g=Row();
  foreach(var m in new[]{"Parado"}.Concat(MotionEffects.Where(m=>!IsFastMotion(m))))g.Children.Add(B(m,()=>SetLiveMotion(m,Selected())));
  H("Movimentos rápidos");g=Row();
  // A fast movement loads its default cycle and amplitude, then rebuilds the page so the sliders
  // below show those values.
  foreach(var m in FastMotionEffects)g.Children.Add(B(m,()=>{SetLiveMotion(m,Selected());cycle=DefaultMotionCycle(m);amplitude=DefaultMotionAmplitude(m);Navigate("LIVE");},"#6741A5"));
  Slide("Ciclo (s)",.5,40,cycle,v=>cycle=v);
  Slide("Amplitude (%)",0,100,amplitude,v=>amplitude=v);
  Slide("Defasagem (°)",0,180,phase,v=>phase=v);
  H("Efeitos ao vivo");
  g=Row();
  // Pressing the active effect again switches it off.
  foreach(var e in new[]{"Pulse","Chase","Blinder","Strobo","Nenhum"})g.Children.Add(B(e,()=>effect=effect==e?"Nenhum":e));
  g.Children.Add(B("GRAVAR CUE",()=>{Record(false);Navigate("TIMELINE");},"#0D6EFD"));
 }
 void Record(bool timelineRecord=false)
 {
  // Recording is refused during playback, audio recording or the auto show. Tick() runs first so
  // output holds the rendered frame being captured.
  if(playing||audioRec||auto)return;Tick();PushTimelineUndo("Gravar CUE");
  // A cue from the Live page is appended at the show's end; a timeline recording starts at the
  // cursor, pushed to the end when sequential insert is on.
  var start=timelineRecord?SequentialStart(cursor):ShowEnd();
  // output.ToArray() stores a copy, so later frames don't change the cue.
  show.Cues.Add(new Cue{Name=$"Cue {show.Cues.Count+1:00}",Start=start,Frame=output.ToArray()});
  RecordLiveLayers(show.Clips,start,6);AdvanceInsert();
 }
 // A movement runs on the fixtures it was set on; "Parado" stops it and forgets them.
 void SetLiveMotion(string name,IEnumerable<Fixture> fixtures){motion=name;liveMotionIds=name=="Parado"?null:fixtures.Select(f=>f.Id).ToArray();}
 IEnumerable<Fixture> MotionTargets()=>show.Fixtures.Where(f=>liveMotionIds?.Contains(f.Id)==true);
 // With sequential insert on, a new block starts where the show's last block ends and the cursor then moves past it; off, `at` stands.
 double SequentialStart(double at)=>sequentialInsert?Math.Max(at,ShowEnd()):at;
 void AdvanceInsert(){if(sequentialInsert){cursor=ShowEnd();rangeStart=rangeEnd=null;}}
 // A cue holds one frame: the live movement and live effect that Tick renders over it are kept as clips, one per fixture.
 void RecordLiveLayers(List<Clip> clips,double start,double duration)
 {
  // Each motion clip's ChaseOffset is that fixture's position in the target list, starting at 0.
  int i=0;if(motion!="Parado")foreach(var f in MotionTargets())clips.Add(new Clip{Track="Moving",Name=motion,FixtureId=f.Id,ChaseOffset=i++,Start=start,Duration=duration,Cycle=cycle,Amplitude=amplitude,Phase=phase});
  // Tick's live rates: Strobo 4 Hz on/off, Pulse sin(6t), Chase one step every quarter second.
  int j=0;if(effect!="Nenhum")foreach(var f in Selected())clips.Add(new Clip{Track=Kind(f),Name=effect,FixtureId=f.Id,ChaseOffset=j++,Start=start,Duration=duration,Cycle=effect switch{"Strobo"=>.5,"Pulse"=>Math.PI/3,_=>1},Phase=0});
 }
 // Manual control from the desk or the remote: what is on stage is frozen into show.Frame and playback and the auto show stop; writing pan/tilt also stops the live movement.
 void BeginStageManual(bool motionChannels)
 {
  // output is cloned before playback stops, so show.Frame continues from exactly what was on
  // stage.
  if(playing||auto){var stage=(byte[])output.Clone();playing=false;playback.Stop();StopAuto();show.Frame=stage;}
  if(motionChannels)SetLiveMotion("Parado",[]);
 }
 static Color ColorFrom(string s)=>(Color)ColorConverter.ConvertFromString(s);
 /// <summary>
 /// The fixed group names come first, then the groups used by fixtures and clips, with blanks
 /// dropped and duplicates removed regardless of case.
 /// </summary>
 IEnumerable<string> GroupNames()=>new[]{"Todos","EVVALOR","EVVALOR ST-S603","EVVALOR Atomic","Moving","Atomic","PAR LED"}.Concat(show.Fixtures.Select(f=>f.Group)).Concat(show.Clips.Select(c=>c.Group)).Where(g=>!string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.OrdinalIgnoreCase);
 bool MatchesGroup(Fixture f,string g)=>g=="Todos"||string.Equals(f.Group,g,StringComparison.OrdinalIgnoreCase)||f.Profile.StartsWith(g,StringComparison.OrdinalIgnoreCase)||(g=="Coleção A"&&FixtureLibrary.Reference(f.Profile)!="")||(g=="Coleção A Moving"&&FixtureLibrary.Reference(f.Profile)!=""&&f.Profile.StartsWith("Moving"))||(g=="Coleção A Atomic"&&FixtureLibrary.Reference(f.Profile)!=""&&f.Profile.StartsWith("Atomic"));
 /// <summary>
 /// Roles gets a new array, so editing the copy's channel map leaves the source fixture's map
 /// unchanged.
 /// </summary>
 Fixture CloneFixture(Fixture f)=>new(){Name=f.Name,Profile=f.Profile,Group=f.Group,Address=f.Address,Roles=f.Roles.ToArray(),InvertPan=f.InvertPan,InvertTilt=f.InvertTilt,PanMin=f.PanMin,PanMax=f.PanMax,TiltMin=f.TiltMin,TiltMax=f.TiltMax,MotionSpeedDmx=f.MotionSpeedDmx};
}
