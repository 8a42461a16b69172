/*
 * Writes log lines and runs the encoder's stream session wrapper. EncoderLog sends each message to
 * three places: standard output with a STREAM| prefix, a daily file, and any Written subscribers.
 * EncoderRuntime owns one StreamManager and one shutdown token that every start call shares. From
 * construction on, it runs a loop that re-sends the current title once a second. DisposeAsync
 * stops that loop before it disposes the manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using NAudio.Lame;
using NAudio.Wave;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Linq;
namespace CyvoRio;
public static class EncoderLog
{
	static readonly object Gate=new object();
	/// <summary>
	/// Uses OAS_ENCODER_CONFIG_DIR when it is set, otherwise a folder under roaming application
	/// data, and always a Logs subfolder below it.
	/// </summary>
	static readonly string Folder=Path.Combine(Environment.GetEnvironmentVariable("OAS_ENCODER_CONFIG_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"BrariTecStudio"),"Logs");
	static bool cleaned;
	public static event Action<string> Written;
	/// <summary>
	/// The console, file and subscriber steps each have their own catch, so a failure in one does
	/// not skip the others or reach the caller. The file name takes the current date, so writing
	/// rolls over to a new file each day.
	/// </summary>
	public static void Write(string message){string line=$"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {Log.Header(message)}";
		try{Console.WriteLine("STREAM|"+Log.Header(message));}catch{}
		try{lock(Gate){Directory.CreateDirectory(Folder);File.AppendAllText(Path.Combine(Folder,$"encoder-{DateTime.Now:yyyy-MM-dd}.log"),line+Environment.NewLine);
			// Runs once per process, on the first write that reaches the lock. It deletes encoder
			// logs last written more than 30 days ago.
			if(!cleaned){cleaned=true;foreach(string f in Directory.GetFiles(Folder,"encoder-*.log").Where(f=>File.GetLastWriteTime(f)<DateTime.Now.AddDays(-30)))try{File.Delete(f);}catch{} }}}catch{}
		try{Written?.Invoke(message);}catch{}
	}
}

public sealed class EncoderRuntime:IAsyncDisposable
{
	readonly Task metadataLoop;readonly CancellationTokenSource shutdown=new();
	public StreamManager Manager{get;}
	public InputSettings Settings{get;}
	public string Metadata{get;private set;}="";
	public EncoderRuntime(IEnumerable<StreamProfile> profiles,InputSettings input=null):this(null,profiles,input){}
	public static EncoderRuntime ForManager(StreamManager manager)=>new(manager,Array.Empty<StreamProfile>(),null);
	EncoderRuntime(StreamManager manager,IEnumerable<StreamProfile> profiles,InputSettings input){Settings=input ?? new InputSettings();Manager=manager ?? new StreamManager(profiles,null,Settings);
		// While Metadata is non-empty, the same title is pushed to the manager about every second.
		// Cancellation ends the loop, and any other error is logged and the loop continues.
		metadataLoop=Task.Run(async()=>{while(!shutdown.IsCancellationRequested){try{if(!string.IsNullOrEmpty(Metadata))await Manager.SendMetadataAsync(Metadata,shutdown.Token).ConfigureAwait(false);}catch(OperationCanceledException) when(shutdown.IsCancellationRequested){break;}catch(Exception ex){EncoderLog.Write("metadata petlja: "+Log.SafeException(ex));} try{await Task.Delay(1000,shutdown.Token).ConfigureAwait(false);}catch(OperationCanceledException){break;}}});
	}
	public string MetadataStatus{get{if(string.IsNullOrEmpty(Metadata))return "Čeka naslov iz Studija";var online=Manager.Snapshot().Where(s=>s.State==StreamSessionState.Connected).ToArray();
		return online.Length==0?"Nijedan stream nije ONLINE — naslov čeka povezivanje":string.Join(" · ",online.Select(s=>s.Name+": "+s.MetadataStatus));}}
	/// <summary>
	/// CR and LF become spaces before trimming, and the result is cut to 512 characters, so "A\r\nB
	/// " becomes "A  B".
	/// </summary>
	public void SetMetadata(string song){string clean=song.Replace("\r"," ").Replace("\n"," ").Trim();Metadata=clean.Length<=512?clean:clean[..512];}
	public Task StartAsync(string id)=>Manager.StartAsync(id,shutdown.Token);
	public Task StopAsync(string id)=>Manager.StopAsync(id);
	public Task RestartAsync(string id)=>RestartCoreAsync(id);
	async Task RestartCoreAsync(string id){await Manager.StopAsync(id).ConfigureAwait(false);await Manager.StartAsync(id,shutdown.Token).ConfigureAwait(false);}
	public Task StartAllAsync()=>Manager.StartAllAsync(shutdown.Token);
	public Task StopAllAsync()=>Manager.StopAllAsync();
	/// <summary>
	/// Cancel first and await the loop, so no metadata send runs against a disposed manager. The
	/// token source is disposed last because the loop still reads it.
	/// </summary>
	public async ValueTask DisposeAsync(){shutdown.Cancel();await metadataLoop.ConfigureAwait(false);await Manager.DisposeAsync().ConfigureAwait(false);shutdown.Dispose();}
}
