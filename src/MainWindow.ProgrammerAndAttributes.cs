/*
 * Builds the stage programmer desk, keeps the fixture patch across sessions, and applies and edits
 * per-clip attribute overrides. BuildStageProgrammer lays out a three-column grid and hands its
 * controls and the view state to a StageProgrammer object. It wires that object's handlers only
 * after the saved selection and values are restored. The startup patch is read from and written to
 * a JSON file under the local application data folder. During playback, ApplyClipAttributes blends
 * a clip's stored channel values into a DMX frame according to the fade position, and
 * BuildClipAttributes is the inspector form that writes those values, the target fixture and the
 * fades back into the clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelraRen {
 public partial class MainWindow : Window {
  /// <summary>
  /// The desk has a fixed size of 1060 by 235 and sits in a uniform Viewbox, so it scales as a
  /// whole instead of reflowing; the column widths 220, 560 and 280 add up to that width.
  /// </summary>
  void BuildStageProgrammer(Panel panel,ListBox stageList,StageViewState state){
                        var desk=new Grid{Width=1060,Height=235,Background=new SolidColorBrush(ColorFrom("#292c2d")),Margin=new Thickness(2)};
                        desk.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(220)});desk.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(560)});desk.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(280)});
                        var programmer=new StageProgrammer{desk=desk,window=this,state=state,stageList=stageList};panel.Children.Add(new Border{Background=new SolidColorBrush(ColorFrom("#17191a")),CornerRadius=new CornerRadius(9),Padding=new Thickness(4),Child=new Viewbox{Stretch=Stretch.Uniform,Height=235,Child=desk}});
                        // Column 0 holds the scanner selector, column 1 the fader bank and column
                        // 2 the cue and position controls, so the variable order follows content,
                        // not left-to-right position.
                        var color=programmer.Column(0);var control=programmer.Column(2);var values=programmer.Column(1);
                        programmer.targets=new ListBox{ItemsSource=show.Fixtures.OrderBy(f=>f.Address).ToList(),SelectionMode=SelectionMode.Multiple};
                        // Saved fixture ids in state.Programmer are re-selected; when none match,
                        // the fixture selected in the stage list becomes the single target. This
                        // runs before TargetsSelectionChanged is attached below, so restoring the
                        // selection does not trigger that handler.
                        var selected=state.Programmer??new();foreach(Fixture f in programmer.targets.Items)if(selected.Contains(f.Id))programmer.targets.SelectedItems.Add(f);if(programmer.targets.SelectedItems.Count==0&&stageList.SelectedItem is Fixture one)programmer.targets.SelectedItems.Add(one);
                        color.Children.Add(T("LX • SCANNER / APARELHOS",12));programmer.scanners=new UniformGrid{Columns=2,Rows=6};color.Children.Add(programmer.scanners);
                        var sel=new DockPanel();color.Children.Add(sel);
                        sel.Children.Add(programmer.SmallButton("◀",programmer.PreviousScannerPage));sel.Children.Add(programmer.SmallButton("▶",programmer.NextScannerPage));sel.Children.Add(programmer.SmallButton("TODOS",programmer.SelectAllTargets));sel.Children.Add(programmer.SmallButton("LIMPAR",programmer.ClearTargets));programmer.RefreshScanners();
                        // The main timeline is always the first entry. state.Destination is
                        // restored only when some other timeline passes IsDestination; otherwise
                        // the main timeline is selected. The handler is attached after this
                        // assignment, so the initial choice does not fire it.
                        programmer.dest=Combo(show.OtherTimelines.Select(d=>d.Name).Prepend(show.TimelineName));programmer.dest.SelectedItem=show.OtherTimelines.Any(programmer.IsDestination)?state.Destination:show.TimelineName;programmer.dest.SelectionChanged+=programmer.Dest_SelectionChanged;control.Children.Add(programmer.dest);programmer.dest.Margin=new Thickness(1);programmer.dest.FontSize=11;
                        var cueLine=new WrapPanel();control.Children.Add(cueLine);programmer.fade=Box(state.CueFade,45);programmer.hold=Box(state.CueHold,45);programmer.fade.TextChanged+=programmer.Fade_TextChanged;programmer.hold.TextChanged+=programmer.Hold_TextChanged;
                        cueLine.Children.Add(T("Fade",11));cueLine.Children.Add(programmer.fade);cueLine.Children.Add(T("Hold",11));cueLine.Children.Add(programmer.hold);
                        programmer.status=T("",12);control.Children.Add(programmer.status);programmer.status.FontSize=10;programmer.status.Margin=new Thickness(1);control.Children.Add(B("● REC CUE →",programmer.RecordCue,"#A92336"));
                        programmer.pad=new Canvas{Height=58,Background=new SolidColorBrush(ColorFrom("#101820")),ClipToBounds=true,Cursor=Cursors.Cross};control.Children.Add(programmer.pad);
                        programmer.dot=new Ellipse{Width=12,Height=12,Fill=Brushes.DeepSkyBlue,IsHitTestVisible=false};programmer.pad.Children.Add(programmer.dot);programmer.padText=T("Clique ou arraste para posicionar",11);control.Children.Add(programmer.padText);programmer.padText.Margin=new Thickness(1);
                        // The checkbox is docked right and added before the page label, so the
                        // label, as the DockPanel's last child, takes the remaining space.
                        var pageLine=new DockPanel();values.Children.Add(pageLine);programmer.pageLabel=T("",11);programmer.all=new CheckBox{Content="DMX bruto 512",IsChecked=state.FullUniverse,Margin=new Thickness(3)};DockPanel.SetDock(programmer.all,Dock.Right);pageLine.Children.Add(programmer.all);
                        programmer.sliders=new UniformGrid{Columns=8,Rows=1,Height=169};values.Children.Add(programmer.sliders);
                        // The vertical track has invisible repeat buttons on either side of the
                        // thumb, so clicking the track still pages the value, and a disabled fader
                        // is dimmed to 35% opacity.
                        programmer.faderTemplate=(ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Slider\">\n <Grid Background=\"Transparent\"><Border Width=\"5\" Background=\"#101112\" CornerRadius=\"2\" Margin=\"0,8\" HorizontalAlignment=\"Center\"/>\n <Track x:Name=\"PART_Track\" Orientation=\"Vertical\" IsDirectionReversed=\"False\" Minimum=\"{TemplateBinding Minimum}\" Maximum=\"{TemplateBinding Maximum}\" Value=\"{Binding Value, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}\">\n  <Track.DecreaseRepeatButton><RepeatButton Command=\"Slider.DecreaseLarge\" Opacity=\"0\" Focusable=\"False\"/></Track.DecreaseRepeatButton>\n  <Track.IncreaseRepeatButton><RepeatButton Command=\"Slider.IncreaseLarge\" Opacity=\"0\" Focusable=\"False\"/></Track.IncreaseRepeatButton>\n  <Track.Thumb><Thumb Height=\"23\" Width=\"26\"><Thumb.Template><ControlTemplate TargetType=\"Thumb\"><Border Background=\"#242728\" BorderBrush=\"#74797b\" BorderThickness=\"1\" CornerRadius=\"4\"><StackPanel VerticalAlignment=\"Center\" Margin=\"3\"><Border Height=\"1\" Background=\"#777\" Margin=\"0,1\"/><Border Height=\"2\" Background=\"#d9dddd\" Margin=\"0,1\"/><Border Height=\"1\" Background=\"#777\" Margin=\"0,1\"/></StackPanel></Border></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>\n </Track></Grid><ControlTemplate.Triggers><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.35\"/></Trigger></ControlTemplate.Triggers>\n</ControlTemplate>");
                        programmer.refreshing=false;
                        // The bank buttons step state.ConsolePage; RefreshSliders clamps it.
                        programmer.channelSliders=new();pageLine.Children.Add(programmer.SmallButton("◀",programmer.PreviousConsolePage));
                        pageLine.Children.Add(programmer.SmallButton("▶",programmer.NextConsolePage));pageLine.Children.Add(programmer.pageLabel);
                        // The pad, selection, stage-list and universe handlers are attached only
                        // after every control exists and its initial value is set, so none of them
                        // runs against a half-built desk.
                        programmer.pad.SizeChanged+=programmer.Pad_SizeChanged;programmer.pad.MouseLeftButtonDown+=programmer.PadMouseDown;programmer.pad.MouseMove+=programmer.PadMouseMove;programmer.pad.MouseLeftButtonUp+=programmer.PadMouseUp;
                        programmer.targets.SelectionChanged+=programmer.TargetsSelectionChanged;
                        // The first bank is built here; later the selection and the bank buttons rebuild it.
                        stageList.SelectionChanged+=programmer.StageListSelectionChanged;programmer.all.Checked+=programmer.UniverseChecked;programmer.all.Unchecked+=programmer.UniverseUnchecked;programmer.RefreshSliders();
  }
  /// <summary>
  /// Resolves to a WelraRen folder under the user's local application data; that folder is created
  /// on save, not here.
  /// </summary>
  string StartupPatchPath=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WelraRen","startup-patch.json");
  /// <summary>
  /// A missing file is not an error. The deserialized list is migrated and validated before it
  /// replaces show.Fixtures, so any failure, including a null result, is reported in a message box
  /// and leaves the current patch in place.
  /// </summary>
  void LoadStartupPatch(){try{if(!System.IO.File.Exists(StartupPatchPath))return;var patch=System.Text.Json.JsonSerializer.Deserialize<List<Fixture>>(System.IO.File.ReadAllText(StartupPatchPath))??throw new Exception("Patch vazio");FixtureLibrary.Migrate(patch);Validate(patch);show.Fixtures=patch;}catch(Exception e){MessageBox.Show("Não foi possível restaurar o patch: "+e.Message,"Patch");}}
  /// <summary>
  /// The patch is validated first, then written to a .tmp file beside the target and moved over it,
  /// so a failed write leaves the previous file intact. Errors are shown, not rethrown.
  /// </summary>
  void SaveStartupPatch(){try{Validate(show.Fixtures);var path=StartupPatchPath;System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);System.IO.File.WriteAllText(path+".tmp",System.Text.Json.JsonSerializer.Serialize(show.Fixtures));System.IO.File.Move(path+".tmp",path,true);}catch(Exception e){MessageBox.Show("Não foi possível guardar o patch: "+e.Message,"Patch");}}
  /// <summary>
  /// A clip selects the fixtures on its track and group; a set FixtureId narrows this to that one
  /// fixture, or to none if that fixture is not on the track and group.
  /// </summary>
  IEnumerable<Fixture> ClipFixtures(Clip c)=>show.Fixtures.Where(f=>IsTrack(f,c.Track)&&MatchesGroup(f,c.Group)&&(!c.FixtureId.HasValue||f.Id==c.FixtureId.Value));
  /// <summary>
  /// amount is the smaller of the fade-in and fade-out ramps, and each ramp is 1 when its fade is
  /// zero. Example: Start 10, Duration 8, FadeIn 2, FadeOut 4. At pos 11 the fade-in gives 0.5 and
  /// the fade-out gives 1.75, clamped to 1, so amount is 0.5. At pos 16 amount is min(1, 0.5). Each
  /// fixture's target is cloned from the current frame, so channels the clip does not set keep
  /// their values.
  /// </summary>
  void ApplyClipAttributes(byte[] frame,Clip c,double pos){if(c.Attributes.Count==0)return;double amount=Math.Min(c.FadeIn>0?Math.Clamp((pos-c.Start)/c.FadeIn,0,1):1,c.FadeOut>0?Math.Clamp((c.Start+c.Duration-pos)/c.FadeOut,0,1):1);foreach(var f in ClipFixtures(c)){var target=(byte[])frame.Clone();foreach(var pair in c.Attributes){if(pair.Key=="pan"||pair.Key=="tilt")Axis(target,f,pair.Key,pair.Value/255.0);else if(pair.Key!="dimmer")Set(target,f,pair.Key,pair.Value);}
    // Dimmer goes through Intensity after every other attribute has been written to the target.
    if(c.Attributes.TryGetValue("dimmer",out var mast))Intensity(target,f,mast);
    // When a fixture has both a coarse and a fine channel for an axis the clip sets, the pair is
    // blended as one 16-bit value; Address is 1-based, hence the minus one. Example: from 16,0
    // (4096) to 32,0 (8192) at amount 0.5 gives 6144, written as 24,0. Copying the result into
    // target makes the loop below leave these two channels unchanged.
    foreach(var axis in new[]{"pan","tilt"}){int start=Array.IndexOf(f.Roles,axis),fine=Array.IndexOf(f.Roles,axis+"Fine");if(start<0||fine<0||!c.Attributes.ContainsKey(axis))continue;start+=f.Address-1;fine+=f.Address-1;int from=frame[start]*256+frame[fine],wanted=target[start]*256+target[fine],middle=(int)Math.Round(from+(wanted-from)*amount);frame[start]=(byte)(middle>>8);frame[fine]=(byte)(middle&255);target[start]=frame[start];target[fine]=frame[fine];}
    // Intensity, colour and coarse position roles crossfade linearly, so 100 toward 200 at amount
    // 0.25 gives 125. Every other role keeps the frame value until amount reaches 1 and then jumps
    // to the target.
    for(int i=0;i<f.Roles.Length;i++){int ch=f.Address-1+i;string role=f.Roles[i];bool scaledCh=role=="red"||role=="pan"||role=="green"||role=="white"||role=="blue"||role=="tilt"||role=="dimmer"||role=="ringDimmer";if (scaledCh) frame[ch]=(byte)Math.Round(frame[ch]+(target[ch]-frame[ch])*amount); else frame[ch]=amount>=1?target[ch]:frame[ch];}}}
  /// <summary>
  /// Nothing is written to the clip until the save button is pressed, and that button does nothing
  /// while playback runs.
  /// </summary>
  void BuildClipAttributes(Clip c){
                if(inspector==null)return;inspector.Children.Add(T("ATRIBUTOS DO BLOCO • marque apenas os canais que deseja controlar",18));
                var matching=show.Fixtures.Where(f=>IsTrack(f,c.Track)&&MatchesGroup(f,c.Group)).ToList();
                // Index 0 stands for the whole group. A FixtureId not found among the matching
                // fixtures makes FindIndex return -1, so the box falls back to index 0, and saving
                // then clears the id.
                var owner=new WrapPanel();inspector.Children.Add(owner);owner.Children.Add(T("Destino",14));var targetBox=new ComboBox{MinWidth=220,Margin=new Thickness(4)};targetBox.Items.Add("Todos do grupo");foreach(var f in matching)targetBox.Items.Add(f);targetBox.SelectedIndex=c.FixtureId.HasValue?matching.FindIndex(f=>f.Id==c.FixtureId.Value)+1:0;owner.Children.Add(targetBox);
                var fadeIn=Box(c.FadeIn.ToString(),70);var fadeOut=Box(c.FadeOut.ToString(),70);owner.Children.Add(T("Fade entrada (s)",14));owner.Children.Add(fadeIn);owner.Children.Add(T("Fade saída (s)",14));owner.Children.Add(fadeOut);
                var controls=new Dictionary<string,(CheckBox check,Slider slider)>();
                var wrap=new WrapPanel();inspector.Children.Add(wrap);
                // The offered attributes are the roles of all matching fixtures, minus the fine
                // position and reset roles, plus any keys already stored on the clip, so stored
                // attributes that no matching fixture has still appear and can be kept or dropped.
                var names=matching.SelectMany(f=>f.Roles).Where(r=>r!="panFine"&&r!="tiltFine"&&r!="reset").Concat(c.Attributes.Keys).Distinct().ToList();
                // Dimmer is offered first whenever any fixture matches, even if no fixture has
                // that role; ApplyClipAttributes sends it through Intensity rather than Set.
                if(matching.Count>0&&!names.Contains("dimmer"))names.Insert(0,"dimmer");
                // Sliders for unset attributes start at 255 for dimmer and 0 for everything else.
                // ValueChanged is attached after the initial value is set, so only a user change
                // ticks the checkbox, and an unticked attribute is dropped on save whatever its
                // slider shows.
                foreach(string a in names){var row=new StackPanel{Width=160,Margin=new Thickness(5)};var check=new CheckBox{Content=a,IsChecked=c.Attributes.ContainsKey(a)};var slider=new Slider{Minimum=0,Maximum=255,Value=c.Attributes.GetValueOrDefault(a,a=="dimmer"?255:0),TickFrequency=1,IsSnapToTickEnabled=true};var label=T($"{slider.Value:0}",12);slider.ValueChanged+=(_,e)=>{label.Text=$"{e.NewValue:0}";check.IsChecked=true;};row.Children.Add(check);row.Children.Add(slider);row.Children.Add(label);wrap.Children.Add(row);controls[a]=(check,slider);}
                var ownerWrap=new WrapPanel();inspector.Children.Add(ownerWrap);
                string displayColor=c.DisplayColor;
                var palette=new[]{("Vermelho",255,0,0,0,"#A92336"),("Verde",0,255,0,0,"#198754"),("Azul",0,0,255,0,"#2447A8"),("Golden",255,170,0,0,"#926514"),("Roxo",170,0,255,0,"#7533A5"),("Ciano",0,255,255,0,"#0D6EFD"),("Branco",255,255,255,255,"#626E80")};
                // A swatch sets red, green, blue and white only where those attributes are
                // offered, and ticks them; the chosen display colour is held in a local and
                // reaches the clip only on save.
                foreach(var color in palette)ownerWrap.Children.Add(B(color.Item1,()=>{displayColor=color.Item6;foreach(var pair in new[]{("red",color.Item2),("green",color.Item3),("blue",color.Item4),("white",color.Item5)})if(controls.TryGetValue(pair.Item1,out var value)){value.slider.Value=pair.Item2;value.check.IsChecked=true;}},color.Item6));
                // The fades are passed through Limit with 0 and the clip's Duration as bounds, the
                // undo snapshot is pushed before any field changes, and Navigate rebuilds the page
                // so the inspector shows the saved clip.
                inspector.Children.Add(B("SALVAR ATRIBUTOS DO BLOCO",()=>{if(playing)return;PushTimelineUndo("Editar atributos do bloco");double maxFade=Limit(fadeIn,0,c.Duration),maxOut=Limit(fadeOut,0,c.Duration);c.FadeIn=maxFade;c.FadeOut=maxOut;c.DisplayColor=displayColor;c.FixtureId=(targetBox.SelectedItem as Fixture)?.Id;c.Attributes=controls.Where(x=>x.Value.check.IsChecked==true).ToDictionary(x=>x.Key,x=>(int)x.Value.slider.Value);Navigate(page!);},"#0D6EFD"));
                inspector.Children.Add(T("PAN/TILT: 0–255 representa o curso calibrado. Canais especiais: valores brutos; confirme o mapa físico. Atributos marcados substituem o efeito durante o bloco.",12));
  }
 }
}
