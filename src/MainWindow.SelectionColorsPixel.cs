/*
 * Handles timeline multi-selection, a separate native preview window, per-clip colour
 * sub-timelines and the Pixel FX page that maps text or shapes onto 8-segment RGB/white fixtures.
 * PickBlock, the multi-block inspector and TimelineShortcut share multiBlocks, selectionAnchor and
 * blockViews. Edits that change show.Clips, show.Cues or clip colours call PushTimelineUndo first
 * and usually end with Navigate(page) to redraw. A block is either a Clip or a Cue, and
 * CloneBlock, RemoveMulti and PasteMulti tell them apart by type. ApplyNestedColors and ApplyPixel
 * write channel values into a frame byte array that the caller outputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Resources;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.Wave;

namespace WelraRen
{
    public partial class MainWindow : Window
    {
        internal string RemoteRegisteredUser { get; set; } = "ObsaRa";
        /// <summary>
        /// Shift-click with an anchor that still has a view selects every viewed block whose start
        /// lies between the anchor's start and the clicked block's start, inclusive. It replaces
        /// the selection unless Ctrl is also held, and it does not move the anchor, so repeated
        /// Shift-clicks extend from the same point. Example: anchor at 4s, click at 10s, blocks at
        /// 2, 5 and 12s give 4, 5 and 10. Ctrl-click toggles one block and makes it the anchor. A
        /// plain click on an already selected block keeps the group, so it can be dragged as a
        /// whole.
        /// </summary>
        private void PickBlock(object o){var mods=Keyboard.Modifiers;if(mods.HasFlag(ModifierKeys.Shift)&&selectionAnchor!=null&&blockViews.ContainsKey(selectionAnchor)){double lo=Math.Min(BlockStart(o),BlockStart(selectionAnchor)),hi=Math.Max(BlockStart(o),BlockStart(selectionAnchor));if(!mods.HasFlag(ModifierKeys.Control))multiBlocks.Clear();foreach(var x in blockViews.Keys.Where(x=>BlockStart(x)>=lo&&BlockStart(x)<=hi))multiBlocks.Add(x);}else if(mods.HasFlag(ModifierKeys.Control)){if(!multiBlocks.Add(o))multiBlocks.Remove(o);selectionAnchor=o;}else{if(!multiBlocks.Contains(o)){multiBlocks.Clear();multiBlocks.Add(o);}selectionAnchor=o;}Primary(multiBlocks.Contains(o)?o:multiBlocks.FirstOrDefault());foreach(var kv in blockViews)kv.Value.BorderBrush=multiBlocks.Contains(kv.Key)?Brushes.Gold:Brushes.Transparent;}
        /// <summary>
        /// Clips are copied with CopyClip and every other object is cast to Cue, so a block of any
        /// other type throws InvalidCastException.
        /// </summary>
        private object CloneBlock(object o)=>o is Clip c?CopyClip(c):CloneCue((Cue)o);
        /// <summary>
        /// Returns before PushTimelineUndo when nothing is selected, so no empty undo step is
        /// recorded. Any block that is not a Clip is removed from show.Cues.
        /// </summary>
        private void RemoveMulti(){if(multiBlocks.Count==0)return;PushTimelineUndo("Excluir seleção");foreach(var o in multiBlocks)if(o is Clip c)show.Clips.Remove(c);else show.Cues.Remove((Cue)o);multiBlocks.Clear();Primary(null);Navigate(page);}
        private void PasteMulti(IEnumerable<object> source,double at){var src=source.ToList();if(src.Count==0)return;PushTimelineUndo("Colar / duplicar blocos");at=SequentialStart(at);double min=src.Min(BlockStart);multiBlocks.Clear();foreach(var s in src){var x=CloneBlock(s);SetBlockStart(x,at+BlockStart(s)-min);if(x is Clip c1)show.Clips.Add(c1);else show.Cues.Add((Cue)x);multiBlocks.Add(x);}Primary(multiBlocks.First());timelineFilter="Todos";AdvanceInsert();Navigate(page);}
        /// <summary>
        /// The cycle field appears only when the selection holds clips. Limit keeps its value
        /// between 0.5 and 120 seconds, and cues ignore it. Duplicate places the copies at the
        /// latest end in the selection, so they follow it directly. Applying the cycle, duplicating
        /// and deleting do nothing while playing, but clearing the selection still works.
        /// </summary>
        private void BuildMultiInspector(){inspector!.Children.Add(T($"{multiBlocks.Count} blocos selecionados",18));inspector.Children.Add(T("Arraste para mover juntos. Cores e intervalos internos são preservados. Ctrl+clique para retirar um bloco.",14));var clips=multiBlocks.OfType<Clip>().ToList();if(clips.Count>0){var cycle=Box("2",120);inspector.Children.Add(T("Ciclo dos efeitos (segundos)",14));inspector.Children.Add(cycle);inspector.Children.Add(B("APLICAR CICLO AOS EFEITOS",()=>{if(playing)return;PushTimelineUndo("Alterar ciclo dos efeitos");double value=Limit(cycle,.5,120);foreach(var c in clips)c.Cycle=value;Navigate(page);}));}inspector.Children.Add(B("DUPLICAR SELEÇÃO",()=>{if(!playing)PasteMulti(multiBlocks,multiBlocks.Max(BlockEnd));}));inspector.Children.Add(B("EXCLUIR SELEÇÃO",()=>{if(!playing)RemoveMulti();}));inspector.Children.Add(B("LIMPAR SELEÇÃO",()=>{multiBlocks.Clear();Primary(null);Navigate(page);}));}
        /// <summary>
        /// Returns true when the key was handled and ignores every key during audio recording or
        /// playback. The order matters. Undo/redo, Ctrl+A, Escape and paste work with an empty
        /// selection, and the later shortcuts only run once the Count check passes. Copy and cut
        /// store clones, so later edits to the originals do not reach the clipboard, and paste
        /// clones again, so one clipboard can be pasted many times. S with a single block returns
        /// false, which leaves that key unhandled here.
        /// </summary>
        private bool TimelineShortcut(KeyEventArgs e){if(audioRec||playing)return false;bool c=Keyboard.Modifiers.HasFlag(ModifierKeys.Control);if(c&&e.Key==Key.Z){if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))RedoTimeline();else UndoTimeline();return true;}if(c&&e.Key==Key.Y){RedoTimeline();return true;}if(c&&e.Key==Key.A){multiBlocks.Clear();foreach(var k in blockViews.Keys)multiBlocks.Add(k);Primary(multiBlocks.FirstOrDefault());foreach(var v in blockViews.Values)v.BorderBrush=Brushes.Gold;Inspect();return true;}if(e.Key==Key.Escape){multiBlocks.Clear();Primary(null);Navigate(page);return true;}if(c&&e.Key==Key.V){PasteMulti(multiClipboard,cursor);return true;}if(multiBlocks.Count==0)return false;if(c&&(e.Key==Key.C||e.Key==Key.X)){multiClipboard.Clear();multiClipboard.AddRange(multiBlocks.Select(CloneBlock));if(e.Key==Key.X)RemoveMulti();return true;}if(c&&e.Key==Key.D){PasteMulti(multiBlocks,multiBlocks.Max(BlockEnd));return true;}if(e.Key==Key.Delete){RemoveMulti();return true;}if(e.Key==Key.S&&multiBlocks.Count>1){MessageBox.Show("Para cortar, selecione um único bloco.");return true;}return false;}
        /// <summary>
        /// Iterates over an array snapshot, so a callback can remove itself from nativeViews
        /// without breaking the enumeration.
        /// </summary>
        private void UpdateNativePreview(byte[] frame){foreach(var a in nativeViews.ToArray())a(frame);}
        /// <summary>
        /// Closing fires the Closed handler set in OpenNativePreview, which resets nativeWindow.
        /// Clearing the views stops frames from being pushed to callbacks of the closed window.
        /// </summary>
        private void CloseNativePreview(){nativeWindow?.Close();nativeViews.Clear();}
        /// <summary>
        /// Only one preview window exists at a time, and a second call just activates it. StagePage
        /// fills the grid. The Closed handler resets the field, so the next call builds a fresh
        /// window.
        /// </summary>
        private void OpenNativePreview(){if(nativeWindow!=null){nativeWindow.Activate();return;}var content=new Grid{Margin=new Thickness(8)};var win=new Window{Owner=this,Title="Preview 3D nativo • DMX",Width=1100,Height=780,Background=new SolidColorBrush(ColorFrom("#161719")),Foreground=Brushes.White,MinWidth=700,MinHeight=420,Content=content};nativeWindow=win;StagePage(content);win.Closed+=(_,_)=>nativeWindow=null;win.Show();}
        /// <summary>
        /// Returns copies of the parts that overlap [from,to), trimmed to that window and rescaled
        /// to 0–1 of its length. Example: a part from 0.2 to 0.6 with window 0.4–0.8 becomes 0 to
        /// 0.5.
        /// </summary>
        private List<ColorPart> SliceColors(Clip c,double from,double to)=>c.Colors.Where(p=>p.To>from&&p.From<to).Select(p=>{var q=p.Copy();q.From=(Math.Max(p.From,from)-from)/(to-from);q.To=(Math.Min(p.To,to)-from)/(to-from);return q;}).ToList();
        /// <summary>
        /// Paints [from,to) of the clip's colour sub-timeline: overlapped parts are trimmed or split
        /// around it, and the new part is returned.
        /// </summary>
        private static List<ColorPart> PaintColors(Clip c,double from,double to,byte r,byte g,byte b,byte w,byte dim,bool useWheel,byte wheel){var part=new ColorPart{From=from,To=to,R=r,G=g,B=b,W=w,Dim=dim,UseWheel=useWheel,Wheel=wheel};c.Colors=c.Colors.SelectMany(p=>p.To<=from||p.From>=to?new[]{p}:new[]{p.From<from?Cut(p,p.From,from):null,p.To>to?Cut(p,to,p.To):null}.OfType<ColorPart>()).Append(part).ToList();return [part];static ColorPart Cut(ColorPart p,double a,double z){var q=p.Copy();q.From=a;q.To=z;return q;}}
        /// <summary>
        /// The time pos is converted to a fraction of the clip, for example Start 10, Duration 4
        /// and pos 11 give 0.25. Ends are exclusive, and the last matching part wins, which is the
        /// newest one because PaintColors appends. Smoothing applies only on the "Moving" track.
        /// The wheel is set only for fixtures with a colorWheel role when the part uses it, RGBW
        /// only for fixtures with a colour role, and intensity for every fixture of the clip.
        /// </summary>
        private void ApplyNestedColors(byte[] frame,Clip c,double pos){if(c.Colors.Count==0)return;double p=(pos-c.Start)/c.Duration;var act=c.Colors.LastOrDefault(x=>p>=x.From&&p<x.To);if(act==null)return;if(c.SmoothSample&&c.Track=="Moving")act=SmoothSampleColor(c,act,pos);foreach(var f in ClipFixtures(c)){if(f.Roles.Contains("colorWheel")&&act.UseWheel)Set(frame,f,"colorWheel",act.Wheel);if(f.Roles.Any(r=>r=="red"||r=="green"||r=="blue"||r=="white"))Color(frame,f,act.R,act.G,act.B,act.W);Intensity(frame,f,act.Dim);}}
        /// <summary>
        /// The bar is a ColorRangeEditor over the whole clip: a drag marks [from,to) as fractions of
        /// the clip, a click picks the part under it and loads its 0–255 values into the sliders.
        /// </summary>
        private void BuildNestedColors(Clip c){if(inspector==null)return;var panel=new StackPanel{Margin=new Thickness(3)};inspector.Children.Add(panel);panel.Children.Add(T("SUBTIMELINE • CORES / DIMMER",14));panel.Children.Add(T($"{c.Name} • {c.Duration:0.00}s | arraste para marcar um intervalo",11));Canvas bar=new(){Height=76};bar.Background=new SolidColorBrush(ColorFrom("#161719"));bar.ClipToBounds=true;panel.Children.Add(bar);TextBlock info=T("",11);panel.Children.Add(info);var values=new Dictionary<string,Slider>();CheckBox wheel=new(){Content="Usar roda de cor (DMX bruto)"};var editor=new ColorRangeEditor{owner=this,c=c,bar=bar,info=info,values=values,wheel=wheel,to=1};bar.SizeChanged+=editor.OnSizeChanged;bar.MouseLeftButtonDown+=editor.OnMouseDown;bar.MouseMove+=editor.OnMouseMove;bar.MouseLeftButtonUp+=editor.OnMouseUp;bar.LostMouseCapture+=editor.OnLostCapture;var palette=new WrapPanel();panel.Children.Add(palette);(string n,int r,int g,int b,int w,string color)[] presets={("Red",255,0,0,0,"#B02030"),("Green",0,255,0,0,"#198754"),("Blue",0,0,255,0,"#2447A8"),("Gold",255,170,0,0,"#926514"),("Cyan",0,255,255,0,"#0D6EFD"),("Purple",170,0,255,0,"#7533A5"),("White",255,255,255,255,"#626E80"),("Black",0,0,0,0,"#303030")};foreach(var k in presets)palette.Children.Add(B(k.n,()=>{foreach(var row in new[]{("R",k.r),("G",k.g),("B",k.b),("W",k.w)})values[row.Item1].Value=row.Item2;wheel.IsChecked=false;if(editor.chosen!=null)editor.chosen.UseWheel=false;},k.color));foreach(string key in new[]{"R","G","B","W","Dimmer","Roda"}){var row=new DockPanel();var label=T(key,11);label.Width=85;row.Children.Add(label);var s=new Slider{Minimum=0,Maximum=255,Value=key=="R"||key=="Dimmer"?255:0,TickFrequency=1,IsSnapToTickEnabled=true};values[key]=s;s.ValueChanged+=(_,e)=>label.Text=$"{key} {e.NewValue:0}";row.Children.Add(s);panel.Children.Add(row);}panel.Children.Add(wheel);panel.Children.Add(B("APLICAR COR AO INTERVALO",()=>{PushTimelineUndo("Pintar / editar cores na subtimeline");var newParts=PaintColors(c,editor.from,editor.to,(byte)values["R"].Value,(byte)values["G"].Value,(byte)values["B"].Value,(byte)values["W"].Value,(byte)values["Dimmer"].Value,wheel.IsChecked==true,(byte)values["Roda"].Value);editor.chosen=newParts.FirstOrDefault()??editor.chosen;Navigate(page);},"#0D6EFD"));panel.Children.Add(B("EXCLUIR COR SELECIONADA",()=>{if(editor.chosen==null)return;PushTimelineUndo("Excluir cor da subtimeline");c.Colors.Remove(editor.chosen);Navigate(page);}));panel.Children.Add(T("Cores acompanham o bloco ao mover, copiar e redimensionar. Roda: confirme os valores DMX no manual.",11));}
        /// <summary>
        /// The frame array is cloned so the copy and the original do not share channel values.
        /// </summary>
        private static Cue CloneCue(Cue q)=>new(){Name=q.Name,Start=q.Start,Fade=q.Fade,Hold=q.Hold,Frame=(byte[])q.Frame.Clone()};
        /// <summary>
        /// Needs exactly eight each of the red, green, blue and white roles, and no pan role.
        /// </summary>
        private static bool PixelCompatible(Fixture f)=>new[]{"red","green","blue","white"}.All(r=>f.Roles.Count(x=>x==r)==8)&&!f.Roles.Contains("pan");
        /// <summary>
        /// Skips invalid patterns, unknown fixture ids, incompatible fixtures and fixtures whose
        /// channels fall outside 1–512. Fixture i takes segment columns from (i % Columns)*8 and
        /// logical row i / Columns, doubled with white rows so its RGB and white channels sit on
        /// adjacent rows. Example: Columns 2 and i=3 give column 8 and rows 2 and 3. The nth
        /// channel of a colour role becomes segment col+n. White lights only with WhiteRows, at
        /// 255. Without a dimmer channel, Level scales the colour, so 255 at level 128 gives 128.
        /// </summary>
        private void ApplyPixel(byte[] frame,PixelPattern p,double seconds){if(!p.Valid())return;for(int i=0;i<p.Fixtures.Length;i++){var f=show.Fixtures.FirstOrDefault(a=>a.Id==p.Fixtures[i]);if(f==null||!PixelCompatible(f)||f.Address<1||f.Address+f.Roles.Length-1>512)continue;foreach(string m in new[]{"modeRGB","speedRGB","strobeRGB","modeWhite","speedWhite","strobeWhite"})Set(frame,f,m,0);Set(frame,f,"dimmer",p.Level);int col=i%p.Columns*8,row=i/p.Columns*(p.WhiteRows?2:1);foreach(var rk in new[]{("red",0),("green",1),("blue",2),("white",3)}){int seen=0;for(int n=0;n<f.Roles.Length;n++){if(f.Roles[n]!=rk.Item1)continue;bool white=rk.Item1=="white";int segment=col+seen,line=row+(white?1:0);bool lit=(!white||p.WhiteRows)&&p.Lit(segment,line,seconds);int source=rk.Item1=="red"?p.Red:rk.Item1=="green"?p.Green:rk.Item1=="blue"?p.Blue:255;if(!f.Roles.Contains("dimmer"))source=source*p.Level/255;frame[f.Address-1+n]=(byte)(lit?source:0);seen++;}}}}
        /// <summary>
        /// Draws bold Consolas at 1.5 times the height (at least 8), then scales it so the text's
        /// line height fits height rows. The width is the scaled width plus 2, clamped to 1–4096.
        /// The text is rendered white on black into a Pbgra32 bitmap, and byte +2 of each pixel is
        /// the red channel; a value of 80 or more counts as lit. Returns height strings of '0'/'1',
        /// each width characters long.
        /// </summary>
        private static string[] PixelText(string text,int height){var ft=new FormattedText(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Consolas"),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal),Math.Max(8,height*1.5),Brushes.White,1);double scale=height/Math.Max(1,ft.Height);int width=Math.Clamp((int)Math.Ceiling(ft.WidthIncludingTrailingWhitespace*scale)+2,1,4096);var visual=new DrawingVisual();using(var dc=visual.RenderOpen()){dc.DrawRectangle(Brushes.Black,null,new Rect(0,0,width,height));dc.PushTransform(new ScaleTransform(scale,scale));dc.DrawText(ft,new Point(0,0));dc.Pop();}var bmp=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);bmp.Render(visual);var pixels=new byte[width*height*4];bmp.CopyPixels(pixels,width*4,0);return Enumerable.Range(0,height).Select(y=>new string(Enumerable.Range(0,width).Select(x=>pixels[(y*width+x)*4+2]>=80?'1':'0').ToArray())).ToArray();}
        /// <summary>
        /// The shape modes fill the fixture grid (Columns × 8 segments wide, one logical row per
        /// fixture row, doubled with white rows); Desenhar starts blank and its cells toggle on
        /// click. The live button sets pixelLive, which Tick renders, and refuses with no pattern,
        /// nothing selected or during Blackout. The inserted clip holds a copy of the pattern at
        /// the cursor on the Strobo group lane.
        /// </summary>
        private void PixelPage(){H("PIXEL FX • Textos e desenhos");Page.Children.Add(T("Selecione Atomic 39/32 com 8 segmentos RGB e 8 brancos. Ordem por endereço, da esquerda para a direita e de cima para baixo. RGB e branco são linhas lógicas; confirme a posição real dos LEDs. Para letras, use pelo menos 7 linhas lógicas.",13));var fixtures=new ListBox{SelectionMode=SelectionMode.Multiple,Height=120,ItemsSource=show.Fixtures.Where(PixelCompatible).OrderBy(f=>f.Address).ToList()};Page.Children.Add(fixtures);fixtures.SelectAll();var pr=Row();var cols=Box("1",50);var whites=new CheckBox{Content="Usar branco como segunda linha",IsChecked=true,Margin=new Thickness(8)};pr.Children.Add(T("Aparelhos por linha",14));pr.Children.Add(cols);pr.Children.Add(whites);var reverse=new CheckBox{Content="Inverter rolagem",Margin=new Thickness(8)};pr.Children.Add(reverse);var scrollText=new CheckBox{Content="Texto rolante",IsChecked=true,Margin=new Thickness(8)};pr.Children.Add(scrollText);var text=Box("WN LIGHTSHOW",280);text.MaxLength=160;var speed=Box("5",55);var level=Box("128",55);var duration=Box("10",65);var color=Combo(new[]{"Ciano","Vermelho","Verde","Azul","Branco","Roxo","Golden"});pr=Row();pr.Children.Add(T("Texto",14));pr.Children.Add(text);pr.Children.Add(T("Pixels/s",14));pr.Children.Add(speed);pr.Children.Add(T("Brilho 0–255",14));pr.Children.Add(level);pr.Children.Add(color);pr.Children.Add(T("Duração (s)",14));pr.Children.Add(duration);var info=T("",13);Page.Children.Add(info);var grid=new UniformGrid();var scroller=new ScrollViewer{Content=grid,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=360};Page.Children.Add(scroller);PixelPattern? pattern=null;bool drawing=false;static bool On(string m,int x,int y,int w,int h){double u=(x+.5)/w*2-1,v=1-(y+.5)/h*2,X=u*1.25,Y=v*1.25+.15;return m=="Coração"?Math.Pow(X*X+Y*Y-1,3)-X*X*Y*Y*Y<=0:m=="X"?Math.Abs(Math.Abs(u)-Math.Abs(v))<=Math.Max(1.0/w,1.0/h)*1.01:(x+y)%2==0;}PixelPattern? Build(string mode){var sel=fixtures.SelectedItems.Cast<Fixture>().OrderBy(f=>f.Address).ToArray();if(sel.Length==0)return null;int[] rgb={0,255,255,255,0,0,0,255,0,0,0,255,255,255,255,170,0,255,255,170,0};int k=Math.Max(0,color.SelectedIndex)*3;var p=new PixelPattern{Fixtures=sel.Select(f=>f.Id).ToArray(),Columns=Math.Clamp(int.TryParse(cols.Text,out int perRow)?perRow:1,1,Math.Min(8,sel.Length)),WhiteRows=whites.IsChecked==true,Reverse=reverse.IsChecked==true,Scroll=mode=="Texto"&&scrollText.IsChecked==true,Speed=Limit(speed,1,30),Level=(int)Limit(level,0,255),Red=rgb[k],Green=rgb[k+1],Blue=rgb[k+2]};int h=(sel.Length+p.Columns-1)/p.Columns*(p.WhiteRows?2:1),w=p.Columns*8;p.Pixels=mode=="Texto"?PixelText(text.Text,h):Enumerable.Range(0,h).Select(y=>new string(Enumerable.Range(0,w).Select(x=>mode!="Desenhar"&&On(mode,x,y,w,h)?'1':'0').ToArray())).ToArray();return p.Valid()?p:null;}void Cells(){grid.Children.Clear();if(pattern is not PixelPattern p)return;grid.Columns=p.Pixels[0].Length;Brush lit=new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)p.Red,(byte)p.Green,(byte)p.Blue));for(int y=0;y<p.Pixels.Length;y++)for(int x=0;x<grid.Columns;x++){int cy=y,cx=x;bool white=p.WhiteRows&&y%2==1;var b=new Border{Width=12,Height=12,BorderThickness=new Thickness(1),BorderBrush=white?Brushes.Gold:Brushes.DimGray};Action paint=()=>b.Background=p.Pixels[cy][cx]=='1'?(white?Brushes.White:lit):Brushes.Black;paint();b.MouseLeftButtonDown+=(_,_)=>{if(!drawing)return;var r=p.Pixels[cy].ToCharArray();r[cx]=r[cx]=='1'?'0':'1';p.Pixels[cy]=new string(r);paint();};grid.Children.Add(b);}}pr=Row();foreach(string mode in new[]{"Texto","Desenhar","Coração","X","Xadrez"})pr.Children.Add(B(mode,()=>{drawing=mode=="Desenhar";pattern=Build(mode);info.Text=pattern==null?"Selecione aparelhos.":$"{pattern.Pixels.Length} linhas lógicas, {pattern.Pixels[0].Length} colunas, duração {duration.Text}s.";Cells();}));pr.Children.Add(B("PRÉVIA / SAÍDA AO VIVO",()=>{if(pattern==null||black||fixtures.SelectedItems.Count==0){info.Text="Escolha um padrão com aparelhos selecionados; Blackout desativado.";return;}pixelLive=pattern;pixelStarted=clock.Elapsed.TotalSeconds;info.Text="Saída ao vivo: "+usb.Status;},"#198754"));pr.Children.Add(B("PARAR PRÉVIA",()=>{pixelLive=null;pixelStarted=0;info.Text=usb.Status;}));pr.Children.Add(B("INSERIR NA TIMELINE ATUAL",()=>{if(pattern==null){info.Text="Escolha um padrão com aparelhos selecionados.";return;}double d=Limit(duration,.5,3600);PushTimelineUndo("Inserir Pixel FX");show.Clips.Add(new Clip{Name="Pixel FX",Track="Strobo",Group="Todos",Start=SequentialStart(cursor),Duration=d,Pixel=pattern.Copy()});AdvanceInsert();info.Text="Bloco de pixel inserido na timeline.";},"#0D6EFD"));Page.Children.Add(T("Prévia ao vivo usa a saída DMX armada; ao parar, retorna à cena anterior. Blackout global continua prioritário. O bloco é salvo no show e pode ser movido, cortado ou duplicado na timeline. A matriz não representa um painel de vídeo real.",12));}
    }
}
