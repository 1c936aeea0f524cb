/*
 * Builds the patch, auto-patch, calibration, channel programmer and DMX output pages by adding
 * controls to Page and wiring their events. Patch data lives in show.Fixtures. Each fixture
 * occupies Roles.Length consecutive channels from its 1-based Address within one 512-channel
 * universe. Validate enforces that layout and the pan/tilt calibration ranges, and PlanAutoPatch
 * lays out a batch and validates it before returning it. Controls that write straight into
 * show.Frame first clear the playing, auto, motion and effect state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace WelraRen;

public partial class MainWindow : Window
{
 /// <summary>
 /// Fields of one PatchPage (pg) are set as each control is created, and the list and profile
 /// handlers that route to pg are attached afterwards.
 /// </summary>
 void Patch()
 {
  H("PATCH STUDIO  /  Universo 01");
  // Occupied channels are the sum of role counts, so three 16-channel fixtures show 48 / 512.
  Page.Children.Add(T($"{show.Fixtures.Count} aparelhos  •  {show.Fixtures.Sum(f=>f.Roles.Length)} / 512 canais ocupados  •  USB permanece conectada",13));
  var tools=Row();
  tools.Children.Add(B("FIXTURE MAPPER / DETECTOR",FixtureDetector,"#6741A5"));
  tools.Children.Add(B("+ AUTO PATCH",()=>{Navigate("AUTO PATCH");},"#0D6EFD"));
  var list=new ListBox{ItemsSource=show.Fixtures.OrderBy(f=>f.Address).ToList(),Height=240,Margin=new System.Windows.Thickness(4),FontSize=14};var pg=new PatchPage{owner=this,list=list};
  // With nothing selected, the clipboard is left as it was. Focus returns to the list because the
  // shortcuts are handled by its PreviewKeyDown.
  tools.Children.Add(B("COPIAR  Ctrl+C",()=>{if(list.SelectedItem is Fixture f)patchClipboard=CloneFixture(f);list.Focus();}));
  tools.Children.Add(B("COLAR  Ctrl+V",()=>{pg.PasteFixture();list.Focus();}));
  tools.Children.Add(B("DUPLICAR  Ctrl+D",()=>{if(list.SelectedItem is Fixture)pg.DuplicateSelected();list.Focus();}));
  tools.Children.Add(B("REMOVER  Del",()=>pg.RemoveSelected(),"#B02A37"));
  Page.Children.Add(list);
  H("Propriedades do aparelho");
  var r=Row();var p=Combo(Profiles.All.Keys);var name=Box("Moving 1",120);var address=Box("1",65);var grp=Box("",180);pg.r=r;pg.p=p;pg.name=name;pg.address=address;pg.grp=grp;
  pg.AddField("Personalidade (novo)",p);pg.AddField("Nome",name);pg.AddField("Endereço DMX",address);pg.AddField("Grupo personalizado",grp);
  // Errors from AddFixture are caught and shown, and the message states that nothing was added.
  r.Children.Add(B("ADICIONAR",()=>{try{pg.AddFixture();}catch(Exception ex){MessageBox.Show("PATCH INVÁLIDO - NADA FOI ADICIONADO\n\n"+ex.Message+"\n\nEscolha um endereço livre.");}}));
  var reference=T("",12);Page.Children.Add(reference);pg.reference=reference;
  p.SelectionChanged+=pg.OnProfileChanged;
  // Shows the reference text for the chosen profile. When a fixture is selected, it also gives
  // that fixture the profile and its role array from Profiles.All.
  void Update(){var sp=p.SelectedItem as string;reference.Text=sp==null?"":FixtureLibrary.Reference(sp);if(list.SelectedItem is Fixture f){f.Profile=sp;f.Roles=Profiles.All[sp];}}
  // No list item is selected yet at this point, so this call only fills the reference text.
  Update();
  H("Mapa de canais DMX");var roles=Box("",650);roles.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;Page.Children.Add(roles);pg.roles=roles;
  list.SelectionChanged+=pg.OnListSelectionChanged;
  Page.Children.Add(B("SALVAR PROPRIEDADES",pg.UpdateSelected,"#0D6EFD"));
  // Ctrl+S saves the patch as the startup patch, and Handled stops the key from going further.
  list.PreviewKeyDown+=pg.OnListKeyDown;list.PreviewKeyDown+=(_,e)=>{if((e.Key==System.Windows.Input.Key.S)&&(Keyboard.Modifiers&ModifierKeys.Control)>0){SaveStartupPatch();e.Handled=true;}};
  // Starts on the first fixture pg.IsSelected accepts, otherwise the first whose name contains
  // "Lava" ignoring case, otherwise none.
  list.SelectedItem=show.Fixtures.FirstOrDefault(pg.IsSelected)??show.Fixtures.FirstOrDefault(f=>f.Name.Contains("Lava",StringComparison.OrdinalIgnoreCase));
 list.Loaded+=pg.OnLoaded;
  Page.Children.Add(T("Atalhos: Del remove, Ctrl+C copia, Ctrl+V cola, Ctrl+D duplica, Ctrl+S salva, Delete remove. Alterações de patch são gravadas automaticamente. Salve o patch como padrão na aba STARTUP para todos os testes.",11));
 }
 /// <summary>
 /// Plans a batch without changing existing. It marks used channels in a 1-based table, places the
 /// fixtures back to back from start, and validates old and new together. Any failure throws, so
 /// the caller gets the whole batch or nothing.
 /// </summary>
 static List<Fixture> PlanAutoPatch(IEnumerable<Fixture> existing,string profile,string[] roles,int quantity,int start,string prefix,bool skipOccupied)
 {var keep=existing.ToList();Validate(keep);if(roles.Length<1||roles.Length>512) throw new Exception("Quantidade de canais inválida.");if(quantity<1||quantity>512||start<1||start>512)throw new Exception("Quantidade e endereço inicial devem estar entre 1 e 512.");
 var used=new bool[513];var names=new HashSet<string>(keep.Select(f=>f.Name),StringComparer.OrdinalIgnoreCase);foreach(var f in keep)for(int c=f.Address;c<f.Address+f.Roles.Length;c++)used[c]=true;
 // A fixture fits only while address ≤ 513 − roles.Length, so 16 channels fit at 497 (497–512) but
 // not at 498. With skipOccupied, the address steps up one channel until the span is free: with
 // A001–A016 taken and start 1, the fixture lands at 17.
 var added=new List<Fixture>();int address=start,n=1;prefix=string.IsNullOrWhiteSpace(prefix)?profile:prefix.Trim();for(int i=0;i<quantity;i++){if(skipOccupied)while(address<=513-roles.Length&&Enumerable.Range(address,roles.Length).Any(seg=>used[seg]))address++;if(address>513-roles.Length)throw new Exception($"Não há espaço para os {quantity} aparelhos a partir de A{start:000}. Cabem {added.Count}. Nenhum aparelho foi adicionado.");
  // Without skipping, an overlap throws instead of shifting the fixture.
  if(Enumerable.Range(address,roles.Length).Any(seg=>used[seg]))throw new Exception($"Conflito em A{address:000}–A{address+roles.Length-1:000}. Altere o início ou marque Pular canais ocupados. Nenhum aparelho foi adicionado.");
  // Names use the prefix (or the profile name when the prefix is blank) and a two-digit counter
  // that skips existing names ignoring case. With "Spot 01" present, the first new name is "Spot
  // 02". The next fixture starts right after this one.
  string name;do name=$"{prefix} {n++:00}";while(!names.Add(name));var f=new Fixture{Name=name,Profile=profile,Address=address,Roles=roles.ToArray()};added.Add(f);for(int c=address;c<address+roles.Length;c++)used[c]=true;address+=roles.Length;}
  Validate(keep.Concat(added));return added;}

 /// <summary>
 /// Free channels are 512 minus the summed role counts.
 /// </summary>
 void AutoPatchPage()
 {BuildAutoPatch();
  H("Aparelhos cadastrados");Page.Children.Add(T($"{show.Fixtures.Count} aparelhos • {show.Fixtures.Sum(f=>f.Roles.Length)} canais ocupados • {512-show.Fixtures.Sum(f=>f.Roles.Length)} livres",14));
  Page.Children.Add(new ListBox{ItemsSource=show.Fixtures,Height=160});
  var r=Row();r.Children.Add(B("EDITAR PATCH",()=>Navigate("PATCH")));r.Children.Add(B("ABRIR TIMELINE",()=>Navigate("TIMELINE")));
 }

 /// <summary>
 /// Every input goes to one AutoPatchEditor, whose handlers react to edits and whose RefreshPreview
 /// and Apply produce the preview and the patch.
 /// </summary>
 void BuildAutoPatch()
 {H("AUTO PATCH • Adicionar em lote");Page.Children.Add(T("",14));var host=new Border{Background=new SolidColorBrush(ColorFrom("#1A1D20")),CornerRadius=new System.Windows.CornerRadius(8),Padding=new System.Windows.Thickness(12),Margin=new System.Windows.Thickness(0,8,0,8)};var panel=new StackPanel();host.Child=panel;Page.Children.Add(host);var row=new WrapPanel();panel.Children.Add(row);
  // The default start is the channel after the highest-ending fixture, capped at 512, or 1 for an
  // empty patch. A fixture at 10 with 16 roles gives 26.
  var profile=Combo(Profiles.All.Keys);var quantity=Box("1",75);var start=Box(Math.Min(512,show.Fixtures.Select(f=>f.Address+f.Roles.Length).DefaultIfEmpty(1).Max()).ToString(),90);var channels=Box("16",85);var prefix=Box("",160);var batchGroup=Box("",150);
  var ed=new AutoPatchEditor{owner=this,row=row,profile=profile,quantity=quantity,start=start,channels=channels,prefix=prefix,batchGroup=batchGroup};
  ed.AddField("Modelo / personalidade",profile);ed.AddField("Quantidade",quantity);ed.AddField("Endereço inicial",start);ed.AddField("Canais por aparelho",channels);ed.AddField("Prefixo (opcional)",prefix);ed.AddField("Grupo",batchGroup);
  var skip=new CheckBox{Content="Pular canais ocupados (opcional)",Margin=new System.Windows.Thickness(4)};panel.Children.Add(skip);ed.skip=skip;
  var mapping=T("",12);panel.Children.Add(mapping);ed.mapping=mapping;
  var custom=Box("",650);custom.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;panel.Children.Add(custom);ed.custom=custom;
  var info=T("",13);panel.Children.Add(info);ed.info=info;
  var preview=new ListBox{Height=140};panel.Children.Add(preview);ed.preview=preview;
  var buttons=new WrapPanel();panel.Children.Add(buttons);var apply=B("FAZER PATCH AUTOMÁTICO",ed.Apply,"#0D6EFD");ed.apply=apply;
  buttons.Children.Add(B("ATUALIZAR PRÉVIA",ed.RefreshPreview));buttons.Children.Add(apply);
  profile.SelectionChanged+=ed.OnProfileChanged;
  quantity.TextChanged+=ed.OnQuantityChanged;start.TextChanged+=ed.OnStartChanged;channels.TextChanged+=ed.OnChannelsChanged;
  prefix.TextChanged+=ed.OnPrefixChanged;custom.TextChanged+=ed.OnCustomChanged;skip.Checked+=ed.OnSkipChecked;skip.Unchecked+=ed.OnSkipUnchecked;
  // TextChanged is already attached, so changing the text here also goes through OnChannelsChanged
  // before the first preview.
  if(profile.SelectedItem is string selectedProfile)channels.Text=Profiles.All[selectedProfile].Length.ToString();
  ed.RefreshPreview();}
 /// <summary>
 /// Throws on the first bad fixture. A fixture needs at least one role, an address from 1 to 513 −
 /// Roles.Length, no channel shared with an earlier fixture, and finite pan/tilt limits within
 /// 0–100 with min ≤ max.
 /// </summary>
 static void Validate(IEnumerable<Fixture> fixtures)
 {var occupied=new HashSet<int>();foreach(var f in fixtures){if(f.Roles.Length==0||f.Address<1||f.Address>513-f.Roles.Length)throw new Exception("Endereço inválido");foreach(int ch in Enumerable.Range(f.Address,f.Roles.Length))if(!occupied.Add(ch))throw new Exception("Endereços sobrepostos");if(!double.IsFinite(f.PanMin)||!double.IsFinite(f.PanMax)||!double.IsFinite(f.TiltMin)||!double.IsFinite(f.TiltMax)||f.PanMin<0||f.PanMax>100||f.PanMin>f.PanMax||f.TiltMin<0||f.TiltMax>100||f.TiltMin>f.TiltMax)throw new Exception("Calibração inválida");}}

 /// <summary>
 /// Lists only fixtures with a pan role. Selecting one copies its limits, inversion flags and
 /// motion speed into the editors.
 /// </summary>
 void Calibrate()
 {H("Calibração individual");var list=new ListBox{ItemsSource=show.Fixtures.Where(f=>f.Roles.Contains("pan")).ToList(),Height=130};Page.Children.Add(list);var r=Row();var p0=Box("0",65);var p1=Box("100",65);var t0=Box("0",65);var t1=Box("100",65);var speed=Box("",65);var ip=new CheckBox{Content="Inverter PAN"};var it=new CheckBox{Content="Inverter TILT"};
  foreach(var (l,x) in new[]{("PAN min",p0),("PAN max",p1),("TILT min",t0),("TILT max",t1)}){r.Children.Add(T(l,14));r.Children.Add(x);}r.Children.Add(ip);r.Children.Add(it);r.Children.Add(T("",14));r.Children.Add(speed);Page.Children.Add(T("",14));
  list.SelectionChanged+=(_,_)=>{if(list.SelectedItem is Fixture f){p0.Text=f.PanMin.ToString();p1.Text=f.PanMax.ToString();t0.Text=f.TiltMin.ToString();t1.Text=f.TiltMax.ToString();ip.IsChecked=f.InvertPan;it.IsChecked=f.InvertTilt;speed.Text=f.MotionSpeedDmx?.ToString()??"";}};
  // Every check runs before any field is written, so a rejected entry leaves the fixture
  // unchanged. An empty speed box clears MotionSpeedDmx. Success saves the startup patch.
  r.Children.Add(B("APLICAR",()=>{if(list.SelectedItem is not Fixture f)return;var a=Limit(p0,0,100);var b=Limit(p1,0,100);var c=Limit(t0,0,100);var d=Limit(t1,0,100);if(a>b||c>d)throw new Exception("Mínimo maior que máximo");int? s=null;if(!string.IsNullOrWhiteSpace(speed.Text)){if(!int.TryParse(speed.Text,out int v)||v<0||v>255)throw new Exception("Velocidade DMX: 0 a 255 ou vazio.");s=v;}f.MotionSpeedDmx=s;f.PanMin=a;f.PanMax=b;f.TiltMin=c;f.TiltMax=d;f.InvertPan=ip.IsChecked==true;f.InvertTilt=it.IsChecked==true;SaveStartupPatch();},null));
  // Pan and tilt buttons at 0, 25, 50, 75 and 100% set the dimmer to 0, apply any stored motion
  // speed, then move the axis. Foreach variables are captured per iteration, so each button keeps
  // its own axis and value.
  r=Row();foreach(string axis in new[]{"pan","tilt"})foreach(double v in new[]{0,.25,.5,.75,1})r.Children.Add(B($"TESTE {axis.ToUpperInvariant()} {v:P0}",()=>{if(list.SelectedItem is not Fixture f)return;playing=false;auto=false;motion="Parado";effect="Nenhum";Set(show.Frame,f,"dimmer",0);if(f.MotionSpeedDmx is int cs)Set(show.Frame,f,"moveSpeed",cs);Axis(show.Frame,f,axis,v);}));}
 void Channels()
 {H("Programador / Canais individuais");var r=Row();r.Children.Add(B("FIXTURE MAPPER / DETECTOR",FixtureDetector,"#6741A5"));
  var list=new ComboBox{ItemsSource=show.Fixtures,Margin=new System.Windows.Thickness(4),MinWidth=240,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};Page.Children.Add(list);
  var panel=new WrapPanel();Page.Children.Add(panel);
  // slot is the 0-based frame index: address 10 with role index 2 gives slot 11, labeled 012. A
  // slider move writes its byte straight to show.Frame.
  list.SelectionChanged+=(_,_)=>{panel.Children.Clear();if(list.SelectedItem is not Fixture f)return;for(int i=0;i<f.Roles.Length;i++){int slot=f.Address-1+i;var a=new StackPanel{Width=100,Margin=new System.Windows.Thickness(4)};var lb=T($"{slot+1:000} {f.Roles[i]}",12);var val=T(show.Frame[slot].ToString(),14);var sl=new Slider{Orientation=System.Windows.Controls.Orientation.Vertical,Height=120,Minimum=0,Maximum=255,Value=show.Frame[slot]};sl.ValueChanged+=(_,e)=>{playing=auto=false;motion="Parado";effect="Nenhum";show.Frame[slot]=(byte)e.NewValue;val.Text=show.Frame[slot].ToString();};a.Children.Add(lb);a.Children.Add(sl);a.Children.Add(val);panel.Children.Add(a);}};
  // Selecting the first fixture runs the handler above, so sliders appear on entry.
  if(show.Fixtures.Count>0)list.SelectedIndex=0;
 }
 void DmxPage()
 {H("Saída DMX universal");
  UniversalDmxPanel();
  H("SL1000 / Open DMX automático");Page.Children.Add(T("",14));
  var r=Row();var devices=new ComboBox{Width=300};r.Children.Add(devices);
  // The scan runs on a thread-pool task. The button stays disabled until the scan finishes or
  // fails, and the first device is then selected.
  var list=new Button{Content="LISTAR"};list.Click+=async(_,_)=>{list.IsEnabled=false;try{devices.ItemsSource=await Task.Run(usb.Scan);devices.SelectedIndex=0;}catch(Exception ex){MessageBox.Show(ex.Message,"USB");}finally{list.IsEnabled=true;}};r.Children.Add(list);
  // The preference is saved even when no device is selected.
  r.Children.Add(B("CONECTAR",()=>{if(devices.SelectedItem is string s){usb.EnableAuto();usb.Connect(s);}SaveUsbPreference();}));
  // Arm is called only after a Yes in the confirmation dialog.
  Page.Children.Add(T("",14));r.Children.Add(B("ARMAR",()=>{if(MessageBox.Show("Autorizar saída DMX física?","DMX",MessageBoxButton.YesNo)==MessageBoxResult.Yes)usb.Arm();},"#198754"));r.Children.Add(B("DESARMAR",()=>usb.Disarm(),"#B02A37"));r.Children.Add(B("DESCONECTAR",()=>usb.Disconnect()));
  r.Children.Add(B("BUSCA AUTO",()=>{usb.EnableAuto();SearchUsbAsync();}));r.Children.Add(B("DIAGNÓSTICO USB",()=>{var d=usb.Diagnostic;Clipboard.SetText(d);MessageBox.Show(d+"\n\nDiagnóstico copiado.","SL1000");}));
  // Clears both preference copies, deletes the file while ignoring any error, then restarts
  // automatic search.
  r.Children.Add(B("ESQUECER INTERFACE",()=>{usb.Preferred=null;savedPref=null;try{File.Delete(prefPath);}catch{}usb.AutoSearch=true;SearchUsbAsync();}));
  // The channel number minus one becomes the frame index, and the value is written as a byte.
  H("Teste bruto (pode acionar funções especiais)");var ch=Box("1",65);var v=Box("0",65);var r2=Row();r2.Children.Add(ch);r2.Children.Add(v);r2.Children.Add(B("ENVIAR CANAL",()=>{playing=auto=false;motion="Parado";effect="Nenhum";show.Frame[(int)Limit(ch,1,512)-1]=(byte)Limit(v,0,255);}));}
}
