/*
 * Maps the "features", "changelog", "whatsNext" and "gallery" sections of a game overview into
 * client presentation records. Each item's JSON properties go through length-capped text readers.
 * A section the overview lacks maps to an empty array. Validate runs every mapper once, so the
 * same readers act as the overview's schema check.
 */
namespace Dalrivel.Client;
public static class GameOverviewPresentation {
  static string Text(System.Text.Json.JsonElement item,string name,int maximum,bool optional=false){
    // With optional set, an absent property yields an empty string. Otherwise the property must
    // exist, since GetProperty throws when it is missing. Its value must be a JSON string of at
    // most maximum UTF-16 characters. A JSON null also fails.
    if(optional&&!item.TryGetProperty(name,out _))return "";var value=item.GetProperty(name).GetString();if(value is null||value.Length>maximum)throw new System.IO.InvalidDataException("Invalid game section text");return value;}
  public static FeatureEntry[] Features(Dalrivel.Contracts.GameEntryOverview overview)=>[.. Items(overview,"features").Select(item=>new FeatureEntry(Text(item,"icon",32),Text(item,"title",100),Text(item,"description",400)))];
  /// <summary>
  /// The id filter runs before mapping, so with a selectedId only matching items have their other
  /// fields read. Optional fields come back null when absent.
  /// </summary>
  public static GameChange[] Changes(Dalrivel.Contracts.GameEntryOverview overview,string? selectedId=null)=>[.. Items(overview,"changelog").Where(item=>selectedId is null||Text(item,"id",96)==selectedId).Select(item=>new GameChange(Text(item,"id",96),Text(item,"title",200),Text(item,"markdown",16000),Optional(item,"releaseId",96),Optional(item,"version",80),Optional(item,"date",10)))];
  /// <summary>
  /// A missing or empty icon falls back to "fixes".
  /// </summary>
  public static PlannedGameChange[] WhatsNext(Dalrivel.Contracts.GameEntryOverview overview)=>[.. Items(overview,"whatsNext").Select(item=>{var id=Text(item,"id",96);var icon=Optional(item,"icon",32);return new PlannedGameChange(id,icon is { Length:>0}?icon:"fixes",Text(item,"title",200),Text(item,"description",2000),Optional(item,"status",16));})];
  /// <summary>
  /// Unlike Text with optional set, absence gives null rather than an empty string, while a present
  /// value gets the same checks.
  /// </summary>
  static string? Optional(System.Text.Json.JsonElement item,string field,int max)=>item.TryGetProperty(field,out _)?Text(item,field,max):null;
  static System.Text.Json.JsonElement[] Items(Dalrivel.Contracts.GameEntryOverview overview,string kind)=>overview.Sections.TryGetValue(kind,out var section)?section.Items:[];
  /// <summary>
  /// A null overview (the service has none) passes. Otherwise it must be the requested game's in the
  /// requested locale with only known section kinds, and every item must map, so one malformed item
  /// rejects the whole overview.
  /// </summary>
  public static void Validate(Dalrivel.Contracts.GameEntryOverview? overview,string id,string locale){
    if(overview is null)return;
    Dalrivel.Contracts.ReleaseDocuments.Require(overview.Game.GameId==id&&overview.Game.Locale.RequestedLocale==locale&&overview.Sections.All(s=>Dalrivel.Contracts.GameSectionKinds.Contains(s.Key)&&s.Value.Kind==s.Key),"Invalid game overview");
    // The results are discarded; the calls run only for their exceptions. Changes is called
    // without a selectedId, so every changelog item is checked.
    _=Features(overview);_=Changes(overview);_=WhatsNext(overview);_=Gallery(overview);}
  public static PresentationBlock[] Gallery(Dalrivel.Contracts.GameEntryOverview overview)=>DesktopContent.Present(new(1,overview.EntryRevision,overview.Game.Locale,Items(overview,"gallery")));
}
