/*
 * Lists an effect's editable settings for a web remote by reflecting over a fresh preset, and
 * applies a JSON draft from the browser back onto such a preset. Entries walks the preset, its
 * Parameters object and the text and image overlays. It turns each supported property into a field
 * descriptor (kind, current value, choices and numeric bounds) paired with a setter. Describe
 * returns only the descriptors, while Create looks up each draft member by path, parses and
 * range-checks it, sets it, then validates name, timings and parameters.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// Fields keep the order in which Entries walked the properties.
/// </summary>
public sealed record WebRemoteEffectDefinition(
    string Type,
    string Name,
    IReadOnlyList<WebRemoteEffectField> Fields);

public static class WebRemoteEffectDraft
{
    /// <summary>
    /// Type drives enum parsing and number deserialisation, and Set writes into the object that
    /// owns the property.
    /// </summary>
    private sealed record Entry(WebRemoteEffectField Field, Type Type, Action<object?> Set);

    /// <summary>
    /// Setters close over objects reachable from this preset, so Create must build entries from the
    /// very preset it returns.
    /// </summary>
    private static List<Entry> Entries(EffectPreset preset)
    {
        var fields = new List<Entry>();
        // Only the three named paths are recursed into; any other object-typed property gets an
        // empty kind and is skipped. Prefix builds dotted paths such as
        // Parameters.TextOverlay.Text.
        void Walk(object target, string prefix, string group)
        {
            // Properties are read from the runtime type of target, so settings declared on the
            // factory's concrete parameter class are included; indexers and properties without a
            // public setter are left out.
            foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.SetMethod?.IsPublic == true && property.GetIndexParameters().Length == 0))
            {
                var name = property.Name;
                var path = prefix + name;
                var type = property.PropertyType;
                var value = property.GetValue(target);
                // On the preset itself only these five properties are exposed, so EffectType
                // cannot be changed through a draft.
                if (target is EffectPreset && name is not ("Name" or "DefaultDuration" or "FadeIn" or "FadeOut" or "Parameters"))
                    continue;
                if (name == "Parameters")
                {
                    Walk(preset.Parameters, "Parameters.", "Effekt");
                    continue;
                }
                // Overlay walks always start from preset.Parameters, whichever object the property
                // was found on.
                if (name == "TextOverlay")
                {
                    Walk(preset.Parameters.TextOverlay, "Parameters.TextOverlay.", "Szöveg réteg");
                    continue;
                }
                if (name == "ImageOverlay")
                {
                    Walk(preset.Parameters.ImageOverlay, "Parameters.ImageOverlay.", "PNG réteg");
                    continue;
                }
                // Overlay image data and file names are never offered as fields, though they are
                // strings.
                if (name is "PngBase64" or "FileName")
                    continue;
                // Order decides the kind: a List<string> named Palette is a palette, strings
                // ending in Color are colours, and int, byte and double share number; every other
                // type is dropped.
                var kind = name == "Palette" && type == typeof(List<string>) ? "palette"
                    : type == typeof(bool) ? "boolean"
                    : type.IsEnum ? "enum"
                    : type == typeof(string) ? name.EndsWith("Color", StringComparison.Ordinal) ? "color" : "string"
                    : type == typeof(double) || type == typeof(int) || type == typeof(byte) ? "number"
                    : "";
                if (kind.Length == 0)
                    continue;
                // Numbers default to ±1,000,000 and integer types get step 1. The name-based
                // overrides below run later and win, so a byte named Speed ends with range 0–100
                // and step 1.
                double? minimum = kind == "number" ? -1_000_000d : null;
                double? maximum = kind == "number" ? 1_000_000d : null;
                double? step = type == typeof(int) || type == typeof(byte) ? 1 : null;
                if (type == typeof(byte))
                {
                    minimum = 0;
                    maximum = 255;
                }
                // The duration must stay positive while fades may be zero; the 604,800 cap matches
                // the check Create repeats afterwards.
                if (name == "DefaultDuration")
                {
                    minimum = .01;
                    maximum = 604_800;
                }
                if (name is "FadeIn" or "FadeOut")
                {
                    minimum = 0;
                    maximum = 604_800;
                }
                if (name == "Speed")
                {
                    minimum = 0;
                    maximum = 100;
                }
                if (name is "Brightness" or "BackgroundLevel" or "CenterX" or "CenterY" or "Opacity")
                {
                    minimum = 0;
                    maximum = 1;
                }
                // Size and Spacing only have their minimum raised and keep the default maximum.
                if (name is "Size" or "Spacing")
                    minimum = 1;
                // The label comes from DisplayNameAttribute, else a fixed label for the three
                // colour properties, else the raw name. Top-level fields use the preset group,
                // colour-related fields anywhere use the colour group, and the rest use Walk's
                // group. Enum values are sent as names, with every member name as a choice.
                fields.Add(new(new(
                    path,
                    property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? (name is "PrimaryColor" ? "Elsődleges szín" : name is "SecondaryColor" ? "Másodlagos szín" : name is "Palette" ? "Színpaletta" : name),
                    prefix.Length == 0 ? "Előbeállítás" : path is "PrimaryColor" or "SecondaryColor" or "Palette" or "UsePalette" ? "Színek" : group,
                    kind, type.IsEnum ? value?.ToString() : value, type.IsEnum ? Enum.GetNames(type) : null, minimum, maximum, step), type, item => property.SetValue(target, item)));
            }
        }
        Walk(preset, "", "Előbeállítás");
        return fields;
    }

    /// <summary>
    /// Current values come from the factory defaults for the type, not from any saved preset.
    /// </summary>
    public static WebRemoteEffectDefinition Describe(string type, string name)
    {
        var preset = new EffectPreset { Name = name, EffectType = type, Parameters = EffectParameterFactory.Create(type) };
        return new WebRemoteEffectDefinition(type, name, Entries(preset).Select(field => field.Field).ToArray());
    }

    /// <summary>
    /// Members missing from the draft keep the defaults Describe reports, and an undefined draft
    /// skips parsing but is still validated.
    /// </summary>
    public static EffectPreset Create(string type, string defaultName, JsonElement draft)
    {
        var preset = new EffectPreset { Name = defaultName, EffectType = type, Parameters = EffectParameterFactory.Create(type) };
        if (draft.ValueKind != JsonValueKind.Undefined)
        {
            // The draft must be a JSON object with at most 128 members.
            if (draft.ValueKind != JsonValueKind.Object || draft.EnumerateObject().Count() > 128)
                throw new ArgumentException("Érvénytelen effektbeállítások.");
            var fields = Entries(preset).ToDictionary(entry => entry.Field.Path, StringComparer.Ordinal);
            var seen = new HashSet<string>();
            foreach (var item in draft.EnumerateObject())
            {
                // Matching is ordinal and case-sensitive; repeated names in the JSON object and
                // unknown paths are rejected.
                if (!seen.Add(item.Name) || !fields.TryGetValue(item.Name, out var entry))
                    throw new ArgumentException("Nem módosítható effektbeállítás: " + item.Name);
                var field = entry.Field;
                var value = item.Value;
                object? parsed;
                try
                {
                    // Wrong JSON types make GetBoolean or GetString throw
                    // InvalidOperationException, caught below. A palette holds at most 32 colours,
                    // each checked by Color. Enum names must match a choice exactly, so numbers or
                    // other casing fail. Paths ending in .Text allow 4096 characters and other
                    // strings 256. Numbers must be finite and within Min–Max, then deserialise to
                    // the declared type, so 2.5 sent for an int field throws JsonException.
                    parsed = field.Kind switch
                    {
                        "color" => Color(value),
                        "palette" => value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= 32
                            ? value.EnumerateArray().Select(Color).ToList()
                            : throw new ArgumentException("A paletta legfeljebb 32 színből állhat."),
                        "boolean" => value.GetBoolean(),
                        "enum" => field.Choices!.Contains(value.GetString(), StringComparer.Ordinal)
                            ? Enum.Parse(entry.Type, value.GetString()!)
                            : throw new ArgumentException("Érvénytelen választás."),
                        "string" when value.GetString() is { } text && text.Length <= (item.Name.EndsWith(".Text", StringComparison.Ordinal) ? 4096 : 256) => text,
                        "string" => throw new ArgumentException("Túl hosszú szöveg."),
                        "number" when value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && (Math.Abs(number) <= double.MaxValue) && number >= field.Min && number <= field.Max
                            => JsonSerializer.Deserialize(value, entry.Type),
                        "number" => throw new ArgumentException("Érvénytelen szám."),
                        _ => throw new ArgumentException("Ismeretlen beállítás.")
                    };
                }
                catch (Exception ex) when (ex is InvalidOperationException or JsonException or FormatException or OverflowException)
                {
                    // ArgumentExceptions thrown in the switch are not caught here and pass through
                    // unchanged.
                    throw new ArgumentException("Érvénytelen effektbeállítás: " + item.Name, ex);
                }
                // Values are applied one by one, so a later failure leaves earlier values set, but
                // that preset is never returned.
                entry.Set(parsed);
            }
        }
        // Trimming after the draft makes a whitespace-only name fail the 1–120 length rule.
        // Timings are checked again here because values not in the draft never passed the field
        // bounds.
        preset.Name = preset.Name.Trim();
        if (preset.Name is not { Length: >= 1 and <= 120 } || !(Math.Abs(preset.DefaultDuration) <= double.MaxValue) || preset.DefaultDuration is <= 0 or > 604_800
            || !(Math.Abs(preset.FadeIn) <= double.MaxValue) || preset.FadeIn is < 0 or > 604_800 || !(Math.Abs(preset.FadeOut) <= double.MaxValue) || preset.FadeOut is < 0 or > 604_800)
            throw new ArgumentException("Érvénytelen effektnév vagy időzítés.");
        // Runs after every draft value is applied, so it sees the final combination of parameters.
        ProjectValidator.ValidateEffect(preset.Parameters);
        return preset;
    }

    /// <summary>
    /// Optional whitespace and leading # characters are stripped, then exactly 6 or 8 hex digits
    /// are required and returned upper-case; for example " #ff8800 " gives "FF8800". A JSON null
    /// becomes an empty string and fails the pattern.
    /// </summary>
    private static string Color(JsonElement value)
    {
        var text = value.GetString()?.Trim().TrimStart('#') ?? "";
        if (!Regex.IsMatch(text, "\\A(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\\z"))
            throw new ArgumentException("A szín 6 vagy 8 jegyű HEX érték legyen.");
        return text.ToUpperInvariant();
    }
}

/// <summary>
/// Every member has an explicit value, so reordering members keeps the stored numbers unchanged.
/// </summary>
public enum ArtNetIngressMode
{
    EthernetOnly = 0,
    WifiOnly = 1,
    EthernetPreferred = 2,
    WifiPreferred = 3,
    Both = 4,
}

public enum ArtSyncMode
{
    Off = 0,
    Broadcast = 1,
    UnicastPerNode = 2,
}

/// <summary>
/// Values start at 3, so default(ColorMode), which is 0, is not a named member.
/// </summary>
public enum ColorMode
{
    RGB = 3,
    RGBW = 4,
}

public enum CueType
{
    Effect = 0,
    Video = 1,
}

public enum EqualizerSide
{
    Start = 0,
    End = 1,
    Center = 2,
}

public enum GeneratorMotion
{
    Still = 0,
    Expand = 1,
    Orbit = 2,
    Drift = 3,
    RandomPosition = 4,
}

public enum GeneratorShape
{
    Ring = 0,
    Box = 1,
    Triangle = 2,
    Star = 3,
    Heart = 4,
    Line = 5,
}

public enum LicenceState
{
    Valid = 0,
    Invalid = 1,
    Unavailable = 2,
    ProtocolError = 3,
}

public enum MotionDirection
{
    LeftToRight = 0,
    RightToLeft = 1,
    TopToBottom = 2,
    BottomToTop = 3,
}

/// <summary>
/// When an enum is an effect setting, its member names become the field's choices and the exact
/// text Create accepts, so renaming a member changes what the browser must send.
/// </summary>
public enum MotionShape
{
    Linear = 0,
    RadialOut = 1,
    RadialIn = 2,
    Circular = 3,
    Fan = 4,
    Swirl = 5,
    Twist = 6,
    Random = 7,
}

public enum MountSide
{
    Outside = 0,
    Inside = 1,
}

public enum NodeMappingMode
{
    Unique = 0,
    Direct = 1,
    Mirror = 2,
}

/// <summary>
/// Members are upper-case, and the ordinal choice check in Create only accepts that exact spelling.
/// </summary>
public enum NodeState
{
    OFFLINE = 0,
    DISCOVERED = 1,
    CONFIG_MISMATCH = 2,
    READY = 3,
    RUNNING = 4,
    DEGRADED = 5,
    ERROR = 6,
    UPDATING = 7,
}

public enum OutputScaleMode
{
    Stretch = 0,
    Fit = 1,
    Fill = 2,
}

public enum OverlayMotion
{
    Still = 0,
    Scroll = 1,
    Bounce = 2,
    Orbit = 3,
}

public enum PixelDirection
{
    Forward = 0,
    Reverse = 1,
}

public enum ProjectionPlane
{
    XY = 0,
    XZ = 1,
    YZ = 2,
}

public enum ScheduleTrigger
{
    AfterPrevious = 0,
    Clock = 1,
}

public enum SenderRole
{
    Off = 0,
    Primary = 1,
    Standby = 2,
}

public enum Severity
{
    Info = 0,
    Warning = 1,
    Error = 2,
}

public enum StripOrientation
{
    Horizontal = 0,
    Vertical = 1,
}

public enum SurfacePath
{
    Spiral = 0,
    Strips = 1,
    Serpentine = 2,
}

public enum SurfaceProjection
{
    Surface = 0,
    Front = 1,
    Cable = 2,
    World = 3,
}

/// <summary>
/// Explicit values let members be added at the end without shifting existing numbers.
/// </summary>
public enum SurfaceShape
{
    Cone = 0,
    Pyramid = 1,
    Sphere = 2,
    Disc = 3,
    Cylinder = 4,
    Rectangle = 5,
    Tunnel = 6,
}

public enum TransmissionMode
{
    Unicast = 0,
    Broadcast = 1,
}

public enum VideoMapping
{
    Stretch = 0,
    Fit = 1,
    Fill = 2,
}

/// <summary>
/// Values are fixed explicitly, so stored numbers stay stable if members are reordered.
/// </summary>
public enum VideoSourceKind
{
    File = 0,
    Camera = 1,
    Image = 2,
}
