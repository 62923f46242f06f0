/*
 * Merges custom control schemes from a snapshot of input-action JSON into the current JSON and
 * returns the result as text. Each snapshot scheme that is not stock and clashes with no current
 * scheme is checked: its Menu map must bind Green, Red, Up and Down, and every binding in its
 * group must have a map and an action of the same name in the current document. Bindings are
 * gathered through MatchingBindings, which keeps composite runs whole. Only a scheme that passes
 * every check is appended, together with re-identified copies of its bindings. The input text is
 * returned unchanged when no scheme is added.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace StageTourInputMapper;
internal static class SchemeSnapshot
{
    /// <summary>
    /// Names are compared case-insensitively, and both CustomNames and Merge skip them.
    /// </summary>
    static readonly HashSet<string> Stock = new(StringComparer.OrdinalIgnoreCase){
        "FiveFretGuitar.Default","FourLaneDrums.Default","Gamepad.Controller.Default",
        "Gamepad.RoGuitar","Gamepad.Controller.Shoulders","Gamepad.OtherGuitar",
        "Keyboard.Default","Keyboard.KeyJam","MidiDevice.Drumkit.Default",
        "MidiDevice.Drumkit.SwappedCymbals","MidiDevice.Keyboard"};
    /// <summary>
    /// Yields "" when the node or key is missing; a value that is not a string makes GetValue
    /// throw.
    /// </summary>
    static string Str(JsonNode node,string key) => node?[key]?.GetValue<string>()??"";
    static JsonArray Arr(JsonNode node,string key) => node?[key] as JsonArray ?? throw new FormatException("Missing JSON array: "+key);
    /// <summary>
    /// Round-trips through text so the copy has no parent and can be attached to another array.
    /// </summary>
    static JsonNode Clone(JsonNode node) => JsonNode.Parse(node.ToJsonString())!;
    /// <summary>
    /// For example, " Keyboard;;Gamepad " splits into ["Keyboard","Gamepad"].
    /// </summary>
    static string[] Groups(JsonNode binding) => Str(binding,"groups").Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
    public static List<string> CustomNames(string json) => Arr(JsonNode.Parse(json)!,"controlSchemes").Select(x=>Str(x,"name")).Where(n=>n.Length>0&&!Stock.Contains(n)).ToList();
    static bool Flag(JsonNode binding,string key) => binding?[key]?.GetValue<bool>() ?? false;
    /// <summary>
    /// Walks the flat binding list, where a composite header is followed by its parts, and keeps or
    /// drops each such run as one unit.
    /// </summary>
    static List<JsonNode> MatchingBindings(JsonArray bindings,string group)
    {
        var matches=new List<JsonNode>();
        for(int i=0;i<bindings.Count;i++){
            var binding=bindings[i];
            if(Flag(binding,"isComposite")){
                // Stops at the first binding that is not a part, so i=end-1 lets the loop's i++
                // land on the next header or plain binding.
                int end=i+1;while(end<bindings.Count&&Flag(bindings[end],"isPartOfComposite"))end++;
                var whole=new List<JsonNode>();for(int j=i;j<end;j++)whole.Add(bindings[j]);
                if(whole.Any(b=>Groups(b).Contains(group,StringComparer.OrdinalIgnoreCase))){
                    // Parts with empty groups are tolerated, but a part tagged with another group
                    // throws.
                    if(whole.Any(b=>Groups(b).Length>0&&!Groups(b).Contains(group,StringComparer.OrdinalIgnoreCase)))
                        throw new FormatException("Mixed-group composite for "+group);
                    matches.AddRange(whole);
                }
                i=end-1;
            } else if(Groups(binding).Contains(group,StringComparer.OrdinalIgnoreCase)){
                // A matching part reached here lies outside any composite run.
                if(Flag(binding,"isPartOfComposite"))throw new FormatException("Orphan composite part");
                matches.Add(binding);
            }
        }
        return matches;
    }
    public static string Merge(string current,string snapshot,out List<string>added)
    {
        var target=JsonNode.Parse(current)!;
        var source=JsonNode.Parse(snapshot)!;
        var schemes=Arr(target,"controlSchemes");
        var sourceSchemes=Arr(source,"controlSchemes");
        var targetMaps=Arr(target,"maps");
        var sourceMaps=Arr(source,"maps");
        added=new List<string>();
        foreach(var scheme in sourceSchemes){
            var name=Str(scheme,"name");var group=Str(scheme,"bindingGroup");
            if(name.Length==0||group.Length==0||Stock.Contains(name))continue;
            // A clash on either the name or the binding group skips the scheme, ignoring case.
            if(schemes.Any(x=>string.Equals(Str(x,"name"),name,StringComparison.OrdinalIgnoreCase)||string.Equals(Str(x,"bindingGroup"),group,StringComparison.OrdinalIgnoreCase)))continue;
            var sourceMenu=sourceMaps.FirstOrDefault(m=>Str(m,"name")=="Menu");if(sourceMenu==null)continue;
            var menuBindings=MatchingBindings(Arr(sourceMenu,"bindings"),group);
            // Collects any of the four actions with no bound path in this group; a non-empty
            // result means one is missing.
            if(string.Join(",",new[]{"Green","Red","Up","Down"}.Where(action=>!menuBindings.Any(b=>Str(b,"action")==action&&Str(b,"path").Length>0)))!="")continue;
            // Copies are staged first, so a scheme that fails on a later map leaves the target
            // untouched.
            var pairs=new List<(JsonArray target,JsonNode binding)>();bool complete=true;
            foreach(var sourceMap in sourceMaps){
                var matches=MatchingBindings(Arr(sourceMap,"bindings"),group);if(matches.Count==0)continue;
                var targetMap=targetMaps.FirstOrDefault(m=>Str(m,"name")==Str(sourceMap,"name"));if(targetMap==null){complete=false;break;}
                var targetActions=new HashSet<string>(Arr(targetMap,"actions").Select(a=>Str(a,"name")),StringComparer.OrdinalIgnoreCase);
                foreach(var binding in matches){
                    if(!targetActions.Contains(Str(binding,"action"))){complete=false;break;}
                    // A new id keeps the copy from colliding with ids already in the target.
                    var copy=Clone(binding);copy["id"]=Guid.NewGuid().ToString();
                    // Retags grouped bindings with the scheme's group alone, while ungrouped
                    // composite parts stay ungrouped.
                    if(Groups(binding).Length>0)copy["groups"]=group;
                    pairs.Add((Arr(targetMap,"bindings"),copy));
                }
                if(!complete)break;
            }
            if(!complete||pairs.Count==0)continue;
            var schemeCopy=Clone(scheme);
            // Only an exact bare value gets angle brackets.
            foreach(var device in Arr(schemeCopy,"devices"))if(Str(device,"devicePath").Equals("XInputControllerWindows",StringComparison.Ordinal))device["devicePath"]="<XInputControllerWindows>";
            schemes.Add(schemeCopy);foreach(var item in pairs)item.target.Add(item.binding);added.Add(name);
        }
        // Avoids re-serializing when nothing changed.
        return added.Count==0?current:target.ToJsonString();
    }
}
