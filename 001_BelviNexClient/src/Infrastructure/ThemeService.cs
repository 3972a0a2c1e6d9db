/*
 * Switches the WPF application's look by replacing merged resource dictionaries. Slot 0 holds the
 * theme, and two optional overlays, one for layout and one that reduces effects, are tracked by
 * reference so they can be removed. Theme, effects and layout preferences are kept per operator in
 * ClientSettings.User, with user-level values as the fallback. Save persists them and reapplies
 * only on change, and Apply raises Changed.
 */
using System.Windows;
using BelviNex.Client.ViewModels;
namespace BelviNex.Client.Infrastructure;

public sealed class ThemeService
{
 public const string Scuro="scuro",Chiaro="chiaro",Futuristico="futuristico",Minimale="minimale";
 public const string Classico="classico",Moderno="moderno";
 public static readonly IReadOnlyList<Choice> Themes=new[]{new Choice(Chiaro,"Chiaro"),new Choice(Scuro,"Scuro"),new Choice(Futuristico,"Futuristico"),new Choice(Minimale,"Minimale")};
 public static readonly IReadOnlyList<Choice> Layouts=new[]{new Choice(Moderno,"Moderno"),new Choice(Classico,"Classico")};
 public string Current {get;private set;}="scuro";
 public bool ReduceEffects {get;private set;}
 public string Layout {get;private set;}="classico";
 ClientSettings _settings;
 ResourceDictionary? _effectsOverlay;
 ResourceDictionary? _layoutOverlay;
 public ThemeService(ClientSettings settings){_settings=settings;Current=Scuro;Layout=Classico;}
 public event EventHandler? Changed;
 /// <summary>
 /// "classic" maps to the Scuro theme, not the Classico layout. Null or unknown names also give
 /// Scuro.
 /// </summary>
 public static string Normalize(string? name)=>name switch{"classic"=>Scuro,"light"=>Chiaro,"future"=>Futuristico,_=>IsKnown(name)?name!:Scuro};
 public static bool IsKnown(string? name)=>name is Scuro or Chiaro or Futuristico or Minimale;
 public static bool IsKnownLayout(string? name)=>name is Classico or Moderno;
 public void Apply(string? theme,bool reduceEffects,string? layout=null)
 {
  // A known layout is used as given, null keeps the current layout, and any other string falls
  // back to Moderno.
  var name=Normalize(theme);var l=IsKnownLayout(layout)?layout!:layout==null?Layout:Moderno;
  var app=Application.Current;
  if(app!=null)
  {
   var list=app.Resources.MergedDictionaries;
   var next=new ResourceDictionary{Source=new Uri("/BelviNex;component/Themes/Theme."+Capitalize(name)+".xaml",UriKind.Relative)};
   // The theme dictionary is assumed to sit at index 0, which is replaced rather than appended to.
   if(list.Count==0)list.Add(next);else list[0]=next;
   // The overlays are removed and re-added after the theme, so as later merged dictionaries their
   // keys override the theme's.
   if(_layoutOverlay!=null)list.Remove(_layoutOverlay);
   _layoutOverlay=null;
   if(l==Moderno)
   {
    _layoutOverlay=new ResourceDictionary{Source=new Uri("/BelviNex;component/Themes/Layout.Moderno.xaml",UriKind.Relative)};
    list.Add(_layoutOverlay);
   }
   if(_effectsOverlay!=null)list.Remove(_effectsOverlay);
   _effectsOverlay=null;
   if(reduceEffects)
   {
    // Setting the glow resources to null switches off those effects.
    _effectsOverlay=new ResourceDictionary{["Elravia.Theme.AccentGlow"]=null!,["Elravia.Theme.CardGlow"]=null!};
    list.Add(_effectsOverlay);
   }
  }
  // State updates and Changed fire even without an Application.
  Current=name;ReduceEffects=reduceEffects;Layout=l;Changed?.Invoke(this,EventArgs.Empty);
 }
 public OperatorPreferences PreferencesFor(string username)
 {
  var u=_settings.User;
  // A stored unknown layout becomes Moderno here.
  if(!string.IsNullOrEmpty(username)&&u.Operators.TryGetValue(username,out var o))return new OperatorPreferences{Theme=Normalize(o.Theme),ReduceEffects=o.ReduceEffects,SimplifiedMode=o.SimplifiedMode,Layout=IsKnownLayout(o.Layout)?o.Layout:Moderno};
  return new OperatorPreferences{Theme=Normalize(u.Theme),ReduceEffects=u.ReduceEffects,SimplifiedMode=u.SimplifiedMode,Layout=IsKnownLayout(u.Layout)?u.Layout:Moderno};
 }
 public void ApplyFor(string username){var p=PreferencesFor(username);Apply(p.Theme,p.ReduceEffects,p.Layout);}
 public void Save(string username,string theme,bool reduceEffects,bool simplified,string? layout=null)
 {
  var u=_settings.User;
  // An unknown theme becomes Scuro, and a missing or unknown layout keeps the current one.
  var value=new OperatorPreferences{Theme=IsKnown(theme)?theme:Scuro,ReduceEffects=reduceEffects,SimplifiedMode=simplified,Layout=IsKnownLayout(layout)?layout!:Layout};
  // An empty username updates only the user-level defaults below.
  if(!string.IsNullOrEmpty(username))u.Operators[username]=value;
  u.Theme=value.Theme;u.ReduceEffects=value.ReduceEffects;u.SimplifiedMode=value.SimplifiedMode;u.Layout=value.Layout;
  _settings.SaveUser();
  // A change to SimplifiedMode alone does not reapply.
  if(Current!=value.Theme||ReduceEffects!=value.ReduceEffects||Layout!=value.Layout)Apply(value.Theme,value.ReduceEffects,value.Layout);
 }
 /// <summary>
 /// "scuro" becomes "Scuro", matching the theme file name.
 /// </summary>
 static string Capitalize(string name) => char.ToUpperInvariant(name[0])+name[1..];
}
