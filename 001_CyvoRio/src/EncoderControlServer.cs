/*
 * Serves a local control channel over a named pipe. Only one client connects at a time. Each
 * connection carries one JSON line in and one JSON reply line out, and then the pipe is closed and
 * recreated. Commands go to the EncoderRuntime, and window actions go through the window's
 * dispatcher. The config and attachinputs commands also start background readers that connect as
 * clients to other pipes and feed raw PCM into the manager's Main or AutoDj input. Dispose cancels
 * the stop token, which ends both the server loop and the input readers, because the readers use a
 * token linked to it.
 */
using Color=System.Windows.Media.Color;
using ColorConverter=System.Windows.Media.ColorConverter;
using Brush=System.Windows.Media.Brush;
using SolidColorBrush=System.Windows.Media.SolidColorBrush;
using System.Windows.Media.Animation;
using System.Net.Sockets;
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using WinForms=System.Windows.Forms;
using System.Windows.Media;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using System;
using BrariTecRadioStudio;
using NAudio.Lame;
using NAudio.Wave;
namespace CyvoRio;
sealed class EncoderControlServer:IDisposable{
	internal const string PipeName="CyvoRio.Control";
	readonly EncoderRuntime runtime;readonly Window window;readonly CancellationTokenSource stop=new();
	Task loop;
	Task mainInput,autoInput;
	CancellationTokenSource inputStop;
	internal EncoderControlServer(EncoderRuntime runtime,Window window){this.runtime=runtime;this.window=window;}
	/// <summary>
	/// Prints a CONTROL| line to standard output and keeps the loop task.
	/// </summary>
	internal Task RunAsync(){Console.WriteLine("CONTROL|server-created|pipe="+PipeName);return loop=Task.Run(ServerLoopAsync);}
	async Task ServerLoopAsync(){
		while(!stop.IsCancellationRequested)try{
			// A fresh server instance with a one-instance limit is made for each client, after the
			// previous one is disposed.
			var pipe=new NamedPipeServerStream(PipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
			try{
				await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
				using var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,true);
				// Both wrappers leave the pipe open because the finally block disposes it.
				// AutoFlush sends the reply before that disposal.
				using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true};
				// Only the first line is read, so one connection carries exactly one request.
				string line=await reader.ReadLineAsync(stop.Token).ConfigureAwait(false);
				if(!string.IsNullOrWhiteSpace(line))await HandleAsync(line,writer).ConfigureAwait(false);
			}finally{await pipe.DisposeAsync();}
		}catch(OperationCanceledException) when(stop.IsCancellationRequested){break;}
		catch(IOException) when(!stop.IsCancellationRequested){}catch(Exception ex) when(!stop.IsCancellationRequested){EncoderLog.Write("kontrolni kanal: "+Log.SafeException(ex));try{await Task.Delay(100,stop.Token).ConfigureAwait(false);}catch(OperationCanceledException){break;}}
	}
	/// <summary>
	/// Every reply is a single line: {"ok":true}, {"ok":true,"result":…} or {"ok":false,"error":…}.
	/// Command names are matched case-insensitively. A missing required property throws inside the
	/// try and comes back as an error reply.
	/// </summary>
	async Task HandleAsync(string line,StreamWriter reply){
		JsonDocument request;try{request=JsonDocument.Parse(line);}catch(JsonException){await reply.WriteLineAsync("{\"ok\":false,\"error\":\"invalid json\"}").ConfigureAwait(false);return;}
		using(request){var root=request.RootElement;try{
			if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("command",out var commandElement)||commandElement.ValueKind!=JsonValueKind.String)throw new InvalidOperationException("command missing");
			var command=commandElement.GetString()??string.Empty;object result=null;
			switch(command.ToLowerInvariant()){
				case "metadata":runtime.SetMetadata(root.GetProperty("song").GetString()??"");break;
				case "startrecording":runtime.Manager.Recorder.Start(root.GetProperty("folder").GetString()??throw new InvalidOperationException("folder missing"));break;
				case "stoprecording":await runtime.Manager.Recorder.StopAsync();break;
				// Posted without waiting. Setting Topmost on and then off brings the window to the
				// front without keeping it pinned there.
				case "showui":window.Dispatcher.BeginInvoke((Action)(()=>{if(window.WindowState==WindowState.Minimized)window.WindowState=WindowState.Normal;window.Show();window.Activate();window.Topmost=true;window.Topmost=false;Console.WriteLine("CONTROL|showui-handled");}));break;
				case "startstream":await runtime.StartAsync(root.GetProperty("id").GetString()??throw new InvalidOperationException("id missing")).ConfigureAwait(false);break;
				case "stopstream":await runtime.StopAsync(root.GetProperty("id").GetString()??throw new InvalidOperationException("id missing")).ConfigureAwait(false);break;
				case "restartstream":await runtime.RestartAsync(root.GetProperty("id").GetString()??throw new InvalidOperationException("id missing")).ConfigureAwait(false);break;
				case "startall":await runtime.StartAllAsync().ConfigureAwait(false);break;
				case "stopall":await runtime.StopAllAsync().ConfigureAwait(false);break;
				case "capabilities":result=AudioEncoderFactory.Capabilities.Select(x=>new{x.Codec,x.DisplayName,x.TechnicalName,x.Available,x.StereoBitratesKbps,x.MonoBitratesKbps,x.SampleRates,x.Backend,x.UnavailableReason}).ToArray();break;
				case "getstatus":result=new{pid=Environment.ProcessId,metadata=runtime.Metadata,metadataStatus=runtime.MetadataStatus,recording=new{file=runtime.Manager.Recorder.FilePath,bytes=runtime.Manager.Recorder.Bytes,active=runtime.Manager.Recorder.IsRecording,error=runtime.Manager.Recorder.Error},streams=runtime.Manager.Snapshot(),inputState=runtime.Manager.Inputs.Failover.State.ToString(),activeInput=runtime.Manager.Inputs.Failover.CurrentInput.ToString(),main=runtime.Manager.Inputs.Main,autoDj=runtime.Manager.Inputs.AutoDj};break;
				// Writes its own reply before asking the application to shut down, then returns so
				// that no second reply is written.
				case "shutdown":await runtime.StopAllAsync().ConfigureAwait(false);await reply.WriteLineAsync("{\"ok\":true}").ConfigureAwait(false);await window.Dispatcher.InvokeAsync(()=>{EncoderUi.ShutdownRequested=true;Application.Current.Shutdown();});return;
				case "config":await ConfigureAsync(root).ConfigureAwait(false);break;
				case "attachinputs":await AttachInputsAsync(root).ConfigureAwait(false);break;
				default:throw new InvalidOperationException("unknown control command");
			}await reply.WriteLineAsync(result==null?"{\"ok\":true}":JsonSerializer.Serialize(new{ok=true,result})).ConfigureAwait(false);
		}catch(Exception ex){await reply.WriteLineAsync(JsonSerializer.Serialize(new{ok=false,error=Log.SafeException(ex)})).ConfigureAwait(false);}}
	}
	/// <summary>
	/// id, name, host, port and password are required. For example,
	/// {"id":"a","name":"n","host":"h","port":8000,"password":"p"} yields enabled, not public, mp3
	/// at 128 kbps, mount /stream, 44100 Hz, 2 channels, Shoutcast and Main input. inputMode
	/// "AUTODJ" or "AUTO_FAILOVER" (any case) selects those modes, and any other value gives Main.
	/// </summary>
	async Task ConfigureAsync(JsonElement root){
		var source=root.GetProperty("profile");
		var profile=new StreamProfile{
			Id=source.GetProperty("id").GetString()??"stream-1",
			Name=source.GetProperty("name").GetString()??"BrariTec Studio",
			Enabled=!source.TryGetProperty("enabled",out var enabled)||enabled.GetBoolean(),
			Host=source.GetProperty("host").GetString()??string.Empty,
			Port=source.GetProperty("port").GetInt32(),
			Password=source.GetProperty("password").GetString()??string.Empty,
			Username=source.TryGetProperty("username",out var user)?user.GetString()??"source":"source",
			BitrateKbps=source.TryGetProperty("bitrate",out var br)?br.GetInt32():128,
			Codec=source.TryGetProperty("codec",out var cd)?cd.GetString()??"mp3":"mp3",
			Mount=source.TryGetProperty("mount",out var mount)?mount.GetString()??"/stream":"/stream",
			StreamId=source.TryGetProperty("streamId",out var sid)?sid.GetInt32():1,
			ServerType=source.TryGetProperty("serverType",out var server)?ParseServerType(server.GetString()):StreamServerType.Shoutcast,
			InputMode=source.TryGetProperty("inputMode",out var mode) && mode.GetString()?.Equals("AUTODJ",StringComparison.OrdinalIgnoreCase)==true?InputMode.AutoDj:source.TryGetProperty("inputMode",out mode) && mode.GetString()?.Equals("AUTO_FAILOVER",StringComparison.OrdinalIgnoreCase)==true?InputMode.AutoFailover:InputMode.Main,
			SampleRate=source.TryGetProperty("sampleRate",out var sample)?sample.GetInt32():44100,
			Channels=source.TryGetProperty("channels",out var ch)?ch.GetInt32():2,
			StationName=source.TryGetProperty("stationName",out var station)?station.GetString()??"BrariTec Studio":"BrariTec Studio",
			Genre=source.TryGetProperty("genre",out var genre)?genre.GetString()??string.Empty:string.Empty,
			IsPublic=source.TryGetProperty("public",out var pub) && pub.GetBoolean()
		};
		// The order is: store the profile in the manager, show it in the UI, start it if enabled,
		// then reattach the inputs.
		await runtime.Manager.UpdateProfileAsync(profile).ConfigureAwait(false);
		await window.Dispatcher.InvokeAsync(()=>EncoderUi.AcceptProfile(window,profile));
		if(profile.Enabled)await runtime.StartAsync(profile.Id).ConfigureAwait(false);
		await AttachInputsAsync(root).ConfigureAwait(false);
	}
	/// <summary>
	/// The old readers are cancelled and awaited before the new token exists, so two readers never
	/// publish the same input at once. A missing or blank pipe name leaves that input detached. The
	/// new reader tasks are stored, not awaited.
	/// </summary>
	async Task AttachInputsAsync(JsonElement root){
		inputStop?.Cancel();try{await Task.WhenAll(mainInput??Task.CompletedTask,autoInput??Task.CompletedTask).ConfigureAwait(false);}catch(Exception ex){EncoderLog.Write("ulazni kanal: "+Log.SafeException(ex));}inputStop?.Dispose();
		inputStop=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
		var token=inputStop.Token;
		mainInput=root.TryGetProperty("mainPipe",out var m) && !string.IsNullOrWhiteSpace(m.GetString())?ReadInputAsync(m.GetString(),InputMode.Main,token):Task.CompletedTask;
		autoInput=root.TryGetProperty("autoDjPipe",out var a) && !string.IsNullOrWhiteSpace(a.GetString())?ReadInputAsync(a.GetString(),InputMode.AutoDj,token):Task.CompletedTask;
	}
	/// <summary>
	/// Connects with a 2-second timeout, then publishes 16 KB reads until the pipe returns 0.
	/// Timeouts and I/O errors retry after 200 ms. The buffer is reused, so each span is valid only
	/// during its PublishInput call.
	/// </summary>
	async Task ReadInputAsync(string pipeName,InputMode mode,CancellationToken token){while(!token.IsCancellationRequested){try{
		await using var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.In,PipeOptions.Asynchronous);
		await pipe.ConnectAsync(2000,token).ConfigureAwait(false);runtime.Manager.Inputs.MarkConnection(mode,true);
		var pcm=new byte[16384];int n;while(!token.IsCancellationRequested&&(n=await pipe.ReadAsync(pcm,token).ConfigureAwait(false))>0)runtime.Manager.PublishInput(mode,pcm.AsSpan(0,n));runtime.Manager.Inputs.MarkConnection(mode,false);
		}catch(OperationCanceledException) when(token.IsCancellationRequested){break;}catch(TimeoutException){}catch(IOException) when(!token.IsCancellationRequested){}finally{runtime.Manager.Inputs.MarkConnection(mode,false);}
		try{await Task.Delay(200,token).ConfigureAwait(false);}catch(OperationCanceledException){break;}}}
	/// <summary>
	/// Spaces are removed and the value is lower-cased, so "Shoutcast V2" maps to ShoutcastV2. Null
	/// or unrecognized values fall back to Shoutcast.
	/// </summary>
	internal static StreamServerType ParseServerType(string value)=>(value??string.Empty).Replace(" ","").ToLowerInvariant() switch{"icecast"=>StreamServerType.Icecast,"shoutcastv2" or "shoutcast2"=>StreamServerType.ShoutcastV2,_=>StreamServerType.Shoutcast};
	public void Dispose(){stop.Cancel();stop.Dispose();}
}
