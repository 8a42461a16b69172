/*
 * Sets up UI translation and keeps it current. Init points the language manager at a Languages
 * folder found near the executable, routes dialog button text through the same translator and
 * loads the language unconditionally. It then hooks window Loaded and context-menu Opened so each
 * one is translated as it appears. WatchForChanges polls every two seconds, and Reload reports
 * true only when the chosen language actually changed. That report is what makes the tick
 * retranslate all open windows.
 */
using Color=System.Windows.Media.Color;
using ColorConverter=System.Windows.Media.ColorConverter;
using Brush=System.Windows.Media.Brush;
using SolidColorBrush=System.Windows.Media.SolidColorBrush;
using System.Windows.Media.Animation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using WinForms=System.Windows.Forms;
using System.Windows.Media;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Threading.Channels;
using System.Windows.Threading;
using System;
using BrariTecRadioStudio;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using NAudio.Lame;
using NAudio.Wave;
using BrariTecStudio.Ui;
namespace CyvoRio;
/// <summary>
/// Encoder UI language support: translations live in Languages/*.json, the active
/// language is read from the shared settings.json (BrariTecRadioStudio.AppPaths), and
/// windows and context menus are translated when they load or open.
/// </summary>
static class Lang{
	static readonly string SettingsFile=Path.Combine(BrariTecRadioStudio.AppPaths.DataDirectory,"settings.json");
	/// <summary>
	/// Last write time of settings.json, or DateTime.MinValue when the file is missing. It lets a
	/// tick skip parsing when nothing changed.
	/// </summary>
	static DateTime _settingsStamp;
	static string _language;
	/// <summary>Translate a key.</summary>
	public static string T(string key)=>BrariTecRadioStudio.LanguageManager.T(key);
	public static string F(string key,params object[] args)=>BrariTecRadioStudio.LanguageManager.F(key,args);

	public static void Init(){
		string path=FindLanguagesDirectory();
		if(path!=null)BrariTecRadioStudio.LanguageManager.LanguagesDirectory=path;
		// Localize the dialog framework's own button captions (OK/Cancel/Yes/No) too.
		BrariTecStudio.Ui.OasDialog.Translate=BrariTecRadioStudio.LanguageManager.TranslateMessage;
		// A forced load always happens and returns false.
		Reload(true);
		// Every window/dialog/context menu built anywhere opens in the configured language.
		EventManager.RegisterClassHandler(typeof(Window),FrameworkElement.LoadedEvent,new RoutedEventHandler((s,_)=>{try{BrariTecRadioStudio.LanguageManager.ApplyTo(s as DependencyObject);}catch{}}));
		EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ContextMenu),System.Windows.Controls.ContextMenu.OpenedEvent,new RoutedEventHandler((s,_)=>{try{BrariTecRadioStudio.LanguageManager.ApplyTo(s as DependencyObject);}catch{}}));
	}
	/// <summary>Re-read the language on settings changes and retranslate live windows.</summary>
	public static void WatchForChanges(System.Windows.Threading.Dispatcher dispatcher){
		// Background priority on the given dispatcher. Ticks run on that thread, which is what
		// lets them walk Application.Current.Windows.
		var timer=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background,dispatcher){Interval=TimeSpan.FromSeconds(2)};
		timer.Tick+=(_,_)=>{
			if(!Reload(false))return;
			foreach(Window w in Application.Current.Windows)try{BrariTecRadioStudio.LanguageManager.ApplyTo(w);}catch{}
		};
		timer.Start();
	}
	/// <summary>
	/// The stamp is stored before the file is read. If parsing throws, that file version is not
	/// retried until it changes again. A touched file that still names the same language
	/// (case-insensitive) returns false, so windows are not retranslated.
	/// </summary>
	static bool Reload(bool force){
		try{
			var stamp=File.Exists(SettingsFile)?File.GetLastWriteTimeUtc(SettingsFile):DateTime.MinValue;
			if(!force&&stamp==_settingsStamp)return false;
			_settingsStamp=stamp;
			string language=ReadLanguage();
			if(!force&&string.Equals(language,_language,StringComparison.OrdinalIgnoreCase))return false;
			_language=language;
			BrariTecRadioStudio.LanguageManager.LoadByLanguage(language);
			return !force;
		}catch{return false;}
	}
	/// <summary>OAS_UI_LANGUAGE always overrides settings.json.</summary>
	static string ReadLanguage(){
		// When this variable is set, edits to settings.json can update the stamp but never change
		// the language.
		string oas=Environment.GetEnvironmentVariable("OAS_UI_LANGUAGE");
		if(!string.IsNullOrWhiteSpace(oas))return oas;
		if(!File.Exists(SettingsFile))return null;
		// Shares ReadWrite and Delete so another process can keep writing or replace the file
		// during the read.
		using var stream=new FileStream(SettingsFile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
		using var doc=JsonDocument.Parse(stream);
		return doc.RootElement.TryGetProperty("Language",out var l)&&l.ValueKind==JsonValueKind.String?l.GetString():null;
	}
	static string FindLanguagesDirectory(){
		// Walk up from the encoder dir.
		var dir=new DirectoryInfo(AppContext.BaseDirectory);
		// Checks the base directory and up to seven parents. The first one whose Languages folder
		// holds en.json wins. Null leaves the manager's directory unchanged.
		for(int i=0;i<8&&dir!=null;i++,dir=dir.Parent){string path=Path.Combine(dir.FullName,"Languages");if(File.Exists(Path.Combine(path,"en.json")))return path;}
		return null;
	}
}
