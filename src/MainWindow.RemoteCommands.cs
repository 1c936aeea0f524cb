/*
 * Runs a remote control for the show over TCP port 5117 and smooths adjacent sample clips.
 * RemoteSettings picks a local IPv4 address and a PIN, then starts a listener. RemoteLoop handles
 * one connection at a time: it reads a raw JSON line, or an HTTP request reduced to its body, and
 * checks the PIN with a lockout. It then marshals RemoteCommand onto the UI thread, where show
 * state is checked, changed and returned as a status snapshot. The sample helpers ease motion and
 * colour out of the previous clip that ends exactly where a SmoothSample clip starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace WelraRen {
    public partial class MainWindow:Window {
        void RemoteSettings() {
            var w=new Window{Title="ObsaRa Remote",Owner=this,Width=500,Height=490,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=new SolidColorBrush(ColorFrom("#212529")),Foreground=Brushes.White};
            var panel=new StackPanel{Margin=new Thickness(18)}; w.Content=panel;
            panel.Children.Add(T("Operador da nova luz",22));
            // Only non-loopback IPv4 addresses of this machine are offered, once each; the chosen
            // one becomes the listen address and the address in the web link.
            var ips=Dns.GetHostAddresses(Dns.GetHostName()).Where(a=>a.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(a)).Select(a=>a.ToString()).Distinct().ToArray();
            var ip=Combo(ips);
            panel.Children.Add(T("Rede local",14)); panel.Children.Add(ip);
            var info=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4)};
            // Any running remote is stopped before the new listener starts, so its loop ends
            // before a loop with the new PIN begins. The PIN must be at least 4 ASCII digits. If
            // no address is selected, the empty string makes IPAddress.Parse throw, and that error
            // goes to the message box like a bad PIN or a busy port.
            void On(){try{var m=new TextInputDialog("PIN remoto","4 a 12 digitos.","1234"){Owner=w};if(m.ShowDialog()!=true)return;string pin=m.value.Trim();if(pin.Length<4||!pin.All(char.IsAsciiDigit))throw new Exception("PIN invalido");StopRemote();remoteKey=pin;remoteListener=new TcpListener(IPAddress.Parse(ip.SelectedItem as string??""),5117);remoteListener.Start();remoteCancel=new CancellationTokenSource();_=RemoteLoop(remoteListener,pin,remoteCancel.Token);info.Text="Controle remoto ativo. DJ deve mesclar e utilizar TCP 5117.";}catch(Exception ex){MessageBox.Show(ex.Message,"Controle remoto");}}
            // Uses the same port as the listener; a clipboard failure is shown in the info box
            // instead of a message box.
            void Copy(){try{string url="http://"+(ip.SelectedItem as string??"")+":5117/";Clipboard.SetText(url);info.Text=url;}catch(Exception ex){info.Text=ex.Message;}}
            void Off(){StopRemote();info.Text="Luz web e controle remoto desativados.";}
            // Shows in the dialog whether the remote is on and the address it listens on.
            void RefreshRemote()=>info.Text=remoteListener is {} l?"Controle remoto ativo: http://"+l.LocalEndpoint+"/":"Luz web e controle remoto desativados.";
            panel.Children.Add(info);
            panel.Children.Add(B("ATIVAR / NOVO PIN",On,null)); panel.Children.Add(B("COPIAR LINK WEB",Copy,null));
            panel.Children.Add(B("DESATIVAR",Off,null));
            panel.Children.Add(T("A LUZ web dispensa registro. O DJ precisa mesclar, utilizar o IP selecionado e enviar PIN.",14));RefreshRemote();w.ShowDialog();
        }
        void StopRemote(){
            // Cancelling first means the loop sees IsCancellationRequested when Stop ends its
            // pending accept, so it exits instead of retrying. Clearing remoteListener is also
            // what RefreshRemote reads as off.
            remoteCancel?.Cancel(); remoteListener?.Stop(); remoteListener=null; remoteCancel?.Dispose(); remoteCancel=null; remoteKey="";
        }
        async Task RemoteLoop(TcpListener listener,string key,CancellationToken stop) {
            // The failure count and lock time belong to one loop run, so activating a new PIN
            // starts them fresh.
            int failures=0; long blockedUntil=0;
            while(!stop.IsCancellationRequested){
                // Each connection gets a 3-second deadline linked to the stop token. Bytes are
                // read one at a time until a newline, end of stream or 8192 bytes, so a client
                // that never sends a newline is cut off by size or by time.
                try{using var client=await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false);using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop);deadline.CancelAfter(3000);var ct=deadline.Token;using var stream=client.GetStream();var bytes=new List<byte>();var one=new byte[1];while(bytes.Count<8192){if(await stream.ReadAsync(one.AsMemory(),ct).ConfigureAwait(false)==0||one[0]==10)break;bytes.Add(one[0]);}
                // When ReadWebRequest returns null, continue leaves the using scope, and the
                // connection closes with no reply.
                string line=Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');bool http=line.StartsWith("GET ")||line.StartsWith("POST ")||line.StartsWith("HEAD ")||line.StartsWith("OPTIONS ");if(http){var req=await ReadWebRequest(line,stream,listener.LocalEndpoint.ToString(),ct).ConfigureAwait(false);if(req==null)continue;bytes=new List<byte>(req);}
                string reply;try{using var doc=JsonDocument.Parse(bytes.ToArray());var req=doc.RootElement;
                // While locked, every request is refused before its key is read. Five wrong keys
                // in a row set a 30-second lock and reset the count, and a right key also resets
                // it. FixedTimeEquals compares the UTF-8 bytes of the sent key with the PIN.
                if(Environment.TickCount64<blockedUntil)throw new Exception("PIN temporariamente bloqueado. Aguarde 30 segundos.");string k=req.TryGetProperty("key",out var kk)&&kk.ValueKind==JsonValueKind.String?kk.GetString()??"":"";if(!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(k),Encoding.UTF8.GetBytes(key))){if(++failures>=5){blockedUntil=Environment.TickCount64+30000;failures=0;}throw new Exception("PIN inválido");}failures=0;
                // Show state belongs to the UI thread; the command runs there, never on this socket worker.
                reply=await Dispatcher.InvokeAsync(()=>{if(stop.IsCancellationRequested)throw new Exception("Servidor desligado");return RemoteCommand(req);},DispatcherPriority.Normal,ct).Task.ConfigureAwait(false);
                }catch(Exception ex){reply=JsonSerializer.Serialize(new{ok=false,error=ex.Message});}
                // HTTP clients always get status 200, with ok=false in the body on error; raw
                // clients get the reply followed by a newline. A timeout on one client only drops
                // that client, and the loop ends only when stop is cancelled.
                if(http){await WebReply(stream,200,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(reply),ct).ConfigureAwait(false);continue;}await stream.WriteAsync(Encoding.UTF8.GetBytes(reply+"\n").AsMemory(),ct).ConfigureAwait(false);}catch(OperationCanceledException){if(stop.IsCancellationRequested)break;}catch{if(stop.IsCancellationRequested)break;}}
        }

        // UI-thread-only command handler. Caller marshals each remote command before invoking this method.
        string RemoteCommand(JsonElement req){var cmd=req.GetProperty("cmd").GetString()??"";if(cmd=="blackout"){bool black=req.GetProperty("on").GetBoolean();if(this.black!=black)BlackClick(this,new RoutedEventArgs());Tick();}
                else if(cmd!="status"){if(audioRec&&cmd!="recStop")throw new Exception("Gravação de áudio em andamento; controle manual bloqueado.");
                // play does nothing if the timeline already runs; stop goes through
                // StopProgrammer.
                if(cmd=="play"){if(!playing)StartTimeline();}else if(cmd=="stop")StopProgrammer();
                else if(cmd=="auto"){if(req.GetProperty("on").GetBoolean()){if(!auto)StartAuto();}else if(auto)StopAuto();}
                else if(cmd=="motion"||cmd=="effect"){var name=req.GetProperty("name").GetString()??"";var g=req.GetProperty("group").GetString()??"";if(!GroupNames().Contains(g)||!show.Fixtures.Any(f=>RemoteGroup(f)==g))throw new Exception("Grupo inválido");if(cmd=="motion"&&!MotionEffects.Append("Parado").Contains(name))throw new Exception("Movimento inválido");if(cmd=="effect"&&!new[]{"Pulse","Chase","Blinder","Strobo","Nenhum"}.Contains(name))throw new Exception("Efeito inválido");if(playing||auto||group!=g)BeginStageManual(false);group=g;liveSelection=null;if(cmd=="motion"){SetLiveMotion(name,Selected());if(name!="Parado"){cycle=DefaultMotionCycle(name);amplitude=DefaultMotionAmplitude(name);}}else effect=name;}
                else if(cmd=="motionSettings"){cycle=Math.Clamp(RequiredDouble(req,"cycle"),0.5,40);amplitude=Math.Clamp(RequiredDouble(req,"amplitude"),0,100);phase=Math.Clamp(RequiredDouble(req,"phase"),0,180);}
                else if(cmd=="autoPreset"){string name=req.GetProperty("name").GetString()??"";if(!AutoPresetNames.Contains(name))throw new Exception("Preset inválido");ApplyAutoPreset(name);UpdateAutoState();}
                else if(cmd=="autoSettings"){string name=req.GetProperty("name").GetString()??"";double value=req.GetProperty("value").GetDouble();if(!double.IsFinite(value))throw new Exception("Valor inválido");
                    // Clamps by setting: bpm to 40–200, and master, amplitude and fade to 0–100.
                    // An unknown name is an error reply and changes nothing.
                    switch(name){case "bpm":autoBpm=Math.Clamp(value,40,200);break;case "master":autoMaster=Math.Clamp(value,0,100);break;case "amplitude":autoAmplitude=Math.Clamp(value,0,100);break;case "fade":autoFade=Math.Clamp(value,0,100);break;default:throw new Exception("Parâmetro inválido");}UpdateAutoState();}
                else if(cmd=="autoPalette"){string name=req.GetProperty("name").GetString()??"";if(!AutoPalettes.ContainsKey(name))throw new Exception("Paleta inválida");autoPalette=name;}
                else if(cmd=="tap"){TapAuto();}
                else if(cmd=="deck"){string name=req.GetProperty("name").GetString()??"";if(name!=show.TimelineName)SwitchDeck(show.OtherTimelines.Single(d=>d.Name==name));}
                else if(cmd=="loop"){loop=req.GetProperty("on").GetBoolean();}
                else if(cmd=="seek"){if(playing||auto)throw new Exception("Pare a reprodução antes de posicionar");double seconds=req.GetProperty("value").GetDouble();if(!double.IsFinite(seconds))throw new Exception("Posição inválida");cursor=Math.Clamp(seconds,0,ShowEnd());}
                else if(cmd=="cue"){if(playing||auto)throw new Exception("Pare a reprodução antes de gravar");Record(false);if(page=="TIMELINE")Navigate(page);}
                else if(cmd=="recStop"){FinishAudioRec(true);}
                else if(cmd=="deskRaw"||cmd=="deskAttribute"||cmd=="deskCue"||cmd=="deskXY"||cmd=="deskMotion"){var ids=req.GetProperty("ids").EnumerateArray().Select(x=>x.GetString()).ToHashSet();var fixtures=show.Fixtures.Where(f=>ids.Contains(f.Id.ToString())).ToArray();if(fixtures.Length==0||fixtures.Length!=ids.Count)throw new Exception("Seleção inválida; atualize o patch.");if(cmd=="deskXY"){BeginStageManual(true);double x=Math.Clamp(req.GetProperty("x").GetInt32(),0,255)/255.0,y=Math.Clamp(req.GetProperty("y").GetInt32(),0,255)/255.0;foreach(var f in fixtures){Axis(show.Frame,f,"pan",x);Axis(show.Frame,f,"tilt",y);}}
                else if(cmd=="deskMotion"){string name=req.GetProperty("name").GetString()??"";if(!MotionEffects.Append("Parado").Contains(name))throw new Exception("Movimento inválido");BeginStageManual(false);SetLiveMotion(name,fixtures);if(name!="Parado"){cycle=DefaultMotionCycle(name);amplitude=DefaultMotionAmplitude(name);}}
                else if(cmd=="deskCue"){if(playing||auto)throw new Exception("Pare PLAY/Liz Luz antes de gravar.");string name=req.GetProperty("deck").GetString()??"";var deck=show.OtherTimelines.FirstOrDefault(d=>d.Name==name);if(name!=show.TimelineName&&deck==null)throw new Exception("Timeline inválida");double fade=req.GetProperty("fade").GetDouble(),hold=req.GetProperty("hold").GetDouble();if(!double.IsFinite(fade)||!double.IsFinite(hold))throw new Exception("Tempo inválido");fade=Math.Clamp(fade,0,3600);hold=Math.Clamp(hold,.05,3600);Tick();var cues=deck?.Cues??show.Cues;var clips=deck?.Clips??show.Clips;double start=Math.Max(cues.Select(c=>c.Start+c.Fade+c.Hold).DefaultIfEmpty(0).Max(),clips.Select(c=>c.Start+c.Duration).DefaultIfEmpty(0).Max());if(deck==null)PushTimelineUndo("Gravar CUE remoto");cues.Add(new Cue{Name=$"Cue {cues.Count+1:00}",Start=start,Fade=fade,Hold=hold,Frame=(byte[])output.Clone()});RecordLiveLayers(clips,start,fade+hold);if(deck==null){AdvanceInsert();if(page=="TIMELINE")Navigate(page);}}
                else{int value=Math.Clamp(req.GetProperty("value").GetInt32(),0,255);if(cmd=="deskRaw"){int ch=req.GetProperty("channel").GetInt32();if(ch<1||ch>512||!fixtures.Any(f=>ch>=f.Address&&ch-f.Address<f.Roles.Length&&f.Roles[ch-f.Address]!="reset"))throw new Exception("Canal não selecionado ou protegido");if(show.Fixtures.Any(f=>ch>=f.Address&&ch-f.Address<f.Roles.Length&&f.Roles[ch-f.Address]=="reset"))throw new Exception("Canal de reset protegido");BeginStageManual(fixtures.Any(f=>ch>=f.Address&&ch-f.Address<f.Roles.Length&&new[]{"pan","panFine","tilt","tiltFine"}.Contains(f.Roles[ch-f.Address])));show.Frame[ch-1]=(byte)value;}
                else{string role=req.GetProperty("role").GetString()??"";if(role=="reset"||role=="panFine"||role=="tiltFine"||!fixtures.Any(f=>f.Roles.Contains(role)))throw new Exception("Atributo inválido");BeginStageManual(role=="pan"||role=="tilt");foreach(var f in fixtures){if(role=="pan"||role=="tilt")Axis(show.Frame,f,role,value/255.0);else Set(show.Frame,f,role,value);}}}}
                else if(cmd=="attribute"||cmd=="color"||cmd=="xy"){
                var g=req.GetProperty("group").GetString()??"";
                if(!GroupNames().Contains(g))throw new Exception("Grupo inválido; atualize a lista.");
                var fixtures=show.Fixtures.Where(f=>RemoteGroup(f)==g).ToArray();
                // An empty or null fixture id keeps the whole group; any other id narrows it to
                // that fixture, which may leave none.
                if(req.TryGetProperty("fixture",out var fixtureRequest)){var fid=fixtureRequest.GetString();if(fid!=null&&fid!="")fixtures=fixtures.Where(f=>f.Id.ToString()==fid).ToArray();}
                if(fixtures.Length==0)throw new Exception("Grupo sem aparelhos.");
                // remoteInt clamps x and y to 0–255 before scaling, so 255 sends the axis to 1.0
                // and 128 to about 0.502.
                if(cmd=="xy"){int x=remoteInt(req,"x"),y=remoteInt(req,"y");BeginStageManual(true);foreach(var f in fixtures){Axis(show.Frame,f,"pan",x/255.0);Axis(show.Frame,f,"tilt",y/255.0);}}
                else if(cmd=="color"){
                // Each of r, g, b and w is clamped to 0–255 on its own; Color then writes them
                // into the live frame for every fixture in the set.
                int r=remoteInt(req,"r"),gr=remoteInt(req,"g"),b=remoteInt(req,"b"),w=remoteInt(req,"w");
                BeginStageManual(false);foreach(var f in fixtures)Color(show.Frame,f,r,gr,b,w);}
                else{
                var role=req.GetProperty("role").GetString()??"";
                // The allow list has no reset, panFine or tiltFine, so these commands can't write
                // reset or fine channels by role.
                if(!new[]{"dimmer","red","green","blue","white","pan","tilt","modeRGB","speedRGB","strobeRGB","modeWhite","speedWhite","strobeWhite","strobe","shutter","moveSpeed","macro","effectSpeed","colorWheel","gobo","prism","ringDimmer","ringMode","ringEffect","ringColor","amber","uv"}.Contains(role))throw new Exception("Atributo não permitido");
                // One fixture in the set with the role is enough; Set and Axis are then called on
                // every fixture in the set.
                if(!fixtures.Any(f=>f.Roles.Contains(role)))throw new Exception("Atributo indisponível no grupo");
                // As with xy, the flag passed to BeginStageManual is true only for pan or tilt.
                int value=remoteInt(req,"value");BeginStageManual(role=="pan"||role=="tilt");
                foreach(var f in fixtures){if(role=="pan"||role=="tilt")Axis(show.Frame,f,role,value/255.0);else Set(show.Frame,f,role,value);}}
                    }else throw new Exception("Comando desconhecido");Tick();}
                // Every successful command, status included, answers with this snapshot. dmx is
                // all zeros during blackout, only the first 200 cues are listed, and groups leaves
                // out groups with no fixtures.
                return JsonSerializer.Serialize(new {ok=true,protocol=5,registeredUser=RemoteRegisteredUser,blackout=black,playing,auto,recording=audioRec,loop,motion,effect,cycle,amplitude,phase,bpm=autoBpm,master=autoMaster,autoAmplitude,fade=autoFade,preset=autoPreset,palette=autoPalette,palettes=AutoPalettes.Keys.ToArray(),audioActive=audioInput!=null,audioBpm=audioRate,presets=AutoPresetNames,motions=MotionEffects,deck=show.TimelineName,decks=show.OtherTimelines.Select(d=>d.Name).Prepend(show.TimelineName).ToArray(),position=cursor,duration=ShowEnd(),cues=show.Cues.Take(200).Select(c=>new{name=c.Name,start=c.Start,fade=c.Fade}),fixtures=show.Fixtures.Select(f=>new{Id=f.Id.ToString(), f.Name, Group=RemoteGroup(f), f.Address, shape=Kind(f), roles=f.Roles, levels=Levels(f)}),dmx=black?new int[512]:output.Select(b=>(int)b).ToArray(),groups=GroupNames().Where(g=>show.Fixtures.Any(f=>RemoteGroup(f)==g)).ToArray(),patch=show.Fixtures.Count,usb=usb.Status});
        }

        // "stop" from the remote: timeline playback, the live movement and the live effect stop.
        void StopProgrammer(){playing=false;playback.Stop();SetLiveMotion("Parado",[]);effect="Nenhum";}
        /// <summary>
        /// A missing property throws from GetProperty, and a non-finite value throws here;
        /// RemoteCommand passes either to the caller, which answers ok=false.
        /// </summary>
        static double RequiredDouble(JsonElement req,string name){double v=req.GetProperty(name).GetDouble();return double.IsFinite(v)?v:throw new Exception("Valor inválido");}
        /// <summary>
        /// Out-of-range integers are clamped rather than refused: 300 gives 255 and -5 gives 0. A
        /// JSON number that is not an Int32 makes GetInt32 throw.
        /// </summary>
        static int remoteInt(JsonElement req,string name)=>Math.Clamp(req.GetProperty(name).GetInt32(),0,255);
        // What the fixture's channels send now (zeros during blackout, like the status reply's dmx).
        int[] Levels(Fixture f)=>output.Skip(f.Address-1).Take(f.Roles.Length).Select(b=>black?0:(int)b).ToArray();
        // The remote's group of a fixture is its patch group, "Todos" when it has none (GroupNames skips blank groups).
        static string RemoteGroup(Fixture f)=>string.IsNullOrWhiteSpace(f.Group)?"Todos":f.Group;

        /// <summary>
        /// Smoothstep on a clamped t: 0.5 gives 0.5 and 0.25 gives 0.15625, so the change starts
        /// and ends slowly.
        /// </summary>
        static double EaseSample(double t){t=Math.Clamp(t,0,1);return t*t*(3-2*t);}
        /// <summary>
        /// Returns the last other SmoothSample clip in show.Clips on the same track, group and
        /// fixture whose end lies within a millisecond of c's start.
        /// </summary>
        Clip? PreviousSample(Clip c)=>show.Clips.LastOrDefault(p=>p!=c&&p.SmoothSample&&p.Track==c.Track&&p.Group==c.Group&&p.FixtureId==c.FixtureId&&Math.Abs(p.Start+p.Duration-c.Start)<.001);
        (double X,double Y)SamplePoint(Clip c,double pos,int index){
            // One Cycle of seconds is a full turn, plus Phase degrees per fixture index and the
            // clip's PhaseOffset. Example: Cycle 4, elapsed plus SourceOffset 1 gives π/2, and
            // index 2 with Phase 30 adds π/3.
            double radians=(pos-c.Start+c.SourceOffset)*2*Math.PI/c.Cycle+index*c.Phase*Math.PI/180+c.PhaseOffset;
            // Amplitude is clamped to 0–100 and halved into a scale around the centre 0.5: a point
            // coordinate of 1 lands at 1.0 at amplitude 100 and at 0.75 at amplitude 50.
            var p=MotionPoint(c.Name,radians,index);double scale=Math.Clamp(c.Amplitude,0,100)/200;return (.5+p.Item1*scale,.5+p.Item2*scale);
        }
        void RenderSampleMotion(byte[] frame,Fixture f,Clip c,double pos,int index){
            var target=SamplePoint(c,pos,index);double x=target.X,y=target.Y;
            // The blend window is 20% of the clip, capped at 1.5 s: a 5 s clip blends over 1 s and
            // a 10 s clip over 1.5 s.
            double blend=Math.Min(1.5,c.Duration*.2),age=pos-c.Start;
            // Only a previous clip whose name is a motion effect is blended from. Its point is
            // sampled at its own end, then eased toward this clip's point as age crosses the
            // window.
            if(age<blend&&PreviousSample(c) is {} p&&MotionEffects.Contains(p.Name)){var previous=SamplePoint(p,p.Start+p.Duration,index);double amount=EaseSample(age/blend);x=previous.X+(x-previous.X)*amount;y=previous.Y+(y-previous.Y)*amount;}
            // The speed channel is written before the axes, and only for fixtures that have a
            // MotionSpeedDmx value.
            if(f.MotionSpeedDmx is {} dmx)Set(frame,f,"moveSpeed",dmx);
            Axis(frame,f,"pan",x);Axis(frame,f,"tilt",y);
        }
        ColorPart SmoothSampleColor(Clip c,ColorPart current,double pos){
            // Age is measured from the start of the current colour part. The window is 45% of that
            // part's length, capped at 2 s: for a 10 s clip and a part from 0.2 to 0.6, the part
            // lasts 4 s and blends over 1.8 s.
            double age=pos-c.Start-current.From*c.Duration;double blend=Math.Min(2,(current.To-current.From)*c.Duration*.45);
            // A zero-length part, or a time past the window, returns the part unchanged.
            if(blend<=0||age>=blend)return current;
            // First looks for another part of this clip that covers where the current one starts.
            // Only when the current part starts the clip does it fall back to the part that ends
            // the previous sample clip.
            var previous=c.Colors.LastOrDefault(p=>p!=current&&p.From<=current.From&&p.To>=current.From)??
                (current.From<.00001?PreviousSample(c)?.Colors.LastOrDefault(p=>Math.Abs(p.To-1)<.00001):null);
            if(previous==null)return current;double k=EaseSample(age/blend);var r=current.Copy();
            // Each channel moves linearly by the eased k: previous R 0, current R 200 and k 0.5
            // give 100.
            r.R=(byte)Math.Round(previous.R+(current.R-previous.R)*k);r.G=(byte)Math.Round(previous.G+(current.G-previous.G)*k);r.B=(byte)Math.Round(previous.B+(current.B-previous.B)*k);r.W=(byte)Math.Round(previous.W+(current.W-previous.W)*k);r.Dim=(byte)Math.Round(previous.Dim+(current.Dim-previous.Dim)*k);return r;
        }
}
}
