/*
 * Builds and runs the timeline editor page. Timeline lays out the toolbar, the lane list, a canvas
 * of cue and clip blocks, the insert, colour and scene tabs and the inspector in one grid. A new
 * TimelinePage holds that build's widgets and handles their events; it writes every choice back
 * onto MainWindow fields and then calls Navigate(owner.page), so the next Timeline call rebuilds
 * from those fields. The small helper classes each hold the owner plus one clip or cue, push an
 * undo entry before changing the show, and do nothing while playing. DmxSettings switches the
 * output-mode controls and opens the connection.
 */
namespace WelraRen;
using System;using System.Collections.Generic;using System.Linq;using System.Diagnostics;using System.Globalization;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;
using System.Windows;using System.Windows.Controls;using System.Windows.Input;using System.Windows.Media;using System.Windows.Threading;

public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the TIMELINE page around a TimelinePage. Lane 0 holds the cues; each kind then has
        /// a group lane and a lane per fixture, plus " / FX" and " / COR" lanes for fixtures with
        /// light-effect or colour-layer clips. The track spans the show (or cursor) plus
        /// 10 seconds, at least 30, at zoom pixels per second.
        /// </summary>
        void Timeline()
        {
            timelineFilter??="Todos";inspector=new();
            // Example: show ending at 50 s with cursor at 20 gives max(30,60)=60 s; at zoom 20
            // that is 1200 px. The 600–100000 clamp can break the zoom ratio, so later code scales
            // by trackWidth/timelineLength instead of zoom.
            timelineLength=Math.Max(30,Math.Max(ShowEnd(),cursor)+10);trackWidth=Math.Clamp(timelineLength*zoom,600,100000);
            // restoreX/restoreY carry the saved scroll offsets into RestoreScroll; the workspace
            // is focusable so its KeyDown handler receives shortcuts.
            var tp=new TimelinePage{owner=this,posBox=Box($"{cursor:0.00}",70),restoreX=timelineScrollX,restoreY=timelineScrollY,workspace=new Grid{Focusable=true,Height=Math.Max(480,PageScroll.ActualHeight-190)}};
            var bar=Row();timeLabel=T(TimeSpan.FromSeconds(cursor).ToString(@"mm\:ss\.f"),16);timelineUndoButton=B("↶ DESFAZER",UndoTimeline);timelineRedoButton=B("↷ REFAZER",RedoTimeline);
            // LOOP and SNAP are coloured blue only while their flag is on, since every toggle
            // rebuilds the page.
            foreach(var b in new UIElement[]{B("● GRAVAR CUE",tp.RecordCue,"#A92336"),B("⏮ INÍCIO",tp.Rewind),B("▶ PLAY",StartTimeline,"#198754"),B("■ STOP",tp.Stop),B("LOOP",tp.ToggleLoop,loop?"#0D6EFD":null),B("SNAP",tp.ToggleSnap,snap?"#0D6EFD":null),B("ZOOM +",tp.ZoomIn),B("ZOOM −",tp.ZoomOut),B("AJUSTAR AO SHOW",tp.FitToShow),tp.posBox,B("IR",tp.GoToPosition),timeLabel,timelineUndoButton,timelineRedoButton,B("SAMPLES",tp.OpenSamples),B("PAD XY",tp.OpenMovingPad),B("PRÉVIA DMX OFFLINE",tp.PreviewDmx)})bar.Children.Add(b);
            RefreshTimelineHistoryButtons();
            BuildMasterSpeed(Row());BuildDeckControls(Row());
            // Lane index is the row index used by LaneOf, the label positions and the drop code;
            // index 0 is always the cue lane, whose empty kind never matches a clip track.
            var lanes=new List<(string name,string kind,Guid? id,bool motion)>{("CUES","",null,false)};
            // Kinds hidden by the filter lose their group and fixture lanes. A Moving fixture's
            // main lane has motion=true; its " / FX" lane appears only when it owns a clip that is
            // neither a colour layer nor motion, and any fixture with a colour-layer clip gets a "
            // / COR" lane. Example: a Moving fixture with one motion clip and one colour clip gets
            // its main lane and " / COR", but no FX lane.
            foreach(var k in new[]{"Moving","Strobo","PAR LED"}.Where(tp.MatchesFilter)){lanes.Add((k,k,null,false));foreach(var f in show.Fixtures.Where(f=>Kind(f)==k).OrderBy(f=>f.Address)){lanes.Add((f.Name,k,f.Id,k=="Moving"));if(k=="Moving"&&show.Clips.Any(c=>c.FixtureId==f.Id&&!c.ColorLayer&&!IsMotion(c)))lanes.Add((f.Name+" / FX",k,f.Id,false));if(show.Clips.Any(c=>c.FixtureId==f.Id&&c.ColorLayer))lanes.Add((f.Name+" / COR",k,f.Id,false));}}
            // 34 px header plus 56 px per lane; the labels below use 44+i*56 to sit in the same
            // rows.
            tp.lanes=lanes;double height=34+lanes.Count*56;
            timeline=new Canvas{Width=trackWidth,Height=height,Background=new SolidColorBrush(ColorFrom("#1B1E21")),ClipToBounds=true};var names=new Canvas{Width=150,Height=height+20};
            for(int i=0;i<lanes.Count;i++){var label=T(lanes[i].name,12);label.Width=140;Canvas.SetLeft(label,4);Canvas.SetTop(label,44+i*56);names.Children.Add(label);}
            PrepareMultiSelection();
            // Cues draw on lane 0 as fade plus hold. The resize callback keeps the fade and puts
            // the rest into hold, floored at 0, so a 2 s fade resized to 1.5 s ends with hold 0
            // and still lasts 2 s.
            foreach(var q in show.Cues)Block(q,q.Name,0,q.Start,q.Fade+q.Hold,(s,d)=>{q.Start=s;q.Hold=Math.Max(0,d-q.Fade);},multiBlocks.Contains(q),"#495057");
            // Clips whose lane is missing (LaneOf returns -1, e.g. a filtered-out kind) are not
            // drawn at all.
            foreach(var c in show.Clips)if(tp.LaneOf(c) is int lane and >=0)Block(c,c.Name,lane,c.Start,c.Duration,(s,d)=>{c.Start=s;c.Duration=d;},multiBlocks.Contains(c),ClipColor(c));
            // Playhead x uses the real pixel scale; it ignores hit testing so clicks reach the
            // blocks beneath.
            double x=cursor*trackWidth/timelineLength;head=new System.Windows.Shapes.Line{X1=x,X2=x,Y1=0,Y2=height,Stroke=Brushes.Red,StrokeThickness=2,IsHitTestVisible=false};timeline.Children.Add(head);
            DrawSceneMarkers(height);InstallRangeSelection(tp.workspace,tp.posBox,height,bar);InstallTrackDrop(timeline,lanes);
            tp.scroll=trackScroll=new ScrollViewer{Content=timeline,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            tp.labelScroll=new ScrollViewer{Content=names,VerticalScrollBarVisibility=ScrollBarVisibility.Hidden};
            tp.scroll.ScrollChanged+=tp.ScrollChanged;tp.scroll.PreviewMouseWheel+=tp.ZoomWheel;tp.scroll.Loaded+=tp.RestoreScroll;
            // Insert tab: the stored kind, group and targets come back on every rebuild.
            tp.kind=Combo(["Moving","Strobo","PAR LED"]);tp.kind.SelectedItem=lastInsertKind??"Moving";tp.fx=Combo([]);tp.targetGroup=Combo(GroupNames());tp.targetGroup.SelectedItem=timelineTargetGroup;tp.insertGroup=Combo(GroupNames());tp.filter=Combo(["Todos","Moving","Strobo","PAR LED"]);tp.filter.SelectedItem=timelineFilter;
            // The initial fill runs before the selection handlers are attached on the next line,
            // so it writes nothing back to owner.
            tp.targets=new ListBox{SelectionMode=SelectionMode.Extended,Height=150};tp.RefreshTargets();
            tp.kind.SelectionChanged+=tp.KindChanged;tp.fx.SelectionChanged+=tp.EffectChanged;tp.targetGroup.SelectionChanged+=tp.TargetGroupChanged;tp.targets.SelectionChanged+=tp.TargetsSelectionChanged;tp.filter.SelectionChanged+=tp.FilterChanged;
            var sequential=new CheckBox{Content="Inserção sequencial (após o último bloco)",IsChecked=sequentialInsert,Margin=new Thickness(4)};sequential.Checked+=tp.EnableSequentialInsert;sequential.Unchecked+=tp.DisableSequentialInsert;
            tp.insertButton=B("INSERIR POR APARELHO",tp.InsertPerFixture,"#0D6EFD");var insert=new StackPanel{Margin=new Thickness(3)};
            // NewGroupClip is passed as a method, so each call builds a new unpositioned clip from
            // the current kind, effect and target group.
            foreach(var e in new UIElement[]{T("Tipo e efeito",12),tp.kind,tp.fx,T("Grupo dos aparelhos",12),tp.targetGroup,tp.targets,new WrapPanel{Children={B("TODOS",tp.SelectAllTargets),B("NENHUM",tp.UnselectAllTargets),tp.insertButton}},T("Bloco de grupo",12),tp.insertGroup,B("INSERIR BLOCO DE GRUPO",tp.InsertGroupClip),sequential,DragTile("ARRASTAR BLOCO PARA A PISTA",tp.NewGroupClip),T("Pistas visíveis",12),tp.filter})insert.Children.Add(e);
            tp.tabs=new TabControl();foreach(var (h,c) in new (string,UIElement)[]{("INSERIR",insert),("CORES",BuildColorTab()),("CENAS",BuildSceneTab())})tp.tabs.Items.Add(new TabItem{Header=h,Content=new ScrollViewer{Content=c}});
            // Index 1 is CORES and 2 is CENAS, restored from the flags TabsChanged keeps.
            tp.tabs.SelectedIndex=colorTabActive?1:sceneTabActive?2:0;tp.tabs.SelectionChanged+=tp.TabsChanged;
            // Tracks on top (labels, canvas); the side tabs and the inspector share the bottom row.
            var w=tp.workspace;w.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});w.ColumnDefinitions.Add(new ColumnDefinition());w.ColumnDefinitions.Add(new ColumnDefinition());
            w.RowDefinitions.Add(new RowDefinition{Height=new GridLength(3,GridUnitType.Star)});w.RowDefinitions.Add(new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});
            // Labels sit in column 0 and the track spans columns 1–2 of the upper 3* row; the tabs
            // span columns 0–1 and the inspector takes column 2 of the lower 2* row.
            foreach(var (e,row,col,span) in new (UIElement,int,int,int)[]{(tp.labelScroll,0,0,1),(tp.scroll,0,1,2),(tp.tabs,1,0,2),(new ScrollViewer{Content=inspector},1,2,1)}){Grid.SetRow(e,row);Grid.SetColumn(e,col);Grid.SetColumnSpan(e,span);w.Children.Add(e);}
            w.KeyDown+=tp.KeyDown;w.Loaded+=tp.FocusWorkspace;Page.Children.Add(w);Inspect();
        }
        /// <summary>
        /// Event target for one build of the page. Anything that must survive a rebuild is stored
        /// on owner, because each Navigate creates a new instance.
        /// </summary>
        private sealed class TimelinePage
        {
            /// <summary>
            /// refreshing is true only inside RefreshTargets and mutes TargetsSelectionChanged
            /// during that time.
            /// </summary>
            public Grid workspace; public MainWindow owner; public TextBox posBox; public TabControl tabs; public bool refreshing;
            public ComboBox kind, fx; public ListBox targets; public ComboBox targetGroup, insertGroup, filter;
            public List<(string name,string kind,Guid? id,bool motion)> lanes; public ScrollViewer scroll, labelScroll;
            /// <summary>
            /// ready stays false until RestoreScroll runs, so ScrollChanged events fired during
            /// first layout cannot overwrite the saved offsets with zero.
            /// </summary>
            public bool ready; public double restoreX, restoreY; public Button insertButton;

            internal void FocusWorkspace(object sender,RoutedEventArgs e)=>workspace.Focus();
            internal void EnableSequentialInsert(object sender,RoutedEventArgs e)=>owner.sequentialInsert=true;
            internal void DisableSequentialInsert(object sender,RoutedEventArgs e)=>owner.sequentialInsert=false;
            /// <summary>
            /// Refused while playing or recording audio; afterwards it selects the last cue in
            /// show.Cues and clears the clip selection.
            /// </summary>
            internal void RecordCue(){if(owner.playing||owner.audioRec)return;owner.Record(true);owner.selectedCue=owner.show.Cues.LastOrDefault();owner.selectedClip=null;owner.Navigate(owner.page);}
            internal void Rewind(){if(owner.playing)return;owner.cursor=0;owner.Navigate(owner.page);}
            internal void Stop(){owner.playing=false;owner.playback.Stop();}
            internal void ToggleLoop(){owner.loop=!owner.loop;owner.Navigate(owner.page);}
            internal void ToggleSnap(){owner.snap=!owner.snap;owner.Navigate(owner.page);}
            /// <summary>
            /// Each step multiplies by 1.5 up to 150 (10 → 15 → 22.5); ZoomOut divides by 1.5 down
            /// to 0.15.
            /// </summary>
            internal void ZoomIn(){owner.zoom=Math.Min(150,owner.zoom*1.5);owner.Navigate(owner.page);}
            internal void ZoomOut(){owner.zoom=Math.Max(.15,owner.zoom/1.5);owner.Navigate(owner.page);}
            /// <summary>
            /// Position is read from the box and limited to 0–86400 seconds.
            /// </summary>
            internal void GoToPosition(){if(owner.playing)return;owner.cursor=owner.Limit(posBox,0,86400);owner.Navigate(owner.page);}
            /// <summary>
            /// Fits the show plus 10 s into 1100 px. The span is at least 30 so a short
            /// show doesn't zoom in too far, and the result stays in the same 0.15–150 range as the
            /// zoom buttons.
            /// </summary>
            internal void FitToShow(){owner.zoom=Math.Clamp(1100/Math.Max(30,owner.ShowEnd()+10),.15,150);owner.timelineScrollX=0;owner.Navigate(owner.page);}
            internal void OpenSamples()=>owner.Navigate("SAMPLES");
            internal void OpenMovingPad()=>owner.OpenMovingPad(true);
            internal void PreviewDmx()
            {
                if(owner.playing)return;
                byte[] frame=(byte[])owner.show.Frame.Clone();
                // Works on a clone so show.Frame stays untouched. Cues are blended in start order
                // until one starts after the cursor; each gets its fade progress, e.g. start 10,
                // fade 4, cursor 11 gives 0.25, and a zero fade applies fully.
                foreach(Cue cue in owner.show.Cues.OrderBy(c=>c.Start)){if(owner.cursor<cue.Start)break;owner.FadeFrame(frame,cue.Frame,cue.Fade<=0?1:Math.Clamp((owner.cursor-cue.Start)/cue.Fade,0,1));}
                owner.ApplyClips(frame,owner.cursor);
                // Each line lists Roles.Length channel values starting at the fixture's 1-based
                // address.
                var lines=owner.show.Fixtures.Select(f=>$"{f.Name} A{f.Address:000}: "+string.Join(" ",frame.Skip(f.Address-1).Take(f.Roles.Length)));
                MessageBox.Show(string.Join("\n",lines),"Prévia DMX offline (sem transmissão)");
            }
            /// <summary>
            /// The Source check skips SelectionChanged events that bubble up from combos and lists
            /// inside the tab content.
            /// </summary>
            internal void TabsChanged(object sender,SelectionChangedEventArgs e){if(e.Source==tabs){owner.colorTabActive=tabs.SelectedIndex==1;owner.sceneTabActive=tabs.SelectedIndex==2;}}
            internal void RefreshTargets()
            {
                refreshing=true;
                string k=(string)kind.SelectedItem;
                // Moving lists motion effects ahead of light effects; other kinds get light
                // effects only.
                fx.ItemsSource=k!="Moving"?(IEnumerable<string>)LightEffects:MotionEffects.Concat(LightEffects);
                fx.SelectedItem=owner.lastInsertEffect;
                // If the remembered effect is not in the new list, the first entry is used.
                if(fx.SelectedIndex<0)fx.SelectedIndex=0;
                targets.ItemsSource=owner.show.Fixtures.Where(f=>owner.Kind(f)==k&&owner.MatchesGroup(f,(string)targetGroup.SelectedItem??"Todos")).OrderBy(f=>f.Address).ToList();
                // Swapping ItemsSource drops the list selection; refreshing stops those removals
                // and re-adds from clearing or duplicating insertTargets, which is then used to
                // reselect.
                foreach(Fixture f in targets.Items)if(owner.insertTargets.Contains(f.Id))targets.SelectedItems.Add(f);
                refreshing=false;
            }
            internal void TargetGroupChanged(object sender,SelectionChangedEventArgs e){owner.timelineTargetGroup=(string)targetGroup.SelectedItem??"Todos";RefreshTargets();}
            internal void KindChanged(object sender,SelectionChangedEventArgs e){owner.lastInsertKind=(string)kind.SelectedItem;RefreshTargets();}
            internal void EffectChanged(object sender,SelectionChangedEventArgs e){if(fx.SelectedItem is string effect)owner.lastInsertEffect=effect;}
            /// <summary>
            /// Only the added and removed fixtures are applied, so stored targets outside the
            /// current kind or group stay selected for later.
            /// </summary>
            internal void TargetsSelectionChanged(object sender,SelectionChangedEventArgs e)
            {
                if(refreshing)return;
                foreach(Fixture f in e.RemovedItems)owner.insertTargets.Remove(f.Id);
                foreach(Fixture f in e.AddedItems)owner.insertTargets.Add(f.Id);
            }
            internal Clip NewGroupClip()
            {
                string effect=(string)fx.SelectedItem;
                // Group comes from the target-group combo, while InsertGroupClip reads
                // insertGroup; no start or FixtureId is set here.
                return new Clip{Track=(string)kind.SelectedItem,Name=effect,Duration=owner.InsertDuration,Cycle=DefaultMotionCycle(effect),Amplitude=DefaultMotionAmplitude(effect),Group=(string)targetGroup.SelectedItem??"Todos"};
            }
            internal void SelectAllTargets()=>targets.SelectAll();
            internal void UnselectAllTargets()=>targets.UnselectAll();
            /// <summary>
            /// One undo entry covers the whole batch. Every clip shares one start and gets
            /// ChaseOffset 0,1,2… in list order, and the last one created ends up selected.
            /// </summary>
            internal void InsertPerFixture()
            {
                if(owner.playing)return;
                var fixtures=targets.SelectedItems.Cast<Fixture>().ToList();
                if(fixtures.Count==0){MessageBox.Show("Selecione um ou mais aparelhos com o mouse.");return;}
                owner.PushTimelineUndo("Inserir efeitos");
                double start=owner.SequentialStart(owner.InsertStart);int chase=0;
                foreach(Fixture f in fixtures)
                {
                    string effect=(string)fx.SelectedItem;
                    var clip=new Clip{Track=owner.Kind(f),Name=effect,Start=start,Duration=owner.InsertDuration,Cycle=DefaultMotionCycle(effect),Amplitude=DefaultMotionAmplitude(effect),FixtureId=f.Id,Group="Todos",ChaseOffset=chase++};
                    owner.show.Clips.Add(clip);owner.selectedClip=clip;
                }
                owner.selectedCue=null;owner.AdvanceInsert();owner.Navigate(owner.page);
            }
            internal void InsertGroupClip()
            {
                if(owner.playing)return;
                owner.PushTimelineUndo("Inserir bloco de grupo");
                string effect=(string)fx.SelectedItem;
                var clip=new Clip{Track=(string)kind.SelectedItem,Name=effect,Start=owner.SequentialStart(owner.InsertStart),Duration=owner.InsertDuration,Cycle=DefaultMotionCycle(effect),Amplitude=DefaultMotionAmplitude(effect),Group=(string)insertGroup.SelectedItem??"Todos"};
                owner.show.Clips.Add(clip);owner.selectedClip=clip;owner.selectedCue=null;owner.AdvanceInsert();owner.Navigate(owner.page);
            }
            internal void FilterChanged(object sender,SelectionChangedEventArgs e){owner.timelineFilter=(string)filter.SelectedItem;owner.Navigate(owner.page);}
            internal bool MatchesFilter(string k)=>owner.timelineFilter=="Todos"||k==owner.timelineFilter;
            /// <summary>
            /// &amp;&amp; binds tighter than ||, so lanes without an id match on kind alone and
            /// take group clips (FixtureId null). Fixture lanes must also agree on motion and on
            /// the " / COR" suffix. Example: a colour clip on a Moving fixture fails the main lane
            /// (motion) and the FX lane (suffix) and lands on " / COR".
            /// </summary>
            internal int LaneOf(Clip c)=>lanes.FindIndex(l=>l.kind==c.Track&&l.id==c.FixtureId&&(!l.id.HasValue||l.motion==owner.IsMotion(c)&&l.name.EndsWith(" / COR")==c.ColorLayer));
            internal void ZoomWheel(object sender,MouseWheelEventArgs e)
            {
                // With Shift held the wheel is left to the scroll viewer.
                if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))return;
                e.Handled=true;
                double mouseX=e.GetPosition(scroll).X;
                double scale=owner.trackWidth/owner.timelineLength;
                // Each 120-unit notch multiplies zoom by 1.25, within 0.15–150.
                double newZoom=Math.Clamp(owner.zoom*Math.Pow(1.25,e.Delta/120.0),.15,150);
                double newWidth=Math.Clamp(owner.timelineLength*newZoom,600,100000);
                // Keeps the time under the mouse fixed. Example: offset 400, mouse at 100, scale
                // 20 px/s gives 25 s; at a new scale of 25 px/s the offset becomes 625−100 = 525.
                owner.timelineScrollX=Math.Max(0,(scroll.HorizontalOffset+mouseX)/scale*(newWidth/owner.timelineLength)-mouseX);
                owner.timelineScrollY=scroll.VerticalOffset;
                owner.zoom=newZoom;
                owner.Navigate(owner.page);
            }
            internal void ScrollChanged(object sender,ScrollChangedEventArgs e)
            {
                // Keeps the label column vertically aligned with the track.
                labelScroll.ScrollToVerticalOffset(e.VerticalOffset);
                if(ready){owner.timelineScrollX=e.HorizontalOffset;owner.timelineScrollY=e.VerticalOffset;}
            }
            internal void RestoreScroll(object sender,RoutedEventArgs e){scroll.ScrollToHorizontalOffset(restoreX);scroll.ScrollToVerticalOffset(restoreY);ready=true;}
            internal void KeyDown(object sender,KeyEventArgs e)
            {
                // Text, combo and slider input keeps its own keys.
                if(e.OriginalSource is TextBox||e.OriginalSource is ComboBox||e.OriginalSource is Slider)return;
                // Enter on the INSERIR tab acts as a click on the insert button.
                if(e.Key==Key.Enter&&!owner.playing&&tabs.SelectedIndex==0){e.Handled=true;insertButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));return;}
                // Keys inside the target list are left to the list.
                if(targets.IsKeyboardFocusWithin||e.OriginalSource is ListBoxItem)return;
                // TimelineShortcut gets first claim on the key, before the built-in Space, S,
                // Delete and Ctrl+D handling.
                if(owner.TimelineShortcut(e)){e.Handled=true;return;}
                if(e.Key==Key.Space){if(owner.playing){owner.playing=false;owner.playback.Stop();}else owner.StartTimeline();e.Handled=true;return;}
                if(!owner.playing&&e.Key==Key.S){owner.SplitClip();e.Handled=true;return;}
                if(!owner.playing&&e.Key==Key.Delete&&owner.selectedClip is Clip selected){owner.PushTimelineUndo("Excluir bloco");owner.show.Clips.Remove(selected);owner.selectedClip=null;owner.Navigate(owner.page);e.Handled=true;return;}
                if(!owner.playing&&e.Key==Key.D&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)&&owner.selectedClip is Clip source)
                {
                    owner.PushTimelineUndo("Duplicar bloco");
                    // The copy is placed directly after the source's end, without SequentialStart.
                    Clip copy=owner.CopyClip(source);copy.Start=source.Start+source.Duration;
                    owner.show.Clips.Add(copy);owner.selectedClip=copy;owner.AdvanceInsert();owner.Navigate(owner.page);e.Handled=true;
                }
            }
        }

        /// <summary>
        /// Per-block button handlers bound to a single clip.
        /// </summary>
        private sealed class ClipActions
        {
            public MainWindow owner; public Clip clip;
            internal void Duplicate()
            {
                if(owner.playing)return;
                owner.PushTimelineUndo("Duplicar bloco");
                // The copy's start passes through SequentialStart from the original's end.
                Clip copy=owner.CopyClip(clip);copy.Start=owner.SequentialStart(clip.Start+clip.Duration);
                owner.show.Clips.Add(copy);owner.selectedClip=copy;owner.AdvanceInsert();owner.Navigate(owner.page);
            }
            internal void Delete()
            {
                if(owner.playing)return;
                owner.PushTimelineUndo("Excluir bloco");owner.show.Clips.Remove(clip);owner.selectedClip=null;owner.Navigate(owner.page);
            }
        }

        private sealed class ClipEditor
        {
            public TextBox start, duration, cycleBox, amp, phaseBox; public ComboBox name, groups; public MainWindow owner; public Clip clip;
            internal void Apply()
            {
                if(owner.playing)return;
                owner.PushTimelineUndo("Editar propriedades do bloco");
                // Ranges: start 0–86400, duration 0.5–3600, cycle 0.5–120, amplitude 0–100, phase
                // 0–360.
                double s=owner.Limit(start,0,86400),d=owner.Limit(duration,.5,3600),cycle=owner.Limit(cycleBox,.5,120),amplitude=owner.Limit(amp,0,100),phase=owner.Limit(phaseBox,0,360);
                // An empty name selection keeps the current name.
                clip.Name=(string)name.SelectedItem??clip.Name;
                clip.Start=s;clip.Duration=d;clip.Cycle=cycle;clip.Amplitude=amplitude;clip.Phase=phase;
                clip.Group=(string)groups.SelectedItem??"Todos";
                if(clip.FixtureId.HasValue&&!owner.ClipFixtures(clip).Any())clip.Group="Todos";
                owner.Navigate(owner.page);
            }
        }

        /// <summary>
        /// Delete handler bound to a single cue.
        /// </summary>
        private sealed class CueActions
        {
            public Cue cue; public MainWindow owner;
            internal void Delete()
            {
                if(owner.playing)return;
                owner.PushTimelineUndo("Excluir CUE");owner.show.Cues.Remove(cue);owner.selectedCue=null;owner.Navigate(owner.page);
            }
        }

        private sealed class CueEditor
        {
            public TextBox start, fade, hold, name; public MainWindow owner; public Cue cue;
            internal void Apply()
            {
                if(owner.playing)return;
                owner.PushTimelineUndo("Editar CUE");
                // Start is limited to 0–86400 seconds, and fade and hold to 0–3600; the name is
                // taken as typed.
                double s=owner.Limit(start,0,86400),f=owner.Limit(fade,0,3600),h=owner.Limit(hold,0,3600);
                cue.Name=name.Text;cue.Start=s;cue.Fade=f;cue.Hold=h;
                owner.Navigate(owner.page);
            }
        }

        /// <summary>
        /// Drop target for the track canvas that moves, copies or inserts clips onto a lane.
        /// </summary>
        private sealed class TrackDrop
        {
            public List<(string name,string kind,Guid? id,bool motion)> lanes; public MainWindow owner; public Canvas canvas;
            internal bool CanPlace(Clip c,int row,out string kind,out Guid? id)
            {
                kind="";id=null;
                // Row 0 is the cue lane, so clips are never placed there; rows outside the list
                // fail too.
                if(row<1||row>=lanes.Count)return false;
                var lane=lanes[row];kind=lane.kind;id=lane.id;
                // Clips with Pixel set fit only the Strobo group lane.
                if(c.Pixel!=null)return kind=="Strobo"&&!id.HasValue;
                if(MotionEffects.Contains(c.Name)&&kind!="Moving")return false;
                if(id.HasValue)
                {
                    Fixture? f=owner.show.Fixtures.FirstOrDefault(x=>lane.id.HasValue&&x.Id==lane.id.Value);
                    if(f==null)return false;
                    // A colour layer needs at least one non-dimmer attribute that the lane's
                    // fixture lists in Roles.
                    if(c.ColorLayer&&!c.Attributes.Keys.Any(k=>k!="dimmer"&&f.Roles.Contains(k)))return false;
                }
                else if(c.ColorLayer&&!owner.show.Fixtures.Any(f=>owner.Kind(f)==lane.kind&&c.Attributes.Keys.Any(k=>k!="dimmer"&&f.Roles.Contains(k))))return false;
                // A group lane accepts a colour layer only if some fixture of that kind lists one
                // of its non-dimmer attributes in Roles.
                return true;
            }
            internal void SelectOnly(Clip c){owner.multiBlocks.Clear();owner.multiBlocks.Add(c);owner.Primary(c);}
            internal void MoveToTrack(Clip c,double y,double start,bool copy)
            {
                if(!CanPlace(c,TimelineTrack(y),out string kind,out Guid? id)){MessageBox.Show("Pista incompatível. Use uma pista de aparelho ou grupo compatível.");return;}
                owner.PushTimelineUndo(copy?"Copiar bloco para outra pista":"Mover bloco para outra pista");
                Clip target=copy?owner.CopyClip(c):c;
                // Copies get a start adjusted by SequentialStart; a moved clip keeps the given
                // start.
                PositionClip(target,kind,id,copy?owner.SequentialStart(start):start);
                if(copy){owner.show.Clips.Add(target);owner.AdvanceInsert();}
                SelectOnly(target);
            }
            internal void DragOver(object sender,DragEventArgs e)
            {
                if(!e.Data.GetDataPresent(TrackDragFormat))return;
                e.Handled=true;
                // Copy is allowed only when not playing and CanPlace accepts the lane under the
                // pointer.
                e.Effects=!owner.playing&&e.Data.GetData(TrackDragFormat) is Clip clip&&CanPlace(clip,TimelineTrack(e.GetPosition(canvas).Y),out _,out _)?DragDropEffects.Copy:DragDropEffects.None;
            }
            internal void Drop(object sender,DragEventArgs e)
            {
                if(!e.Data.GetDataPresent(TrackDragFormat))return;
                e.Handled=true;e.Effects=DragDropEffects.None;
                if(owner.playing||e.Data.GetData(TrackDragFormat) is not Clip clip)return;
                Point p=e.GetPosition(canvas);
                if(!CanPlace(clip,TimelineTrack(p.Y),out string kind,out Guid? id))return;
                owner.PushTimelineUndo("Inserir bloco da biblioteca");
                // Pointer x becomes seconds before Quant and SequentialStart, e.g. x 600 on a 1200
                // px track of 60 s gives 30 s.
                PositionClip(clip,kind,id,owner.SequentialStart(owner.Quant(p.X/owner.trackWidth*owner.timelineLength)));
                owner.show.Clips.Add(clip);owner.AdvanceInsert();SelectOnly(clip);
                e.Effects=DragDropEffects.Copy;
                // The page rebuild is queued on the dispatcher so it runs after this drop handler
                // returns.
                owner.Dispatcher.BeginInvoke(new Action(Refresh));
            }
            internal void Refresh()=>owner.Navigate(owner.page);
        }

        private sealed class DmxSettings
        {
            public ComboBox ports, mode; public Button refresh; public TextBox target; public TextBlock targetLabel; public TextBox universe; public TextBlock universeLabel, hint; public MainWindow owner;
            internal void RefreshPorts(){ports.ItemsSource=UniversalDmx.Ports();ports.SelectedIndex=0;}
            internal void UpdateMode()
            {
                string? selected=mode.SelectedItem as string;
                // Art-Net and sACN hide the COM-port controls and show the target and universe
                // fields.
                bool network=selected=="Art-Net"||selected=="sACN";
                ports.Visibility=refresh.Visibility=network?Visibility.Collapsed:Visibility.Visible;
                target.Visibility=targetLabel.Visibility=universe.Visibility=universeLabel.Visibility=network?Visibility.Visible:Visibility.Collapsed;
                // Default universe is 1 for sACN and 0 otherwise, matching the lowest values in
                // the hints; the target is cleared on each mode change.
                universe.Text=selected=="sACN"?"1":"0";
                target.Text="";
                hint.Text=selected switch
                {
                    "Art-Net"=>"IPv4 do node (ou broadcast da sua rede), universo 0–32767, UDP 6454.",
                    "sACN"=>"IPv4 opcional: vazio usa multicast, universo 1–63999, UDP 5568.",
                    "USB Pro"=>"ENTTEC USB Pro e compatíveis: selecione a porta COM VCP.",
                    _=>"Somente adaptadores RS485 com BREAK e 250000 baud 8N2; confirme o hardware."
                };
            }
            internal void ModeChanged(object sender,SelectionChangedEventArgs e)=>UpdateMode();
            internal void Connect()
            {
                string selected=(string)mode.SelectedItem;
                bool network=selected=="Art-Net"||selected=="sACN";
                int universeNumber=0;
                // The universe is parsed only for network modes; bad text throws ArgumentException
                // to the caller.
                if(network&&!int.TryParse(universe.Text,out universeNumber))throw new ArgumentException("Universo inválido.");
                // Serial modes need a selected port or throw; network modes pass the trimmed
                // target, which may be empty.
                string address=!network?(ports.SelectedItem as string??throw new ArgumentException("Selecione a porta COM.")):target.Text.Trim();
                owner.usb.ConnectUniversal(selected,address,universeNumber);
            }
            internal void Disconnect()=>owner.usb.Disconnect();
            /// <summary>
            /// Arms output only after the user answers Yes.
            /// </summary>
            internal void Arm(){if(MessageBox.Show("Autorizar saída física?","DMX",MessageBoxButton.YesNo)==MessageBoxResult.Yes)owner.usb.Arm();}
            internal void Disarm()=>owner.usb.Disarm();
        }
    }
