/*
 * Builds the sample-library page, loads validated sample shows into the timeline, builds the
 * scenes tab, draws scene markers on the timeline canvas, and supplies geometry helpers for the 3D
 * stage. Samples are JSON files in a Samples folder next to the executable. ValidateSample runs
 * when a card is built and again in LoadSample. Loading pushes a timeline undo step, stops
 * playback, and then either replaces clips, cues and markers or appends after ShowEnd. The scenes
 * tab turns the timeline range (rangeStart/rangeEnd) into SceneMarker entries, and selecting or
 * running one moves the cursor and playhead.
 */
using NAudio.Wave;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace WelraRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Summary cards count fixtures per family with Kind, and the "Strobo" family is labelled
        /// ATOMIC. An unreadable or invalid file adds one error line and the loop moves on to the
        /// next file.
        /// </summary>
        void SamplePage(){
            H("SAMPLE STUDIO / Biblioteca de shows"); Page.Children.Add(T("",14));
            var cards=new WrapPanel(); Page.Children.Add(cards);
            foreach(var kind in new[]{"Moving","Strobo","PAR LED"}){
                var card=new Border{Background=new SolidColorBrush(ColorFrom("#343A40")),CornerRadius=new CornerRadius(8),Padding=new Thickness(12),Margin=new Thickness(4),MinWidth=150};
                var s=new StackPanel(); s.Children.Add(T(kind=="Strobo"?"ATOMIC":kind.ToUpperInvariant(),12));
                s.Children.Add(T(show!.Fixtures.Count(f=>Kind(f)==kind).ToString(),26));
                card.Child=s; cards.Children.Add(card);
            }
            var options=new WrapPanel(); Page.Children.Add(options);
            var append=new CheckBox{Content="Adicionar após o último bloco (em vez de substituir a timeline)"};
            options.Children.Add(append);
            Button back=B("VOLTAR À TIMELINE",()=>Navigate("TIMELINE"),null); options.Children.Add(back);
            string dir=Path.Combine(AppContext.BaseDirectory,"Samples");
            // Without the folder, the page ends after the option row and shows no cards.
            if(!Directory.Exists(dir)){Page.Children.Add(T("",14));return;}
            // Sorting by full path keeps the cards in a stable order between visits.
            var files=Directory.GetFiles(dir,"*.json").OrderBy(x=>x);
            foreach(var file in files){
                try{
                    var sample=JsonSerializer.Deserialize<SampleShow>(File.ReadAllText(file))
                        ?? throw new Exception("Sample vazio");
                    ValidateSample(sample);
                    var card=new Border{Background=new SolidColorBrush(ColorFrom("#2B3035")),BorderBrush=new SolidColorBrush(ColorFrom("#495057")),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Margin=new Thickness(4),Padding=new Thickness(12)};
                    var s=new StackPanel(); card.Child=s; Page.Children.Add(card);
                    var title=new DockPanel(); s.Children.Add(title);
                    // The lambda reads the append checkbox when clicked, not when the card is
                    // built.
                    Button load=B("CARREGAR NA TIMELINE",()=>LoadSample(sample,append.IsChecked==true),"#0D6EFD");
                    DockPanel.SetDock(load,Dock.Right); title.Children.Add(load);
                    title.Children.Add(T($"{sample.Name}  |  {TimeSpan.FromSeconds(sample.Duration):hh\\:mm\\:ss}",19));
                    s.Children.Add(T(sample.Description,12));
                    var grid=new Grid{Height=14,Margin=new Thickness(4,8,4,4)}; s.Children.Add(grid);
                    // The preview bar uses only Moving clips, grouped by Section in order of first
                    // appearance. Each column is star-sized by its summed duration, so sections of
                    // 30 s and 10 s get a 3:1 width, and the column takes the first clip's
                    // DisplayColor.
                    var moving=sample.Clips.Where(c=>c.Track=="Moving").GroupBy(c=>c.Section).ToList();
                    int n=0; foreach(var section in moving){
                        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(section.Sum(c=>c.Duration),GridUnitType.Star)});
                        var q=new Border{Background=new SolidColorBrush(ColorFrom(section.First().DisplayColor)),Margin=new Thickness(0,0,2,0),ToolTip=section.Key};
                        Grid.SetColumn(q,n++); grid.Children.Add(q);
                    }
                    // Only the block count is computed; the rest of this line is fixed text.
                    s.Children.Add(T($"{sample.Clips.Count} blocos • 3 famílias • cores internas • sem strobo rápido programado",11));
                }catch(Exception ex){Page.Children.Add(T("Sample inválido: "+Path.GetFileName(file)+" — "+ex.Message,12));}
            }
            Page.Children.Add(T("",12));
        }
        /// <summary>
        /// Accepts a finite duration above 0 and up to 86400 s (24 h), with 1 to 10000 clips; any
        /// bad clip rejects the whole sample.
        /// </summary>
        static void ValidateSample(SampleShow s){
            if(!double.IsFinite(s.Duration)||s.Duration<=0||s.Duration>86400||s.Clips.Count==0||s.Clips.Count>10000)
                throw new Exception("Duração ou quantidade inválida");
            foreach(var c in s.Clips){
                bool validLevel=c.FixtureId==null&&c.Group=="Todos"&&c.Track is "Moving" or "Strobo" or "PAR LED";
                // Every number must be finite, the clip must end within the sample plus 1 ms (60 s
                // sample: 59.9995 + 0.001 passes), amplitude must be 0–100, colours must pass
                // Valid without the wheel, attributes must be empty, and DisplayColor must be "#"
                // plus six hex digits.
                bool known=(MotionEffects.Contains(c.Name)||LightEffects.Contains(c.Name))&&
                    double.IsFinite(c.Start)&&double.IsFinite(c.Duration)&&double.IsFinite(c.Cycle)&&
                    double.IsFinite(c.Amplitude)&&double.IsFinite(c.Phase)&&double.IsFinite(c.SourceOffset)&&
                    c.Start>=0&&c.Duration>0&&c.Start+c.Duration<=s.Duration+.001&&c.Cycle>0&&
                    c.Amplitude is>=0 and<=100&&c.Colors!=null&&
                    !c.Colors.Any(x=>!x.Valid()||x.UseWheel)&&c.Attributes!=null&&c.Attributes.Count==0&&
                    c.DisplayColor is {Length:7} color&&color[0]=='#'&&color.Skip(1).All(Uri.IsHexDigit);
                if(!validLevel||!known)throw new Exception("Bloco inválido");
            }
        }
        /// <summary>
        /// Validates again because the sample object is captured by the card's button. The replace
        /// prompt appears only when clips or cues exist, but markers are cleared too.
        /// </summary>
        void LoadSample(SampleShow sample,bool append){
            ValidateSample(sample);
            if(!append&&(show!.Clips.Count>0||show.Cues.Count>0)){
                if(MessageBox.Show("Substituir os blocos e CUEs atuais? Salve o show antes se quiser preservá-lo. O patch não será alterado.","Sample Studio",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
            }
            // Appending starts the sample at the current show end, so every copied Start is
            // shifted by t0.
            double t0=append?ShowEnd():0;
            // Checked before the undo push, so a rejected load changes nothing. Example: ShowEnd
            // 86000 + 600 s = 86600 > 86400 throws.
            if(t0+sample.Duration>86400)throw new Exception("O show ultrapassaria 24 horas.");
            PushTimelineUndo(append?"Adicionar sample à timeline":"Substituir timeline pelo sample");
            playing=auto=false;playback.Stop();motion="Parado";effect="Nenhum";
            if(!append){show!.Clips.Clear();show.Cues.Clear();show.Markers.Clear();activeScene=null;}
            foreach(var source in sample.Clips){
                // The shift is applied to the copy returned by CopyClip, not to the sample's own
                // clip.
                var c=CopyClip(source);c.Start+=t0;show!.Clips.Add(c);
            }
            // Clears selection, range, filter and scroll so the timeline opens at the start of the
            // loaded material.
            selectedClip=null;selectedCue=null;cursor=t0;rangeStart=rangeEnd=null;timelineFilter="Todos";timelineScrollX=timelineScrollY=0;
            // Fits the whole show into about 1100 units. ShowEnd 100 gives 1100/110 = 10, and a 5
            // s show uses the floor of 30, giving about 36.7, clamped to .15–150.
            zoom=Math.Clamp(1100.0/Math.Max(30,ShowEnd()+10),.15,150);
            Navigate("TIMELINE");
        }

        StackPanel BuildSceneTab(){
            var p=new StackPanel{Margin=new Thickness(4)};
            p.Children.Add(T("",14));p.Children.Add(T("",11));
            // The list shows a snapshot sorted by Start; edits show up after Refresh rebuilds the
            // tab.
            var list=new ListBox{Height=160};var sorted=show!.Markers.OrderBy(m=>m.Start).ToList();list.ItemsSource=sorted;
            p.Children.Add(list);
            TextBox nm=Box("Cena "+(show.Markers.Count+1),140);p.Children.Add(nm);
            // Restores the earlier choice only while that marker still exists in the show.
            list.SelectedItem=show.Markers.Contains(chosenScene)?chosenScene:null;
            if(list.SelectedItem is SceneMarker cur) nm.Text=cur.Name;
            // Selecting a marker moves the cursor, clamped to the show end, sets the timeline
            // range to the marker, and rebuilds the page.
            list.SelectionChanged += (_,_) => {
                if(list.SelectedItem is SceneMarker sm){ nm.Text=sm.Name;
                    cursor=Math.Clamp(sm.Start,0,ShowEnd()); // cursor no marco da linha do tempo
                    chosenScene=sm; rangeStart=sm.Start; rangeEnd=sm.End;
                    Refresh(); }
            };
            p.Children.Add(B("+ SALVAR INTERVALO",()=>{
                if(rangeStart==null||rangeEnd==null){Status("Defina o intervalo na timeline arrastando (pano).");return;}
                // Min/Max let a right-to-left drag produce a valid interval; End is then capped at
                // 24 h.
                var m=new SceneMarker{Name=Safe(nm.Text),Start=Math.Min(rangeStart.Value,rangeEnd.Value),End=Math.Max(rangeStart.Value,rangeEnd.Value)};
                m.End=Math.Min(86400,m.End);show.Markers.Add(m);chosenScene=m;Refresh();Status("INTERVALO SALVO: "+m.Name);
            },"#0D6EFD"));
            p.Children.Add(B("IR PARA CENA",()=>{
                if(list.SelectedItem is not SceneMarker m){Status("Selecione uma cena em CENAS / MARCADORES.");return;}
                Goto(Math.Clamp(m.Start,0,86400));Status("IR PARA CENA: "+m.Name);
            },null));
            // GO renders one Tick at once and then restarts the playback clock from the marker
            // start.
            p.Children.Add(B("▶ GO / EXECUTAR",()=>{
                if(list.SelectedItem is not SceneMarker m){Status("Selecione uma cena. Use IR PARA CENA para conferir antes de executar.");return;}
                Goto(Math.Clamp(m.Start,0,86400));
                activeScene=m;
                rangeStart=activeScene.Start;rangeEnd=activeScene.End;
                Tick();                                  // dispara imediatamente
                playback.Restart();playing=true;         // toca do começo até EXIT
                Status("EXECUTANDO: "+activeScene.Name);
            },"#198754"));
            // A double-click plays from the marker without setting activeScene or the range.
            list.MouseDoubleClick += (_,_) => {if(list.SelectedItem is not SceneMarker m){Status("Selecione uma cena para executar.");return;}
                Goto(Math.Clamp(m.Start,0,86400));playback.Restart();playing=true;Status("EXECUTANDO: "+m.Name);};
            // Contains(null) is false, so the first test also rejects a missing choice before the
            // null check.
            p.Children.Add(B("RENOMEAR",()=>{if(!show.Markers.Contains(chosenScene)||chosenScene==null){Status("Escolha uma CENA na seleção de intervalos.");return;}
                PushTimelineUndo("Renomear cena");
                chosenScene.Name=Safe(nm.Text);Refresh();Status("CENA RENOMEADA: "+chosenScene.Name);},null));
            p.Children.Add(B("REMOVER MARCADOR",()=>{if(!show.Markers.Contains(chosenScene)||chosenScene==null){Status("Escolha uma CENA na seleção de intervalos.");return;}
                PushTimelineUndo("Remover cena");
                show.Markers.Remove(chosenScene!);chosenScene=null;activeScene=null;Refresh();Status("CENA REMOVIDA");},null));
            p.Children.Add(T("",11));
            p.Children.Add(sceneMessage=T("",12));
            return p;
            // Messages go to the tab's line, which the page rebuild of Refresh replaces.
            void Status(string text){if(sceneMessage!=null)sceneMessage.Text=text;}
            // Blank names become "Cena", and others are trimmed.
            static string Safe(string name)=>string.IsNullOrWhiteSpace(name)?"Cena":name.Trim();
            // Rebuilds the current page, which creates a new tab and a new sceneMessage.
            void Refresh()=>Navigate(page);
            // Moves the cursor and playhead; playback (GO) continues from there.
            void Goto(double seconds){cursor=playOffset=seconds;if(playing)playback.Restart();if(head!=null)head.X1=head.X2=seconds*trackWidth/timelineLength;if(timeLabel!=null)timeLabel.Text=TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss\.f");}
        }
        /// <summary>
        /// Holds the status line of the most recently built scenes tab; Status writes nothing while
        /// it is null.
        /// </summary>
        TextBlock? sceneMessage;
        /// <summary>
        /// Each marker x uses the same Start*trackWidth/timelineLength scale as the playhead. Lines
        /// and labels ignore hit tests, so clicks reach the timeline underneath.
        /// </summary>
        void DrawSceneMarkers(double h) {
            if(timeline==null) return;
            foreach(var marker in show!.Markers) {
                double x=marker.Start*trackWidth/timelineLength;
                var line=new Line{X1=x,X2=x,Y1=0,Y2=h,Stroke=Brushes.MediumPurple,StrokeThickness=1.5,IsHitTestVisible=false};
                timeline!.Children.Add(line);
                var text=new TextBlock{Text="◆ "+marker.Name,Foreground=Brushes.Plum,FontSize=11,Background=Brushes.Black,IsHitTestVisible=false};
                Canvas.SetLeft(text,x+2);Canvas.SetTop(text,15);timeline.Children.Add(text);
            }
        }

        /// <summary>
        /// A fixture counts as placed only with all three coordinates finite and inside X ±20, Y
        /// 0–12 and Z ±15.
        /// </summary>
        static bool StagePlaced(Fixture f) => f.StageX is {} x && f.StageY is {} y && f.StageZ is {} z &&
            double.IsFinite(x)&&double.IsFinite(y)&&double.IsFinite(z) && Math.Abs(x)<=20 && y>=0 && y<=12 && Math.Abs(z)<=15;
        /// <summary>
        /// Unplaced fixtures fall back to a floor grid of 8 per row, .43 apart, with rows .55
        /// further back. Index 9 gives (-1.07, 0, 3.25).
        /// </summary>
        static Point3D StagePosition(Fixture f,int index) => StagePlaced(f) ? new(f.StageX!.Value,f.StageY!.Value,f.StageZ!.Value)
            : new(-1.5+(index%8)*.43,0,3.8-(index/8)*.55);
        static void StageStore(Fixture f,Point3D p){f.StageX=p.X;f.StageY=p.Y;f.StageZ=p.Z;}
        /// <summary>
        /// Builds an axis-aligned box centred on (x,y,z) from 8 corners and 12 triangles.
        /// BackMaterial makes the faces visible from either side.
        /// </summary>
        static GeometryModel3D StageBox(double x,double y,double z,double w,double h,double d,string color)
        {
            var mesh=new MeshGeometry3D();
            double hw=w/2,hh=h/2,hd=d/2;
            foreach(var p in new[]{new Point3D(x-hw,y-hh,z-hd),new Point3D(x+hw,y-hh,z-hd),new Point3D(x+hw,y+hh,z-hd),new Point3D(x-hw,y+hh,z-hd),
                new Point3D(x-hw,y-hh,z+hd),new Point3D(x+hw,y-hh,z+hd),new Point3D(x+hw,y+hh,z+hd),new Point3D(x-hw,y+hh,z+hd)}) mesh.Positions.Add(p);
            foreach(int i in new[]{0,2,1,0,3,2,4,5,6,4,6,7,0,4,7,0,7,3,1,2,6,1,6,5,3,7,6,3,6,2,0,1,5,0,5,4}) mesh.TriangleIndices.Add(i);
            var material=new DiffuseMaterial(new SolidColorBrush(ColorFrom(color)));
            return new GeometryModel3D(mesh,material){BackMaterial=material};
        }
        /// <summary>
        /// "Trave" clamps X to ±1.3 at a fixed height and depth. "Grid" picks the nearest of five
        /// cross bars (X clamped to ±6) or two side bars at X ±6 (Z clamped to ±4) by squared
        /// distance. Any other mount returns the point unchanged.
        /// </summary>
        static Point3D StageAttach(Point3D p,string mount)=>mount switch{
            "Trave"=>new(Math.Clamp(p.X,-1.3,1.3),2.3325,5.0),
            "Grid"=>new Point3D[]{new(Math.Clamp(p.X,-6,6),4.8325,-4),new(Math.Clamp(p.X,-6,6),4.8325,-3),new(Math.Clamp(p.X,-6,6),4.8325,0),new(Math.Clamp(p.X,-6,6),4.8325,3),new(Math.Clamp(p.X,-6,6),4.8325,4),new(-6,4.8325,Math.Clamp(p.Z,-4,4)),new(6,4.8325,Math.Clamp(p.Z,-4,4))}
                .OrderBy(q=>(q-p).LengthSquared).First(),
            _=>p
        };
    }
}
