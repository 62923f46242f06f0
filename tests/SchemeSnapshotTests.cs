/*
 * These tests build small input-action documents as JSON text and pass a current document and a
 * snapshot to SchemeSnapshot.Merge. They then check the returned text and the list of added scheme
 * names. A valid custom scheme is appended with copies of its bindings. A scheme that breaks a
 * rule, or one whose bindings sit in a map the current document lacks, leaves the text unchanged.
 * Malformed composite runs throw FormatException.
 */
using System.Text.Json.Nodes;
using StageTourInputMapper;

/// <summary>
/// SchemeSnapshot's rules, on documents with a Menu map (Green, Red, Up, Down) and a Gameplay map
/// (Strum); the current document has the stock Keyboard.Default scheme.
/// </summary>
public class SchemeSnapshotTests
{
    /// <summary>
    /// Every binding gets the id "old" so the tests can tell copies from originals. The flags text
    /// is spliced into the object as it is, so callers pass fragments that begin with a comma.
    /// </summary>
    private static string Binding(string action, string groups, string flags = "") =>
        $$"""{"id":"old","path":"<Pad>/{{action}}","groups":"{{groups}}","action":"{{action}}"{{flags}}}""";

    /// <summary>
    /// With no actions the result is an empty string, which gives an empty bindings array.
    /// </summary>
    private static string MenuBindings(string groups, params string[] actions) =>
        string.Join(",", actions.Select(action => Binding(action, groups)));

    /// <summary>
    /// The gameplayAction parameter lets a current document name its only Gameplay action something
    /// other than Strum.
    /// </summary>
    private static string Document(string schemes, string menu, string gameplay = "", string gameplayAction = "Strum") =>
        $$"""{"maps":[{"name":"Menu","actions":[{"name":"Green"},{"name":"Red"},{"name":"Up"},{"name":"Down"}],"bindings":[{{menu}}]},""" +
        $$"""{"name":"Gameplay","actions":[{"name":"{{gameplayAction}}"}],"bindings":[{{gameplay}}]}],"controlSchemes":[{{schemes}}]}""";

    /// <summary>
    /// The device is written as given, so an unbracketed name tests how Merge brackets it.
    /// </summary>
    private static string Scheme(string name, string group, string device = "<Keyboard>") =>
        $$"""{"name":"{{name}}","bindingGroup":"{{group}}","devices":[{"devicePath":"{{device}}"}]}""";

    private static readonly string Current = Document(Scheme("Keyboard.Default", "Keyboard.Default"), MenuBindings("Keyboard.Default", "Green"));

    [Fact]
    public void CompleteCustomSchemeIsAppendedWithNewIdsItsGroupAndABracketedDevice()
    {
        // The Menu bindings carry two groups, "Pad2;Keyboard.Default", but only Pad2 is new.
        var snapshot = Document(Scheme("Keyboard.Default", "Keyboard.Default") + "," + Scheme("Pad2", "Pad2", "XInputControllerWindows"),
            MenuBindings("Pad2;Keyboard.Default", "Green", "Red", "Up", "Down"), Binding("Strum", "Pad2"));

        var merged = JsonNode.Parse(SchemeSnapshot.Merge(Current, snapshot, out var added))!;

        Assert.Equal(new[] { "Pad2" }, added);
        Assert.Equal(new[] { "Pad2" }, SchemeSnapshot.CustomNames(merged.ToJsonString()));
        // The index is 1 because Pad2 follows the stock Keyboard.Default scheme.
        Assert.Equal("<XInputControllerWindows>", (string)merged["controlSchemes"]![1]!["devices"]![0]!["devicePath"]!);
        var copies = merged["maps"]!.AsArray().SelectMany(map => map!["bindings"]!.AsArray()).Where(b => (string)b!["groups"]! == "Pad2").ToList();
        // The count is 5: four Menu copies plus one Strum. The multi-group Menu bindings are
        // counted here, so each copy's groups value must be exactly "Pad2".
        Assert.Equal(5, copies.Count);
        Assert.All(copies, copy => Assert.NotEqual("old", (string)copy!["id"]!));
    }

    [Theory]
    [InlineData("stock name", "Gamepad.Controller.Default", "Pad2", "Green,Red,Up,Down", "Strum")]
    [InlineData("name clash", "MINE", "Pad2", "Green,Red,Up,Down", "Strum")]
    [InlineData("group clash", "Pad2", "mine.group", "Green,Red,Up,Down", "Strum")]
    [InlineData("missing Menu action", "Pad2", "Pad2", "Green,Up,Down", "Strum")]
    [InlineData("action the current document lacks", "Pad2", "Pad2", "Green,Red,Up,Down", "Fire")]
    public void SchemeThatBreaksARuleLeavesTheTextUnchanged(string rule, string name, string group, string menuActions, string currentGameplayAction)
    {
        // Current has no bindings and a custom scheme, Mine with group Mine.Group. The upper-case
        // "MINE" and lower-case "mine.group" rows expect case-insensitive clashes.
        var current = Document(Scheme("Keyboard.Default", "Keyboard.Default") + "," + Scheme("Mine", "Mine.Group"), "", "", currentGameplayAction);
        var snapshot = Document(Scheme(name, group), MenuBindings(group, menuActions.Split(',')), Binding("Strum", group));

        // Equality of text means nothing at all is rewritten on rejection.
        Assert.Equal(current, SchemeSnapshot.Merge(current, snapshot, out var added));
        Assert.True(added.Count == 0, rule);
    }

    [Fact]
    public void MapTheCurrentDocumentLacksLeavesTheTextUnchanged()
    {
        // Renaming the snapshot's Gameplay map to Extra puts its Strum binding in a map Current
        // lacks.
        var snapshot = Document(Scheme("Pad2", "Pad2"), MenuBindings("Pad2", "Green", "Red", "Up", "Down"), Binding("Strum", "Pad2")).Replace("\"Gameplay\"", "\"Extra\"");

        Assert.Equal(Current, SchemeSnapshot.Merge(Current, snapshot, out var added));
        Assert.Empty(added);
    }

    [Fact]
    public void CompositeRunIsKeptWholeAndMixedGroupsOrOrphanPartsThrow()
    {
        const string header = ""","isComposite":true""";
        const string part = ""","isPartOfComposite":true""";
        // The run has a header, then a part with an empty group, then a part in Pad2.
        var composite = Binding("Strum", "Pad2", header) + "," + Binding("Strum", "", part) + "," + Binding("Strum", "Pad2", part);
        var snapshot = Document(Scheme("Pad2", "Pad2"), MenuBindings("Pad2", "Green", "Red", "Up", "Down"), composite);

        var merged = JsonNode.Parse(SchemeSnapshot.Merge(Current, snapshot, out _))!;
        var gameplay = merged["maps"]![1]!["bindings"]!.AsArray();
        // The empty-group part keeps its place and its empty groups value.
        Assert.Equal(new[] { "Pad2", "", "Pad2" }, gameplay.Select(b => (string)b!["groups"]!));

        // A part carrying another scheme's group inside a Pad2 run must throw.
        var mixed = snapshot.Replace(composite, Binding("Strum", "Pad2", header) + "," + Binding("Strum", "Keyboard.Default", part));
        Assert.Throws<FormatException>(() => SchemeSnapshot.Merge(Current, mixed, out _));
        // A part with no header before it is an orphan and must throw.
        var orphan = snapshot.Replace(composite, Binding("Strum", "Pad2", part));
        Assert.Throws<FormatException>(() => SchemeSnapshot.Merge(Current, orphan, out _));
    }
}
