/*
 * Builds and drives the 3D stage page of the main window: a Viewport3D of fixtures with a side
 * panel of tabs, a toolbar and a cue-programming desk underneath. StagePage creates one StageView,
 * fills its fields from the show's saved StageViewState and wires its handlers to the view and to
 * a Border around it. Keyboard navigation runs on a 16 ms DispatcherTimer over the set of held
 * keys, right-drag orbits, and left-click either grabs a gizmo axis or ray-picks a fixture model
 * and drags it. Dragging moves only the lamp's transforms until Drop, which saves the patch if
 * anything moved. StageViewSaver copies the live camera, toggles, tab and selection back into the
 * show, and StageProgrammer records the current output frame as a cue on the chosen timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace WelraRen;
public partial class MainWindow:Window{
#region PALCO 3D
private sealed partial class StageView{
 /// <summary>
 /// map resolves a hit model back to its Fixture for picking; lamps is read by the same index as
 /// fixtures, so both lists must stay in the same order.
 /// </summary>
 public MainWindow owner=null!;public Viewport3D view=null!;public Canvas overlay=null!;public List<Fixture> fixtures=null!;public ListBox list=null!;public CheckBox showLabels=null!,gizmo=null!,floorGrid=null!,trave=null!,roof=null!,live=null!,snap=null!,suspended=null!;public Slider zoom=null!;public Dictionary<Model3D,Fixture> map=new();public List<NativeLamp> lamps=new();public Model3DGroup? staticScene;public TextBox x=null!,y=null!,z=null!,yaw=null!;public TextBlock info=null!;
 /// <summary>
 /// held is the set of navigation keys currently down; orbiting, dragging and dragAxis are the
 /// mouse state, and original, originalBody and originalLight are captured at the press so each
 /// drag step is applied from the start position rather than added onto the last one.
 /// </summary>
 public string stageCamera="Perspectiva";public double orbitYaw,orbitPitch;public Point3D cameraTarget;public HashSet<Key> held=new();public DispatcherTimer cameraTimer=null!;public System.Diagnostics.Stopwatch cameraClock=new();public bool orbiting,vertical,moved;public Point orbitOrigin,origin;public Vector3D? dragAxis;public Fixture? dragging;public Point3D original;public NativeLamp? dragLamp;public Transform3D? originalBody,originalLight;public StageViewState? saved;public StageViewState state=null!;public Panel toolbar=null!;public FrameworkElement sidebar=null!,console=null!;public Grid grid=null!;public TabControl tabs=null!;
 /// <summary>
 /// World point to view pixels for the orthographic camera: the inverse of View_DragMouseMove's
 /// basis (right = look × up, up = right × look), view.ActualWidth / camera.Width pixels per unit,
 /// the camera target at the view centre and screen Y downwards.
 /// </summary>
 internal Point ToScreen(Point3D p,OrthographicCamera camera){var forward=camera.LookDirection;forward.Normalize();var right=Vector3D.CrossProduct(forward,camera.UpDirection);right.Normalize();var up=Vector3D.CrossProduct(right,forward);up.Normalize();double scale=view.ActualWidth/camera.Width;var d=p-camera.Position;return new Point(view.ActualWidth/2+Vector3D.DotProduct(d,right)*scale,view.ActualHeight/2-Vector3D.DotProduct(d,up)*scale);}
 /// <summary>
 /// Moves the orthographic camera target horizontally and vertically from the held keys, at 4 units
 /// per second (8 with Shift), scaled by the real time since the last tick.
 /// </summary>
 internal void CameraTimer_Tick(object? sender,EventArgs e){
  // The step is capped at 0.1 s so a stalled dispatcher cannot make the camera jump; at a normal
  // 16 ms tick the target moves 4 × 0.016 = 0.064 units.
  double seconds=Math.Min(.1,cameraClock.Elapsed.TotalSeconds);cameraClock.Restart();
  // Losing focus or unloading stops the timer and clears held keys, so no key stays stuck down.
  if(!view.IsKeyboardFocusWithin||!view.IsLoaded){StopCameraMotion();return;}
  if(view.IsMouseCaptured)return;if(view.Camera is not OrthographicCamera camera)return;
  // Forward is flattened onto the floor; when looking straight down the look direction has no
  // horizontal part, so the flattened up direction stands in for it.
  var forward=camera.LookDirection;forward.Y=0;if(forward.LengthSquared<.0001){forward=camera.UpDirection;forward.Y=0;}forward.Normalize();
  var right=Vector3D.CrossProduct(forward,new Vector3D(0,1,0));right.Normalize();var movement=new Vector3D();
  if(held.Contains(Key.W))movement+=forward;if(held.Contains(Key.S))movement-=forward;if(held.Contains(Key.D))movement+=right;if(held.Contains(Key.A))movement-=right;if(held.Contains(Key.E))movement.Y+=1;if(held.Contains(Key.Q))movement.Y-=1;
  // Opposite keys cancel to zero and nothing moves; normalizing keeps diagonal moves at the same
  // speed as straight ones.
  if(movement.LengthSquared<.0001)return;movement.Normalize();
  double speed=4*(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?2:1);var next=cameraTarget+movement*(speed*seconds);
  // The target is kept inside a fixed box: X −25..25, Y −5..17, Z −20..20.
  cameraTarget=new Point3D(Math.Clamp(next.X,-25,25),Math.Clamp(next.Y,-5,17),Math.Clamp(next.Z,-20,20));
  UpdateCamera();
 }
 internal void View_KeyDown(object sender,KeyEventArgs e){
  if(e.Key==Key.F){FitCamera(true);e.Handled=true;return;}
  if(e.Key==Key.Home){FitCamera(false);e.Handled=true;return;}
  // Only navigation keys without Ctrl or Alt start motion; other keys pass on to the rest of the
  // window.
  if(!NavigationKey(e.Key)||Keyboard.Modifiers.HasFlag(ModifierKeys.Control)||Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))return;
  // The clock is restarted when the timer starts so the first tick does not count time from an
  // older run.
  held.Add(e.Key);if(!cameraTimer.IsEnabled){cameraClock.Restart();cameraTimer.Start();}e.Handled=true;
 }
 /// <summary>
 /// Keys never added to held (F, Home, modified keys) are left unhandled; motion stops when the
 /// last held key is released.
 /// </summary>
 internal void View_KeyUp(object sender,KeyEventArgs e){if(!held.Remove(e.Key))return;if(held.Count==0)StopCameraMotion();e.Handled=true;}
 internal void View_FocusLost(object sender,KeyboardFocusChangedEventArgs e)=>StopCameraMotion();
 internal void View_Unloaded(object sender,RoutedEventArgs e)=>StopCameraMotion();
 /// <summary>
 /// A right press while the left button is down is ignored so an orbit cannot start in the middle
 /// of a fixture drag.
 /// </summary>
 internal void View_MouseRightButtonDown(object sender,MouseButtonEventArgs e){if(e.LeftButton==MouseButtonState.Pressed)return;view.Focus();orbiting=true;orbitOrigin=e.GetPosition(view);view.CaptureMouse();e.Handled=true;}
 internal void View_MouseRightButtonUp(object sender,MouseButtonEventArgs e){orbiting=false;if(view.IsMouseCaptured)view.ReleaseMouseCapture();e.Handled=true;}
 internal void View_OrbitLostMouseCapture(object sender,MouseEventArgs e)=>orbiting=false;
 /// <summary>
 /// Any orbit switches the camera back to the perspective preset; yaw follows horizontal movement
 /// and pitch vertical movement at 0.4 per pixel, with pitch held between 8 and 85.
 /// </summary>
 internal void View_OrbitMouseMove(object sender,MouseEventArgs e){if(!orbiting||e.RightButton!=MouseButtonState.Pressed)return;var point=e.GetPosition(view);var delta=point-orbitOrigin;orbitOrigin=point;stageCamera="Perspectiva";orbitYaw-=delta.X*.4;orbitPitch=Math.Clamp(orbitPitch+delta.Y*.4,8,85);UpdateCamera();}
 internal void List_SelectionChanged(object sender,SelectionChangedEventArgs e)=>ShowSelection();
 internal void View_MouseLeftButtonDown(object sender,MouseButtonEventArgs e){
  // nearest is shared by the gizmo test and the ray test; it stays infinite when no axis is
  // grabbed.
  if(orbiting)return;view.Focus();Fixture? hit=null;dragAxis=null;double nearest=double.PositiveInfinity;var mousePosition=e.GetPosition(view);
  // Gizmo handles are tested first and only for the selected fixture, so they win over a fixture
  // body behind them.
  if(gizmo.IsChecked==true&&list.SelectedItem is Fixture selectedFixture&&view.Camera is OrthographicCamera gizmoCamera){
   var center=StagePosition(selectedFixture,fixtures.IndexOf(selectedFixture));var centerScreen=ToScreen(center,gizmoCamera);
   foreach(var axis in new[]{new Vector3D(1,0,0),new Vector3D(0,1,0),new Vector3D(0,0,1)}){
    // Each handle runs 0.65 units along its axis; a handle shorter than 6 px on screen (the view
    // looks almost along it) cannot be grabbed.
    var screenAxis=ToScreen(center+axis*.65,gizmoCamera)-centerScreen;if(screenAxis.LengthSquared<36)continue;
    // Vector.Multiply of two vectors is their dot product, so ratio is how far along the handle
    // the click falls; only 25%–120% of its length counts.
    double ratio=Vector.Multiply(mousePosition-centerScreen,screenAxis)/screenAxis.LengthSquared;if(ratio<.25||ratio>1.2)continue;
    var projected=centerScreen+screenAxis*ratio;var distance=(mousePosition-projected).Length;
    // The click must be within 8 px of the handle line, and the closest of the three axes wins.
    if(distance<8&&distance<nearest){nearest=distance;dragAxis=axis;hit=selectedFixture;}
   }
  }
  // The callback returns Continue so every hit is seen and the nearest mapped model is kept;
  // models outside map, such as static scenery, are skipped.
  if(hit==null)VisualTreeHelper.HitTest(view,null,r=>{if(r is RayMeshGeometry3DHitTestResult m&&map.TryGetValue(m.ModelHit,out var f)&&m.DistanceToRayOrigin<nearest){nearest=m.DistanceToRayOrigin;hit=f;}return HitTestResultBehavior.Continue;},new PointHitTestParameters(e.GetPosition(view)));
  // Clicking empty space clears the selection and starts no drag.
  if(hit==null){list.SelectedItem=null;return;}
  // Shift at the moment of the press fixes vertical mode for the whole drag.
  list.SelectedItem=hit;dragging=hit;origin=e.GetPosition(view);original=StagePosition(hit,fixtures.IndexOf(hit));vertical=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);moved=false;
  // The lamp's current transforms are kept so each move and the final state are built from them.
  dragLamp=lamps[fixtures.IndexOf(hit)];originalBody=dragLamp.Body.Transform;originalLight=dragLamp.Light.Transform;
  view.Focus();view.CaptureMouse();e.Handled=true;
 }
 internal void View_DragMouseMove(object sender,MouseEventArgs e){
  if(dragging==null||e.LeftButton!=MouseButtonState.Pressed||view.Camera is not OrthographicCamera orthographic||view.ActualWidth<=0)return;
  // The drag only begins after 3 px of travel, so a plain click selects without moving the
  // fixture.
  var screenMove=e.GetPosition(view)-origin;if(!moved&&screenMove.Length<3)return;moved=true;
  double worldPerPixel=orthographic.Width/view.ActualWidth;
  // right = look × up and up = right × look give the screen axes in world space; planMove turns
  // the pixel delta into world units, with screen Y flipped because it grows downwards.
  var viewForward=orthographic.LookDirection;viewForward.Normalize();var viewRight=Vector3D.CrossProduct(viewForward,orthographic.UpDirection);viewRight.Normalize();var viewUp=Vector3D.CrossProduct(viewRight,viewForward);viewUp.Normalize();var planMove=viewRight*(screenMove.X*worldPerPixel)-viewUp*(screenMove.Y*worldPerPixel);Point3D next;
  if(dragAxis is{} axis){
   var screenAxis=ToScreen(original+axis,orthographic)-ToScreen(original,orthographic);
   // The mouse delta is projected onto one world unit of the axis as drawn on screen; if a unit
   // shows as 40 px and the mouse moves 20 px along it, the fixture moves 0.5 units. An axis of 1
   // px or less leaves the position unchanged.
   next=screenAxis.LengthSquared>1?original+axis*(Vector.Multiply(screenMove,screenAxis)/screenAxis.LengthSquared):original;
  }else if(vertical){next=new Point3D(original.X,original.Y-screenMove.Y*worldPerPixel,original.Z);}
  else{var displayedPlane=stageCamera is "Frente" or "Trás" or "Direita" or "Esquerda";if(displayedPlane)next=new Point3D(original.X+planMove.X,original.Y+planMove.Y,original.Z+planMove.Z);else{if(Math.Abs(viewForward.Y)>.001)planMove-=viewForward*(planMove.Y/viewForward.Y);next=new Point3D(original.X+planMove.X,original.Y,original.Z+planMove.Z);}}
  // Snap is applied before the clamp to X −20..20, Y 0..12, Z −15..15; with snap on, 3.37 becomes
  // round(13.48)/4 = 3.25.
  next=new Point3D(Math.Clamp(Snap(next.X),-20,20),Math.Clamp(Snap(next.Y),0,12),Math.Clamp(Snap(next.Z),-15,15));
  // The point is passed through StageAttach with the fixture's mount before it is stored and shown
  // in the X/Y/Z fields.
  next=StageAttach(next,dragging.StageMount);StageStore(dragging,next);x.Text=next.X.ToString("0.##");y.Text=next.Y.ToString("0.##");z.Text=next.Z.ToString("0.##");
  // Only the lamp transforms are shifted by next − original here, so the scene is not rebuilt on
  // every mouse move.
  if(dragLamp!=null){StageCamera offset=default;offset.shift=next-original;dragLamp.Body.Transform=RenderingOffset(originalBody,ref offset);dragLamp.Light.Transform=RenderingOffset(originalLight,ref offset);}
  DrawOverlay();
 }
 /// <summary>
 /// Rounds to quarter units when snap is checked: 1.13 × 4 = 4.52 → 5 → 1.25.
 /// </summary>
 internal double Snap(double v)=>snap.IsChecked==true?Math.Round(v*4)/4:v;
 /// <summary>
 /// Called on left button up and on lost capture; dragging is cleared before the capture is
 /// released, so the LostMouseCapture that the release raises re-enters and returns at once.
 /// </summary>
 internal void Drop(){
  if(dragging==null)return;
  dragging=null;dragLamp=null;originalBody=null;originalLight=null;
  // The patch is saved only when the fixture actually moved past the 3 px threshold.
  if(moved){owner.SaveStartupPatch();ShowSelection();}
  if(view.IsMouseCaptured)view.ReleaseMouseCapture();
 }
 internal void View_MouseLeftButtonUp(object sender,MouseButtonEventArgs e)=>Drop();
 internal void View_DragLostMouseCapture(object sender,MouseEventArgs e)=>Drop();
 internal void Tool(string name,Action action){var b=owner.B(name,action,null);b.Padding=new Thickness(7,3,7,3);b.Margin=new Thickness(2);b.FontSize=12;toolbar.Children.Add(b);}
 /// <summary>
 /// Always shows the sidebar at 310 px and toggles the desk; the refit is queued at Loaded priority
 /// so it runs after layout has the new sizes.
 /// </summary>
 internal void ToggleWorkspace(){sidebar.Visibility=Visibility.Visible;grid.ColumnDefinitions[1].Width=new GridLength(310);console.Visibility=console.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;view.Dispatcher.BeginInvoke(new Action(()=>FitCamera(false)),DispatcherPriority.Loaded);}
 /// <summary>
 /// Replaces every position only after confirmation; the ceiling-grid toggle chooses a "Grid"
 /// layout, otherwise "Trave".
 /// </summary>
 internal void OrganizeStage(){if(MessageBox.Show("Redistribuir todos os aparelhos e substituir as posições atuais?","Organizar palco",MessageBoxButton.YesNo)==MessageBoxResult.Yes)AutoArrange(roof.IsChecked==true?"Grid":"Trave");}
 internal void FocusSelection()=>FitCamera(true);
 internal void FrontView(){stageCamera="Frente";FitCamera(false);}
 internal void PerspectiveView(){stageCamera="Perspectiva";FitCamera(false);}
 internal void TopView(){stageCamera="Superior";FitCamera(false);}
 /// <summary>
 /// Collapsing the sidebar also sets its column to 0 so the view takes the full width, then refits
 /// after layout.
 /// </summary>
 internal void ToggleSidebar(){sidebar.Visibility=sidebar.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;grid.ColumnDefinitions[1].Width=sidebar.Visibility==Visibility.Visible?new GridLength(310):new GridLength(0);view.Dispatcher.BeginInvoke(new Action(()=>FitCamera(false)),DispatcherPriority.Loaded);}
 internal void View_FocusClick(object sender,MouseButtonEventArgs e)=>FitCamera(true);
 /// <summary>
 /// Restoring waits for layout so the view has a real size to fit against.
 /// </summary>
 internal void View_Loaded(object sender,RoutedEventArgs e)=>view.Dispatcher.BeginInvoke(new Action(RestoreCamera),DispatcherPriority.Loaded);
 /// <summary>
 /// With no saved view the camera is fitted to the stage; otherwise the fields restored in
 /// StagePage are applied as they are.
 /// </summary>
 internal void RestoreCamera(){if(!view.IsLoaded)return;if(saved==null){FitCamera(false);return;}UpdateCamera();}
 internal void View_SizeChanged(object sender,SizeChangedEventArgs e)=>DrawOverlay();
 /// <summary>
 /// A saved view's selection takes precedence over owner.stageSelected.
 /// </summary>
 internal bool IsSavedSelection(Fixture f){Guid? selected=saved?.Selected??owner.stageSelected;if(!selected.HasValue)return false;return f.Id==selected.Value;}
}
/// <summary>
/// Gives the absolute distance of a point from the camera target along the given right and up axes.
/// </summary>
private sealed class CameraSpan{
 public Vector3D right;public Vector3D up;public StageView scene=null!;
 internal double Across(Point3D p)=>Math.Abs(Vector3D.DotProduct(p-scene.cameraTarget,right));
 internal double Upward(Point3D p)=>Math.Abs(Vector3D.DotProduct(p-scene.cameraTarget,up));
}
/// <summary>
/// nudge holds the button label and the X, Y and Z steps; Apply does nothing with no selection and
/// clamps to the same box as dragging, without snapping.
/// </summary>
private sealed class NudgeButton{
 public (string,double,double,double) nudge;public StageView scene=null!;
 internal void Apply(){if(scene.list.SelectedItem is not Fixture f)return;var p=StagePosition(f,scene.fixtures.IndexOf(f));scene.MoveSelected(new Point3D(Math.Clamp(p.X+nudge.Item2,-20,20),Math.Clamp(p.Y+nudge.Item3,0,12),Math.Clamp(p.Z+nudge.Item4,-15,15)));}
}
/// <summary>
/// Sets a named camera preset and refits it to the whole stage.
/// </summary>
private sealed class CameraPresetButton{
 public string camera=string.Empty;public StageView scene=null!;
 internal void Apply(){scene.stageCamera=camera;scene.FitCamera(false);}
}
/// <summary>
/// Copies the live camera, every toggle, sidebar visibility, tab and selected fixture id into
/// state, then stores that state on the show.
/// </summary>
private sealed class StageViewSaver{
 public Show show=null!;public StageView scene=null!;
 internal void Save(){
  scene.state.Camera=scene.stageCamera;scene.state.Yaw=scene.orbitYaw;scene.state.Pitch=scene.orbitPitch;scene.state.X=scene.cameraTarget.X;scene.state.Y=scene.cameraTarget.Y;scene.state.Z=scene.cameraTarget.Z;scene.state.Zoom=scene.zoom.Value;
  scene.state.Trave=scene.trave.IsChecked==true;scene.state.Grid=scene.roof.IsChecked==true;scene.state.Floor=scene.floorGrid.IsChecked==true;scene.state.Snap=scene.snap.IsChecked==true;scene.state.Labels=scene.showLabels.IsChecked==true;scene.state.Gizmo=scene.gizmo.IsChecked==true;scene.state.Live=scene.live.IsChecked==true;
  // Wide means the sidebar is collapsed; Selected becomes null when nothing is selected.
  scene.state.Wide=scene.sidebar.Visibility==Visibility.Collapsed;scene.state.Tab=scene.tabs.SelectedIndex;scene.state.Selected=(scene.list.SelectedItem as Fixture)?.Id;
  show.StageView=scene.state;
 }
}
private sealed partial class StageProgrammer{
 /// <summary>
 /// channelSliders maps each slider to channel indices, of which RefreshChannelSliders reads only
 /// the first; refreshing is true while slider values are pushed from the frame.
 /// </summary>
 public Grid desk=null!;public MainWindow window=null!;public StageViewState state=null!;public ListBox targets=null!;public UniformGrid scanners=null!;public ComboBox dest=null!;public TextBox fade=null!;public TextBox hold=null!;public TextBlock status=null!;public bool refreshing;public Dictionary<Slider,int[]> channelSliders=null!;public Ellipse dot=null!;public Canvas pad=null!;public TextBlock padText=null!;public CheckBox all=null!;public UniformGrid sliders=null!;public TextBlock pageLabel=null!;public ControlTemplate faderTemplate=null!;public ListBox stageList=null!;
 internal StackPanel Column(int col){var panel=new StackPanel{Margin=new Thickness(6,2,6,2)};Grid.SetColumn(panel,col);desk.Children.Add(panel);return panel;}
 /// <summary>
 /// The template is a rounded Border bound to the button's own Background, so a later Background
 /// set, as RefreshScanners does, recolours it.
 /// </summary>
 internal Button SmallButton(string text,Action action){
  var button=window.B(text,action,null);button.FontSize=10;button.Margin=new Thickness(1);button.Padding=new Thickness(4,2,4,2);button.Height=20;button.Foreground=Brushes.White;
  var border=new FrameworkElementFactory(typeof(Border));border.SetValue(Border.CornerRadiusProperty,new CornerRadius(12));border.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=new RelativeSource(RelativeSourceMode.TemplatedParent)});
  var presenter=new FrameworkElementFactory(typeof(ContentPresenter));presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);border.AppendChild(presenter);
  button.Template=new ControlTemplate(typeof(Button)){VisualTree=border};return button;
 }
 internal void PreviousScannerPage(){state.ScannerPage=Math.Max(0,state.ScannerPage-1);RefreshScanners();}
 /// <summary>
 /// No upper bound here; RefreshScanners clamps the page to the targets that exist.
 /// </summary>
 internal void NextScannerPage(){state.ScannerPage++;RefreshScanners();}
 internal void SelectAllTargets()=>targets.SelectAll();
 internal void ClearTargets()=>targets.UnselectAll();
 internal void RefreshScanners(){
  // Pages hold 12 targets; 25 targets give pages 0..2, and an empty list still allows page 0.
  state.ScannerPage=Math.Clamp(state.ScannerPage,0,Math.Max(0,(targets.Items.Count-1)/12));scanners.Children.Clear();
  foreach(var f in targets.Items.Cast<Fixture>().Skip(state.ScannerPage*12).Take(12)){
   // Each button shows ● or ○ for selection, a three-digit address and the name; clicking toggles
   // that fixture in the target selection.
   var button=SmallButton($"{(targets.SelectedItems.Contains(f)?"●":"○")} {f.Address:000} {f.Name}",()=>{if(targets.SelectedItems.Contains(f)){targets.SelectedItems.Remove(f);return;}targets.SelectedItems.Add(f);});
   button.Background=new SolidColorBrush(ColorFrom(targets.SelectedItems.Contains(f)?"#38683c":"#505456"));button.ToolTip=f.Name;scanners.Children.Add(button);
  }
 }
 internal bool IsDestination(TimelineDeckPage d)=>d.Name==state.Destination;
 /// <summary>
 /// Falls back to the main timeline name when no destination is chosen.
 /// </summary>
 internal void Dest_SelectionChanged(object sender,SelectionChangedEventArgs e)=>state.Destination=dest.SelectedItem as string??window.show.TimelineName;
 internal void Fade_TextChanged(object sender,TextChangedEventArgs e)=>state.CueFade=fade.Text;
 internal void Hold_TextChanged(object sender,TextChangedEventArgs e)=>state.CueHold=hold.Text;
 internal void RecordCue(){
  // Recording is refused while playback, audio recording or the automatic mode is running.
  if(window.audioRec||window.playing||window.auto){MessageBox.Show("Pare PLAY/Audio REC/Liz Luz antes de gravar.");return;}
  if(targets.SelectedItems.Count==0){MessageBox.Show("Selecione aparelhos.");return;}
  window.Tick();
  // Fade is limited to 0–3600 s and hold to 0.05–3600 s.
  double fadeTime=window.Limit(fade,0,3600);double holdTime=window.Limit(hold,.05,3600);
  string name=dest.SelectedItem as string??window.show.TimelineName;
  var deck=window.show.OtherTimelines.FirstOrDefault(d=>d.Name==name);
  // A name not found in OtherTimelines means the main timeline, whose cue and clip lists belong to
  // the show.
  var cues=deck?.Cues??window.show.Cues;var clips=deck?.Clips??window.show.Clips;
  // The cue starts after the latest cue end or clip end: a cue at 10 s with 2 s fade and 3 s hold
  // ends at 15, a clip at 12 s lasting 5 s ends at 17, so it starts at 17; with nothing recorded
  // it starts at 0.
  double start=Math.Max(cues.Select(c=>c.Start+c.Fade+c.Hold).DefaultIfEmpty(0d).Max(),clips.Select(c=>c.Start+c.Duration).DefaultIfEmpty(0d).Max());
  if(deck==null)window.PushTimelineUndo("Gravar CUE no palco");
  // The output frame is cloned so later output changes do not alter the recorded cue.
  cues.Add(new Cue{Name=$"Cue {cues.Count+1:00}",Start=start,Fade=fadeTime,Hold=holdTime,Frame=(byte[])window.output.Clone()});
  window.RecordLiveLayers(clips,start,fadeTime+holdTime);
  // Undo and the insert advance apply only to the main timeline.
  if(deck==null)window.AdvanceInsert();
  status.Text=$"Gravado em {name} • {start:0.00}s → {start+fadeTime+holdTime:0.00}s";
 }
 internal void PreviousConsolePage(){state.ConsolePage=Math.Max(0,state.ConsolePage-1);RefreshSliders();}
 internal void NextConsolePage(){state.ConsolePage++;RefreshSliders();}
 internal void RefreshChannelSliders(){refreshing=true;foreach(var pair in channelSliders)pair.Key.Value=window.show.Frame[pair.Value[0]];refreshing=false;}
 /// <summary>
 /// PadY is inverted so 1 sits at the top of the pad; the dot is shifted 6 px up and left, and P0
 /// shows 0.5 as 50 %.
 /// </summary>
 internal void UpdatePad(){Canvas.SetLeft(dot,state.PadX*pad.ActualWidth-6);Canvas.SetTop(dot,(1-state.PadY)*pad.ActualHeight-6);padText.Text=$"PAN {state.PadX:P0} • TILT {state.PadY:P0}";}
 internal void Pad_SizeChanged(object sender,SizeChangedEventArgs e)=>UpdatePad();
}
/// <summary>
/// PALCO 3D: builds the StageView into host (the native preview window) or into Page, restores
/// show.StageView, and puts the desk (BuildStageProgrammer) under the view. In Page the grid takes
/// the scroller's height over Page's 10 px margins.
/// </summary>
void StagePage(Panel? host){
 // The camera timer ticks every 16 ms, about 60 times a second.
 var stageView=new StageView{owner=this,fixtures=show.Fixtures,saved=show.StageView,grid=new Grid(),toolbar=new WrapPanel(),view=new Viewport3D{Focusable=true,ClipToBounds=true},overlay=new Canvas{IsHitTestVisible=false,ClipToBounds=true},list=new ListBox{ItemsSource=show.Fixtures},tabs=new TabControl(),x=Box("",70),y=Box("",70),z=Box("",70),yaw=Box("",70),info=T("",12),console=new StackPanel(),cameraTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(16)}};
 // When a saved state exists it is edited in place, so state and the show's StageView are the same
 // object; the tab control serves as the sidebar.
 var st=stageView.state=stageView.saved??new StageViewState();stageView.sidebar=stageView.tabs;
 CheckBox Option(string text,bool on)=>new(){Content=text,IsChecked=on,Margin=new Thickness(3)};
 stageView.showLabels=Option("Rótulos",st.Labels);stageView.gizmo=Option("Gizmo X/Y/Z",st.Gizmo);stageView.floorGrid=Option("Grade no chão",st.Floor);stageView.trave=Option("Trave",st.Trave);stageView.roof=Option("Grid no teto",st.Grid);stageView.live=Option("DMX ao vivo",st.Live);stageView.snap=Option("Snap 0,25",st.Snap);stageView.suspended=Option("Suspenso",false);
 stageView.zoom=new Slider{Minimum=.5,Maximum=40,Value=st.Zoom};stageView.stageCamera=st.Camera;stageView.orbitYaw=st.Yaw;stageView.orbitPitch=st.Pitch;stageView.cameraTarget=new Point3D(st.X,st.Y,st.Z);
 // Column 0 holds the view, column 1 the 310 px panel (0 when wide); rows are toolbar, view, info
 // line and desk.
 var g=stageView.grid;g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(st.Wide?0:310)});foreach(var h in new[]{GridLength.Auto,new GridLength(1,GridUnitType.Star),GridLength.Auto,GridLength.Auto})g.RowDefinitions.Add(new RowDefinition{Height=h});
 // Viewport3D is hit only where a model is, so the mouse handlers sit on a Border with a background.
 var area=new Border{Background=new SolidColorBrush(ColorFrom("#0B1016")),Child=new Grid{Children={stageView.view,stageView.overlay}}};
 void Put(UIElement e,int row,int col){Grid.SetRow(e,row);Grid.SetColumn(e,col);g.Children.Add(e);}
 // The tab panel spans all four rows on the right.
 Put(stageView.toolbar,0,0);Put(area,1,0);Put(stageView.info,2,0);Put(stageView.console,3,0);Put(stageView.tabs,0,1);Grid.SetRowSpan(stageView.tabs,4);stageView.tabs.Visibility=st.Wide?Visibility.Collapsed:Visibility.Visible;
 foreach((string n,Action a) in new (string,Action)[]{("Focar seleção (F)",stageView.FocusSelection),("Resetar vista",stageView.ResetView),("Perspectiva",stageView.PerspectiveView),("Frente",stageView.FrontView),("Superior",stageView.TopView)})stageView.Tool(n,a);
 foreach(var c in new[]{"Direita","Esquerda","TrástageView"})stageView.Tool(c,new CameraPresetButton{camera=c,scene=stageView}.Apply);
 // The native preview button is only offered on the page, not inside the preview window itself.
 stageView.Tool("Organizar palco",stageView.OrganizeStage);stageView.Tool("Painel",stageView.ToggleSidebar);stageView.Tool("Mesa",stageView.ToggleWorkspace);if(host==null)stageView.Tool("Preview 3D nativo • DMX",OpenNativePreview);
 var pos=new StackPanel();foreach((string n,TextBox b) in new[]{("X",stageView.x),("Y",stageView.y),("Z",stageView.z),("Yaw",stageView.yaw)}){var r=new WrapPanel();var l=T(n,12);l.Width=40;r.Children.Add(l);r.Children.Add(b);pos.Children.Add(r);}
 pos.Children.Add(stageView.suspended);pos.Children.Add(B("APLICAR POSIÇÃO",stageView.ApplyFields,"#0D6EFD"));var mount=new WrapPanel();pos.Children.Add(mount);
 foreach((string n,Action a) in new (string,Action)[]{("Trave",stageView.MountTruss),("Grid",stageView.MountGrid),("Chão",stageView.MountFloor),("Soltar",stageView.ClearMount)})mount.Children.Add(B(n,a));
 // Each nudge button moves the selection 0.25 units along one axis in either direction.
 var nudges=new UniformGrid{Columns=2};pos.Children.Add(nudges);foreach(var n in new[]{("X −",-.25,0d,0d),("X +",.25,0d,0d),("Y −",0d,-.25,0d),("Y +",0d,.25,0d),("Z −",0d,0d,-.25),("Z +",0d,0d,.25)})nudges.Children.Add(B(n.Item1,new NudgeButton{nudge=n,scene=stageView}.Apply));
 var stage=new StackPanel();foreach(var c in new[]{stageView.showLabels,stageView.gizmo,stageView.floorGrid,stageView.trave,stageView.roof,stageView.live,stageView.snap})stage.Children.Add(c);stage.Children.Add(T("Zoom",12));stage.Children.Add(stageView.zoom);
 foreach((string n,Action a) in new (string,Action)[]{("Organizar na trave",stageView.ArrangeTruss),("Organizar no grid",stageView.ArrangeGrid),("Salvar todas as posições",stageView.SaveAllPositions)})stage.Children.Add(B(n,a));
 foreach((string n,object c) in new (string,object)[]{("Aparelhos",stageView.list),("Posição",pos),("Palco",stage)})stageView.tabs.Items.Add(new TabItem{Header=n,Content=c});stageView.tabs.SelectedIndex=st.Tab;
 // Loaded and Unloaded also attach and detach the lamps, so lamps are only live while the view is
 // in the tree.
 stageView.view.KeyDown+=stageView.View_KeyDown;stageView.view.KeyUp+=stageView.View_KeyUp;stageView.view.LostKeyboardFocus+=stageView.View_FocusLost;stageView.view.Loaded+=stageView.View_Loaded;stageView.view.Loaded+=stageView.AttachLamps;stageView.view.Unloaded+=stageView.View_Unloaded;stageView.view.Unloaded+=stageView.DetachLamps;stageView.view.SizeChanged+=stageView.View_SizeChanged;stageView.cameraTimer.Tick+=stageView.CameraTimer_Tick;
 // Orbit and drag both listen to MouseMove and each returns early unless its own button and state
 // are active.
 area.MouseRightButtonDown+=stageView.View_MouseRightButtonDown;area.MouseRightButtonUp+=stageView.View_MouseRightButtonUp;area.MouseMove+=stageView.View_OrbitMouseMove;area.MouseMove+=stageView.View_DragMouseMove;area.MouseLeftButtonDown+=stageView.View_MouseLeftButtonDown;area.MouseLeftButtonUp+=stageView.View_MouseLeftButtonUp;area.LostMouseCapture+=stageView.View_OrbitLostMouseCapture;area.LostMouseCapture+=stageView.View_DragLostMouseCapture;area.MouseWheel+=stageView.ZoomWheel;
 stageView.showLabels.Checked+=stageView.LabelsChecked;stageView.showLabels.Unchecked+=stageView.LabelsUnchecked;stageView.gizmo.Checked+=stageView.GizmoChecked;stageView.gizmo.Unchecked+=stageView.GizmoUnchecked;stageView.floorGrid.Checked+=stageView.FloorGridChecked;stageView.floorGrid.Unchecked+=stageView.FloorGridUnchecked;stageView.trave.Checked+=stageView.TrussChecked;stageView.trave.Unchecked+=stageView.TrussUnchecked;stageView.roof.Checked+=stageView.RoofChecked;stageView.roof.Unchecked+=stageView.RoofUnchecked;stageView.zoom.ValueChanged+=stageView.ZoomChanged;
 // Double-clicking a fixture in the list frames it (FitCamera on the selection).
 stageView.list.SelectedItem=stageView.fixtures.FirstOrDefault(stageView.IsSavedSelection);stageView.list.SelectionChanged+=stageView.List_SelectionChanged;stageView.list.MouseDoubleClick+=stageView.View_FocusClick;stageView.ShowSelection();
 // The programming desk is built into the console panel under the view and shares the fixture list
 // and state.
 BuildStageProgrammer((Panel)stageView.console,stageView.list,st);
 // The page's view is the one Navigate and SaveClick store; the preview window leaves captureStageView to it.
 if(host==null){captureStageView=new StageViewSaver{show=show,scene=stageView}.Save;g.SetBinding(HeightProperty,new Binding("ActualHeight"){Source=PageScroll});g.Margin=new Thickness(0,-10,0,-10);}
 (host??Page).Children.Add(g);
}
#endregion
}
