/*
 * Implements the fixture patch editor, the batch auto-patch planner with live preview, a pan/tilt
 * pad dialog that steers selected moving heads and records their position as timeline clips, and a
 * drag-select editor for a clip's timed colour parts. Every patch change follows the same order:
 * validate the fixture list, clear the affected channel range, mutate `show.Fixtures`, save the
 * startup patch, then navigate again to rebuild the page. The pad writes straight into
 * `show.Frame` after snapshotting it on first use, and `PadRecorder` reads the pad's position,
 * selection and `touched` flag. The colour editor keeps its selection as fractions from 0 to 1 of
 * the clip's duration.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media; using System.Windows.Shapes;
namespace WelraRen;
public partial class MainWindow : Window
{
    private sealed partial class PatchPage
    {
        public MainWindow owner; public ListBox list; public ComboBox p; public TextBox name; public TextBox grp; public TextBox address; public TextBox roles; public TextBlock reference; public WrapPanel r;
        internal void RemoveSelected()
        {
            // Without a selected fixture this does nothing. The clear-range, clip removal and
            // fixture removal all run only after the user confirms.
            if(list.SelectedItem is not Fixture f) return;
            if(MessageBox.Show("Remover aparelho, seus blocos individuais e limpar canais nos CUEs?","Patch",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
            owner.ClearPatchRange(f.Address,f.Roles.Length);
            // Clips on the main timeline and on every other timeline that point at this fixture's
            // id are dropped, so no clip is left referring to a removed fixture.
            owner.show.Clips.RemoveAll(c=>c.FixtureId==f.Id);
            foreach(TimelineDeckPage i in owner.show.OtherTimelines) i.Clips.RemoveAll(c=>c.FixtureId==f.Id);
            owner.show.Fixtures.Remove(f);
            owner.patchSelection=null;
            owner.SaveStartupPatch();
            // Navigating to the current page again rebuilds it, so the list shows the new fixture
            // set.
            owner.Navigate(owner.page);
        }
        internal void CopySelected(){if(list.SelectedItem is Fixture f)owner.patchClipboard=owner.CloneFixture(f);}
        internal void PasteFixture()
        {
            // The clipboard fixture is cloned again on each paste, so it stays unchanged and can
            // be pasted many times.
            var source=owner.patchClipboard;
            if(source==null) return;
            var copy=owner.CloneFixture(source);
            // Planning a single fixture from start address 1 with skipping enabled gives it the
            // first place that fits; `Single` throws if the plan does not return exactly one
            // entry.
            var planned=MainWindow.PlanAutoPatch(owner.show.Fixtures,copy.Profile,copy.Roles,1,1,copy.Name+" cópia",true).Single();
            copy.Address=planned.Address;
            copy.Name=planned.Name;
            // Validation runs on a trial sequence with the copy appended. If it throws, the show
            // has not been changed yet.
            MainWindow.Validate(owner.show.Fixtures.Append(copy));
            owner.ClearPatchRange(copy.Address,copy.Roles.Length);
            owner.show.Fixtures.Add(copy);
            owner.patchSelection=copy.Id;
            owner.SaveStartupPatch();
            owner.Navigate(owner.page);
        }
        internal void DuplicateSelected(){CopySelected();PasteFixture();}
        internal void AddField(string label,FrameworkElement control){var panel=new StackPanel();panel.Children.Add(owner.T(label,12));panel.Children.Add(control);r.Children.Add(panel);}
        internal void AddFixture()
        {
            string profile=(string)p.SelectedItem;
            // `int.Parse` throws on a non-numeric address. The roles are copied with `ToArray`, so
            // later role edits on this fixture do not touch the shared profile entry.
            var f=new Fixture{Name=name.Text,Group=grp.Text.Trim(),Profile=profile,Address=int.Parse(address.Text),Roles=Profiles.All[profile].ToArray()};
            // Validation comes before clearing and adding. A rejected fixture leaves the patch and
            // the cues untouched.
            MainWindow.Validate(owner.show.Fixtures.Append(f));
            owner.ClearPatchRange(f.Address,f.Roles.Length);
            owner.show.Fixtures.Add(f);
            owner.patchSelection=f.Id;
            owner.SaveStartupPatch();
            owner.Navigate(owner.page);
        }
        internal void ShowReference(){reference.Text=p.SelectedItem is string key?FixtureLibrary.Reference(key):"";}
        internal void OnProfileChanged(object sender,SelectionChangedEventArgs e){ShowReference();}
        internal void OnListSelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            if(list.SelectedItem is not Fixture f) return;
            owner.patchSelection=f.Id;
            roles.Text=string.Join(" ",f.Roles);
            name.Text=f.Name;
            address.Text=f.Address.ToString();
            grp.Text=f.Group;
            // The stored profile name is normalised first, and the profile selector changes only
            // when the normalised key is known. Otherwise it keeps its previous value.
            string profile=FixtureLibrary.NormalizeProfile(f.Profile);
            if(Profiles.All.ContainsKey(profile)) p.SelectedItem=profile;
        }
        internal void UpdateSelected()
        {
            if(list.SelectedItem is not Fixture f) return;
            string[] newRoles=roles.Text.Split(' ',StringSplitOptions.RemoveEmptyEntries);
            int newAddress=int.Parse(address.Text);
            // The confirmation and the channel clearing happen only when the address or the role
            // list really changed. A rename or a group change alone skips them.
            if(newAddress!=f.Address||!newRoles.SequenceEqual(f.Roles))
            {
                if(MessageBox.Show("Alterar mapa/endereço limpa canais nos CUEs. Continuar?","Patch",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
                string[] oldRoles=f.Roles;
                int oldAddress=f.Address;
                f.Roles=newRoles;
                f.Address=newAddress;
                // The fixture is edited in place before validation, so a failure must restore the
                // old roles and address before the exception is rethrown to the caller.
                try{MainWindow.Validate(owner.show.Fixtures);}
                catch{f.Roles=oldRoles;f.Address=oldAddress;throw;}
                // Both the old range and the new range are cleared. Example: moving a 16-channel
                // fixture from 1 to 33 clears channels 1–16 and 33–48.
                owner.ClearPatchRange(oldAddress,oldRoles.Length);
                owner.ClearPatchRange(f.Address,f.Roles.Length);
            }
            f.Name=name.Text;
            f.Group=grp.Text.Trim();
            owner.SaveStartupPatch();
            owner.Navigate(owner.page);
        }
        internal void OnListKeyDown(object sender,KeyEventArgs e)
        {
            try
            {
                bool ctrl=Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                // Delete, Ctrl+C, Ctrl+V and Ctrl+D are handled here. Ctrl+D copies and then
                // pastes, so it also replaces the clipboard. Any other key returns early and
                // leaves `Handled` false.
                if(e.Key==Key.Delete) RemoveSelected();
                else if(ctrl&&e.Key==Key.C) CopySelected();
                else if(ctrl&&e.Key==Key.V) PasteFixture();
                else if(ctrl&&e.Key==Key.D){CopySelected();PasteFixture();}
                else return;
                // Any exception from these actions, such as a validation failure, is shown in a
                // message box instead of escaping the key handler.
                e.Handled=true;
            }
            catch(Exception ex){e.Handled=true;MessageBox.Show(ex.Message,"Patch");}
        }
        internal bool IsSelected(Fixture f){return f.Id==owner.patchSelection;}
        internal void OnLoaded(object sender,RoutedEventArgs e){list.Focus();}
    }
    private sealed class AutoPatchEditor
    {
        public MainWindow owner; public WrapPanel row; public ComboBox profile; public TextBox channels; public TextBox custom; public TextBox quantity; public TextBox start; public TextBox prefix; public CheckBox skip; public TextBox batchGroup; public TextBlock mapping; public ListBox preview; public TextBlock info; public Button apply;
        internal void AddField(string label,FrameworkElement control){var panel=new StackPanel();panel.Children.Add(owner.T(label,12));panel.Children.Add(control);row.Children.Add(panel);}
        internal (string Profile,string[] Roles,bool Custom) ResolveProfile()
        {
            // Resolution order: the selected profile if its length equals the channel count, then
            // any profile whose key matches it through `Family` with that length, and only then a
            // custom map.
            if(profile.SelectedItem is not string key) throw new Exception("Selecione um aparelho.");
            // The channel count must be an integer from 1 to 512.
            if(!int.TryParse(channels.Text,out int n)||n<1||n>512) throw new Exception("Canais por aparelho: informe um inteiro de 1 a 512.");
            if(Profiles.All[key].Length==n) return (key,Profiles.All[key],false);
            var match=Profiles.All.FirstOrDefault(p=>FixtureLibrary.Family(p.Key)==FixtureLibrary.Family(key)&&p.Value.Length==n);
            if(match.Key!=null) return (match.Key,match.Value,false);
            custom.Visibility=Visibility.Visible;
            // An empty custom box gives placeholder names. Example: n=3 gives raw001 raw002
            // raw003. Otherwise the text is split on any whitespace.
            string[] map=string.IsNullOrWhiteSpace(custom.Text)?Enumerable.Range(1,n).Select(i=>$"raw{i:000}").ToArray():custom.Text.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);
            if(map.Length!=n) throw new Exception($"O mapa personalizado precisa conter exatamente {n} funções.");
            // The custom profile name carries the channel count. Example: 12 channels gives "…
            // 12CH (personalizado)".
            return ($"{FixtureLibrary.Family(key)} {n}CH (personalizado)",map,true);
        }
        internal List<Fixture> Plan()
        {
            var map=ResolveProfile();
            if(!int.TryParse(quantity.Text,out int count)) throw new Exception("Quantidade deve ser um número inteiro.");
            if(!int.TryParse(start.Text,out int first)) throw new Exception("Endereço inicial deve ser um número inteiro.");
            // `skip` is passed as true only when the checkbox is checked. An indeterminate state
            // counts as unchecked.
            return MainWindow.PlanAutoPatch(owner.show.Fixtures,map.Profile,map.Roles,count,first,prefix.Text,skip.IsChecked==true);
        }
        internal void Apply()
        {
            var planned=Plan();
            // `ResolveProfile` runs a second time here only to learn whether the map is custom, so
            // the confirmation can add a note.
            string note=ResolveProfile().Custom?"\nModo personalizado: confirme o mapa DMX no manual. Sem mapa, somente canais brutos estarão disponíveis.":"";
            if(MessageBox.Show($"Adicionar {planned.Count} aparelhos? A reprodução será parada e os novos canais serão zerados nos CUEs existentes. A conexão USB será mantida.{note}","Auto Patch",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
            // Every planned fixture gets the batch group, and its range is cleared before the
            // whole batch is added.
            foreach(var f in planned){f.Group=batchGroup.Text.Trim();owner.ClearPatchRange(f.Address,f.Roles.Length);}
            owner.show.Fixtures.AddRange(planned);
            owner.SaveStartupPatch();
            owner.Navigate("AUTO PATCH");
        }
        internal void RefreshPreview()
        {
            try
            {
                // Any failure in resolving or planning lands in the catch below. The catch clears
                // the preview, shows the message and disables Apply, so Apply is enabled only for
                // a plan that built without errors.
                var map=ResolveProfile();
                custom.Visibility=map.Custom?Visibility.Visible:Visibility.Collapsed;
                mapping.Text=map.Custom?"Modo personalizado: digite as funções DMX em ordem (separadas por espaço), ou deixe vazio para canais brutos. Efeitos dependem do mapa correto.":$"Mapa selecionado: {map.Profile} • {map.Roles.Length} canais {FixtureLibrary.Reference(map.Profile)}";
                var planned=Plan();
                // Each row shows the address span. Example: a 16-channel fixture at 1 shows
                // A001–A016.
                preview.ItemsSource=planned.Select(f=>$"{f.Name}   |   A{f.Address:000}–A{f.Address+f.Roles.Length-1:000}   |   {f.Roles.Length}CH").ToList();
                int used=owner.show.Fixtures.Sum(f=>f.Roles.Length);
                int added=planned.Sum(f=>f.Roles.Length);
                // `Last()` throws on an empty plan, which also disables Apply. The free count is
                // 512 minus existing and new channels; for example 100 used plus 48 added leaves
                // 364.
                info.Text=$"{planned.Count} aparelhos • {added} novos canais • último canal A{planned.Last().Address+planned.Last().Roles.Length-1:000} • {512-used-added} livres";
                apply.IsEnabled=true;
            }
            catch(Exception ex){preview.ItemsSource=null;info.Text=ex.Message;apply.IsEnabled=false;}
        }
        internal void OnProfileChanged(object sender,SelectionChangedEventArgs e)
        {
            // Picking a profile resets the custom map and sets the channel count to that profile's
            // length before the preview is refreshed.
            if(profile.SelectedItem is string key){custom.Text="";channels.Text=Profiles.All[key].Length.ToString();}
            RefreshPreview();
        }
        internal void OnQuantityChanged(object sender,TextChangedEventArgs e){RefreshPreview();}
        internal void OnStartChanged(object sender,TextChangedEventArgs e){RefreshPreview();}
        internal void OnChannelsChanged(object sender,TextChangedEventArgs e){custom.Visibility=Visibility.Visible;RefreshPreview();}
        internal void OnPrefixChanged(object sender,TextChangedEventArgs e){RefreshPreview();}
        internal void OnCustomChanged(object sender,TextChangedEventArgs e){RefreshPreview();}
        internal void OnSkipChecked(object sender,RoutedEventArgs e){RefreshPreview();}
        internal void OnSkipUnchecked(object sender,RoutedEventArgs e){RefreshPreview();}
    }
    private sealed class PanTiltPad
    {
        public ListBox list; public Ellipse dot; public double x; public double y; public TextBlock label; public bool touched; public byte[]? before; public MainWindow owner; public bool locked; public Canvas pad; public TextBlock status; public Button lockButton; public Window dialog; public Action? record; public bool recording;
        internal void SelectAll(){list.SelectAll();}
        internal void SelectNone(){list.UnselectAll();}
        /// <summary>
        /// The pad is drawn as 300×220 and the dot is offset by 8 to centre it. Tilt is inverted so
        /// 1 is at the top. Example: x=0.5 and y=0.25 put the dot at 142, 157.
        /// </summary>
        internal void UpdateDot(){Canvas.SetLeft(dot,x*300-8);Canvas.SetTop(dot,(1-y)*220-8);label.Text=$"PAN {x:P0} • TILT {y:P0}";}
        /// <summary>
        /// Pan and tilt are clamped to 0–1 and the dot always moves. Fixtures are written only when
        /// at least one is selected.
        /// </summary>
        internal void MoveTo(double pan,double tilt)
        {
            x=Math.Clamp(pan,0,1);
            y=Math.Clamp(tilt,0,1);
            UpdateDot();
            if(list.SelectedItems.Count==0) return;
            // On the first real move, the current show frame is kept in `before`. The frame is
            // then replaced by a copy of the live output, and playback and auto mode are stopped,
            // so the pad starts from what is on stage.
            if(!touched)
            {
                before=(byte[])owner.show.Frame.Clone();
                owner.show.Frame=(byte[])owner.output.Clone();
                owner.playing=false;
                owner.playback.Stop();
                owner.StopAuto();
                touched=true;
            }
            // Only the selected fixtures' pan and tilt channels are written, using the values
            // already clamped.
            foreach(Fixture f in list.SelectedItems){owner.Axis(owner.show.Frame,f,"pan",x);owner.Axis(owner.show.Frame,f,"tilt",y);}
        }
        internal void DragPan(MouseEventArgs e)
        {
            if(locked) return;
            var p=e.GetPosition(pad);
            // Only the horizontal mouse position is used, so dragging changes pan only. Moves
            // smaller than 0.0001 are ignored.
            double pan=Math.Clamp(p.X/300,0,1);
            if(Math.Abs(pan-x)>0.0001) MoveTo(pan,y);
        }
        internal void SetLocked(bool value)
        {
            locked=value;
            pad.Cursor=locked?Cursors.Arrow:Cursors.Cross;
            dot.Fill=locked?Brushes.Gold:Brushes.DeepSkyBlue;
            status.Text=locked?"PAD TRAVADO • posição mantida":"PAD ATIVO • Espaço / F8 para travar";
            status.Foreground=locked?Brushes.Gold:Brushes.DeepSkyBlue;
            lockButton.Content=locked?"DESTRAVAR PAD (F8)":"TRAVAR PAD (F8)";
        }
        internal void OnLockClick(object sender,RoutedEventArgs e){SetLocked(!locked);}
        internal void OnPadToggleLock(object sender,MouseButtonEventArgs e){SetLocked(!locked);e.Handled=true;}
        internal void OnPadMouseMove(object sender,MouseEventArgs e){DragPan(e);}
        internal void OnPadMouseDown(object sender,MouseButtonEventArgs e){DragPan(e);e.Handled=true;}
        internal void OnPadWheel(object sender,MouseWheelEventArgs e)
        {
            e.Handled=true;
            if(locked) return;
            double step=(Keyboard.Modifiers&ModifierKeys.Shift)!=0?0.005:0.025;
            // One wheel notch (Delta 120) moves tilt by 0.025, or by 0.005 with Shift held.
            // `MoveTo` clamps the result.
            MoveTo(x,y+e.Delta/120d*step);
            e.Handled=true;
        }
        internal void Center(){if(!locked)MoveTo(0.5,0.5);}
        internal void TiltMin(){if(!locked)MoveTo(x,0);}
        internal void TiltMax(){if(!locked)MoveTo(x,1);}
        internal void PanMin(){if(!locked)MoveTo(0,y);}
        internal void PanMax(){if(!locked)MoveTo(1,y);}
        internal void OnKeyDown(object sender,KeyEventArgs e)
        {
            bool inTextBox=e.OriginalSource is TextBoxBase;
            // F8 always toggles the lock. Space toggles it only outside text boxes, so typing a
            // duration still works. Auto-repeat is ignored so a held key does not keep flipping
            // the lock.
            if(e.Key==Key.F8||e.Key==Key.Space&&!inTextBox)
            {
                e.Handled=true;
                if(!e.IsRepeat) SetLocked(!locked);
            }
            else if(e.Key==Key.F9&&record!=null)
            {
                e.Handled=true;
                if(!e.IsRepeat)
                {
                    // F9 runs the record action only when one is set. Its errors are shown over
                    // the dialog, which stays open.
                    try{record();}
                    catch(Exception ex){MessageBox.Show(dialog,ex.Message,"ObsaRa");}
                }
            }
            else if(e.Key==Key.Escape)
            {
                e.Handled=true;
                // Escape locks the pad before closing the dialog.
                SetLocked(true);
                dialog.Close();
            }
        }
        /// <summary>
        /// The pre-touch frame is put back only when `recording` is set and a snapshot exists.
        /// </summary>
        internal void OnClosed(object? sender,EventArgs e){if(recording&&before!=null)owner.show.Frame=before;}
        internal void Close(){dialog.Close();}
    }
    private sealed class PadRecorder
    {
        public TextBox duration; public PanTiltPad pad;
        internal void Record()
        {
            // The pad is locked first, so it stays locked even when one of the checks below
            // throws.
            pad.SetLocked(true);
            if(pad.list.SelectedItems.Count==0) throw new Exception("Selecione pelo menos um Moving.");
            if(!pad.touched) throw new Exception("Ajuste a posição no PAD antes de gravar.");
            // The duration is read through `Limit` with bounds of 0.5 and 3600.
            double length=pad.owner.Limit(duration,0.5,3600);
            // The undo point is pushed before any clip is added, so the whole recording undoes as
            // one step.
            pad.owner.PushTimelineUndo("Gravar posições PAN/TILT do PAD");
            double begin=pad.owner.SequentialStart(pad.owner.cursor);
            pad.owner.multiBlocks.Clear();
            foreach(Fixture f in pad.list.SelectedItems)
            {
                // Pad fractions become 0–255 DMX values. Example: x=0.5 gives `Math.Round(127.5)`,
                // which is 128.
                var clip=new Clip{Track="Moving",Name="Atributos",Group="Todos",FixtureId=f.Id,Start=begin,Duration=length,Attributes=new Dictionary<string,int>{["pan"]=(int)Math.Round(pad.x*255),["tilt"]=(int)Math.Round(pad.y*255)}};
                pad.owner.show.Clips.Add(clip);
                pad.owner.multiBlocks.Add(clip);
                // After the loop, the last recorded clip is the selected clip, and `multiBlocks`
                // holds exactly this batch.
                pad.owner.selectedClip=clip;
            }
            pad.owner.selectedCue=null;
            pad.owner.timelineFilter="Todos";
            pad.owner.AdvanceInsert();
            pad.dialog.Close();
            pad.owner.Navigate("TIMELINE");
        }
    }
    private sealed partial class ColorRangeEditor
    {
        public Canvas bar; public Clip c; public ColorPart? chosen; public double to; public double from; public TextBlock info; public Dictionary<string,Slider> values; public CheckBox wheel; public MainWindow owner; public double anchor; public bool dragging;
        internal void Redraw()
        {
            // Everything is rebuilt on each call. All children are made hit-test invisible, so
            // mouse events reach the bar itself.
            bar.Children.Clear();
            double width=Math.Max(1,bar.ActualWidth);
            for(int i=0;i<=4;i++)
            {
                double left=width*i/4;
                var tick=new Line{X1=left,X2=left,Y1=20,Y2=76,Stroke=Brushes.SlateGray,IsHitTestVisible=false};
                bar.Children.Add(tick);
                // The five ticks mark quarters of the clip. Example: for a 10 s clip the labels
                // are 0s, 2.5s, 5s, 7.5s and 10s. Each label is kept at least 30 units from the
                // right edge.
                var text=new TextBlock{Text=$"{c.Duration*i/4:0.#}s",FontSize=10,IsHitTestVisible=false};
                Canvas.SetLeft(text,Math.Min(left,Math.Max(0,width-30)));
                bar.Children.Add(text);
            }
            foreach(ColorPart part in c.Colors)
            {
                bool isChosen=ReferenceEquals(part,chosen);
                // Parts store `From` and `To` as fractions of the bar, so their widths scale with
                // it. The chosen part gets a gold border twice as thick. Widths never fall below
                // 1.
                var block=new Border{Width=Math.Max(1,(part.To-part.From)*width),Height=35,Background=new SolidColorBrush(ColorFrom(part.Hex)),BorderBrush=isChosen?Brushes.Gold:Brushes.Gray,BorderThickness=new Thickness(isChosen?2:1),ToolTip=$"{part.From*c.Duration:0.00}–{part.To*c.Duration:0.00}s • dimmer {part.Dim}",IsHitTestVisible=false};
                Canvas.SetLeft(block,part.From*width);
                Canvas.SetTop(block,25);
                bar.Children.Add(block);
            }
            var selection=new Rectangle{Width=Math.Max(1,(to-from)*width),Height=53,Stroke=Brushes.Cyan,StrokeThickness=1,Fill=new SolidColorBrush(System.Windows.Media.Color.FromArgb(35,0,220,255)),IsHitTestVisible=false};
            Canvas.SetLeft(selection,from*width);
            Canvas.SetTop(selection,21);
            bar.Children.Add(selection);
            info.Text=$"{from*c.Duration:0.00}s – {to*c.Duration:0.00}s | {(to-from)*c.Duration:0.00}s";
        }
        /// <summary>
        /// Converts the mouse X position to a fraction of the bar width. The result is clamped to
        /// 0–1, and the divisor is at least 1 to avoid dividing by zero before layout.
        /// </summary>
        internal double Position(MouseEventArgs e){return Math.Clamp(e.GetPosition(bar).X/Math.Max(1,bar.ActualWidth),0,1);}
        internal void ShowPart(ColorPart p)
        {
            values["R"].Value=p.R;
            values["G"].Value=p.G;
            values["B"].Value=p.B;
            values["W"].Value=p.W;
            values["Dimmer"].Value=p.Dim;
            values["Roda"].Value=p.Wheel;
            wheel.IsChecked=p.UseWheel;
        }
        internal void OnSizeChanged(object sender,SizeChangedEventArgs e){Redraw();}
        internal void OnMouseDown(object sender,MouseButtonEventArgs e)
        {
            // Range selection is ignored while the show is playing.
            if(owner.playing) return;
            anchor=Position(e);
            dragging=bar.CaptureMouse();
            e.Handled=true;
        }
        internal void OnMouseMove(object sender,MouseEventArgs e)
        {
            if(!dragging) return;
            double x=Position(e);
            // Movement under 0.005 of the bar width does not count as a drag, so a click does not
            // change the range.
            if(Math.Abs(x-anchor)<0.005) return;
            chosen=null;
            from=Math.Min(x,anchor);
            to=Math.Max(x,anchor);
            Redraw();
        }
        internal void OnMouseUp(object sender,MouseButtonEventArgs e)
        {
            if(!dragging) return;
            dragging=false;
            bar.ReleaseMouseCapture();
            double x=Position(e);
            if(Math.Abs(x-anchor)<0.005)
            {
                // A click picks the last part whose half-open span [From, To) contains the point;
                // that part is drawn on top. Its range is selected and its values are loaded into
                // the sliders.
                chosen=c.Colors.LastOrDefault(p=>x>=p.From&&x<p.To);
                if(chosen!=null){from=chosen.From;to=chosen.To;ShowPart(chosen);}
                else{from=x;to=Math.Min(1,x+1/Math.Max(1,c.Duration));}
            }
            Redraw();
            e.Handled=true;
        }
        /// <summary>
        /// Losing the mouse capture ends the drag, so later mouse moves stop resizing the
        /// selection.
        /// </summary>
        internal void OnLostCapture(object sender,MouseEventArgs e){dragging=false;}
    }
}
