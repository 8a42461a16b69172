using System.IO;
using System.Runtime.ExceptionServices;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace CyvoRio;
/// <summary>
/// The encoder's window. Run hosts it on its own STA thread with the runtime built from the saved
/// EncoderSettings and the control pipe the Studio commands it through; Snapshot renders the same
/// window off screen to a PNG.
/// </summary>
static class EncoderUi{
	/// <summary>Set by the control pipe's shutdown: closing the window then exits instead of hiding it.</summary>
	public static bool ShutdownRequested{get;set;}
	public static int Run(bool background)=>OnStaThread(()=>{
		var app=new Application();
		Lang.Init();
		Lang.WatchForChanges(app.Dispatcher);
		var settings=EncoderSettings.Load();
		var runtime=new EncoderRuntime(settings.Streams,settings.Input);
		var window=new EncoderWindow(runtime,settings);
		var server=new EncoderControlServer(runtime,window);
		_=server.RunAsync();
		// Started with --background the encoder keeps running for the Studio: closing only hides the window until the control pipe asks for shutdown.
		window.Closing+=(_,e)=>{if(background&&!ShutdownRequested){e.Cancel=true;window.Hide();}};
		app.Startup+=(_,_)=>{if(!background)window.Show();if(settings.Input.AutoStartEnabledStreams)window.RunCommand(runtime.StartAllAsync);};
		int code=app.Run();
		// Off the UI thread: its dispatcher has stopped, so continuations must not be posted to it.
		Task.Run(async()=>{server.Dispose();await runtime.DisposeAsync().ConfigureAwait(false);}).GetAwaiter().GetResult();
		return code;
	});
	public static int Snapshot(string path)=>OnStaThread(()=>{
		Lang.Init();
		var settings=EncoderSettings.Load();
		var runtime=new EncoderRuntime(settings.Streams,settings.Input);
		var window=new EncoderWindow(runtime,settings){WindowStartupLocation=WindowStartupLocation.Manual,Left=-20000,Top=-20000,ShowInTaskbar=false,ShowActivated=false};
		window.Show();
		// Lets Loaded (and with it the translation) and layout run before rendering.
		window.Dispatcher.Invoke(()=>{},DispatcherPriority.ApplicationIdle);
		var bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);
		bitmap.Render(window);
		var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(bitmap));
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		using(var file=File.Create(path))png.Save(file);
		window.Close();
		Task.Run(()=>runtime.DisposeAsync().AsTask()).GetAwaiter().GetResult();
		return 0;
	});
	/// <summary>Shows the profile that arrived with the Studio's config command and keeps it in the saved settings.</summary>
	public static void AcceptProfile(Window window,StreamProfile profile)=>((EncoderWindow)window).Accept(profile);
	/// <summary>WPF needs an STA thread, which the async Main never is; the body's exception is rethrown to the caller.</summary>
	static int OnStaThread(Func<int> body){int code=0;ExceptionDispatchInfo? error=null;
		var thread=new Thread(()=>{try{code=body();}catch(Exception ex){error=ExceptionDispatchInfo.Capture(ex);}});
		thread.SetApartmentState(ApartmentState.STA);thread.Start();thread.Join();error?.Throw();return code;}
}
/// <summary>One row of the stream list.</summary>
sealed record StreamRow(string Id,string Name,string Server,string Endpoint,string Codec,string Status,string Sent,string Listeners,string Metadata);
sealed class EncoderWindow:Window{
	readonly EncoderRuntime runtime;readonly EncoderSettings settings;
	readonly ListView streams=new(){Margin=new Thickness(0,8,0,8)};
	readonly TextBlock input=new(),recorder=new(),metadata=new(),accepted=new(){FontWeight=FontWeights.SemiBold};
	readonly Button start,stop,restart,startAll,stopAll;
	readonly ObservableCollection<string> log=new();
	readonly ListBox logList=new(){Height=150};
	readonly DispatcherTimer timer;
	public EncoderWindow(EncoderRuntime runtime,EncoderSettings settings){
		this.runtime=runtime;this.settings=settings;
		Title="CyvoRio";Width=1040;Height=660;MinWidth=760;MinHeight=480;
		var columns=new GridView();
		foreach(var (header,field) in new[]{("Naziv","Name"),("Server","Server"),("Adresa","Endpoint"),("Codec","Codec"),("Status","Status"),("Poslato","Sent"),("Slušaoci","Listeners"),("Metapodaci","Metadata")})
			columns.Columns.Add(new GridViewColumn{Header=header,DisplayMemberBinding=new Binding(field)});
		streams.View=columns;
		streams.SelectionChanged+=(_,_)=>UpdateButtons();
		start=CommandButton("Pokreni",()=>runtime.StartAsync(SelectedId));
		stop=CommandButton("Zaustavi",()=>runtime.StopAsync(SelectedId));
		restart=CommandButton("Restartuj",()=>runtime.RestartAsync(SelectedId));
		startAll=CommandButton("Pokreni sve",runtime.StartAllAsync);
		stopAll=CommandButton("Zaustavi sve",runtime.StopAllAsync);
		var buttons=new StackPanel{Orientation=Orientation.Horizontal,Children={start,stop,restart,startAll,stopAll}};
		var info=new StackPanel{Children={accepted,input,recorder,metadata,buttons}};
		logList.ItemsSource=log;
		var root=new DockPanel{Margin=new Thickness(12)};
		DockPanel.SetDock(info,Dock.Top);DockPanel.SetDock(logList,Dock.Bottom);
		root.Children.Add(info);root.Children.Add(logList);root.Children.Add(streams);
		Content=root;
		EncoderLog.Written+=OnLog;
		timer=new DispatcherTimer(TimeSpan.FromSeconds(1),DispatcherPriority.Background,(_,_)=>{if(IsVisible)Refresh();},Dispatcher);
		IsVisibleChanged+=(_,_)=>{if(IsVisible)Refresh();};
		Closed+=(_,_)=>{timer.Stop();EncoderLog.Written-=OnLog;};
		Refresh();
	}
	string SelectedId=>(streams.SelectedItem as StreamRow)?.Id??string.Empty;
	Button CommandButton(string text,Func<Task> action){var b=new Button{Content=text,Margin=new Thickness(0,8,8,0),Padding=new Thickness(12,4,12,4)};b.Click+=(_,_)=>RunCommand(action);return b;}
	/// <summary>Runs a runtime command; a failure goes to the encoder log, which this window lists.</summary>
	internal async void RunCommand(Func<Task> action){try{await action();}catch(Exception ex){EncoderLog.Write(Log.SafeException(ex));}Refresh();}
	void OnLog(string message)=>Dispatcher.InvokeAsync(()=>{log.Add($"{DateTime.Now:HH:mm:ss}  {message}");if(log.Count>500)log.RemoveAt(0);logList.ScrollIntoView(log[^1]);});
	internal void Accept(StreamProfile profile){
		var copy=profile.Clone();int at=settings.Streams.FindIndex(p=>string.Equals(p.Id,profile.Id,StringComparison.OrdinalIgnoreCase));
		if(at<0)settings.Streams.Add(copy);else settings.Streams[at]=copy;
		settings.Save();
		accepted.Text=Lang.F("Profil iz Studija: {0} · {1} · {2} · {3} {4} kbps",profile.Name,ServerTypes.DisplayName(profile.ServerType),profile.Endpoint,CodecIds.DisplayName(profile.Codec),profile.BitrateKbps);
		Refresh();
		streams.SelectedItem=((IEnumerable<StreamRow>)streams.ItemsSource).FirstOrDefault(r=>string.Equals(r.Id,profile.Id,StringComparison.OrdinalIgnoreCase));
	}
	void Refresh(){
		var manager=runtime.Manager;var selected=(streams.SelectedItem as StreamRow)?.Id;
		var rows=manager.Snapshot().Select(s=>new StreamRow(s.Id,s.Name,s.ServerTypeDisplay,
			settings.Streams.FirstOrDefault(p=>string.Equals(p.Id,s.Id,StringComparison.OrdinalIgnoreCase))?.Endpoint??s.Host,
			$"{s.CodecDisplay} {s.BitrateKbps} kbps",s.StatusText.Length>0?s.StatusText:s.Status,Size(s.BytesSent),
			s.Listeners?.ToString()??s.ListenerStatus,s.MetadataStatus)).ToList();
		streams.ItemsSource=rows;streams.SelectedItem=rows.FirstOrDefault(r=>r.Id==selected);
		var failover=manager.Inputs.Failover;
		input.Text=Lang.F("Ulaz: {0} ({1}) · MAIN {2} · AUTODJ {3} · prebacivanja na AutoDJ: {4}, gubitaka MAIN: {5}, povrataka na MAIN: {6}",
			failover.CurrentInput,failover.State,Signal(manager.Inputs.Main),Signal(manager.Inputs.AutoDj),failover.FailoverCount,failover.MainLossCount,failover.MainReturnCount);
		var rec=manager.Recorder;
		recorder.Text=rec.IsRecording?Lang.F("Snimanje: {0} · {1} · {2} · odbačeno blokova: {3}",rec.FilePath,rec.Elapsed.ToString(@"hh\:mm\:ss"),Size(rec.Bytes),rec.DroppedBlocks)
			:rec.Error.Length>0?Lang.F("Snimanje zaustavljeno: {0}",rec.Error):Lang.T("Snimanje nije aktivno");
		metadata.Text=Lang.F("Naslov: {0} · {1}",runtime.Metadata,runtime.MetadataStatus);
		UpdateButtons();
	}
	void UpdateButtons(){
		var manager=runtime.Manager;var id=(streams.SelectedItem as StreamRow)?.Id;
		start.IsEnabled=id!=null&&!manager.IsActive(id);stop.IsEnabled=id!=null&&manager.IsActive(id);restart.IsEnabled=id!=null;
		startAll.IsEnabled=manager.StreamIds.Any(s=>!manager.IsActive(s));stopAll.IsEnabled=manager.StreamIds.Any(manager.IsActive);
	}
	static string Signal(InputHealthSnapshot i)=>!i.Connected?Lang.T("nije povezan"):i.SignalPresent?Lang.T("signal"):Lang.T("tišina");
	static string Size(long bytes)=>bytes>=1<<20?$"{bytes/1048576.0:0.0} MB":$"{bytes/1024.0:0.0} KB";
}
