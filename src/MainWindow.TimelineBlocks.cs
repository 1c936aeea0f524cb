/*
 * Draws timeline blocks for clips and cues on the canvas and turns mouse drags into moves, edge
 * resizes or lane transfers. Nothing is committed until the button is released. Before each
 * committed change, PushTimelineUndo stores a deep snapshot of clips, cues, markers and frame.
 * Undo and redo swap such snapshots and rebuild the page. The inspector shows editors for the
 * selected clip or cue. Drag tiles create new clips that drop onto lanes through a TrackDrop,
 * whose MoveToTrack also serves vertical block drags. The same partial class also builds the DMX
 * protocol panel and runs update checks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelraRen;

public partial class MainWindow
{
    string ClipColor(Clip c)
    {
        // A custom colour is used only if it is '#' followed by six hex digits. Otherwise the
        // colour comes from the clip name, then from the track.
        if (c.DisplayColor is { Length: 7 } custom && custom.StartsWith("#") && custom.Skip(1).All(Uri.IsHexDigit)) return custom;
        return c.Name switch { "Golden" => "#926514", "Rainbow" => "#7533A5", "Blackout" => "#333333", "White" => "#626E80", "Atributos" => "#0D6EFD", _ => c.Track == "Moving" ? "#6741A5" : c.Track == "Strobo" ? "#9C5326" : "#197C65" };
    }
    /// <summary>
    /// With snap on, values round to the nearest 0.5 s (3.3 becomes 3.5). Negative values become 0.
    /// </summary>
    double Quant(double v) => Math.Max(0, snap ? Math.Round(v*2)/2 : v);
    void Block(object item, string name, int lane, double start, double duration, Action<double,double> resize, bool active, string color)
    {
        // scale is pixels per second. Blocks are at least 12 px wide and sit at 34 + lane×56 px.
        double scale = trackWidth/timelineLength;
        var b = new Border { Focusable=true, Width=Math.Max(12,duration*scale), Height=48, CornerRadius=new(4), Background=new SolidColorBrush(ColorFrom(color)), BorderBrush=active?Brushes.Gold:Brushes.Transparent, BorderThickness=new(2), Child=new Grid(), ClipToBounds=true, ToolTip=$"{name} | {start:0.00}s – {start+duration:0.00}s" };
        var surface = (Grid)b.Child;
        var tx = new StackPanel { Margin=new(8,1,8,1), IsHitTestVisible=false };
        tx.Children.Add(new TextBlock { Text=name, FontWeight=FontWeights.SemiBold, FontSize=12, TextTrimming=TextTrimming.CharacterEllipsis, Margin=new(0) });
        tx.Children.Add(new TextBlock { Text=$"{duration:0.0}s", FontSize=10, Opacity=.8, Margin=new(0) });
        surface.Children.Add(tx);

        foreach(var h in new[]{HorizontalAlignment.Left,HorizontalAlignment.Right})
            surface.Children.Add(new Border { Width=4, HorizontalAlignment=h, Background=System.Windows.Media.Brushes.White, Opacity=.35, Margin=new(1,5,1,5), IsHitTestVisible=false });
        Canvas.SetLeft(b,start*scale); Canvas.SetTop(b,34+lane*56); timeline!.Children.Add(b);
        blockViews[item]=b;
        double x0=0, y0=0; int mode=0; bool drag=false;
        // a and d hold the previewed start and duration during a drag. The model changes only on
        // mouse up.
        double a=start,d=duration;
        // While playing, clicks are ignored. Ctrl or Shift only changes the selection, and no drag
        // starts. The edge zone is min(9 px, one third of the width): the left zone resizes the
        // start (mode −1) and the right zone the end (mode 1). With several blocks selected the
        // drag is always a move (mode 0).
        b.MouseLeftButtonDown += (_, e) => { if(playing) return; var multi=Keyboard.Modifiers.HasFlag(ModifierKeys.Control)||Keyboard.Modifiers.HasFlag(ModifierKeys.Shift); PickBlock(item); b.Focus(); Inspect(); e.Handled=true; if(multi||!multiBlocks.Contains(item)) return; x0=e.GetPosition(timeline).X; y0=e.GetPosition(timeline).Y; var p=e.GetPosition(b).X; mode=multiBlocks.Count>1?0:p<Math.Min(9,b.ActualWidth/3)?-1:p>b.ActualWidth-Math.Min(9,b.ActualWidth/3)?1:0; drag=b.CaptureMouse(); };
        b.MouseMove += (_, e) => { var hpos=e.GetPosition(b).X; b.Cursor=multiBlocks.Count>1?Cursors.SizeAll:(hpos<9||hpos>b.ActualWidth-9?Cursors.SizeWE:Cursors.SizeAll); if(!drag) return; var dx=(e.GetPosition(timeline).X-x0)/scale;
            // Resizing from the left keeps the end fixed. The start is held between 0 and 0.05 s
            // before the end.
            if(mode==-1){a=Math.Clamp(Quant(start+dx),0,Math.Max(0,start+duration-.05));d=start+duration-a;}
            else if(mode==1){a=start;d=Math.Max(.05,Quant(duration+dx));}
            else { dx=Math.Max(-multiBlocks.Min(BlockStart),Quant(start+dx)-start); a=start+dx;d=duration; foreach(object selected in multiBlocks){if(blockViews.TryGetValue(selected,out var v))Canvas.SetLeft(v,(BlockStart(selected)+dx)*scale);} }
            // A single clip dragged more than 12 px vertically is previewed in the lane under the
            // pointer.
            if(mode==0 && item is Clip && multiBlocks.Count==1){var py=e.GetPosition(timeline).Y; Canvas.SetTop(b,Math.Abs(py-y0)>12?34+Math.Max(0,(int)Math.Floor((py-30)/56))*56:34+lane*56);} if(mode!=0){Canvas.SetLeft(b,a*scale);b.Width=Math.Max(12,d*scale);}
        };
        b.MouseLeftButtonUp += (_, e) => { if(!drag)return; drag=false; b.ReleaseMouseCapture();
            // A vertical drop of a single clip goes through trackTransfer, with the Ctrl state
            // passed along, and then the page is rebuilt.
            if(mode==0 && item is Clip transferClip && multiBlocks.Count==1){double pointerY=e.GetPosition(timeline).Y; if(Math.Abs(pointerY-y0)>12){e.Handled=true; trackTransfer?.Invoke(transferClip,pointerY,a,Keyboard.Modifiers.HasFlag(ModifierKeys.Control)); Navigate(page); return;}}
            // The undo snapshot is taken before the change is applied, so undo restores the state
            // from before the drag.
            bool changed=Math.Abs(a-start)>.00001||Math.Abs(d-duration)>.00001; if(changed) PushTimelineUndo(mode==0?"Mover blocos na timeline":"Redimensionar bloco");
            if(mode==0){double delta=a-start; foreach(object selected in multiBlocks)SetBlockStart(selected,BlockStart(selected)+delta);}
            else resize(a,d); e.Handled=true; if(changed)Navigate(page); };
        // drag is still true here only when capture was lost without a mouse up. The previews are
        // then reset to the model positions and sizes.
        b.LostMouseCapture += (_, _) => { if(drag){drag=false; foreach(object selected in multiBlocks){if(blockViews.TryGetValue(selected,out var restored))Canvas.SetLeft(restored,BlockStart(selected)*scale);} b.Width=Math.Max(12,duration*scale); Canvas.SetTop(b,34+lane*56);} };
    }
    void Inspect()
    {
        if(inspector==null)return; inspector.Children.Clear();
        // With several blocks selected, the shared multi-block inspector is shown instead.
        if(multiBlocks.Count>1){BuildMultiInspector();return;}
        var r=new WrapPanel(){}; inspector.Children.Add(r);
        // Contains guards against a selection left over from an undo or load that no longer exists
        // in the show.
        if(selectedClip is Clip c && show.Clips.Contains(c)) {
            // Pixel clips can only stay Pixel FX. Moving-track clips may also choose motion
            // effects.
            var choices = c.Pixel == null ? (c.Track == "Moving" ? MotionEffects.Concat(LightEffects) : LightEffects) : new[] { "Pixel FX" };
            var name=Combo(choices); name.SelectedItem=c.Name;
            var start=Box($"{c.Start}",120); var duration=Box($"{c.Duration}",120); var cycleBox=Box($"{c.Cycle}",120); var amp=Box($"{c.Amplitude}",120); var phaseBox=Box($"{c.Phase}",120);
            var groups=Combo(GroupNames()); groups.SelectedItem=c.Group;
            foreach(var (l,x) in new[]{("Efeito",name as Control),("Início",start),("Duração",duration),("Ciclo",cycleBox),("Amplitude",amp),("Fase",phaseBox)}){r.Children.Add(T(l,14)); r.Children.Add(x);}
            r.Children.Add(groups);
            r.Children.Add(B("APLICAR",new ClipEditor{owner=this,clip=c,name=name,start=start,duration=duration,cycleBox=cycleBox,amp=amp,phaseBox=phaseBox,groups=groups}.Apply));
            var actions=new ClipActions{owner=this,clip=c};
            r.Children.Add(B("DUPLICAR",actions.Duplicate));
            r.Children.Add(B("EXCLUIR",actions.Delete));
            r.Children.Add(B("CORTAR NO CURSOR",SplitClip));
            // Pixel clips skip the colour and attribute editors.
            if(c.Pixel!=null){inspector.Children.Add(T("",12));return;} BuildNestedColors(c);BuildClipAttributes(c);
        }
        else if(selectedCue is Cue q && show.Cues.Contains(q))
        {
            var name=Box(q.Name,120);var start=Box($"{q.Start}",120);var fade=Box($"{q.Fade}",120);var hold=Box($"{q.Hold}",120);
            foreach(var (l,x) in new[]{("Nome",name),("Início",start),("Fade",fade),("Hold",hold)}){r.Children.Add(T(l,14));r.Children.Add(x);}
            r.Children.Add(B("APLICAR",new CueEditor{owner=this,cue=q,name=name,start=start,fade=fade,hold=hold}.Apply));
            r.Children.Add(B("EXCLUIR",new CueActions{owner=this,cue=q}.Delete));
            BuildCueChannels(q);
        }
        else r.Children.Add(T("",14));
    }

    /// <summary>
    /// Copies every clip, cue, marker and the frame, so edits after the snapshot cannot change it.
    /// </summary>
    TimelineUndoState CaptureTimelineState(string description) => new()
    {
        Description = description,
        Clips = show.Clips.Select(CopyClip).ToList(),
        Cues = show.Cues.Select(CloneCue).ToList(),
        Markers = show.Markers.Select(m=>new SceneMarker{Name=m.Name,Start=m.Start,End=m.End}).ToList(),
        Frame = (byte[])show.Frame.Clone()
    };

    void RefreshTimelineHistoryButtons()
    {
        if(timelineUndoButton!=null){timelineUndoButton.IsEnabled=timelineUndo.Count>0;timelineUndoButton.ToolTip=timelineUndo.Count>0?$"Desfazer: {timelineUndo[^1].Description}":"Nada para desfazer";}
        if(timelineRedoButton!=null){timelineRedoButton.IsEnabled=timelineRedo.Count>0;timelineRedoButton.ToolTip=timelineRedo.Count>0?"Refazer última alteração desfeita":"Nada para refazer";}
    }

    void PushTimelineUndo(string description)
    {
        if(playing)return;
        timelineUndo.Add(CaptureTimelineState(description));
        // History keeps at most TimelineHistoryLimit entries and drops the oldest first. A new
        // edit clears redo.
        if(timelineUndo.Count>TimelineHistoryLimit)timelineUndo.RemoveAt(0);
        timelineRedo.Clear();
        RefreshTimelineHistoryButtons();
    }

    void RestoreTimelineState(TimelineUndoState state)
    {
        // Copies again so the stored snapshot stays untouched if it is restored again.
        show.Clips=state.Clips.Select(CopyClip).ToList();
        show.Cues=state.Cues.Select(CloneCue).ToList();
        show.Markers=state.Markers.Select(m=>new SceneMarker{Name=m.Name,Start=m.Start,End=m.End}).ToList();
        show.Frame=(byte[])state.Frame.Clone();
        // Selections, scenes and ranges refer to replaced objects, so they are cleared. The cursor
        // is clamped to the restored show length.
        multiBlocks.Clear();blockViews.Clear();selectedClip=null;selectedCue=null;activeScene=chosenScene=null;rangeStart=rangeEnd=null;
        cursor=Math.Clamp(cursor,0,Math.Max(0,ShowEnd()));
    }

    void UndoTimeline()
    {
        if(playing||timelineUndo.Count==0)return;
        // The current state goes onto redo before restoring. The redo list has no size cap here.
        timelineRedo.Add(CaptureTimelineState("Refazer"));
        var state=timelineUndo[^1];timelineUndo.RemoveAt(timelineUndo.Count-1);
        RestoreTimelineState(state);RefreshTimelineHistoryButtons();Navigate("TIMELINE");
    }

    void RedoTimeline()
    {
        if(playing||timelineRedo.Count==0)return;
        // Redo puts the current state back on undo and applies the same history limit.
        timelineUndo.Add(CaptureTimelineState("Desfazer"));
        if(timelineUndo.Count>TimelineHistoryLimit)timelineUndo.RemoveAt(0);
        var state=timelineRedo[^1];timelineRedo.RemoveAt(timelineRedo.Count-1);
        RestoreTimelineState(state);RefreshTimelineHistoryButtons();Navigate("TIMELINE");
    }

    void ClearTimelineHistory(){timelineUndo.Clear();timelineRedo.Clear();RefreshTimelineHistoryButtons();}



    FrameworkElement DragTile(string label, Func<Clip> make)
    {
        var tile=new Border{Background=new SolidColorBrush(ColorFrom("#174A80")),BorderBrush=Brushes.SteelBlue,BorderThickness=new(1),Padding=new(8),Margin=new(4),Child=T(label,12),Cursor=Cursors.Hand,ToolTip="Segure o botão esquerdo e arraste até uma pista da timeline."};
        Point origin=default;bool down=false;
        tile.MouseLeftButtonDown+=(_,e)=>{if(playing)return;origin=e.GetPosition(tile);down=tile.CaptureMouse();e.Handled=true;};
        tile.MouseLeftButtonUp+=(_,_)=>{down=false;tile.ReleaseMouseCapture();};
        tile.LostMouseCapture+=(_,_)=>down=false;
        // The drag starts only after the pointer passes the system minimum drag distance. make()
        // runs at that moment, so each drag carries a new clip.
        tile.MouseMove+=(_,e)=>{if(!down||e.LeftButton!=MouseButtonState.Pressed)return;var point=e.GetPosition(tile);if(Math.Abs(point.X-origin.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(point.Y-origin.Y)<SystemParameters.MinimumVerticalDragDistance)return;down=false;tile.ReleaseMouseCapture();try{DragDrop.DoDragDrop(tile,new DataObject(TrackDragFormat,make()),DragDropEffects.Copy);}catch(Exception ex){MessageBox.Show(ex.Message,"ObsaRa");}};
        return tile;
    }

    void InstallTrackDrop(Canvas canvas,List<(string name,string kind,Guid? id,bool motion)> lanes)
    {
        // The drop holder checks each lane, moves or copies dragged blocks and rebuilds the page.
        var drop=new TrackDrop{lanes=lanes,owner=this,canvas=canvas};
        // Each install replaces trackTransfer, so vertical block drags use the most recently
        // installed canvas.
        trackTransfer=drop.MoveToTrack;
        canvas.AllowDrop=true;
        canvas.DragOver+=drop.DragOver;
        canvas.Drop+=drop.Drop;
    }

    void UniversalDmxPanel()
    {
        Page.Children.Add(T("",14));var r=Row();var mode=Combo(new[]{"USB Pro","Open DMX COM","Art-Net","sACN"});r.Children.Add(mode);
        var s=new DmxSettings{owner=this,mode=mode};
        var port=new ComboBox{MinWidth=100};s.ports=port;r.Children.Add(port);var refresh=B("LISTAR COM",s.RefreshPorts);s.refresh=refresh;r.Children.Add(refresh);
        var target=Box("",150);var targetLabel=T("",14);r.Children.Add(targetLabel);r.Children.Add(target);var universe=Box("0",65);var universeLabel=T("",14);r.Children.Add(universeLabel);r.Children.Add(universe);
        var hint=T("",14);Page.Children.Add(hint);
        s.target=target;s.targetLabel=targetLabel;s.universe=universe;s.universeLabel=universeLabel;s.hint=hint;
        // Modes 0 and 1 are serial and take a COM port. Mode 2 takes an Art-Net IP and mode 3 a
        // sACN multicast address. The universe label changes between sACN and Art-Net wording.
        void Sync(){bool serial=mode.SelectedIndex<2;targetLabel.Text=serial?"Porta COM":mode.SelectedIndex==2?"IP ArtDMX":"Multicast sACN";universeLabel.Text=mode.SelectedIndex==3?"Universo sACN":"Net/SubNet/Universe Art-Net";}
        // s.ModeChanged is attached before Sync, so the settings update before the labels on each
        // change.
        mode.SelectionChanged+=s.ModeChanged;s.UpdateMode();
        mode.SelectionChanged+=(_,_)=>Sync();Sync();r=Row();
        s.RefreshPorts();
        r.Children.Add(B("CONECTAR PROTOCOLO",s.Connect,"#0D6EFD"));
        r.Children.Add(B("DESCONECTAR",s.Disconnect));
        r.Children.Add(B("ARMAR",s.Arm,"#198754"));
        r.Children.Add(B("DESARMAR",s.Disarm,"#B02A37"));
        Page.Children.Add(T("",14));
    }
    /// <summary>
    /// A button click runs a manual update check. A second, automatic check runs 1.5 s after the
    /// window loads.
    /// </summary>
    void InitUpdates() { UpdateButton.Click += async (_, _) => await CheckUpdates(true); Loaded += async (_, _) => { await Task.Delay(1500); await CheckUpdates(false); }; }
    /// <summary>
    /// Accepts only absolute https URIs that carry no user info.
    /// </summary>
    static bool HttpsUri(string text, out Uri uri) => Uri.TryCreate(text, UriKind.Absolute, out uri!) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo);

}
