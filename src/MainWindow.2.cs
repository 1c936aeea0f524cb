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
 void Patch()
 {
  H("PATCH STUDIO  /  Universo 01");
  Page.Children.Add(T($"{show.Fixtures.Count} aparelhos  •  {show.Fixtures.Sum(f=>f.Roles.Length)} / 512 canais ocupados  •  USB permanece conectada",13));
  var tools=Row();
  tools.Children.Add(B("FIXTURE MAPPER / DETECTOR",FixtureDetector,"#6741A5"));
  tools.Children.Add(B("+ AUTO PATCH",()=>{Navigate("AUTO PATCH");},"#0D6EFD"));
  var list=new ListBox{ItemsSource=show.Fixtures.OrderBy(f=>f.Address).ToList(),Height=240,Margin=new System.Windows.Thickness(4),FontSize=14};
  tools.Children.Add(B("COPIAR  Ctrl+C",()=>{if(list.SelectedItem is Fixture f)CopiedFixture=CloneFixture(f);list.Focus();}));
  tools.Children.Add(B("COLAR  Ctrl+V",()=>{PasteCopy(list);list.Focus();}));
  tools.Children.Add(B("DUPLICAR  Ctrl+D",()=>{if(list.SelectedItem is Fixture f){CopiedFixture=CloneFixture(f);PasteCopy(list,true);}list.Focus();}));
  tools.Children.Add(B("REMOVER  Del",()=>DeleteSelected(list),"#B02A37"));
  Page.Children.Add(list);
  H("Propriedades do aparelho");
  var r=Row();var p=Combo(Profiles.All.Keys);var name=Box("Moving 1",120);var address=Box("1",65);var grp=Box("",180);
  Lbl("Personalidade (novo)",p);Lbl("Nome",name);Lbl("Endereço DMX",address);Lbl("Grupo personalizado",grp);
  r.Children.Add(B("ADICIONAR",()=>{var pr=p.SelectedItem as string;if(pr==null||!int.TryParse(address.Text,out int a))return;var f=new Fixture{Name=name.Text,Profile=pr,Address=(int)Limit(address,1,512),Roles=Profiles.All[pr],Group=grp.Text};try{Validate(show.Fixtures.Append(f).ToArray());show.Fixtures.Add(f);list.ItemsSource=show.Fixtures.OrderBy(x=>x.Address).ToList();Navigate("PATCH");}catch(Exception ex){MessageBox.Show("PATCH INVÁLIDO - NADA FOI ADICIONADO\n\n"+ex.Message+"\n\nEscolha um endereço livre.");}}));
  var reference=T("",12);Page.Children.Add(reference);
  p.SelectionChanged+=(_,_)=>reference.Text=p.SelectedItem is string sp?Reference(sp):"";
  void Update(){var sp=p.SelectedItem as string;reference.Text=sp==null?"":Reference(sp);if(list.SelectedItem is Fixture f){f.Profile=sp;f.Roles=Profiles.All[sp];}}
  Update();
  H("Mapa de canais DMX");var roles=Box("",650);roles.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;Page.Children.Add(roles);
  list.SelectionChanged+=(_,_)=>{if(list.SelectedItem is Fixture f)FillPatchEditor(f.Name,f.Profile,f.Address,f.Group,roles);};
  Page.Children.Add(B("SALVAR PROPRIEDADES",()=>{if(list.SelectedItem is not Fixture o)return;var existing=show.Fixtures.Where(x=>!ReferenceEquals(x,o)).ToList();var values=ApplyPatchEditor(existing,name,p,address,grp,roles);o.Name=values.name;o.Profile=values.profile;o.Address=values.address;o.Roles=values.roles;o.Group=values.group;FixtureScene.DefaultPositions(o);list.ItemsSource=show.Fixtures.OrderBy(x=>x.Address).ToList();},"#0D6EFD"));
  list.PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Delete){DeleteSelected(list);e.Handled=true;}else if((e.Key==System.Windows.Input.Key.D)&&(Keyboard.Modifiers&ModifierKeys.Control)>0){PasteCopy(list,true);e.Handled=true;}else if(((e.Key==System.Windows.Input.Key.V)||(e.Key==System.Windows.Input.Key.Y))&&(Keyboard.Modifiers&ModifierKeys.Control)>0){PasteCopy(list);e.Handled=true;}else if((e.Key==System.Windows.Input.Key.Z)&&(Keyboard.Modifiers&ModifierKeys.Control)>0){Undo();e.Handled=true;}else if((e.Key==System.Windows.Input.Key.S)&&(Keyboard.Modifiers&ModifierKeys.Control)>0){SaveStartupPatch();e.Handled=true;}};
  list.SelectedItem=show.Fixtures.FirstOrDefault(f=>f.Name.Contains("Lava",StringComparison.OrdinalIgnoreCase));
 list.Loaded+=(_,_)=>list.Focus();
  Page.Children.Add(T("Atalhos: Del remove, Ctrl+C copia, Ctrl+V cola, Ctrl+D duplica, Ctrl+Y refaz, Ctrl+Z desfaz, Ctrl+S salva, Delete remove. Alterações de patch são gravadas automaticamente. Salve o patch como padrão na aba STARTUP para todos os testes.",11));
 }
 static List<Fixture> PlanAutoPatch(IEnumerable<Fixture> existing,string profile,string[] roles,int quantity,int start,string prefix,bool skipOccupied)
 {var keep=existing.ToList();Validate(keep);if(roles.Length<1||roles.Length>512) throw new Exception("Quantidade de canais inválida.");if(quantity<1||quantity>512||start<1||start>512)throw new Exception("Quantidade e endereço inicial devem estar entre 1 e 512.");
 var used=new bool[513];var names=new HashSet<string>(keep.Select(f=>f.Name),StringComparer.OrdinalIgnoreCase);foreach(var f in keep)for(int c=f.Address;c<f.Address+f.Roles.Length;c++)used[c]=true;
 var added=new List<Fixture>();int address=start,n=1;prefix=string.IsNullOrWhiteSpace(prefix)?profile:prefix.Trim();for(int i=0;i<quantity;i++){if(skipOccupied)while(address<=513-roles.Length&&Enumerable.Range(address,roles.Length).Any(seg=>used[seg]))address++;if(address>513-roles.Length)throw new Exception($"Não há espaço para os {quantity} aparelhos a partir de A{start:000}. Cabem {added.Count}. Nenhum aparelho foi adicionado.");
  if(Enumerable.Range(address,roles.Length).Any(seg=>used[seg]))throw new Exception($"Conflito em A{address:000}–A{address+roles.Length-1:000}. Altere o início ou marque Pular canais ocupados. Nenhum aparelho foi adicionado.");
  string name;do name=$"{prefix} {n++:00}";while(!names.Add(name));var f=new Fixture{Name=name,Profile=profile,Address=address,Roles=roles.ToArray()};added.Add(f);for(int c=address;c<address+roles.Length;c++)used[c]=true;address+=roles.Length;}
  Validate(keep.Concat(added));return added;}

 void AutoPatchPage()
 {BuildAutoPatch();
  H("Aparelhos cadastrados");Page.Children.Add(T($"{show.Fixtures.Count} aparelhos • {show.Fixtures.Sum(f=>f.Roles.Length)} canais ocupados • {512-show.Fixtures.Sum(f=>f.Roles.Length)} livres",14));
  Page.Children.Add(new ListBox{ItemsSource=show.Fixtures,Height=160});
  var r=Row();r.Children.Add(B("EDITAR PATCH",()=>Navigate("PATCH")));r.Children.Add(B("ABRIR TIMELINE",()=>Navigate("TIMELINE")));
 }

 void BuildAutoPatch()
 {H("AUTO PATCH • Adicionar em lote");Page.Children.Add(T("",14));var host=new Border{Background=new SolidColorBrush(ColorFrom("#1A1D20")),CornerRadius=new System.Windows.CornerRadius(8),Padding=new System.Windows.Thickness(12),Margin=new System.Windows.Thickness(0,8,0,8)};var panel=new StackPanel();host.Child=panel;Page.Children.Add(host);var row=new WrapPanel();panel.Children.Add(row);
  var profile=Combo(Profiles.All.Keys);var quantity=Box("1",75);var start=Box(Math.Min(512,show.Fixtures.Select(f=>f.Address+f.Roles.Length).DefaultIfEmpty(1).Max()).ToString(),90);var channels=Box("16",85);var prefix=Box("",160);var batchGroup=Box("",150);

  Lbl("Modelo / personalidade",profile);Lbl("Quantidade",quantity);Lbl("Endereço inicial",start);Lbl("Canais por aparelho",channels);Lbl("Prefixo (opcional)",prefix);Lbl("Grupo",batchGroup);
  var skip=new CheckBox{Content="Pular canais ocupados (opcional)",Margin=new System.Windows.Thickness(4)};panel.Children.Add(skip);
  var mapping=T("",12);panel.Children.Add(mapping);
  var custom=Box("",650);custom.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;panel.Children.Add(custom);
  var info=T("",13);panel.Children.Add(info);
  var preview=new ListBox{Height=140};panel.Children.Add(preview);
  var buttons=new WrapPanel();panel.Children.Add(buttons);var apply=B("FAZER PATCH AUTOMÁTICO",Apply,"#0D6EFD");
  buttons.Children.Add(B("ATUALIZAR PRÉVIA",Update));buttons.Children.Add(apply);
  void Update()
  {preview.Items.Clear();apply.IsEnabled=false;var profileName=profile.SelectedItem as string;bool valid=true;const int maxPatchableDmxChannel=513;
   try{
    if(!GetNumber(start,16,null,out int firstAddress)){info.Text="Endereço inicial inválido.";valid=false;}
    else if(firstAddress<1||firstAddress>512){info.Text="Endereço inicial precisa estar de 1 a 512.";valid=false;}
    else if(!GetNumber(quantity,5,null,out int count)){info.Text="Quantidade inválida.";valid=false;}
    else if(count<1||count>512){info.Text="Quantidade precisa estar de 1 a 512.";valid=false;}
    else if(!GetNumber(channels,1,null,out int roleCount)){info.Text="Canais por aparelho inválido.";valid=false;}
    else if(profileName==null||roleCount<1||roleCount>512){info.Text="Selecione um perfil e informe canais de 1 a 512.";valid=false;}
    else{int sourceChannels=Profiles.All[profileName].Length;int existingUsed=show.Fixtures.Sum(f=>f.Roles.Length);string[] roles;int mappedChannels=0;string inputPreview="";
     if(custom.Text.Trim().Length>0){var parsed=CustomRoleParser.Parse(custom.Text,roleCount);roles=parsed.Roles;mappedChannels=parsed.MappedChannels;inputPreview=parsed.Preview;
      if(roles.Length!=roleCount)info.Text=$"A lista informa {roles.Length} canais. O patch usará esse tamanho e ignorará o número anterior.";}
     else{roles=Profiles.RolesFor(profileName,roleCount);mappedChannels=Math.Min(roleCount,sourceChannels);inputPreview=string.Join(", ",roles.Take(32))+(roles.Length>32?"…":"");}
     int channelsNeeded=Enumerable.Range(firstAddress,count).Sum(i=>roles.Length);int channelsNewlyOccupied=Enumerable.Range(firstAddress,count).Sum(i=>Math.Max(0,i+roles.Length-maxPatchableDmxChannel));int firstCurrentSave=Enumerable.Range(firstAddress,count).Select(i=>i+roles.Length).FirstOrDefault(x=>x>maxPatchableDmxChannel);
     foreach(var warning in ValidateCustomMapping(roles,roleCount,CustomRoleParser.StandardCapacities(roleCount),false)) if(!info.Text.EndsWith(warning,StringComparison.Ordinal)) info.Text+=" "+warning;
     info.Text=$"Origem: {sourceChannels} • Entrada: {roleCount} • Mapeados: {mappedChannels} • G1:A1 • {existingUsed} canais atuais • {channelsNeeded} para {count} aparelho(s)"+(firstCurrentSave>0?$" • primeiro fora: A{firstCurrentSave:000}":channelsNewlyOccupied>0?$" • {channelsNewlyOccupied} canal(is) são ignorados na transmissão":"")+"\nSaída: jamais expande além de A513/G1:A1 • primeiros canais repetidos em cada módulo de 16 • sem mesclar células.\n"+(inputPreview.Length>128?inputPreview[..128]+"…":inputPreview);
     var list=PlanAutoPatch(show.Fixtures,profileName,roles,count,firstAddress,prefix.Text,skip.IsChecked==true);
   foreach(var f in list)preview.Items.Add($"{f.Name}  ·  {f.Profile}  ·  {f.Address}-{f.Address+f.Roles.Length-1}  ·  {f.JsonRoles()}");apply.IsEnabled=true;
   }
  }catch(Exception ex){info.Text=valid?"PATCH INVÁLIDO - NADA FOI ADICIONADO\n"+ex.Message:info.Text;}
  }
  profile.SelectionChanged+=(_,_)=>{if(profile.SelectedItem is string n)channels.Text=Profiles.All[n].Length.ToString();Update();};
  quantity.TextChanged+=(_,_)=>Update();start.TextChanged+=(_,_)=>Update();channels.TextChanged+=(_,_)=>Update();
  prefix.TextChanged+=(_,_)=>Update();custom.TextChanged+=(_,_)=>Update();skip.Checked+=(_,_)=>Update();skip.Unchecked+=(_,_)=>Update();
  void Apply()
  {if(!int.TryParse(quantity.Text,out int n)||!int.TryParse(start.Text,out int a)||!int.TryParse(channels.Text,out int c))return;
   string[] roles=custom.Text.Trim().Length>0?CustomRoleParser.Parse(custom.Text,c).Roles:Profiles.RolesFor((string)profile.SelectedItem,c);
   var list=PlanAutoPatch(show.Fixtures,(string)profile.SelectedItem,roles,n,a,prefix.Text,skip.IsChecked==true);
   if(list.Count==0)throw new Exception();
 int backupPosition=Math.Clamp(show.SelectedFixtureIndex,0,Math.Max(0,show.Fixtures.Count-1));var backup=show.Fixtures.ToList();
   if(!SaveStartupPatch(true)){info.Text="PATCH INVÁLIDO - NADA FOI ADICIONADO";return;}
   UndoFixtures.Clear();RedoFixtures.Clear();var oldSelected=show.SelectedFixtureIndex;int position=0;
   try
   {
   foreach(var f in list)FixtureScene.DefaultPositions(f);
   foreach(var f in list){int i=0;for(;i<show.Fixtures.Count;i++)if(f.Address<show.Fixtures[i].Address||(f.Address==show.Fixtures[i].Address&&string.CompareOrdinal(f.Name,show.Fixtures[i].Name)<0))break;show.Fixtures.Insert(i,f);position=i;}
 show.MarkChanged();
   show.SelectedFixtureIndex=position;
   ApplyCustomRoleChannels();
   bool saved=SaveStartupPatch();
   FixtureMap.Rebuild(show.Fixtures);NavigatingPages=false;panel.Children.Clear();BuildAutoPatch();
   MessageBox.Show((saved?$"{list.Count} aparelho(s) adicionado(s) e salvo(s).":"PATCH INVÁLIDO - NADA FOI ADICIONADO") +(saved?$"\n{list[0].Name}: A{list[0].Address:000}  •  {list.Last().Name}: A{list.Last().Address:000}":""));
   }
   catch(Exception ex)
   {
  for(int i=0;i<list.Count;i++)show.Fixtures.Remove(list[i]);
  for(int i=0;i<backup.Count;i++)if(!show.Fixtures.Contains(backup[i]))show.Fixtures.Insert(Math.Min(i,show.Fixtures.Count),backup[i]);
  show.MarkChanged();show.SelectedFixtureIndex=Math.Clamp(backupPosition,0,Math.Max(0,show.Fixtures.Count-1));SaveStartupPatch(false);show.SelectedFixtureIndex=oldSelected;RefreshSelector();FixtureMap.Rebuild(show.Fixtures);NavigatingPages=false;throw new Exception("PATCH INVÁLIDO. O sistema voltou ao patch anterior e não adicionou aparelhos.\n"+ex.Message);
   }}
  if(profile.SelectedItem is string selectedProfile)channels.Text=Profiles.All[selectedProfile].Length.ToString();
  Update();}
 static void Validate(IEnumerable<Fixture> fixtures)
 {var occupied=new HashSet<int>();foreach(var f in fixtures){if(f.Roles.Length==0||f.Address<1||f.Address>513-f.Roles.Length)throw new Exception("Endereço inválido");foreach(int ch in Enumerable.Range(f.Address,f.Roles.Length))if(!occupied.Add(ch))throw new Exception("Endereços sobrepostos");if(!double.IsFinite(f.PanMin)||!double.IsFinite(f.PanMax)||!double.IsFinite(f.TiltMin)||!double.IsFinite(f.TiltMax)||f.PanMin<0||f.PanMax>100||f.PanMin>f.PanMax||f.TiltMin<0||f.TiltMax>100||f.TiltMin>f.TiltMax)throw new Exception("Calibração inválida");}}

 void Calibrate()
 {H("Calibração individual");var list=new ListBox{ItemsSource=show.Fixtures.Where(f=>f.Roles.Contains("pan")).ToList(),Height=130};Page.Children.Add(list);var r=Row();var p0=Box("0",65);var p1=Box("100",65);var t0=Box("0",65);var t1=Box("100",65);var speed=Box("",65);var ip=new CheckBox{Content="Inverter PAN"};var it=new CheckBox{Content="Inverter TILT"};
  foreach(var (l,x) in new[]{("PAN min",p0),("PAN max",p1),("TILT min",t0),("TILT max",t1)}){r.Children.Add(T(l,14));r.Children.Add(x);}r.Children.Add(ip);r.Children.Add(it);r.Children.Add(T("",14));r.Children.Add(speed);Page.Children.Add(T("",14));
  list.SelectionChanged+=(_,_)=>{if(list.SelectedItem is Fixture f){p0.Text=f.PanMin.ToString();p1.Text=f.PanMax.ToString();t0.Text=f.TiltMin.ToString();t1.Text=f.TiltMax.ToString();ip.IsChecked=f.InvertPan;it.IsChecked=f.InvertTilt;speed.Text=f.MotionSpeedDmx?.ToString()??"";}};
  r.Children.Add(B("APLICAR",()=>{if(list.SelectedItem is not Fixture f)return;var a=Limit(p0,0,100);var b=Limit(p1,0,100);var c=Limit(t0,0,100);var d=Limit(t1,0,100);if(a>b||c>d)throw new Exception("Mínimo maior que máximo");int? s=null;if(!string.IsNullOrWhiteSpace(speed.Text)){if(!int.TryParse(speed.Text,out int v)||v<0||v>255)throw new Exception("Velocidade DMX: 0 a 255 ou vazio.");s=v;}f.MotionSpeedDmx=s;f.PanMin=a;f.PanMax=b;f.TiltMin=c;f.TiltMax=d;f.InvertPan=ip.IsChecked==true;f.InvertTilt=it.IsChecked==true;SaveStartupPatch();},null));
  r=Row();foreach(string axis in new[]{"pan","tilt"})foreach(double v in new[]{0,.25,.5,.75,1})r.Children.Add(B($"TESTE {axis.ToUpperInvariant()} {v:P0}",()=>{if(list.SelectedItem is not Fixture f)return;playing=false;auto=false;motion="Parado";effect="Nenhum";Set(show.Frame,f,"dimmer",0);if(f.MotionSpeedDmx is int cs)Set(show.Frame,f,"moveSpeed",cs);Axis(show.Frame,f,axis,v);}));}
 void Channels()
 {H("Programador / Canais individuais");var r=Row();r.Children.Add(B("FIXTURE MAPPER / DETECTOR",FixtureDetector,"#6741A5"));
  var list=new ComboBox{ItemsSource=show.Fixtures,Margin=new System.Windows.Thickness(4),MinWidth=240,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};Page.Children.Add(list);
  var panel=new WrapPanel();Page.Children.Add(panel);
  list.SelectionChanged+=(_,_)=>{panel.Children.Clear();if(list.SelectedItem is not Fixture f)return;for(int i=0;i<f.Roles.Length;i++){int slot=f.Address-1+i;var a=new StackPanel{Width=100,Margin=new System.Windows.Thickness(4)};var lb=T($"{slot+1:000} {f.Roles[i]}",12);var val=T(show.Frame[slot].ToString(),14);var sl=new Slider{Orientation=System.Windows.Controls.Orientation.Vertical,Height=120,Minimum=0,Maximum=255,Value=show.Frame[slot]};sl.ValueChanged+=(_,e)=>{playing=auto=false;motion="Parado";effect="Nenhum";show.Frame[slot]=(byte)e.NewValue;val.Text=show.Frame[slot].ToString();};a.Children.Add(lb);a.Children.Add(sl);a.Children.Add(val);panel.Children.Add(a);}};
  if(show.Fixtures.Count>0)list.SelectedIndex=0;
 }
 void DmxPage()
 {H("Saída DMX universal");
  UniversalDmxPanel();
  H("SL1000 / Open DMX automático");Page.Children.Add(T("",14));
  var r=Row();var devices=new ComboBox{Width=300};r.Children.Add(devices);
  var list=new Button{Content="LISTAR"};list.Click+=async(_,_)=>{list.IsEnabled=false;try{devices.ItemsSource=await Task.Run(usb.Scan);devices.SelectedIndex=0;}catch(Exception ex){MessageBox.Show(ex.Message,"USB");}finally{list.IsEnabled=true;}};r.Children.Add(list);
  r.Children.Add(B("CONECTAR",()=>{if(devices.SelectedItem is string s){usb.EnableAuto();usb.Connect(s);}SaveUsbPreference();}));
  Page.Children.Add(T("",14));r.Children.Add(B("ARMAR",()=>{if(MessageBox.Show("Autorizar saída DMX física?","DMX",MessageBoxButton.YesNo)==MessageBoxResult.Yes)usb.Arm();},"#198754"));r.Children.Add(B("DESARMAR",()=>usb.Disarm(),"#B02A37"));r.Children.Add(B("DESCONECTAR",()=>usb.Disconnect()));
  r.Children.Add(B("BUSCA AUTO",()=>{usb.EnableAuto();SearchUsbAsync();}));r.Children.Add(B("DIAGNÓSTICO USB",()=>{var d=usb.Diagnostic;Clipboard.SetText(d);MessageBox.Show(d+"\n\nDiagnóstico copiado.","SL1000");}));
  r.Children.Add(B("ESQUECER INTERFACE",()=>{usb.Preferred=null;savedPref=null;try{File.Delete(prefPath);}catch{}usb.AutoSearch=true;SearchUsbAsync();}));
  H("Teste bruto (pode acionar funções especiais)");var ch=Box("1",65);var v=Box("0",65);var r2=Row();r2.Children.Add(ch);r2.Children.Add(v);r2.Children.Add(B("ENVIAR CANAL",()=>{playing=auto=false;motion="Parado";effect="Nenhum";show.Frame[(int)Limit(ch,1,512)-1]=(byte)Limit(v,0,255);}));}
}
