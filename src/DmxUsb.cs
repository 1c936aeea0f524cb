/*
 * Streams a 512-channel DMX universe from one background thread: to an FTDI adapter through the
 * D2XX library, to a COM port through OpenDmxCom, or through UniversalDmx for other modes. Callers
 * Publish frames into a shared buffer guarded by gate. About every 40 ms the worker copies that
 * buffer, or sends zeros if output is not armed or the last Publish is older than 3 seconds. Scan
 * fills the devices map whose keys Connect takes, and Search picks one device by itself and starts
 * the same worker. Only one worker runs at a time: it is started under lifecycle and ended by
 * Disconnect or Dispose setting stop.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
namespace WelraRen;

public sealed class DmxUsb:IDisposable
{
    public const int UniverseSize = 512;
    const string Dll = "ftd2xx.dll";
    /// <summary>
    /// Guards data, last, armed and startupRelease across Publish, Arm, Disarm and the worker
    /// loops.
    /// </summary>
    readonly object gate = new object();
    /// <summary>
    /// Serializes starting the worker, checking whether it is alive, and setting disposed.
    /// </summary>
    readonly object lifecycle = new object();
    /// <summary>
    /// Serializes D2XX scans and opens and every change to devices. The lock is re-entrant, so
    /// Search and OpenDevice can call Scan while holding it.
    /// </summary>
    readonly object scanGate = new object();
    /// <summary>
    /// Maps each key shown to the user to the data needed to reopen the device. That is the serial
    /// (or "VCP:" plus a port name), the location, and the zero-based D2XX index (-1 for COM
    /// ports).
    /// </summary>
    readonly Dictionary<string, (string Serial, uint Location, int Index)> devices = new();
    Thread? worker;
    volatile bool stop;
    volatile bool connected;
    volatile bool armed;
    volatile bool autoSearch = true;
    volatile bool disposed;
    volatile string? preferred;
    volatile string status = "OFFLINE";
    volatile string scanReport = "Ainda não pesquisado";
    volatile string lastError = "Nenhum";
    /// <summary>
    /// Slot 0 is the DMX start code and stays zero; Publish fills slots 1–512.
    /// </summary>
    readonly byte[] data = new byte[513];
    /// <summary>
    /// Stopwatch timestamp of the last Publish. Zero means nothing has been published yet, which
    /// Fresh treats as stale.
    /// </summary>
    long last;
    /// <summary>
    /// While true, the worker arms output by itself whenever data is fresh. Arm and EnableAuto set
    /// it; Disarm and ConnectUniversal clear it.
    /// </summary>
    bool startupRelease = true;
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_CreateDeviceInfoList(out uint count);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_GetDeviceInfoDetail(uint index, out uint flags, out uint type, out uint id, out uint loc, IntPtr serial, IntPtr desc, out IntPtr handle);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi)] static extern uint FT_OpenEx(string serial, uint flags, out IntPtr handle);
    /// <summary>
    /// The same FT_OpenEx entry point, declared with a pointer argument so a location number can be
    /// passed instead of a string.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi, EntryPoint = "FT_OpenEx")] static extern uint OpenLocation(IntPtr loc, uint flags, out IntPtr handle);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_Open(int index, out IntPtr handle);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_ListDevices(out uint count, IntPtr unused, uint flags);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_Close(IntPtr h);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_ResetDevice(IntPtr h);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_SetBaudRate(IntPtr h, uint rate);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_SetDataCharacteristics(IntPtr h, byte bits, byte stop, byte parity);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_SetFlowControl(IntPtr h, ushort flow, byte xon, byte xoff);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_SetTimeouts(IntPtr h, uint read, uint write);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_ClrRts(IntPtr h);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_Purge(IntPtr h, uint mask);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_SetBreakOn(IntPtr h);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_SetBreakOff(IntPtr h);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_Write(IntPtr h, byte[] data, uint len, out uint written);
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi)] static extern uint FT_GetStatus(IntPtr h, out uint rx, out uint tx, out uint events);
    public string Diagnostic=>$"Processo: {(Environment.Is64BitProcess?"64":"32")} bits\n{scanReport}\nÚltima falha: {lastError}\nPreferência: {preferred ?? "nenhuma"}\nEstado: {Status}";
    public void EnableAuto(){lock(gate)startupRelease=true;autoSearch=true;}
    /// <summary>
    /// True only if Publish ran within the last 3 seconds. For example, a publisher that stalls for
    /// 4 s makes the worker send zeros.
    /// </summary>
    bool Fresh()=>last!=0&&Stopwatch.GetElapsedTime(last).TotalSeconds<=3;
    public bool Armed=>armed; public bool Connected=>connected;
    public bool Busy{get{lock(lifecycle)return worker?.IsAlive==true;}}
    public string? Preferred{get=>preferred;set=>preferred=value;}
    public bool AutoSearch{get=>autoSearch;set=>autoSearch=value;}
    public string Status=>status+(armed?" • DMX LIBERADO":" • DMX BLOQUEADO");
    /// <summary>
    /// Turns any nonzero D2XX status into an exception that names the failed step and the code.
    /// </summary>
    static void Check(uint r,string operation="D2XX"){if(r!=0)throw new InvalidOperationException($"{operation}: FTDI erro {r}");}
    /// <summary>
    /// Reads ASCII up to the first NUL, or the whole buffer if there is none, then trims spaces.
    /// </summary>
    static string Decode(byte[] b){int i=Array.IndexOf(b,(byte)0);if(i<0)i=b.Length;return Encoding.ASCII.GetString(b,0,i).Trim();}
    /// <summary>
    /// Accepts only 1 to 15 ASCII letters, digits, '-' or '_'. Anything else becomes empty, and
    /// OpenDevice never opens by an empty serial.
    /// </summary>
    static string CleanSerial(byte[] b){string s=Decode(b);return s.Length>0&&s.Length<=15&&s.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_')?s:"";}
    static uint Detail(uint i,out uint flags,out uint type,out uint id,out uint loc,out string serial,out string desc)
    {
        IntPtr ps=Marshal.AllocHGlobal(16),pd=IntPtr.Zero;
        try
        {
            pd=Marshal.AllocHGlobal(64);
            byte[] bs=new byte[16],bd=new byte[64];
            // Both buffers are zeroed before the call, so a short string stays NUL-terminated for
            // Decode.
            Marshal.Copy(bs,0,ps,16);Marshal.Copy(bd,0,pd,64);
            uint r=FT_GetDeviceInfoDetail(i,out flags,out type,out id,out loc,ps,pd,out _);
            Marshal.Copy(ps,bs,0,16);Marshal.Copy(pd,bd,0,64);
            // On a failed call the serial and description are empty rather than read from the
            // buffers.
            serial=r==0?CleanSerial(bs):"";
            desc=r==0?Decode(bd):"";
            return r;
        }
        finally{Marshal.FreeHGlobal(ps);if(pd!=IntPtr.Zero)Marshal.FreeHGlobal(pd);}
    }
    /// <summary>
    /// Builds the name stored in preferred: location first, then serial, then index. For example,
    /// location 0x1A2B gives "LOC:00001A2B", and no location or serial at index 2 gives "INDEX:2".
    /// </summary>
    static string Identity((string Serial,uint Location,int Index)d)=>d.Location!=0?$"LOC:{d.Location:X8}":string.IsNullOrEmpty(d.Serial)?$"INDEX:{d.Index}":d.Serial;
    string[] ScanD2xx()
    {
        lock(scanGate)
        {
        const uint flags=0x80000000;
        uint create=FT_CreateDeviceInfoList(out uint n),listResult=0;
        // If the info list fails or reports no devices, FT_ListDevices supplies a second count. A
        // missing entry point is recorded as 17 in the report.
        if(create!=0||n==0)
        {
            try{uint n2;listResult=FT_ListDevices(out n2,IntPtr.Zero,flags);if(listResult==0)n=n2;}
            catch(EntryPointNotFoundException){listResult=17;}
        }
        // Throws only when the info list failed and the fallback gave no count. devices then keeps
        // the previous scan.
        if(create!=0&&(listResult!=0||n==0))Check(create,"Listar interfaces");
        var found=new Dictionary<string,(string,uint,int)>();
        var report=new StringBuilder($"D2XX: {n} dispositivo(s) | Create={create} | List={listResult}");
        for(uint i=0;i<Math.Min(n,128);i++)
        {
            uint d=Detail(i,out uint fl,out uint type,out uint id,out uint loc,out string serial,out string desc);
            // Type 5, the ID value or an "FT232R USB UART" description labels the adapter Open
            // DMX, and Search's keyword match relies on that label.
            string kind=type==5||id==0x04036001||desc.StartsWith("FT232R USB UART",StringComparison.OrdinalIgnoreCase)?"FT232R USB UART / Open DMX":"FTDI";
            // Without details the location is zeroed; the serial is already empty, so Identity
            // falls back to the index.
            if(d!=0)kind="FTDI (sem detalhes)";if(d!=0)loc=0;
            // Keys use the 1-based position, e.g. "1 | FTDI", while Index keeps the 0-based value
            // that FT_Open needs.
            string key=(i+1)+" | "+kind;
            found[key]=(serial,loc,(int)i);
            report.Append($"\n{key} | serial={serial} | local={loc:X8} | ID={id:X8} | tipo={type} | flags={fl} | detalhe={d}");
        }
        scanReport=report.ToString();
        devices.Clear();
        foreach(var kv in found)devices.Add(kv.Key,kv.Value);
        return devices.Keys.ToArray();
        }
    }
    public string[] Scan()
    {
        lock(scanGate)
        {
        string d2xxReport="";
        // D2XX results are returned when at least one device is found. If none is found or
        // anything throws, COM ports are listed instead, and the D2XX report or error is kept at
        // the front.
        try{var r=ScanD2xx();if(r.Length>0)return r;d2xxReport=scanReport;}catch(Exception e){d2xxReport=Explain(e);}
        devices.Clear();
        var coms=OpenDmxCom.Scan();
        // COM entries carry "VCP:" in the serial slot, which Run uses to choose the serial-port
        // path. Their index -1 keeps OpenDevice's rescan from matching them.
        foreach(var p in coms)devices["FT232R USB UART | Open DMX | "+p]=("VCP:"+p,0,-1);
        scanReport=d2xxReport+"\nVCP FT232R (0403:6001): "+(coms.Length==0?"nenhum":string.Join(", ",coms));
        return devices.Keys.ToArray();
        }
    }
    /// <summary>
    /// Keys come from the last Scan. Any rescan in between can replace them, and a missing key
    /// throws.
    /// </summary>
    public void Connect(string key)
    {
        (string Serial,uint Location,int Index) dev;lock(scanGate)if(!devices.TryGetValue(key,out dev))throw new InvalidOperationException("Interface mudou. Liste novamente.");
        Start(dev,false);
    }
    void Start((string Serial,uint Location,int Index) dev,bool automatic)
    {
        lock(lifecycle)
        {
            if(disposed)return;
            if(automatic&&!autoSearch)return;
            // While a worker is alive, an automatic start does nothing. A manual start is ignored
            // once connected, but throws while the previous attempt is still opening.
            if(worker?.IsAlive==true)
            {
                if(automatic||connected)return;
                throw new InvalidOperationException("Aguarde a conexão anterior terminar.");
            }
            // Every start turns auto search back on, so Search may reconnect after this connection
            // ends.
            autoSearch=true;stop=false;armed=false;status="Conectando USB...";
            worker=new Thread(()=>Run(dev)){IsBackground=true,Name="DMX USB"};
            worker.Start();
        }
    }
    public void Search()
    {
        // Does nothing while a worker is alive, so a live connection is never rescanned from here.
        if(!autoSearch||disposed||Busy)return;
        try
        {
            (string Serial,uint Location,int Index) dev=default;bool found=false;
            string[] all;
            string pref="";
            lock(scanGate)
            {
            all=Scan();
            pref=preferred!;
            // Picks, in order: the single device whose Identity equals preferred (INDEX
            // preferences never match), else the single key naming SL1000, Open DMX or FT232R,
            // else the only device. For example, two FT232R adapters with no preference both match
            // the keywords, so neither is picked.
            var hits=all.Where(k=>!string.IsNullOrEmpty(pref)&&!pref.StartsWith("INDEX:")&&Identity(devices[k])==pref).ToArray();
            if(hits.Length!=1)hits=all.Where(k=>k.Contains("SL1000",StringComparison.OrdinalIgnoreCase)||k.Contains("Open DMX",StringComparison.OrdinalIgnoreCase)||k.Contains("FT232R",StringComparison.OrdinalIgnoreCase)).ToArray();
            if(hits.Length!=1&&all.Length==1)hits=all;
            if(hits.Length==1){dev=devices[hits[0]];found=true;}
            }
            if(found)Start(dev,true);
            else if(autoSearch&&!Busy)status=all.Length==0?"Nenhum FTDI detectado — veja diagnóstico DMX":"Vários FTDI — selecione na aba DMX";
        }
        catch(Exception e){lastError=Explain(e);if(autoSearch&&!Busy)status=lastError;}
    }
    static string Explain(Exception e)=>e switch
    {
        DllNotFoundException=>"ftd2xx.dll não encontrada pelo processo. Confira D2XX da arquitetura do processo (ou porta COM FT232R).",
        BadImageFormatException=>"ftd2xx.dll incompatível com a arquitetura do processo.",
        EntryPointNotFoundException=>"DLL D2XX sem função necessária: "+e.Message,
        _=>e.Message,
    };
    IntPtr OpenDevice((string Serial,uint Location,int Index) dev)
    {
        lock(scanGate)
        {
        IntPtr h=IntPtr.Zero;
        // Local D2XX status code, separate from the timestamp field of the same name; each
        // attempt's code is added to the final message.
        uint last=2;
        var attempts=new List<string>();
        if(dev.Location!=0)
        {
            last=OpenLocation((IntPtr)dev.Location,4,out h);
            attempts.Add("local="+last);
            if(last==0)return h;
        }
        if(!string.IsNullOrEmpty(dev.Serial))
        {
            last=FT_OpenEx(dev.Serial,1,out h);
            attempts.Add("serial="+last);
            if(last==0)return h;
        }
        // If both opens fail, a fresh scan must list exactly one D2XX entry with the same location
        // (or the same serial when there is no location). Its current index is then opened.
        if(!string.IsNullOrEmpty(dev.Serial)||dev.Location!=0)
        {
            Scan();
            var hits=devices.Values.Where(d=>d.Index>=0&&(dev.Location!=0?d.Location==dev.Location:d.Serial==dev.Serial)).ToArray();
            if(hits.Length!=1)throw new InvalidOperationException("Interface mudou durante a abertura: "+string.Join(", ",attempts));
            dev=hits[0];
        }
        else
        {
            // A device known only by its index is opened only if a fresh scan still lists that
            // index with no location and no serial.
            Scan();
            if(!devices.Values.Any(d=>d.Index==dev.Index&&d.Location==0&&string.IsNullOrEmpty(d.Serial)))throw new InvalidOperationException("Índice FTDI mudou; liste novamente.");
        }
        last=FT_Open(dev.Index,out h);attempts.Add("índice="+last);if(last==0)return h;
        throw new InvalidOperationException("Não abriu FTDI ("+string.Join(", ",attempts)+"). Feche outros programas DMX.");
        }
    }
    public void Arm()
    {
        // Needs a running connection and fresh data. It also sets startupRelease, so the worker
        // re-arms on its own after a stall ends.
        lock(gate){if(!connected||stop)throw new InvalidOperationException("Conecte a interface primeiro.");if(!Fresh())throw new InvalidOperationException("Aguardando dados DMX atualizados.");armed=true;startupRelease=true;}
    }
    /// <summary>
    /// Also clears startupRelease, so fresh data alone will not re-arm output.
    /// </summary>
    public void Disarm(){lock(gate){armed=false;startupRelease=false;}}
    public void Publish(byte[] frame)
    {
        // Exactly 512 bytes are required; they are copied starting at offset 1, after the start
        // code.
        if(frame.Length!=UniverseSize)throw new ArgumentException("DMX requer 512 canais");
        lock(gate){Buffer.BlockCopy(frame,0,data,1,UniverseSize);last=Stopwatch.GetTimestamp();}
    }
    static void WaitUs(int us)
    {
        // Converts microseconds to ticks, then spins, because Thread.Sleep takes whole
        // milliseconds. For example, 176 µs at 10,000,000 ticks per second is 1,760 ticks.
        long end=Stopwatch.GetTimestamp()+Stopwatch.Frequency*us/1_000_000;
        while(Stopwatch.GetTimestamp()<end)Thread.SpinWait(4);
    }
    static void Drain(IntPtr h)
    {
        var watch=Stopwatch.StartNew();
        while(true)
        {
            // Polls the transmit queue every millisecond until it is empty, and gives up after 250
            // ms.
            Check(FT_GetStatus(h,out _,out uint tx,out _),"Estado USB");
            if(tx==0)return;
            if(watch.ElapsedMilliseconds>250)throw new TimeoutException("Fila USB bloqueada");
            Thread.Sleep(1);
        }
    }
    static void Send(IntPtr h,byte[] frame)
    {
        // DMX512 framing: a 176 µs break and a 24 µs mark after break, then the start code and 512
        // slots in one write.
        Check(FT_SetBreakOn(h),"DMX BREAK");
        WaitUs(176);
        Check(FT_SetBreakOff(h),"DMX MAB");
        WaitUs(24);
        Check(FT_Write(h,frame,513,out uint written),"Enviar DMX");
        if(written!=513)throw new InvalidOperationException($"Quadro DMX incompleto: {written}/513");
        // Draining first means the next break starts only after this frame has left the queue.
        Drain(h);
        Thread.Sleep(24);
    }
    void Run((string Serial,uint Location,int Index) dev)
    {
        IntPtr h=IntPtr.Zero;bool opened=false;
        OpenDmxCom? com=null;
        void Transmit(byte[] p){if(com!=null)com.Send(p);else Send(h,p);}
        try
        {
            // "VCP:" serials come only from Scan's COM entries; the rest of the string is the port
            // name.
            if(dev.Serial.StartsWith("VCP:"))com=new OpenDmxCom(dev.Serial[4..],false);
            else
            {
                h=OpenDevice(dev);opened=true;
                // Sets up the line: 250000 baud, 8 data bits, 2 stop bits, no parity and no flow
                // control, then purges the queues and releases the break.
                Check(FT_ResetDevice(h),"Reset FTDI");Check(FT_SetBaudRate(h,250000),"Baud rate");
                Check(FT_SetDataCharacteristics(h,8,2,0),"8N2");Check(FT_SetFlowControl(h,0,0,0),"Flow control");
                Check(FT_SetTimeouts(h,100,250),"Timeout");Check(FT_ClrRts(h),"RTS");Check(FT_Purge(h,3),"Limpar fila");
                Check(FT_SetBreakOff(h),"Break inicial");
            }
            byte[] frame=new byte[513];
            // A zero frame must be sent before the device counts as connected, so a device that
            // opens but cannot write fails here.
            Transmit(frame);
            if(stop)return;
            // Saving the identity lets a later Search pick this same adapter first.
            preferred=Identity(dev);connected=true;status="Open DMX conectado • "+(com!=null?"FT232R "+dev.Serial[4..]:"D2XX "+Identity(dev));
            while(!stop)
            {
                var watch=Stopwatch.StartNew();
                lock(gate)
                {
                    // On each cycle, stale data disarms output and fresh data re-arms it only
                    // while startupRelease is set; an unarmed frame is all zeros.
                    if(!Fresh())armed=false;
                    else if(startupRelease)armed=true;
                    if(armed)Buffer.BlockCopy(data,0,frame,0,513);else Array.Clear(frame);
                }
                Transmit(frame);
                // Pads each cycle to 40 ms: a 30 ms send sleeps 10 ms, and a 55 ms send does not
                // sleep.
                Thread.Sleep(Math.Max(0,40-(int)watch.ElapsedMilliseconds));
            }
            // A requested stop ends with one zero frame so the fixtures go dark.
            Array.Clear(frame);Transmit(frame);status="USB desconectado";
        }
        catch(Exception e){status=lastError=Explain(e);}
        finally
        {
            com?.Dispose();
            connected=false;lock(gate)armed=false;
            // opened is set only after OpenDevice returns, so a failed open closes nothing. Errors
            // while closing are ignored.
            if(opened&&h!=IntPtr.Zero)try{FT_SetBreakOff(h);FT_Close(h);}catch{}
            // After a requested stop this replaces any error status.
            if(stop)status="USB desconectado";
        }
    }
    public void ConnectUniversal(string mode,string target,int universe)
    {
        lock(lifecycle)
        {
            if(disposed)throw new ObjectDisposedException(nameof(DmxUsb));
            if(worker?.IsAlive==true)throw new InvalidOperationException("Desconecte a saída atual e aguarde antes de trocar.");
            // Turning auto search off keeps Search from starting USB output afterwards. Clearing
            // startupRelease keeps this output dark until Arm is called.
            autoSearch=false;stop=false;
            lock(gate){armed=false;startupRelease=false;}
            status="Abrindo "+mode+"...";
            worker=new Thread(()=>RunUniversal(mode,target,universe)){IsBackground=true,Name="DMX Universal"};
            worker.Start();
        }
    }
    void RunUniversal(string mode,string target,int universe)
    {
        try
        {
            using var output=new UniversalDmx(mode,target,universe);
            var frame=new byte[513];
            // Follows the same pattern as Run: a zero frame first, connected only after it is
            // sent, then 40 ms cycles of data or zeros.
            output.Send(frame,false);
            if(stop)return;
            connected=true;
            bool networkMode=mode=="Art-Net"||mode=="sACN";
            status=mode+(networkMode?" • envio UDP (sem confirmação)":" • porta aberta")+" • "+target;
            while(!stop)
            {
                var watch=Stopwatch.StartNew();
                lock(gate)
                {
                    if(!Fresh())armed=false;
                    else if(startupRelease)armed=true;
                    if(armed)Buffer.BlockCopy(data,0,frame,0,513);else Array.Clear(frame);
                }
                output.Send(frame,false);
                Thread.Sleep(Math.Max(0,40-(int)watch.ElapsedMilliseconds));
            }
            Array.Clear(frame);output.Send(frame,false);
            // For sACN, the closing zero frame is sent three more times, 40 ms apart, with the
            // second argument set to true.
            if(mode=="sACN")for(int repeat=0;repeat<3;repeat++){output.Send(frame,true);Thread.Sleep(40);}
        }
        catch(Exception e){status=lastError=Explain(e);}
        finally
        {
            connected=false;lock(gate)armed=false;
            if(stop)status="Saída desconectada";
        }
    }
    /// <summary>
    /// Only signals the worker, which sends zeros and closes the device on its own thread.
    /// </summary>
    public void Disconnect(){lock(lifecycle){autoSearch=false;stop=true;Disarm();status=worker?.IsAlive==true?"Desconectando USB...":"USB desconectado";}}
    /// <summary>
    /// Setting disposed under lifecycle blocks new workers. The join waits at most 1.5 s, and the
    /// background thread does not keep the process alive.
    /// </summary>
    public void Dispose(){Disconnect();Thread? copy;lock(lifecycle){disposed=true;copy=worker;}copy?.Join(1500);}
}
